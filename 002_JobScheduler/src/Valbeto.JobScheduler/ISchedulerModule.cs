/*
 * Contract for modules given ServiceEvents so they can subscribe to scheduler events.
 */
namespace Valbeto.JobScheduler
{
	public interface ISchedulerModule
	{
		void Init(ServiceEvents schedulerApplication);
	}
}
