// Stand-in for BepInEx, the game's mod loader, which no registry here serves. Written from what the
// mod menu calls: the paths, the log sources, the plugin attribute and the preloader's patcher run.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Mono.Cecil;

namespace BepInEx
{
    public static class Paths
    {
        /// <summary>The game folder; the start sets it.</summary>
        public static string GameRootPath { get; set; }
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PatcherPluginPath => Path.Combine(BepInExRootPath, "patchers");
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }
}

namespace BepInEx.Logging
{
    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        private void Log(string level, object data) => Console.WriteLine("[" + level + ": " + SourceName + "] " + data);
    }
}

namespace BepInEx.Preloader
{
    public static class Preloader
    {
        /// <summary>
        /// Runs each patcher in BepInEx/patchers: a public static class with TargetDLLs and
        /// Patch(AssemblyDefinition) gets Patch for each game assembly it names, then Finish.
        /// </summary>
        public static void Run()
        {
            Directory.CreateDirectory(Paths.ConfigPath);
            if (!Directory.Exists(Paths.PatcherPluginPath))
                return;
            foreach (var file in Directory.GetFiles(Paths.PatcherPluginPath, "*.dll"))
            {
                foreach (var type in Assembly.LoadFrom(file).GetExportedTypes().Where(type => type.IsAbstract && type.IsSealed))
                {
                    var targets = type.GetProperty("TargetDLLs")?.GetValue(null) as IEnumerable<string>;
                    var patch = type.GetMethod("Patch", new[] { typeof(AssemblyDefinition) });
                    if (targets == null || patch == null)
                        continue;
                    foreach (var target in targets)
                        using (var assembly = AssemblyDefinition.ReadAssembly(Path.Combine(AppContext.BaseDirectory, target)))
                            patch.Invoke(null, new object[] { assembly });
                    type.GetMethod("Finish", Type.EmptyTypes)?.Invoke(null, null);
                }
            }
        }
    }
}
