/*
 * Template helper, marked with the Chalk name "mime", that writes the MIME header lines and
 * closing delimiter of a multipart/alternative message and Q-encodes header values.
 */
using System;
using NVelocity;
using NVelocity.App;
using NVelocity.Context;

namespace Valbeto.MailGateway.Templating
{
	#region MimeChalk

	[Chalk("mime")]
	public class MimeChalk
	{
		// Start off necessary MIME headers, and the MIME body
		public string InitializeMessage()
		{
			// The header and the closing delimiter both read MimeBodyDirective.Boundary, so they
			// match as long as that value stays the same for the whole message.
			return String.Format("MIME-version: 1.0\nContent-type: multipart/alternative; boundary=\"{0}\"", MimeBodyDirective.Boundary);
		}

		// Conclude the MIME body
		public string EndMessage()
		{
			return String.Format("--{0}--", MimeBodyDirective.Boundary);
		}

		public string EncodeHeader(string value, string charSet)
		{
			// A null or empty charset falls back to utf-8, and the value is encoded as
			// quoted-printable.
			if (string.IsNullOrEmpty(charSet))
				charSet = "utf-8";

			return aspNetMime.Header.EncodeHeaderValue(value, charSet, aspNetMime.MimeEncoding.QuotedPrintable);
		}
	}

	#endregion
}
