// Stand-in for the point-of-sale host's start of a plug-in: it loads the plug-in assembly, finds
// the class that implements IFrontPlugin, reads its licence module id and asks the licence service.
// Only a granted licence would let it create the plug-in; the licence stand-in never grants one.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;

namespace FrontHost
{
	public static class Program
	{
		public static int Main(string[] args) =>
			Start(Assembly.LoadFrom(args.Length > 0 ? args[0] : "Get.Plugin.AutoAddingPackaging.dll"), Console.Out);

		public static int Start(Assembly assembly, TextWriter output)
		{
			var pluginType = assembly.GetTypes().Single(t => typeof(IFrontPlugin).IsAssignableFrom(t) && !t.IsAbstract);
			var moduleId = pluginType.GetCustomAttribute<PluginLicenseModuleIdAttribute>().ModuleId;
			if (!LicenseService.IsModuleLicensed(moduleId))
			{
				output.WriteLine($"Licence refused for module {moduleId}: plug-in {pluginType.FullName} is not created.");
				return 1;
			}

			new InMemoryHost(Guid.NewGuid());
			Activator.CreateInstance(pluginType, true);
			return 0;
		}
	}
}
