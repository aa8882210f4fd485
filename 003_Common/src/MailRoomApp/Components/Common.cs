/*
 * Abstract base for mail applications; only subclasses can construct it.
 */
using System.Security.Principal;

namespace Valbeto.MailGateway.Common.Components
{
	public abstract class MailApplication
	{
		protected MailApplication()
		{
		}
	}

}
