/*
 * SOAP web service through which clients fetch the site configuration, submit messages, and upload
 * or fail attachments. Every web method first checks the security token XML with
 * SecurityTokenIsValid, which deserializes the token and lets subscribed handlers decide, and
 * returns a serialized error when the check fails. Otherwise the method deserializes its input,
 * fires the matching MailRoomEvents step and returns the serialized result, handle or
 * configuration as a string.
 */
using System;
using System.Web;
using System.Web.SessionState;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Collections;
using System.Security.Principal;
using System.Net.Mail;
using System.Web.Services;
using Valbeto.Common;
using Valbeto.MailGateway.Common.Components;
using System.IO;

namespace Valbeto.MailGateway.Common.MailRoom
{
	[WebService(Namespace = "http://tempuri.org/")]
	[WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
	public class MailDrop : WebService
	{
		[WebMethod]
		public string GetSiteConfiguration(string securityTokenXml)
		{
			ProcessingResult result = new ProcessingResult();
			if (!SecurityTokenIsValid(securityTokenXml, ref result))
			{
				return Serializer.ConvertToString(result);
			}

			SiteConfiguration config = new SiteConfiguration();
			// Handlers fill in the configuration; their result is not returned, because the
			// response is the configuration itself.
			MailRoomEvents.ExecuteConfigurationRequest(ref config, ref result, ObjectState.Create);
			// Counts the addresses that the address-list handlers supply in a separate request.
			config.MailingListCount = ValidRecipients().Count;

			return Serializer.ConvertToString(config);
		}

		[WebMethod]
		public string ProcessMessage(string messageXml, string securityTokenXml)
		{
			ProcessingResult result = new ProcessingResult();
			if (!SecurityTokenIsValid(securityTokenXml, ref result))
			{
				return Serializer.ConvertToString(result);
			}

			try
			{
				// Deserialized as MailMessageXml, then handed to the handlers as a MailMessage.
				MailMessage message = Serializer.ConvertToObject(messageXml, typeof(MailMessageXml)) as MailMessage;

				// The three steps run in order on the same message and result; an exception in any
				// step skips the ones after it, and the catch replaces result with an error.
				MailRoomEvents.ExecutePreProcessMessage(ref message, ref result, ObjectState.Create);
				MailRoomEvents.ExecuteProcessMessage(ref message, ref result, ObjectState.Create);
				MailRoomEvents.ExecutePostProcessMessage(ref message, ref result, ObjectState.Create);
			}
			catch (Exception ex)
			{
				result = new ProcessingResult(ex, "Error in ProcessMessage");
			}

			return Serializer.ConvertToString(result);
		}

		/// <summary>
		/// Asks the address-list handlers for addresses using a fresh result that is then thrown
		/// away, and converts the collection to a list of strings.
		/// </summary>
		private System.Collections.Generic.IList<string> ValidRecipients()
		{
			ProcessingResult result = new ProcessingResult();
			MailAddressCollection collection = new MailAddressCollection();
			MailRoomEvents.ExecuteHandleAddressListRequest(ref collection, ref result, ObjectState.List);

			return MailAddressXml.GetAddresses(collection);
		}

		// Validates whether the security token sent to use by the MailDrop is a valid Security Token.
		public bool SecurityTokenIsValid(string securityTokenXml, ref ProcessingResult result)
		{
			// Null or empty token text fails at once, without calling any handler.
			if (string.IsNullOrEmpty(securityTokenXml))
			{
				result = new ProcessingResult(new Exception("Invlaid security token"), "The provided security token was null or empty");
			}
			else
			{
				SecurityToken token = null;
				try
				{
					// A deserialization error is caught and recorded in result; token then stays
					// null, so the validation handlers are skipped.
					token = (SecurityToken)Serializer.ConvertToObject(securityTokenXml, typeof(SecurityToken));
				}
				catch (Exception ex)
				{
					result = new ProcessingResult(ex, "Error converting the security token XML to an object");
				}

				if(token != null) MailRoomEvents.ExecuteSecurityTokenValidate(token, ref result, ObjectState.List);
			}

			// Validity is whatever Processed holds after these steps, so for a well-formed token
			// the handlers decide the answer.
			return result.Processed;
		}

		[WebMethod]
		public string PutFile(string messageAttachmentXml, string securityTokenXml)
		{
			MessageAttachmentHandle handle = new MessageAttachmentHandle();
			ProcessingResult result = new ProcessingResult();

			if (!SecurityTokenIsValid(securityTokenXml, ref result))
			{
				// Unlike the other methods, this one reports the failure as a serialized handle
				// rather than the token result.
				return Serializer.ConvertToString(new MessageAttachmentHandle(new Exception("Error validating security token")));
			}

			// Deserialized outside the try, so malformed attachment XML throws out of the web
			// method instead of becoming an error handle.
			MessageAttachment attachment = (MessageAttachment)Serializer.ConvertToObject(messageAttachmentXml, typeof(MessageAttachment));
			
			//let the MailRoom handle it
			try
			{
				// The handlers set the handle passed by ref, and that handle is what the client
				// receives.
				MailRoomEvents.ExecuteHandleAttachment(ref attachment, ref handle, ObjectState.Create);
			}
			catch (Exception ex)
			{
				handle = new MessageAttachmentHandle(ex, "Processing the attachment failed in the MailRoom");
			}

			return Serializer.ConvertToString(handle);
		}

		[WebMethod]
		public string FailFile(string messageAttachmentHandleXml, string securityTokenXml)
		{
			ProcessingResult result = new ProcessingResult();
			if (!SecurityTokenIsValid(securityTokenXml, ref result))
			{
				return Serializer.ConvertToString(result);
			}

			// Also outside the try, so malformed handle XML throws out of the method.
			MessageAttachmentHandle handle = (MessageAttachmentHandle)Serializer.ConvertToObject(messageAttachmentHandleXml, typeof(MessageAttachmentHandle));

			//let the MailRoom handle it
			try
			{
				// Handlers report the removal through result, which the catch replaces with an
				// error if any handler throws.
				MailRoomEvents.ExecuteHandleRemoveAttachment(handle, ref result, ObjectState.Delete);
			}
			catch (Exception ex)
			{
				result = new ProcessingResult(ex, "Processing the attachment failed in the MailRoom");
			}

			return Serializer.ConvertToString(result);
		}

	}

}
