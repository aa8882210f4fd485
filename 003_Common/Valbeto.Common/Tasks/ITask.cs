using System.Xml;

namespace Valbeto.Tasks
{
	/// <summary>
	/// A task that the host's task runner runs with its configuration node.
	/// </summary>
	public interface ITask
	{
		void Execute(XmlNode node);
	}
}
