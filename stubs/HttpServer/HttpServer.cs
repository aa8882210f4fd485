// Stand-in for the small C# web server library (assembly HttpServer) that Valbeto.JobScheduler calls,
// which no registry here serves: only the members its callers use, on System.Net.HttpListener.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using HttpServer.Headers;

namespace HttpServer
{
	public interface IHeader
	{
		string Name { get; }
	}

	public interface IRequest
	{
		HeaderCollection Headers { get; }
	}

	public interface IResponse
	{
		ConnectionHeader Connection { get; }

		Stream Body { get; }

		void Add(IHeader header);
	}

	public class HeaderCollection
	{
		private readonly Dictionary<string, IHeader> _headers = new Dictionary<string, IHeader>(StringComparer.OrdinalIgnoreCase);

		/// <summary>The header of that name, or null when the request has none.</summary>
		public IHeader this[string name]
		{
			// Unlike a Dictionary indexer, this getter does not throw for a header the request
			// lacks: TryGetValue leaves the out value null and that is returned.
			get
			{
				IHeader header;
				this._headers.TryGetValue(name, out header);
				return header;
			}
		}

		internal void Add(IHeader header)
		{
			this._headers[header.Name] = header;
		}
	}

	public class RequestEventArgs : EventArgs
	{
		internal RequestEventArgs(IRequest request, IResponse response)
		{
			this.Request = request;
			this.Response = response;
		}

		public IRequest Request { get; private set; }

		public IResponse Response { get; private set; }
	}

	public class HttpListener
	{
		private readonly string _prefix;
		private System.Net.HttpListener _listener;

		private HttpListener(string prefix)
		{
			this._prefix = prefix;
		}

		public event EventHandler<RequestEventArgs> RequestReceived;

		/// <summary>A listener on the address (IPAddress.Any: all addresses) and port.</summary>
		public static HttpListener Create(IPAddress address, int port)
		{
			string host = address.Equals(IPAddress.Any) ? "+" : address.ToString();
			return new HttpListener(string.Format("http://{0}:{1}/", host, port));
		}

		/// <summary>
		/// The backlog is ignored in this stub; the library passes it to its socket listener as the
		/// limit of pending connections.
		/// </summary>
		public void Start(int backlog)
		{
			this._listener = new System.Net.HttpListener();
			this._listener.Prefixes.Add(this._prefix);
			this._listener.Start();
			this._listener.BeginGetContext(this.OnContext, this._listener);
		}

		public void Stop()
		{
			this._listener.Close();
		}

		private void OnContext(IAsyncResult result)
		{
			System.Net.HttpListener listener = (System.Net.HttpListener)result.AsyncState;
			HttpListenerContext context;
			try
			{
				context = listener.EndGetContext(result);
				listener.BeginGetContext(this.OnContext, listener);
			}
			catch (Exception)
			{
				return; // the listener was closed
			}

			Request request = new Request();
			foreach (string name in context.Request.Headers.AllKeys)
				request.Headers.Add(new StringHeader(name, context.Request.Headers[name]));

			Response response = new Response();
			try
			{
				EventHandler<RequestEventArgs> handler = this.RequestReceived;
				if (handler != null)
					handler(this, new RequestEventArgs(request, response));

				foreach (StringHeader header in response.Headers)
					context.Response.AddHeader(header.Name, header.Value);
				context.Response.KeepAlive = response.Connection.Type != ConnectionType.Close;
				byte[] body = ((MemoryStream)response.Body).ToArray();
				context.Response.ContentLength64 = body.Length;
				context.Response.OutputStream.Write(body, 0, body.Length);
			}
			catch (Exception)
			{
				context.Response.StatusCode = (int)HttpStatusCode.InternalServerError;
			}
			finally
			{
				context.Response.Close();
			}
		}

		private class Request : IRequest
		{
			private readonly HeaderCollection _headers = new HeaderCollection();

			public HeaderCollection Headers
			{
				get { return this._headers; }
			}
		}

		private class Response : IResponse
		{
			private readonly ConnectionHeader _connection = new ConnectionHeader();
			private readonly MemoryStream _body = new MemoryStream();

			internal readonly List<StringHeader> Headers = new List<StringHeader>();

			public ConnectionHeader Connection
			{
				get { return this._connection; }
			}

			public Stream Body
			{
				get { return this._body; }
			}

			public void Add(IHeader header)
			{
				this.Headers.Add((StringHeader)header);
			}
		}
	}
}

namespace HttpServer.Headers
{
	public enum ConnectionType
	{
		Default,
		Close
	}

	public class ConnectionHeader : IHeader
	{
		public string Name
		{
			get { return "Connection"; }
		}

		public ConnectionType Type { get; set; }
	}

	public class StringHeader : IHeader
	{
		public StringHeader(string name, string value)
		{
			this.Name = name;
			this.Value = value;
		}

		public string Name { get; private set; }

		public string Value { get; set; }
	}
}
