namespace Valbeto.MailGateway.Common.Components
{
    using System;
    using System.Collections.Generic;
    using System.Net.Mail;
    using System.Xml;
    using Valbeto.MailGateway.Common.MailRoom;
    using Valbeto.MailGateway.Common.Queue;
    using Valbeto.Tasks;

    /// <summary>
    /// Base for the mail queue job: a subclass supplies the SMTP settings and the logging, and each
    /// Execute sends one batch from the queue.
    /// </summary>
    public abstract class EmailJob : ITask
    {
        /// <summary>
        /// Retrieves the email settings used for sending emails.
        /// </summary>
        protected abstract SmtpSettings GetEmailSettings();

        /// <summary>
        /// Used to log the results of a successful send of queued emails.
        /// </summary>
        /// <param name="totalSent">Total number of queued emails sent.</param>
        /// <param name="totalFailed">Total number of queued emails that failed to send.</param>
        protected abstract void LogSuccessfulRun(int totalSent, int totalFailed);

        /// <summary>
        /// Used to log an error that occurred while running the job.
        /// </summary>
        /// <param name="exception">The exception that was thrown.</param>
        protected abstract void LogException(Exception exception);

        internal int FailedEmailMaxRetryCount = 15;
        internal int FailedEmailRetryInterval = 10;

        /// <summary>
        /// Runs the task.
        /// </summary>
        /// <param name="node">Task configuration node.</param>
        public void Execute(XmlNode node)
        {
            XmlAttribute failedEmailRetryCountAttribute = node.Attributes["FailedEmailRetryCount"];
            XmlAttribute failedEmailRetryIntervalAttribute = node.Attributes["FailedEmailRetryInterval"];

            if (failedEmailRetryCountAttribute != null)
            {
                try
                {
                    // A value that is not a whole number or is outside the Int32 range resets the
                    // count to 15. A missing attribute keeps the current value.
                    FailedEmailMaxRetryCount = Int32.Parse(failedEmailRetryCountAttribute.Value);
                }
                catch
                {
                    FailedEmailMaxRetryCount = 15;
                }
            }

            if (failedEmailRetryIntervalAttribute != null)
            {
                try
                {
                    // A bad value resets the interval to 10. A missing attribute keeps the current
                    // value.
                    FailedEmailRetryInterval = Int32.Parse(failedEmailRetryIntervalAttribute.Value);
                }
                catch
                {
                    FailedEmailRetryInterval = 10;
                }
            }

            SendQueuedEmailJob();
        }

        public void SendQueuedEmailJob()
        {
            //Load the email settings and decide what to do.
            SmtpSettings settings = GetEmailSettings();

            // With no settings, or with the job switched off, nothing is dequeued and nothing is
            // logged.
            if (settings == null || !settings.EnableEmailJob)
                return;

            //Send the emails in the queue
            var queuedEmails = EmailQueueProvider.Instance().DequeueEmail(1000, settings.QueueMailboxID);
            var failedEmailIds = new List<Guid>();
            var sentEmailIds = new List<Guid>();
            var messagesSent = 0;

            // A run takes at most 1000 queued emails. A MessagesPerRun above zero lowers that cap,
            // and zero or less adds no cap of its own.
            foreach (Guid key in queuedEmails.Keys)
            {
                var queuedEmail = queuedEmails[key];
                // The email is passed by ref, so an event handler can replace what is sent next.
                MailQueueEvents.ExecuteDequeueMessage(ref queuedEmail);

                try
                {
                    EmailSender.SendEmail(settings, queuedEmail);
                    MailQueueEvents.ExecuteSentMessage(ref queuedEmail);

                    // An email is deleted from the queue only after the send and the sent event
                    // both return without throwing.
                    EmailQueueProvider.Instance().DeleteQueuedEmail(key);
                    sentEmailIds.Add(key);
                }
                catch (Exception e)
                {
                    MailQueueEvents.ExecuteFailMessage(ref queuedEmail);

                    failedEmailIds.Add(key);

                    // A failure is logged and the loop goes on, so one bad email does not stop the
                    // batch.
                    LogException(e);
                }

                // This counts failed attempts too, so MessagesPerRun limits attempts. For example,
                // with MessagesPerRun 5 and 2 failures, the run ends after 3 sent and 2 failed.
                messagesSent++;

                if (settings.MessagesPerRun > 0 && messagesSent >= settings.MessagesPerRun)
                    break;
            }

            if (failedEmailIds.Count > 0)
            {
                //Up the retry count for the failed emails
                EmailQueueProvider.Instance().QueueSendingFailure(failedEmailIds, FailedEmailMaxRetryCount, FailedEmailRetryInterval);
            }
            // The run is logged only when at least one email was attempted.
            if (messagesSent > 0 || failedEmailIds.Count > 0)
            {
                LogSuccessfulRun(sentEmailIds.Count, failedEmailIds.Count);
            }
        }
    }
}
