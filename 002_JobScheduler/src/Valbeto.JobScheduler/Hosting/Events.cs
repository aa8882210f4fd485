namespace Valbeto.JobScheduler.Hosting
{
	/// <summary> 
	/// Represents a method that handles the events raised by an application <see cref="RuntimeHost"/>.
	/// </summary> 
	/// <param name="context">The context for the event source.</param> 
	public delegate void RuntimeEventHandler(RuntimeContext context);
}
