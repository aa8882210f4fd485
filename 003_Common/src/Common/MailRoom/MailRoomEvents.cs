/*
 * Gives a static entry point for each mail-room step. Each one forwards its arguments unchanged to
 * the MailRoomApplication that Instance() returns, whose events modules subscribe to, as
 * SiteMailRoomModule.Init shows. Because most objects go by ref, a handler that replaces the
 * message, configuration, attachment, handle, address list or result is seen by the caller after
 * the call.
 */
using System.Net.Mail;
using Valbeto.MailGateway.Common.Components;

namespace Valbeto.MailGateway.Common.MailRoom
{
	public class MailRoomEvents
	{
		/// <summary>
		/// The private constructor prevents instances, so only the static forwarders can be used.
		/// </summary>
		private MailRoomEvents()
		{}

		#region Events and Event Execution
		/// <summary>
		/// The token is not passed by ref, so handlers can only judge it; they report through the
		/// result.
		/// </summary>
		public static void ExecuteSecurityTokenValidate(SecurityToken token, ref ProcessingResult result, ObjectState state)
		{
			MailRoomApplication.Instance().ExecuteSecurityTokenValidate(token, ref result, state);
		}
		public static void ExecuteConfigurationRequest(ref SiteConfiguration config, ref ProcessingResult result, ObjectState state)
		{
			MailRoomApplication.Instance().ExecuteConfigurationRequest(ref config, ref result, state);
		}
		public static void ExecutePreProcessMessage(ref MailMessage message, ref ProcessingResult result, ObjectState state)
		{
			MailRoomApplication.Instance().ExecutePreProcessMessage(ref message, ref result, state);
		}
		public static void ExecuteProcessMessage(ref MailMessage message, ref ProcessingResult result, ObjectState state)
		{
			MailRoomApplication.Instance().ExecuteProcessMessage(ref message, ref result, state);
		}
		public static void ExecutePostProcessMessage(ref MailMessage message, ref ProcessingResult result, ObjectState state)
		{
			MailRoomApplication.Instance().ExecutePostProcessMessage(ref message, ref result, state);
		}
		/// <summary>
		/// There is no result parameter here: the outcome goes into the handle, through its Id or
		/// its Error.
		/// </summary>
		public static void ExecuteHandleAttachment(ref MessageAttachment attachment, ref MessageAttachmentHandle handle, ObjectState state)
		{
			MailRoomApplication.Instance().ExecuteHandleAttachment(ref attachment, ref handle, state);
		}
		/// <summary>
		/// Only the result can be replaced; the handle names the file to remove.
		/// </summary>
		public static void ExecuteHandleRemoveAttachment(MessageAttachmentHandle handle, ref ProcessingResult result, ObjectState state)
		{
			MailRoomApplication.Instance().ExecuteHandleRemoveAttachment(handle, ref result, state);
		}
		/// <summary>
		/// Handlers add to the collection or swap in a new one, as SiteMailRoomModule.ListAddresses
		/// does with Add.
		/// </summary>
		public static void ExecuteHandleAddressListRequest(ref MailAddressCollection addresses, ref ProcessingResult result, ObjectState state)
		{
			MailRoomApplication.Instance().ExecuteHandleAddressListRequest(ref addresses, ref result, state);
		}

		#endregion
	}
}
