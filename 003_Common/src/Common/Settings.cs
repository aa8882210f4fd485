/*
 * Holds per-site mail gateway settings and moves them to and from XML. SiteConfiguration keeps
 * attachment limits, mailing list licence counts, the email encoding, mail accounts and version
 * details about the remote host. SetMailRoomVersion captures those details from the running
 * process and its assemblies. ReadXml overwrites only the values whose elements it finds, and
 * WriteXml fills a template, writing the remote block only when version details exist. The bound
 * Site is never serialized and is cleared on read, so it must be attached again with
 * BindSiteConfig.
 */
using System;
using System.Xml;
using Valbeto.Common;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Collections.Generic;
using Valbeto.MailGateway.Common.Queue;

namespace Valbeto.MailGateway.Common.Components
{
	public enum EmailQueueType { Sql = 1, Msmq = 2 }
	public enum MailAccountType { Imap = 1, Pop3 = 2, ImapSSL = 3, Pop3SSL = 4 }
	/// <summary>
	/// The numeric values are set explicitly, so stored numbers keep their meaning if members are
	/// reordered. Zero is Unknown, which is also what an unassigned ProcessingStatus holds.
	/// </summary>
	public enum ProcessingStatus 
	{ 
		Unknown = 0,
		Processed = 1,
		Exception = 2,
		SPAM = 3,
		InvalidSender = 4, 
		NotProcessed = 5,
		UnknownRecipient = 6
	}
	
	[Serializable]
	[XmlRoot("SiteConfiguration")]
	public class SiteConfiguration : IXmlSerializable
	{
		private string siteName;
		private string siteUrl;
		
		private bool   allowAttachments  = true;
		private int    maxAttachmentsPerMessage = 1;
		/// <summary>
		/// Default byte limit: 4194304 = 4 × 1024 × 1024.
		/// </summary>
		private int    maxAttachmentBytes = 4194304;

		/// <summary>
		/// Read from and written to XML as-is; nothing in this class checks it against
		/// mailingListLicenses or enforceLicenseCount.
		/// </summary>
		private int    mailingListCount = -1;
		private int    mailingListLicenses = 1;
		private bool   enforceLicenseCount;

		private string emailEncoding = "utf-8";
		/// <summary>
		/// Declared as IList, but the Accounts getter casts it to List&lt;MailAccount&gt;, so the
		/// stored object must be a List&lt;MailAccount&gt; for the getter to work.
		/// </summary>
		private IList<MailAccount> accounts = new List<MailAccount>();

		/// <summary>
		/// These remote-host fields stay null until SetMailRoomVersion or ReadXml fills them;
		/// HasRemoteVersions tests only the first one.
		/// </summary>
		private Version        mailGatewayComponentsVersion  = null;
		private string         remoteApplication             = null;
		private Version        remoteApplicationVersion      = null;
		private Version        remoteASPNETVersion           = null;
		private OperatingSystem remoteOSVersion = null;

		private bool   remoteCanSerialize     = false;
		
		private DateTime timeStamp;
		/// <summary>
		/// The Site bound to this configuration. It is not part of the XML form.
		/// </summary>
		private Site     serviceConfig = null;

		#region Constructors

		public SiteConfiguration()
		{
			// Each new instance is stamped with local time; ReadXml replaces the stamp when the
			// document holds a TimeStamp.
			this.TimeStamp = DateTime.Now;
		}

		public SiteConfiguration(Site config)
		{
			this.serviceConfig = config;
			this.TimeStamp     = DateTime.Now;
		}


		#endregion

		#region Properties

		public string SiteName
		{
			get { return siteName;  }
			set { siteName = value; }
		}

		public string SiteUrl
		{
			get { return siteUrl;  }
			set { siteUrl = value; }
		}

		public bool AllowAttachments
		{
			get { return this.allowAttachments;  }
			set { this.allowAttachments = value; }
		}

		public int MaxAttachmentsPerMessage
		{
			get { return this.maxAttachmentsPerMessage;  }
			set { this.maxAttachmentsPerMessage = value; }
		}

		public int MaxAttachmentBytes
		{
			get { return this.maxAttachmentBytes;  }
			set { this.maxAttachmentBytes = value; }
		}

		public string EmailEncoding
		{
			get { return this.emailEncoding; }
			set { this.emailEncoding = value; }
		}

		public Version MailGatewayComponentsVersion
		{
			get { return this.mailGatewayComponentsVersion;  }
		}

		public string RemoteApplication
		{
			get { return this.remoteApplication; }
		}

		public Version RemoteApplicationVersion
		{
			get { return this.remoteApplicationVersion; }
		}

		public Version RemoteASPNETVersion
		{
			get { return this.remoteASPNETVersion; }
		}

		public OperatingSystem RemoteOSVersion
		{
			get { return this.remoteOSVersion; }
		}

		public bool RemoteCanSerialize
		{
			get { return this.remoteCanSerialize;  }
			set { this.remoteCanSerialize = value; }
		}

		public int MailingListCount
		{
			get { return this.mailingListCount; }
			set { this.mailingListCount = value; }
		}

		public int MailingListLicenses
		{
			get { return this.mailingListLicenses; }
			set { this.mailingListLicenses = value; }
		}

		public bool EnforceLicenseCount
		{
			get { return this.enforceLicenseCount; }
			set { this.enforceLicenseCount = value; }
		}

		public List<MailAccount> Accounts
		{
			get { return (List<MailAccount>)this.accounts; }
			set { this.accounts = value; }
		}

		#endregion

		#region Computed Properties

		public bool HasServiceConfig
		{
			get { return (this.serviceConfig != null); }
		}

		/// <summary>
		/// SetMailRoomVersion sets all the remote fields together, so the components version alone
		/// marks the group as present. WriteXml relies on this check before it reads
		/// remoteOSVersion.
		/// </summary>
		public bool HasRemoteVersions
		{
			get { return (this.mailGatewayComponentsVersion != null); }
		}

		public DateTime TimeStamp
		{
			get { return this.timeStamp; }
			set { this.timeStamp = value; }
		}

		public Site ServiceConfig
		{
			get { return this.serviceConfig; }
		}

		#endregion
		#region Utility Methods

		/// <summary>
		/// Binding happens once: a second call while a Site is bound throws
		/// AccessViolationException. ReadXml clears the binding, so a deserialized object can be
		/// bound again.
		/// </summary>
		public void BindSiteConfig(Site config)
		{
			if( !this.HasServiceConfig ) this.serviceConfig = config;
			else
				throw new AccessViolationException("The site config already has been bound");
		}

		public void SetMailRoomVersion(string applicationName, Version applicationVersion)
		{
			// The components version comes from the assembly that defines SiteConfiguration,
			// whoever the caller is. Environment.Version is the runtime version of the current
			// process, and OSVersion is its operating system.
			this.mailGatewayComponentsVersion = GetAssemblyVersion(typeof(SiteConfiguration));
			this.remoteApplication            = applicationName;
			this.remoteApplicationVersion     = applicationVersion;
			this.remoteASPNETVersion          = Environment.Version;
			this.remoteOSVersion              = Environment.OSVersion;
			this.remoteCanSerialize           = CanSerialize();
		}

		public void SetMailRoomVersion(Type t)
		{
			// Product name and version both come from the assembly containing t. For example, a
			// type from the host application yields that application's AssemblyProduct and
			// assembly version.
			this.SetMailRoomVersion(GetAssemblyProduct(t), GetAssemblyVersion(t));
		}

		public static Version GetAssemblyVersion(Type t)
		{
			System.Reflection.AssemblyName name = System.Reflection.Assembly.GetAssembly(t).GetName();
			return name.Version;
		}

		public static string FormatVersion(Version v)
		{
			// All four parts are printed, so new Version(1, 2), whose unset Build and Revision are
			// -1, formats as "1.2.-1.-1".
			return string.Format("{0}.{1}.{2}.{3}", v.Major, v.Minor, v.Build, v.Revision);
		}

		public static string GetAssemblyProduct(Type t)
		{
			System.Reflection.AssemblyProductAttribute attribute;
			// GetCustomAttribute returns null when the assembly has no AssemblyProductAttribute,
			// and reading Product then throws NullReferenceException.
			attribute = (System.Reflection.AssemblyProductAttribute)
				System.Attribute.GetCustomAttribute(System.Reflection.Assembly.GetAssembly(t), 
				typeof(System.Reflection.AssemblyProductAttribute));
			return attribute.Product;
		}

		public static bool CanSerialize()
		{
			// Demand throws SecurityException if a caller on the stack lacks the
			// SerializationFormatter permission; that case is returned as false instead of
			// propagating.
			System.Security.Permissions.SecurityPermission sp = new System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityPermissionFlag.SerializationFormatter);
			try
			{
				sp.Demand();
				return true;
			}
			catch (System.Security.SecurityException)
			{
				return false;
			}
		}

		#endregion

		#region IXmlSerializable Members

		public XmlSchema GetSchema()
		{
			return null;
		}

		public void ReadXml(XmlReader reader)
		{
			// The whole element is loaded into a DOM so each setting can be found by XPath. The
			// "//" paths match at any depth, so they do not depend on the exact nesting under the
			// root.
			XmlDocument xml = new XmlDocument();
			xml.Load(reader);
			string s;
			bool b;
			int i;

			// Each value is assigned only when its lookup succeeds. Settings missing from the
			// document keep their current values, such as the field defaults on a new instance.
			if( XmlLoader.GetStringValue(xml, "//SiteName",                                 out s) )
				this.SiteName                                 = s;
			if( XmlLoader.GetStringValue(xml, "//SiteUrl",                                  out s) )
				this.SiteUrl                                  = s;
			if( XmlLoader.GetBoolValue(xml,   "//Attachments/Enabled",                      out b) )
				this.AllowAttachments                         = b;
			if( XmlLoader.GetIntValue(xml,    "//Attachments/PerMessageMax",                out i) )
				this.MaxAttachmentsPerMessage                 = i;
			if( XmlLoader.GetIntValue(xml,    "//Attachments/BytesMax",                     out i) )
				this.MaxAttachmentBytes                       = i;
			if( XmlLoader.GetBoolValue(xml,   "//RemoteCanSerialize",                       out b) )
				this.remoteCanSerialize                       = b;
			if( XmlLoader.GetStringValue(xml, "//RemoteApplication",                        out s) )
				this.remoteApplication                        = s;
			// new Version(s) throws on a string that is not a valid version, which aborts the rest
			// of the read.
			if( XmlLoader.GetStringValue(xml, "//Versions/MailGatewayComponents",           out s) )
				this.mailGatewayComponentsVersion             = new Version(s);
			if( XmlLoader.GetStringValue(xml, "//Versions/Application",                     out s) )
				this.remoteApplicationVersion                 = new Version(s);
			if( XmlLoader.GetStringValue(xml, "//Versions/ASPNET",                          out s) )
				this.remoteASPNETVersion                      = new Version(s);
			// The OS version is rebuilt only when both the version string and the platform enum
			// are present; either one alone leaves remoteOSVersion unchanged.
			if( XmlLoader.GetStringValue(xml, "//Versions/OSVersion",                       out s) && 
				XmlLoader.GetEnumValue(  xml, "//Versions/OSPlatform", typeof(PlatformID),  out object pId) )
				this.remoteOSVersion                          = new OperatingSystem((PlatformID)pId, new Version(s));
			// This matches the MailAccount items that WriteXml places under Accounts.
			if( XmlLoader.GetCollectionValue<MailAccount>(xml, "//MailAccount", new MailAccount(), out IList<MailAccount> a) )
				this.accounts                                 = a;
			if( XmlLoader.GetIntValue(xml,    "//MailingListCount",                         out i) )
				this.MailingListCount                         = i;
			if( XmlLoader.GetIntValue(xml,    "//MailingListLicenses",                      out i) )
				this.MailingListLicenses                      = i;
			if( XmlLoader.GetBoolValue(xml,   "//EnforceLicenseCount",                      out b) )
				this.EnforceLicenseCount                      = b;
			if( XmlLoader.GetDateTimeValue(xml,   "//TimeStamp",                            out DateTime dt) )
				this.TimeStamp                                = dt;
			if( XmlLoader.GetStringValue(xml, "//EmailEncoding",                            out s) )
				this.emailEncoding                            = s;
			
			// Cleared last because the Site is not carried in XML. Without this, a reused instance
			// would keep a binding unrelated to the data just read.
			this.serviceConfig                                = null;
		}

		public void WriteXml(XmlWriter writer)
		{
			XmlDocument xml = XmlLoader.GetXmlTemplate(this.GetType(), 0);
			XmlNode outer   = xml.SelectSingleNode("/*");

			XmlLoader.SetNode(ref outer, "//SiteName",                                  this.SiteName);
			XmlLoader.SetNode(ref outer, "//SiteUrl",                                   this.SiteUrl);

			XmlLoader.SetNode(ref outer, "//Attachments/Enabled",                       this.AllowAttachments);
			XmlLoader.SetNode(ref outer, "//Attachments/PerMessageMax",                 this.MaxAttachmentsPerMessage);
			XmlLoader.SetNode(ref outer, "//Attachments/BytesMax",                      this.MaxAttachmentBytes);

			// Skipped when SetMailRoomVersion was never called and no version came from XML, so a
			// fresh configuration writes no remote details.
			if( this.HasRemoteVersions )
			{
				XmlLoader.SetNode(ref outer, "//RemoteCanSerialize",                    this.remoteCanSerialize);
				XmlLoader.SetNode(ref outer, "//RemoteApplication",                     this.remoteApplication);
				XmlLoader.SetNode(ref outer, "//Versions/MailGatewayComponents",        this.mailGatewayComponentsVersion);
				XmlLoader.SetNode(ref outer, "//Versions/Application",                  this.remoteApplicationVersion);
				XmlLoader.SetNode(ref outer, "//Versions/ASPNET",                       this.remoteASPNETVersion);
				XmlLoader.SetNode(ref outer, "//Versions/OSPlatform",                   this.remoteOSVersion.Platform);
				XmlLoader.SetNode(ref outer, "//Versions/OSVersion",                    this.remoteOSVersion.Version);
			}

			// Accounts are written as MailAccount child elements under Accounts, the shape that
			// ReadXml reads back through //MailAccount.
			XmlLoader.SetNode<MailAccount>(ref outer, "//Accounts", "MailAccount",     this.accounts);
			XmlLoader.SetNode(ref outer, "//MailingListCount",                          (int)this.mailingListCount);
			XmlLoader.SetNode(ref outer, "//MailingListLicenses",                       (int)this.mailingListLicenses);
			XmlLoader.SetNode(ref outer, "//EnforceLicenseCount",                       (bool)this.enforceLicenseCount);
			XmlLoader.SetNode(ref outer, "//TimeStamp",                                 this.TimeStamp);
			XmlLoader.SetNode(ref outer, "//EmailEncoding",                             this.emailEncoding);   

			// Under IXmlSerializable the caller has already written the SiteConfiguration start
			// element, so only content belongs on the writer here.
			XmlLoader.WriteInnerXml(xml, writer);
		}

		#endregion
	}
}
