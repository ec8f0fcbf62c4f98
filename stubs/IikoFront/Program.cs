// Stand-in for the iikoFront host program: it does the host's part of loading a plug-in and no more.
// It loads the assemblies of the plug-in's folder, finds the IFrontPlugin class, reads its [PluginLicenseModuleId]
// and asks the licence service, which here always refuses: the plug-in is then not started.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;

namespace IikoFront
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1 || !Directory.Exists(args[0]))
            {
                Console.Error.WriteLine("usage: IikoFront.exe <plug-in folder>");
                return 2;
            }

            foreach (var line in Load(args[0]))
            {
                Console.WriteLine(line);
            }

            return 0;
        }

        /// <summary>Loads each plug-in class of the folder behind the licence check; returns what happened to each.</summary>
        public static IReadOnlyList<string> Load(string pluginFolder)
        {
            var report = new List<string>();
            foreach (var file in Directory.GetFiles(pluginFolder, "*.dll"))
            {
                Type[] types;
                try
                {
                    types = Assembly.LoadFrom(file).GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types.Where(x => x != null).ToArray();
                }
                catch (BadImageFormatException)
                {
                    continue;
                }

                foreach (var type in types.Where(IsPlugin))
                {
                    var moduleId = type.GetCustomAttribute<PluginLicenseModuleIdAttribute>()?.ModuleId;
                    if (moduleId == null || !LicenseService.IsModuleLicensed(moduleId.Value))
                    {
                        report.Add($"Licence for module {moduleId} was refused: plug-in {type.FullName} is not started.");
                        continue;
                    }

                    Activator.CreateInstance(type);
                    report.Add($"Plug-in {type.FullName} started.");
                }
            }

            return report;
        }

        private static bool IsPlugin(Type type)
        {
            try
            {
                return !type.IsAbstract && typeof(IFrontPlugin).IsAssignableFrom(type);
            }
            catch (TypeLoadException)
            {
                return false;
            }
        }
    }

    /// <summary>Stand-in for iiko's licence server: it always refuses.</summary>
    public static class LicenseService
    {
        public static bool IsModuleLicensed(int moduleId) => false;
    }
}
