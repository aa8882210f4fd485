/*
 * Renders named NVelocity templates to strings with one engine shared across the process. The
 * engine is configured and initialised once, under a lock, on first use. Each Evaluate call then
 * reads the template file afresh, wraps it in mime calls and merges it with the caller's context.
 */
using System.IO;
using Commons.Collections;
using NVelocity;
using NVelocity.App;
using NVelocity.Context;

namespace Valbeto.MailGateway.Templating
{
	internal static class TemplateEngine
	{
		private static bool _isInitialized = false;
		private static object lockedObject = new object();
		private static VelocityEngine engine = null;

		private static void Initialize()
		{
			if (!_isInitialized)
			{
				lock (lockedObject)
				{
					if (!_isInitialized)
					{
						engine = new VelocityEngine();
						// this will override the default of the NVelocity.log which will be created each page load
						engine.SetProperty("runtime.log.logsystem.class", "NVelocity.Runtime.Log.NullLogSystem");
						// needed to be explicit about this one or it keeps recreating the NVelocity.log file
						engine.SetProperty("resource.manager.class", "NVelocity.Runtime.Resource.ResourceManagerImpl");
						// Inside #foreach, the loop counter is exposed as $count.
						engine.SetProperty("directive.foreach.counter.name", "count");

						ExtendedProperties props = new ExtendedProperties();
						// Custom directives are loaded from the named type in the named assembly.
						props.SetProperty("directive.manager", "Valbeto.MailGateway.Templating.CustomDirectiveManager; Valbeto.MailGateway.Common");
						engine.Init(props);
						_isInitialized = true;
					}
				}
			}
		}

		public static string Evaluate(string templateName, IContext context)
		{
			Initialize();
			string returnValue;
			using (TextWriter tw = new StringWriter())
			{
				engine.Evaluate(context, tw, "Control.Evaluate", GetTemplateText(templateName));
				returnValue = tw.ToString();
			}
			return returnValue;
		}

		private static string GetTemplateText(string path)
		{
			// For example, "Welcome" is read from Welcome.txt under
			// TemplateSettings.InternalTemplatePath; a missing file throws from the StreamReader
			// constructor.
			path = Path.Combine(TemplateSettings.InternalTemplatePath, path + ".txt");
			using (StreamReader sr = new StreamReader(path))
			{
				string templateText = sr.ReadToEnd();
				sr.Close();
				// Every template is bracketed by $mime calls, so the context passed to Evaluate is
				// expected to supply mime.
				return "$mime.InitializeMessage()\n" + templateText + "\n$mime.EndMessage()\n";
			}
		}
	}
}
