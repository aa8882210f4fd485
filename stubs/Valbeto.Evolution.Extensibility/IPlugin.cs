// Stand-in for the Valbeto Evolution platform's plug-in API: the host program is not rebuilt,
// only the members that this project's plug-ins implement.
namespace Valbeto.Evolution.Extensibility.Version1
{
	public interface IPlugin
	{
		string Name { get; }

		string Description { get; }

		void Initialize();
	}
}
