/*
 * Loads the components assembly by name, finds its one concrete class implementing IPlugin, then
 * creates and initializes it. It then checks the name, description and scripted-fragment
 * identifier that a host reads from the plug-in.
 */
using System;
using System.Linq;
using System.Reflection;
using Valbeto.Evolution.Extensibility.UI.Version1;
using Valbeto.Evolution.Extensibility.Version1;
using Xunit;

namespace Backend.Tests
{
	public class EvolutionPluginTests
	{
		[Fact]
		public void HostLoadsPluginAndReadsItsIdentity()
		{
			Assembly assembly = Assembly.Load("Valbeto.Evolution.Components");
			// Single throws unless exactly one class in the assembly implements IPlugin, so a
			// second plug-in class there makes this test fail.
			Type type = assembly.GetTypes().Single(t => t.IsClass && typeof(IPlugin).IsAssignableFrom(t));

			IPlugin plugin = (IPlugin)Activator.CreateInstance(type);
			plugin.Initialize();

			Assert.Equal("Enterprise Theme Factory Default Scripted Widget Provider", plugin.Name);
			Assert.Equal("Provides access to Enterprise Theme variant factory default scripted widgets.", plugin.Description);
			Assert.Equal(new Guid("e7cfd0ef-f3d9-4eb6-b8b1-46843cda2762"), ((IScriptedContentFragmentFactoryDefaultProvider)plugin).ScriptedContentFragmentFactoryDefaultIdentifier);
		}
	}
}
