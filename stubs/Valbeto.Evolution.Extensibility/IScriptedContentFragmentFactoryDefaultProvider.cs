// Stand-in for the Valbeto Evolution platform's plug-in API: the host program is not rebuilt,
// only the members that this project's plug-ins implement.
using System;

namespace Valbeto.Evolution.Extensibility.UI.Version1
{
	public interface IScriptedContentFragmentFactoryDefaultProvider
	{
		Guid ScriptedContentFragmentFactoryDefaultIdentifier { get; }
	}
}
