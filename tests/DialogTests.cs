using System.IO;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;
using Voxels.TowerDefense.UI;
using Xunit;

public class DialogTests
{
    private const string Compatibility = "3. local.badnorth.save-compatibility 1.0（已加载）";
    private const string Notice = "关闭存档兼容补丁可能让旧档再次无法读取。";

    /// <summary>The menu, a save-compatibility plugin, a disabled plugin, and a conflicting pair saved as off.</summary>
    private static Game Launch()
    {
        GameFolder.Create();
        GameFolder.Plugin("Compat.dll", "local.badnorth.save-compatibility");
        GameFolder.Plugin("Other.dll.disabled", "other");
        GameFolder.Plugin("C.dll", "conflict");
        GameFolder.Plugin("C.dll.disabled", "conflict");
        File.WriteAllLines(GameFolder.SelectionPath, new[] { "-C.dll" });
        return GameFolder.Launch();
    }

    [Fact]
    public void DialogListsTheModsWithTheirStatesAndNextChoices()
    {
        // The menu row and the conflicting row are shown as disabled. Only rows 3 and 4 can be
        // toggled.
        Assert.Contains(string.Join("\n",
            "  模组",
            "  保存后重启游戏，开关才会生效。",
            "  1. Bad North Mod Menu 1.1.1（已加载） [On] (disabled)",
            "  2. conflict 1.0（文件冲突） [Off] (disabled)",
            "  " + Compatibility + " [On]",
            "  4. other 1.0（未加载） [Off]",
            "  [保存]"), Launch().Frame("F10"));
    }

    [Fact]
    public void ToggleChangesOnlyTheDraftAndTheNotice()
    {
        var game = Launch();
        game.Frame("F10");
        // Clicking row 3 flips only the draft. The save-compatibility notice appears above the
        // save button, and clicking again removes it.
        var flipped = game.Frame("click 3");
        Assert.Contains(Compatibility + " [Off]", flipped);
        Assert.Contains("[Off]\n  " + Notice + "\n  [保存]", flipped);
        Assert.DoesNotContain(Notice, game.Frame("click 3"));
        // Toggling never writes the selection file; only saving does.
        Assert.Equal(new[] { "-C.dll" }, File.ReadAllLines(GameFolder.SelectionPath));
    }

    [Fact]
    public void SaveWritesOnlyAChangeClosesAndRestoresTheMessageOrShowsTheFailure()
    {
        var game = Launch();
        game.Frame("F10");
        // Text index 1 is the overlay's message. The dialog borrows it, and it must be put back
        // after closing.
        var message = ModalOverlay.GetInstance().GetComponentsInChildren<Text>(true)[1];
        // With the file deleted and nothing changed, the save must close the dialog without
        // writing a file.
        File.Delete(GameFolder.SelectionPath);
        Assert.DoesNotContain("[保存]", game.Frame("click 保存"));
        Assert.False(File.Exists(GameFolder.SelectionPath));
        Assert.Equal(TextAnchor.UpperLeft, message.alignment);
        Assert.Null(message.GetComponent<LayoutElement>());
        Assert.Single(message.GetComponentsInChildren<RectTransform>(true));

        game.Frame("F10");
        game.Frame("click 3");
        game.Frame("click 保存");
        Assert.Equal(new[] { "-Compat.dll" }, File.ReadAllLines(GameFolder.SelectionPath));
        Assert.Contains(Compatibility + " [Off]", game.Frame("F10"));

        game.Frame("click 4");
        // Removing the config folder makes the write fail. The dialog then stays open and shows
        // the failure line above the save button.
        Directory.Delete(Paths.ConfigPath, true);
        Assert.Contains("  保存失败。请查看 BepInEx 日志。\n  [保存]", game.Frame("click 保存"));
    }

    [Fact]
    public void MissingTogglePrefabShowsTheErrorInsteadOfOpening()
    {
        var game = Launch();
        // With game.Settings destroyed, F10 shows the error with an OK button instead of the list,
        // and does so again on a second press.
        Object.Destroy(game.Settings);
        Assert.Contains("  模组\n  无法读取本地模组。请查看 BepInEx 日志。\n  [OK]", game.Frame("F10"));
        Assert.Contains("无法读取本地模组", game.Frame("F10"));
    }

    [Fact]
    public void FocusedRowScrollsIntoView()
    {
        var game = Launch();
        game.Frame("F10");
        var scroll = ModalOverlay.GetInstance().GetComponentInChildren<ScrollRect>(false);
        var row = scroll.content.GetComponentsInChildren<MultiSelectWidget>(false)[3];
        var rect = (RectTransform)row.transform;
        // The viewport is 400 high and the content 700, leaving 300 to scroll. Row 3 is 80 high
        // with its pivot at the top, placed at 500 down, so it spans 500–580. Its bottom sits at
        // 580−400=180 from the top, which gives 1−180/300=0.4.
        scroll.viewport.rect = new Rect(0, 0, 800, 400);
        scroll.content.rect = new Rect(0, 0, 800, 700);
        rect.rect = new Rect(0, 0, 800, 80);
        rect.pivot = new Vector2(0.5f, 1);
        rect.anchoredPosition = new Vector2(0, -500);
        row.SetFocus(true);
        Assert.Equal(0.4, scroll.verticalNormalizedPosition, 3);

        // The row now spans 100–180 and the view is scrolled to the bottom. Bringing its top into
        // view gives 1−100/300≈0.667.
        rect.anchoredPosition = new Vector2(0, -100);
        scroll.verticalNormalizedPosition = 0;
        row.SetFocus(true);
        Assert.Equal(2 / 3.0, scroll.verticalNormalizedPosition, 3);

        // The content is now shorter than the viewport, so nothing scrolls and the position stays
        // at 2/3.
        scroll.content.rect = new Rect(0, 0, 800, 300);
        row.SetFocus(true);
        Assert.Equal(2 / 3.0, scroll.verticalNormalizedPosition, 3);
    }
}
