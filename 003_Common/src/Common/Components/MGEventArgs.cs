/*
 * Carries an ObjectState (create, list or delete) to mail-room event handlers such as those in
 * SiteMailRoomModule.
 */
using System;

namespace Valbeto.MailGateway.Common.Components
{
	public enum ObjectState { Create = 1, List = 2, Delete = 3 }

	public class MGEventArgs : EventArgs
	{
		private readonly ObjectState _state;

		public MGEventArgs(ObjectState state)
		{
			_state = state;
		}

		public ObjectState State
		{
			get { return _state; }
		}
	}
}
