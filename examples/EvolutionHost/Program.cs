/*
 * Takes assembly paths from the arguments, or falls back to Valbeto.Evolution.Components.dll
 * beside the executable. For each assembly in turn, it prints the plug-ins it finds, each after
 * Initialize has run on it. There is no exception handling, so any failure to load, list types,
 * construct or initialize ends the run, and later paths are not examined.
 */
using System;
using System.IO;
using System.Reflection;
using Valbeto.Evolution.Extensibility.UI.Version1;
using Valbeto.Evolution.Extensibility.Version1;

namespace EvolutionHost
{
	/// <summary>
	/// Does the Evolution host's part: loads plug-in assemblies, creates and initializes each IPlugin found there.
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			string[] paths = args.Length > 0 ? args : new[] { Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Valbeto.Evolution.Components.dll") };

			foreach (string path in paths)
			{
				// GetFullPath resolves a relative argument against the current directory, not the
				// executable's folder.
				Assembly assembly = Assembly.LoadFrom(Path.GetFullPath(path));
				Console.WriteLine("Assembly: " + assembly.FullName);

				foreach (Type type in assembly.GetTypes())
				{
					// Interfaces and abstract classes are skipped because they cannot be created.
					// Every class that matches needs a public parameterless constructor for
					// CreateInstance.
					if (!type.IsClass || type.IsAbstract || !typeof(IPlugin).IsAssignableFrom(type))
						continue;

					IPlugin plugin = (IPlugin)Activator.CreateInstance(type);
					plugin.Initialize();

					Console.WriteLine("  Plugin: " + type.FullName);
					// Name and Description are read only after Initialize has run.
					Console.WriteLine("    Name: " + plugin.Name);
					Console.WriteLine("    Description: " + plugin.Description);

					// This interface is optional, so only plug-ins that implement it print a
					// factory default identifier.
					IScriptedContentFragmentFactoryDefaultProvider provider = plugin as IScriptedContentFragmentFactoryDefaultProvider;
					if (provider != null)
						Console.WriteLine("    Factory default identifier: " + provider.ScriptedContentFragmentFactoryDefaultIdentifier);
				}
			}

			return 0;
		}
	}
}
