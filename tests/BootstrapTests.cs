/*
 * These tests build a fresh temporary game folder and call Preloader.Run, which runs the mod
 * menu's patcher. They then check two things: the plugin catalogue that ModMenuBootstrap exposes
 * once Finish has run, and how the saved selection renames plugin files. The last test reads and
 * writes the selection file directly through PluginSelection.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BadNorth.ModMenu;
using BepInEx;
using BepInEx.Preloader;
using Xunit;

public class BootstrapTests
{
    [Fact]
    public void FinishCataloguesThePluginFiles()
    {
        GameFolder.Create();
        GameFolder.Plugin("Sub/B.dll", "local.badnorth.save-compatibility", "beta");
        GameFolder.Plugin("A.dll.disabled", "zeta");
        GameFolder.Plugin("Menu.dll", ModMenuBootstrap.MenuId);
        GameFolder.Plugin("C.dll", "gamma");
        GameFolder.Plugin("C.dll.disabled", "gamma");
        // Library.dll holds no plugin class and Native.dll is not a .NET file, so neither appears
        // in the expected catalogue.
        GameFolder.Plugin("Library.dll");
        File.WriteAllText(Path.Combine(Paths.PluginPath, "Native.dll"), "not a .NET file");

        Preloader.Run();

        Assert.True(ModMenuBootstrap.CatalogueReady);
        // Each row is Key|Name|IsMenu|IsSaveCompatibility|IsEnabled|ConflictingFiles. Rows are in
        // name order (gamma, the menu, the save-compatibility pair, zeta). The key drops
        // ".disabled", so A.dll.disabled becomes A.dll. Only C.dll, which has a disabled twin, is
        // marked as conflicting.
        Assert.Equal(new[]
        {
            "C.dll|gamma 1.0|False|False|True|True",
            "Menu.dll|local.badnorth.mod-menu 1.0|True|False|True|False",
            "Sub/B.dll|local.badnorth.save-compatibility 1.0 / beta 1.0|False|True|True|False",
            "A.dll|zeta 1.0|False|False|False|False",
        }, ModMenuBootstrap.Plugins.Select(mod => string.Join("|", mod.Key, mod.Name, mod.IsMenu, mod.IsSaveCompatibility, mod.IsEnabled, mod.ConflictingFiles)));
    }

    [Fact]
    public void FinishAppliesTheSavedSelection()
    {
        GameFolder.Create();
        GameFolder.Plugin("A.dll", "a");
        GameFolder.Plugin("B.dll.disabled", "b");
        GameFolder.Plugin("Menu.dll", ModMenuBootstrap.MenuId);
        GameFolder.Plugin("C.dll", "c");
        GameFolder.Plugin("C.dll.disabled", "c");
        // "-A.dll" disables A and "+B.dll" enables B. "-Menu.dll" is not applied to the menu
        // itself. "-C.dll" leaves both files of the conflicting pair in place.
        File.WriteAllLines(GameFolder.SelectionPath, new[] { "-A.dll", "+B.dll", "-Menu.dll", "-C.dll" });

        Preloader.Run();

        var files = Directory.GetFiles(Paths.PluginPath).Select(Path.GetFileName).OrderBy(file => file);
        Assert.Equal(new[] { "A.dll.disabled", "B.dll", "C.dll", "C.dll.disabled", "Menu.dll" }, files);
        // The catalogue order is a, b, c, then the menu by name, so only a ends up disabled.
        Assert.Equal(new[] { false, true, true, true }, ModMenuBootstrap.Plugins.Select(mod => mod.IsEnabled));
    }

    [Fact]
    public void SelectionReadsSignedLinesAndReadsBackWhatSaveWrote()
    {
        GameFolder.Create();
        // The keys are matched without regard to case. The unsigned "B.dll", the lone "+" and the
        // blank line are skipped, and the later "+b.dll" overrides "-B.dll". That leaves two
        // entries.
        File.WriteAllLines(GameFolder.SelectionPath, new[] { "+a.dll", "-B.dll", "B.dll", "+", "", "+b.dll" });
        var read = PluginSelection.Read();
        Assert.Equal(2, read.Count);
        Assert.True(read["A.dll"] && read["b.dll"]);

        var saved = new Dictionary<string, bool> { ["Sub/x.dll"] = false, ["y.dll"] = true };
        PluginSelection.Save(saved);
        // A Save followed by a Read gives back the same map, including a key with a subfolder.
        Assert.Equal(saved, PluginSelection.Read());
    }
}
