namespace Valbeto.MailGateway.Common.Components
{
    /// <summary>
    /// Plain settings holder. The setters store values as given, with no range or null checks, so a
    /// negative port or a null server name passes through unchanged.
    /// </summary>
    public class SmtpSettings
    {
        /// <summary>
        /// The fields are internal, so code in the same assembly can read or write them directly
        /// and skip the properties. The initializers below are the defaults for every new instance.
        /// </summary>
        internal string smtpServer = "localhost";
        internal int smtpServerPort = 25;
        internal bool ntlmCredentials = false;
        internal bool requiresLogin = false;
        /// <summary>
        /// These have no initializer, so both stay null until assigned, even when RequiresLogin is
        /// true.
        /// </summary>
        internal string smtpUsername;
        internal string smtpPassword;

        internal bool enableEmailJob = true;
        internal int messagesPerRun = 20;
        /// <summary>
        /// This stays 0 unless assigned, and nothing here checks it against any mailbox.
        /// </summary>
        internal int queueMailboxID = 0;


        /// <summary>
        /// Gets or sets whether to send email jobs using the options specified in the settings.
        /// </summary>
        /// <remarks>defaults to true</remarks>
        public bool EnableEmailJob { get { return enableEmailJob; } set { enableEmailJob = value; } }

        /// <summary>
        /// Gets or sets the maximum messages per run.  Leave at 0 to send as many as possible or set it to another number.
        /// </summary>
        /// <remarks>defaults to 20</remarks>
        public int MessagesPerRun { get { return messagesPerRun; } set { messagesPerRun = value; } }

        /// <summary>
        /// Gets or sets the SMTP Server hostname / address
        /// </summary>
        /// <remarks>defaults to localhost</remarks>
        public string SmtpServer { get { return smtpServer; } set { smtpServer = value; } }

        /// <summary>
        /// Gets or sets the SMTP server port.
        /// </summary>
        /// <remarks>defaults to 25</remarks>
        public int SmtpServerPort { get { return smtpServerPort; } set { smtpServerPort = value; } }

        /// <summary>
        /// Gets or sets if the settings should use NTLM credentials (ie: the credentials of the web server) when sending a message.
        /// </summary>
        /// <remarks>deafult of false</remarks>
        public bool UseNtlmCredentials { get { return ntlmCredentials; } set { ntlmCredentials = value; } }

        /// <summary>
        /// Gets or sets if the SMTP server requires login credentials (ie: the UseNtlmCredentials is false, then the SmtpUsername and SmtpPassword persmiters are required.)
        /// </summary>
        /// <remarks>defaults to false</remarks>
        public bool RequiresLogin { get { return requiresLogin; } set { requiresLogin = value; } }

        /// <summary>
        /// Gets or sets the username to use if the SMTP server requires the login credentials to be valid.
        /// </summary>
        public string SmtpUsername { get { return smtpUsername; } set { smtpUsername = value; } }

        /// <summary>
        /// Gets or sets the password to use if the SMTP server requires login credentials.
        /// </summary>
        public string SmtpPassword { get { return smtpPassword; } set { smtpPassword = value; } }

        /// <summary>
        /// Gets or sets the mailbox where the email queue provider should load messages
        /// </summary>
        public int QueueMailboxID { get { return queueMailboxID; } set { queueMailboxID = value; } }
    }
}
