using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Valbeto.Common
{
	/// <summary>
	/// Creates an instance of every concrete class with a public parameterless constructor that implements a type,
	/// in the application's assemblies (in a web site, those of its bin folder).
	/// </summary>
	public class TypeFinder
	{
		public IList<object> FindType(Type type)
		{
			List<object> instances = new List<object>();

			foreach (Assembly assembly in GetAssemblies())
			{
				Type[] types;
				try
				{
					types = assembly.GetTypes();
				}
				catch (ReflectionTypeLoadException error)
				{
					types = error.Types.Where(t => t != null).ToArray();
				}
				catch (Exception)
				{
					continue;
				}

				foreach (Type candidate in types)
				{
					if (candidate.IsClass && !candidate.IsAbstract && type.IsAssignableFrom(candidate) && candidate.GetConstructor(Type.EmptyTypes) != null)
						instances.Add(Activator.CreateInstance(candidate));
				}
			}

			return instances;
		}

		private static IEnumerable<Assembly> GetAssemblies()
		{
			AppDomain domain = AppDomain.CurrentDomain;
			string folder = Path.Combine(domain.BaseDirectory, domain.RelativeSearchPath ?? string.Empty);
			Dictionary<string, Assembly> assemblies = new Dictionary<string, Assembly>();

			foreach (string file in Directory.GetFiles(folder, "*.dll").Concat(Directory.GetFiles(folder, "*.exe")))
			{
				try
				{
					Assembly assembly = Assembly.LoadFrom(file);
					assemblies[assembly.FullName] = assembly;
				}
				catch (Exception)
				{
					// not a .NET assembly, or one that can't be loaded here
				}
			}

			return assemblies.Values;
		}
	}
}
