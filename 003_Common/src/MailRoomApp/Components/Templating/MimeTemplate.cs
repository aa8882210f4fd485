/*
 * Builds a MIME message from an NVelocity template. The constructors fill the context with chalk
 * modules and the values to merge. Generate runs the template's modules around the template
 * evaluation and parses the output into a MimeMessage.
 */
using System;
using System.Web;
using System.Web.Caching;
using System.Collections.Generic;
using NVelocity;
using NVelocity.App;
using NVelocity.Runtime;
using aspNetMime;
using aspNetEmail;
using Valbeto.MailGateway.Common;
using Valbeto.MailGateway.Common.MailRoom;

namespace Valbeto.MailGateway.Templating
{
    /// <summary>
    /// Marked obsolete with error set to true, so any code that uses this class fails to compile.
    /// </summary>
    [Obsolete("This method is no longer supported.  Use Valbeto.Evolution.MailGateway.MailRoom.Templating.MimeTemplate.", true)]
    public class MimeTemplate : VelocityContext
    {
        /// <summary>
        /// Null until Generate has run; only code inside the assembly can set it.
        /// </summary>
        public aspNetMime.MimeMessage Message { get; internal set; }
        // The template to generate.
        string templateName;

        public MimeTemplate(string templateName)
        {
            this.templateName = templateName;

            // Initialize with the standard modules.
            Manager.AddChalkModules(this);
        }

        /// <summary>
        /// Copies each property of values into the context under the property's name and skips
        /// properties whose value is null; for example, new { To = addr, Name = null } adds only
        /// To.
        /// </summary>
        public MimeTemplate(string templateName, object values)
            : this(templateName)
        {
            if (values != null)
            {
                foreach (System.ComponentModel.PropertyDescriptor prop in System.ComponentModel.TypeDescriptor.GetProperties(values))
                {
                    object obj = prop.GetValue(values);
                    if (obj != null)
                    {
                        Add(prop.Name, obj);
                    }
                }
            }
        }

        public void Add(string key, object obj)
        {
            Put(key, obj);
        }

        /// <summary>
        /// Generates the MimeMessage using NVelocity.
        /// </summary>
        public void Generate()
        {
            // Every module for this template runs BeforeParse before evaluation and AfterParse
            // after Message is set, so AfterParse sees the parsed message.
            List<TemplateModule> modules = Manager.GetTemplateModules(templateName);
            modules.ForEach(module => module.BeforeParse(this));

            string rawMessage = TemplateEngine.Evaluate(templateName, this);
            Message = new aspNetMime.MimeMessage(rawMessage);

            modules.ForEach(module => module.AfterParse(this));
        }

        /// <summary>
        /// Generates the MimeMessage and queues it for delivery.
        /// </summary>
        public void GenerateAndQueue()
        {
            Generate();
            // Runs Generate first, then queues the text produced by ToString(true) with a second
            // argument of 1.
            EmailQueueProvider.Instance().QueueEmail(Message.ToString(true), 1);
        }
    }
}
