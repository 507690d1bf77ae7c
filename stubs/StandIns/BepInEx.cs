// Stand-in for BepInEx, the game's mod loader, which no registry here serves. Written from what the
// mod menu calls: the paths, the log sources, the plugin attribute, the preloader's patcher run, the
// plugin base class with its config file, and the chainloader that loads the plugins.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using Mono.Cecil;
using UnityEngine;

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
        /// <summary>
        /// The version argument is dropped in this stub. The real attribute parses it and keeps it
        /// as a Version property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = Logging.Logger.CreateLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected Logging.ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>Reads "Key = Value" lines under "[Section]" headers; lines starting with # are comments.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public ConfigFile(string path)
        {
            if (!File.Exists(path))
                return;
            var section = string.Empty;
            foreach (var line in File.ReadAllLines(path).Select(line => line.Trim()))
            {
                var equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2).Trim();
                else if (equals > 0 && !line.StartsWith("#"))
                    values[section + "\n" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        /// <summary>
        /// Here Bind ignores the description and never writes the file. The real ConfigFile records
        /// each bound entry and saves it with its default.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (!values.TryGetValue(section + "\n" + key, out var text))
                return new ConfigEntry<T>(defaultValue);
            object value = typeof(T) == typeof(KeyboardShortcut)
                ? new KeyboardShortcut((KeyCode)Enum.Parse(typeof(KeyCode), text, true))
                : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            return new ConfigEntry<T>((T)value);
        }
    }

    public sealed class ConfigEntry<T>
    {
        internal ConfigEntry(T value) { Value = value; }
        /// <summary>
        /// Value is read-only in this stub. The real ConfigEntry has a setter.
        /// </summary>
        public T Value { get; }
    }

    public struct KeyboardShortcut
    {
        public KeyboardShortcut(KeyCode mainKey) { MainKey = mainKey; }
        public KeyCode MainKey { get; }
        /// <summary>
        /// Only the main key is checked. The real shortcut can also require modifier keys.
        /// </summary>
        public bool IsDown() => Input.GetKeyDown(MainKey);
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
        /// <summary>
        /// Writes straight to the console. The real log source hands messages to BepInEx's log
        /// listeners.
        /// </summary>
        private void Log(string level, object data) => Console.WriteLine("[" + level + ": " + SourceName + "] " + data);
    }
}

namespace BepInEx.Bootstrap
{
    public sealed class PluginInfo
    {
        public string Location { get; internal set; }
    }

    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        /// <summary>
        /// Loads each active DLL under BepInEx/plugins and creates each [BepInPlugin] class in it on
        /// the manager object, recorded under its GUID with the file's path.
        /// </summary>
        public static void Start()
        {
            PluginInfos.Clear();
            ManagerObject = new GameObject("BepInEx_Manager");
            foreach (var file in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories))
            {
                Type[] types;
                try
                {
                    types = Assembly.LoadFrom(file).GetTypes();
                }
                catch (BadImageFormatException)
                {
                    continue;
                }
                foreach (var type in types.Where(type => type.IsSubclassOf(typeof(BaseUnityPlugin))))
                {
                    var metadata = type.GetCustomAttribute<BepInPlugin>();
                    if (metadata == null)
                        continue;
                    PluginInfos[metadata.GUID] = new PluginInfo { Location = file };
                    ManagerObject.AddComponent(type);
                }
            }
        }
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
