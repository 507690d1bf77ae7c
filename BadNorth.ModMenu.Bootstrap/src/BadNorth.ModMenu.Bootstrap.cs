/*
 * Builds a catalogue of local BepInEx plugin assemblies and applies a saved on/off choice to them
 * by renaming files. The class has the BepInEx preloader patcher shape but patches nothing; all
 * its work happens in Finish. Finish walks the plugin folder, pairs each ".dll" with its
 * ".dll.disabled" twin, and reads BepInPlugin attributes with Mono.Cecil. It then renames files to
 * match the selection that PluginSelection reads, and only then publishes Plugins and sets
 * CatalogueReady. PluginSelection stores that choice as one "+key" or "-key" line per plugin,
 * keyed by relative path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;
using BepInEx;
using BepInEx.Logging;

namespace BadNorth.ModMenu {
    public static class ModMenuBootstrap {
        public const string MenuId = "local.badnorth.mod-menu";
        private const string DisabledSuffix = ".disabled";
        private const string SaveCompatibilityId = "local.badnorth.save-compatibility";
        private static ManualLogSource log;

        public static IEnumerable<LocalMod> Plugins { get; private set; } = new LocalMod[0];
        public static bool CatalogueReady { get; private set; }

        /// <summary>
        /// The list is empty, so no game assembly is handed to Patch.
        /// </summary>
        public static IEnumerable<string> TargetDLLs { get { return new string[0]; } }

        public static void Patch(AssemblyDefinition assembly) {
        }

        public static void Finish() {
            log = BepInEx.Logging.Logger.CreateLogSource("Bad North Mod Menu");
            try {
                // Trimming and then re-adding the separator makes the prefix end in exactly one
                // separator, so the StartsWith check during the walk cannot match a sibling folder
                // such as "plugins2".
                var root = Path.GetFullPath(Paths.PluginPath).TrimEnd(Path.DirectorySeparatorChar);
                var prefix = root + Path.DirectorySeparatorChar;
                if (!Directory.Exists(prefix)) return;
                if (IsLink(File.GetAttributes(prefix))) {
                    log.LogWarning("Skipping plugin selection because the plugin directory is a link.");
                    return;
                }
                var selection = PluginSelection.Read();
                var mods = FindMods(prefix).OrderBy(mod => mod.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
                // Renames happen before publishing, so each published IsEnabled reflects the files
                // as they are after this launch's changes.
                foreach (var mod in mods) ApplySelection(mod, selection);
                Plugins = mods;
                CatalogueReady = true;
                log.LogInfo("Local plugin catalogue ready: " + mods.Length + " files.");
            } catch (Exception error) {
                log.LogError("Could not prepare the plugin selection: " + error);
            }
        }

        private static bool IsLink(FileAttributes attributes) {
            return (attributes & FileAttributes.ReparsePoint) != 0;
        }

        /// <summary>
        /// Depth-first walk with an explicit stack that skips reparse points and any entry whose
        /// path does not start with the root prefix. It yields both enabled and disabled assembly
        /// names.
        /// </summary>
        private static IEnumerable<string> EnumeratePluginFiles(string root) {
            var directories = new Stack<string>();
            directories.Push(root);
            while (directories.Count > 0) {
                var entries = Directory.GetFileSystemEntries(directories.Pop());
                for (var index = 0; index < entries.Length; index++) {
                    var entry = entries[index];
                    var attributes = File.GetAttributes(entry);
                    if (IsLink(attributes) || !entry.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;
                    if ((attributes & FileAttributes.Directory) != 0) {
                        directories.Push(entry);
                    } else if (entry.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) || entry.EndsWith(".dll.disabled", StringComparison.OrdinalIgnoreCase)) {
                        yield return entry;
                    }
                }
            }
        }

        /// <summary>
        /// Maps each active path to one file. For "A.dll.disabled" the key is "A.dll". When both
        /// files exist, the enabled one wins whichever comes first, because a disabled path never
        /// overwrites an existing key.
        /// </summary>
        private static IEnumerable<LocalMod> FindMods(string root) {
            var paths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var path in EnumeratePluginFiles(root)) {
                var disabled = path.EndsWith(DisabledSuffix, StringComparison.OrdinalIgnoreCase);
                var active = disabled ? path.Substring(0, path.Length - DisabledSuffix.Length) : path;
                if (!disabled || !paths.ContainsKey(active)) paths[active] = path;
            }
            foreach (var entry in paths) {
                var mod = ReadMod(root, entry.Key, entry.Value);
                if (mod != null) yield return mod;
            }
        }

        /// <summary>
        /// Returns null for files with no BepInPlugin attribute on a module type. It reads
        /// constructor arguments 0, 1 and 2 as id, name and version.
        /// </summary>
        private static LocalMod ReadMod(string root, string activePath, string file) {
            try {
                using (var module = ModuleDefinition.ReadModule(file)) {
                    var plugins = module.Types.SelectMany(type => type.CustomAttributes)
                        .Where(attribute => attribute.AttributeType.FullName == "BepInEx.BepInPlugin").ToArray();
                    if (plugins.Length == 0) return null;
                    // The root already ends with a separator, so "...\plugins\Sub\A.dll" becomes
                    // the key "Sub/A.dll".
                    var relativePath = activePath.Substring(root.Length).Replace(Path.DirectorySeparatorChar, '/');
                    var ids = plugins.Select(attribute => (string)attribute.ConstructorArguments[0].Value).ToArray();
                    // Several plugins in one file are shown as "Name1 Ver1 / Name2 Ver2".
                    var name = string.Join(" / ", plugins.Select(
                        attribute => attribute.ConstructorArguments[1].Value + " " + attribute.ConstructorArguments[2].Value).ToArray());
                    return new LocalMod(relativePath, activePath, name,
                        ids.Contains(MenuId),
                        ids.Contains(SaveCompatibilityId),
                        !file.EndsWith(DisabledSuffix, StringComparison.OrdinalIgnoreCase),
                        File.Exists(activePath) && File.Exists(activePath + DisabledSuffix));
                }
            } catch (BadImageFormatException) {
                return null;
            } catch (Exception error) {
                log.LogWarning("Could not inspect " + Path.GetFileName(file) + ": " + error.Message);
                return null;
            }
        }

        /// <summary>
        /// Leaves the mod unchanged when both file variants exist, when the selection has no entry,
        /// when the state already matches, or when it is the menu itself, so the menu cannot
        /// disable itself.
        /// </summary>
        private static void ApplySelection(LocalMod mod, Dictionary<string, bool> selection) {
            bool enabled;
            if (mod.ConflictingFiles || !selection.TryGetValue(mod.Key, out enabled) || mod.IsEnabled == enabled || mod.IsMenu) return;
            var disabledPath = mod.ActivePath + DisabledSuffix;
            // Example: the entry "-Sub/A.dll" with A.dll enabled moves A.dll to A.dll.disabled.
            var sourcePath = enabled ? disabledPath : mod.ActivePath;
            var targetPath = enabled ? mod.ActivePath : disabledPath;
            try {
                File.Move(sourcePath, targetPath);
                mod.IsEnabled = enabled;
                log.LogInfo((enabled ? "Enabled for this launch: " : "Disabled for this launch: ") + mod.Key);
            } catch (Exception error) {
                // IsEnabled keeps its old value, so it still describes the file on disk.
                mod.ChangeFailed = true;
                log.LogWarning("Could not change " + mod.Key + ": " + error.Message);
            }
        }
    }

    /// <summary>
    /// One plugin assembly as found at startup. Key is the same relative path that PluginSelection
    /// stores.
    /// </summary>
    public sealed class LocalMod {
        internal LocalMod(string key, string activePath, string name, bool isMenu, bool isSaveCompatibility,
                          bool isEnabled, bool conflictingFiles) {
            Key = key; ActivePath = activePath; Name = name; IsMenu = isMenu;
            IsSaveCompatibility = isSaveCompatibility; IsEnabled = isEnabled; ConflictingFiles = conflictingFiles;
        }
        public string Key { get; }
        public string ActivePath { get; }
        public string Name { get; }
        public bool IsMenu { get; }
        public bool IsSaveCompatibility { get; }
        public bool IsEnabled { get; internal set; }
        public bool ConflictingFiles { get; }
        public bool ChangeFailed { get; internal set; }
    }

    public static class PluginSelection {
        private static string SelectionPath { get { return Path.Combine(Paths.ConfigPath, ModMenuBootstrap.MenuId + ".selection.txt"); } }

        /// <summary>
        /// A missing file gives an empty selection. Lines shorter than two characters or without a
        /// leading '+' or '-' are skipped, and a later duplicate key, compared case-insensitively,
        /// overwrites an earlier one.
        /// </summary>
        public static Dictionary<string, bool> Read() {
            var selection = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(SelectionPath)) return selection;
            foreach (var line in File.ReadAllLines(SelectionPath)) {
                if (line.Length < 2 || (line[0] != '+' && line[0] != '-')) continue;
                selection[line.Substring(1)] = line[0] == '+';
            }
            return selection;
        }

        /// <summary>
        /// Writes a sorted "+key"/"-key" file that Read can load back. The text goes to a uniquely
        /// named temporary file that then replaces or becomes the real file, so the selection is
        /// swapped in whole rather than written in place.
        /// </summary>
        public static void Save(Dictionary<string, bool> selection) {
            var path = SelectionPath;
            var pendingPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                var lines = selection.OrderBy(entry => entry.Key, StringComparer.OrdinalIgnoreCase)
                                     .Select(entry => (entry.Value ? "+" : "-") + entry.Key).ToArray();
                File.WriteAllLines(pendingPath, lines);
                if (File.Exists(path)) File.Replace(pendingPath, path, null);
                else File.Move(pendingPath, path);
            } finally {
                // Removes the temporary file if the replace or move failed and left it behind.
                if (File.Exists(pendingPath)) File.Delete(pendingPath);
            }
        }
    }
}
