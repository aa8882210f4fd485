/*
 * Keeps one cached MailRoomApplication and lets modules hook into the gateway's processing steps
 * through named events. Instance looks the object up in the cache, and on a miss configure builds
 * a fresh one and caches it. configure fills the new object's module table from the XML set
 * through SetXmlConfiguration, or by reflection over IMailRoomModule types when no XML has been
 * set. Each module gets Init with the new instance. Callers such as the web service then fire the
 * Execute methods, which run every handler subscribed to that step with shared ref arguments.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Caching;
using Valbeto.MailGateway.Common.Components;
using Valbeto.Common;
using System.Collections;
using System.Xml;

namespace Valbeto.MailGateway.Common.MailRoom
{
	/// <summary>
	/// The private constructor means instances come only from configure.
	/// </summary>
	public class MailRoomApplication : MailApplication
	{

		#region Singleton Methods

		/// <summary>
		/// Key under which the current instance is stored in and read from the cache.
		/// </summary>
		public const string cacheKey = "MailRoomApplication";
		/// <summary>
		/// Shared lock for Instance and configure; Monitor locks are re-entrant, so Instance can
		/// call configure while it already holds this lock.
		/// </summary>
		private static readonly object sync = new object();

		/// <summary>
		/// Replaces the static module configuration and rebuilds at once. The check compares
		/// references, so passing the same XmlNode again does nothing, while an equal but separate
		/// node triggers a rebuild. Passing null makes later builds load modules by reflection.
		/// </summary>
		public static void SetXmlConfiguration(XmlNode xmlConfig)
		{
			if (xmlConfiguration != xmlConfig)
			{
				xmlConfiguration = xmlConfig;
				// The rebuilt instance overwrites the cached one under cacheKey, so later Instance
				// calls see the new modules.
				configure();
			}
		}
		private MailRoomApplication()
        {
        }

		/// <summary>
		/// Does all the instatiaitons necessary to build a MailRoom.
		/// </summary>
		/// <returns>Returns our Singleton instance to MailRoomApplication.</returns>
        public static MailRoomApplication Instance()
        {
            lock (sync)
            {
                // Reads across every cache scope; on a miss, or when the cached value is not a
                // MailRoomApplication, configure builds and caches a new instance under the same
                // lock.
                return CacheService.Get(cacheKey, Valbeto.Caching.CacheScope.All) as MailRoomApplication ?? configure();
            }
        }

		/// <summary>
		/// This is used by the web service to prep us for each request.
		/// </summary>
		internal static MailRoomApplication configure()
		{
			lock (sync)
			{
				// Always a new instance with an empty module table and no event handlers; nothing
				// carries over from the instance cached before.
				var app = new MailRoomApplication();

				// XML configuration wins when present; reflection is the fallback only when no XML
				// has been set.
				if (xmlConfiguration != null)
				{
					loadConfigurationXml(app);
				}
				else
				{
					loadUsingReflection(app);
				}

				// Cached with no timeout in the context and process scopes; Instance reads with
				// CacheScope.All, so it finds the instance in either scope.
				CacheService.Put(cacheKey, app, Valbeto.Caching.Cache.NoTimeout, null, Valbeto.Caching.CacheScope.Context | Valbeto.Caching.CacheScope.Process);
				return app;
			}
		}

		// Locate all IMailRoomModules and load them into the Hashtable.

		internal static void loadUsingReflection(MailRoomApplication app)
		{
			TypeFinder finder = new TypeFinder();

			// Each item returned for IMailRoomModule is cast straight to the interface, and Init
			// gets a null node because there is no XML to pass.
			foreach (object candidate in finder.FindType(typeof(IMailRoomModule)))
			{
				IMailRoomModule module = (IMailRoomModule)candidate;
				module.Init(app, null);
				// Keyed by the module's ToString(); Hashtable.Add throws ArgumentException when
				// two modules return the same string.
				app.modules.Add(module.ToString(), module);
			}
		}

		internal static void loadConfigurationXml(MailRoomApplication app)
		{
			// Children are handled in document order, so clear and remove only affect modules
			// added by earlier add elements; for example, add A, add B, remove A leaves only B,
			// and a clear after that leaves none.
			foreach (XmlNode node in xmlConfiguration.ChildNodes)
			{
				//skip over node comments
				if (node.NodeType == XmlNodeType.Comment) continue;

				switch (node.Name)
				{
					case "clear":
						app.modules.Clear();
						continue;
					case "remove":
						XmlAttribute moduleName = node.Attributes["name"];
						string moduleToRemove = (moduleName == null) ? null : moduleName.Value;
						// A remove element whose name is missing, empty or not in the table is
						// ignored rather than failing.
						if (string.IsNullOrEmpty(moduleToRemove) || !app.modules.ContainsKey(moduleToRemove)) continue;
						app.modules.Remove(moduleToRemove);
						continue;
					case "add":
						break;
					// Any other element name, including #text and #whitespace nodes, is skipped.
					default:
						continue;
				}

				XmlAttribute enabledAttribute = node.Attributes["enabled"];
				// Only the exact lowercase string "false" disables an entry; "False" or "0" leave
				// it enabled.
				if (enabledAttribute != null && enabledAttribute.Value == "false") continue;

				XmlAttribute nameAttribute = node.Attributes["name"];
				XmlAttribute typeAttribute = node.Attributes["type"];

				string name = (nameAttribute == null) ? null : nameAttribute.Value;
				string type = (typeAttribute == null) ? null : typeAttribute.Value;

				// Entries that lack a name or a type are skipped without error, as are types that
				// cannot be resolved or do not implement IMailRoomModule.
				if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(type)) continue;

				// Type.GetType(string) returns null instead of throwing when the type is not
				// found; types outside the calling assembly and mscorlib need an
				// assembly-qualified name.
				Type t = Type.GetType(type);
				if (t == null) continue;

				// Needs a public parameterless constructor; otherwise CreateInstance throws, and
				// that exception is not caught here.
				IMailRoomModule module = Activator.CreateInstance(t) as IMailRoomModule;
				if (module == null) continue;

				// Init runs before the add and receives the element itself. The name attribute,
				// not ToString(), becomes the key, and adding a name that is already present
				// throws ArgumentException unless an earlier remove or clear dropped it.
				module.Init(app,node);
				//we allow name overrides
				app.modules.Add(name, module);
			}
		}

		#endregion

		#region Events

		/// <summary>
		/// Handlers are stored in this instance's EventHandlerList under a static key, so an
		/// instance built later by configure starts without them.
		/// </summary>
		public event SecurityTokenEventHandler SecurityTokenValidateEvent
		{
			add { Events.AddHandler(EventSecurityTokenValidate, value); }
			remove { Events.RemoveHandler(EventSecurityTokenValidate, value); }
		}
		/// <summary>
		/// Runs every subscriber in subscription order on the same ref result, so each one sees the
		/// changes made by the ones before it; with no subscriber, result comes back unchanged.
		/// Each call wraps state in a new MGEventArgs.
		/// </summary>
		public void ExecuteSecurityTokenValidate(SecurityToken token, ref ProcessingResult result, ObjectState state)
		{
			SecurityTokenEventHandler ev = Events[EventSecurityTokenValidate] as SecurityTokenEventHandler;
			if (ev != null)
			{
				ev(token, ref result, new MGEventArgs(state));
			}
		}

		public event SiteConfigurationEventHandler ConfigurationRequestEvent
		{
			add { Events.AddHandler(EventConfigurationRequest, value); }
			remove { Events.RemoveHandler(EventConfigurationRequest, value); }
		}
		/// <summary>
		/// Same pattern for configuration requests; site is passed by ref, so a handler may replace
		/// the SiteConfiguration object itself, not just fill it in.
		/// </summary>
		internal void ExecuteConfigurationRequest(ref SiteConfiguration site, ref ProcessingResult result, ObjectState state)
		{
			SiteConfigurationEventHandler ev = Events[EventConfigurationRequest] as SiteConfigurationEventHandler;
			if (ev != null)
			{
				ev(ref site, ref result, new MGEventArgs(state));
			}
		}

		public event MailMessageEventHandler PreProcessMessageEvent
		{
			add { Events.AddHandler(EventPreProcessMessageRequest, value); }
			remove { Events.RemoveHandler(EventPreProcessMessageRequest, value); }
		}
		/// <summary>
		/// The three message events share the MailMessageEventHandler type but use separate keys,
		/// so a handler subscribed to one step is not called for the other two.
		/// </summary>
		internal void ExecutePreProcessMessage(ref System.Net.Mail.MailMessage mail, ref ProcessingResult result, ObjectState state)
		{
			MailMessageEventHandler ev = Events[EventPreProcessMessageRequest] as MailMessageEventHandler;
			if (ev != null)
			{
				ev(ref mail, ref result, new MGEventArgs(state));
			}
		}

		public event MailMessageEventHandler ProcessMessageEvent
		{
			add { Events.AddHandler(EventProcessMessageRequest, value); }
			remove { Events.RemoveHandler(EventProcessMessageRequest, value); }
		}
		internal void ExecuteProcessMessage(ref System.Net.Mail.MailMessage mail, ref ProcessingResult result, ObjectState state)
		{
			MailMessageEventHandler ev = Events[EventProcessMessageRequest] as MailMessageEventHandler;
			if (ev != null)
			{
				ev(ref mail, ref result, new MGEventArgs(state));
			}
		}

		public event MailMessageEventHandler PostProcessMessageEvent
		{
			add { Events.AddHandler(EventPostProcessMessageRequest, value); }
			remove { Events.RemoveHandler(EventPostProcessMessageRequest, value); }
		}
		internal void ExecutePostProcessMessage(ref System.Net.Mail.MailMessage mail, ref ProcessingResult result, ObjectState state)
		{
			MailMessageEventHandler ev = Events[EventPostProcessMessageRequest] as MailMessageEventHandler;
			if (ev != null)
			{
				ev(ref mail, ref result, new MGEventArgs(state));
			}
		}

		public event AttachmentEventHandler HandleAttachmentEvent
		{
			add { Events.AddHandler(EventHandleAttachmentRequest, value); }
			remove { Events.RemoveHandler(EventHandleAttachmentRequest, value); }
		}
		/// <summary>
		/// Attachment handlers report their outcome through the ref handle rather than through a
		/// ProcessingResult.
		/// </summary>
		internal void ExecuteHandleAttachment(ref MessageAttachment attachment, ref MessageAttachmentHandle handle, ObjectState state)
		{
			AttachmentEventHandler ev = Events[EventHandleAttachmentRequest] as AttachmentEventHandler;
			if (ev != null)
			{
				ev(ref attachment, ref handle, new MGEventArgs(state));
			}
		}

		public event AttachmentHandleEventHandler HandleRemoveAttachmentEvent
		{
			add { Events.AddHandler(EventHandleRemoveAttachmentRequest, value); }
			remove { Events.RemoveHandler(EventHandleRemoveAttachmentRequest, value); }
		}
		/// <summary>
		/// Removal takes the handle by value and reports through result.
		/// </summary>
		internal void ExecuteHandleRemoveAttachment(MessageAttachmentHandle handle, ref ProcessingResult result, ObjectState state)
		{
			AttachmentHandleEventHandler ev = Events[EventHandleRemoveAttachmentRequest] as AttachmentHandleEventHandler;
			if (ev != null)
			{
				ev(handle, ref result, new MGEventArgs(state));
			}
		}

		public event AddressListEventHandler HandleAddressListEvent
		{
			add { Events.AddHandler(EventHandleAddressListRequest, value); }
			remove { Events.RemoveHandler(EventHandleAddressListRequest, value); }
		}
		/// <summary>
		/// Handlers fill the ref collection with addresses; with no subscriber it comes back
		/// exactly as the caller passed it.
		/// </summary>
		internal void ExecuteHandleAddressListRequest(ref System.Net.Mail.MailAddressCollection addresses, ref ProcessingResult result, ObjectState state)
		{
			AddressListEventHandler ev = Events[EventHandleAddressListRequest] as AddressListEventHandler;
			if (ev != null)
			{
				ev(ref addresses, ref result, new MGEventArgs(state));
			}
		}

		#endregion

		#region private properties
		/// <summary>
		/// Static cache shared by Instance and configure.
		/// </summary>
		private static readonly Valbeto.Caching.Cache CacheService = new Valbeto.Caching.Cache();
		/// <summary>
		/// Set by SetXmlConfiguration; while it is null, configure loads modules by reflection.
		/// </summary>
		private static XmlNode xmlConfiguration = null;
		#endregion

		/// <summary>
		/// Per-instance handler storage keyed by the static objects below; each entry holds one
		/// combined delegate for all handlers of an event.
		/// </summary>
		private System.ComponentModel.EventHandlerList Events = new System.ComponentModel.EventHandlerList();
		/// <summary>
		/// Maps module names to IMailRoomModule instances; filled only while configure builds the
		/// instance.
		/// </summary>
		private Hashtable modules = new Hashtable();
		/// <summary>
		/// Keys for Events that matter only by identity: each must be a distinct object, and their
		/// contents are never read.
		/// </summary>
		private static object EventSecurityTokenValidate = new object();
		private static object EventConfigurationRequest = new object();
		private static object EventPreProcessMessageRequest = new object();
		private static object EventProcessMessageRequest = new object();
		private static object EventPostProcessMessageRequest = new object();
		private static object EventHandleAttachmentRequest = new object();
		private static object EventHandleRemoveAttachmentRequest = new object();
		private static object EventHandleAddressListRequest = new object();
	}
}
