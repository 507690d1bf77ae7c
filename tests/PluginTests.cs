using System.Linq;
using Xunit;

public class PluginTests
{
    private const string DialogMessage = "保存后重启游戏，开关才会生效。";

    [Fact]
    public void ButtonIsAddedOnceAfterSettingsAndOpensTheDialog()
    {
        GameFolder.Create();
        var game = GameFolder.Launch();
        // The first frame lets the plugin add its button. The second frame shows that the button
        // is not added again.
        game.Frame("");
        Assert.StartsWith("Main Menu: Play | Settings | 模组 | Quit\n", game.Frame(""));

        var menu = game.ShowMainMenu();
        game.Frame("");
        Assert.Equal(new[] { "Play", "Settings", "模组", "Quit" }, menu.GetComponentsInChildren<ButtonWidget>(false).Select(button => button.label));
        Assert.Equal("Local Mods", menu.GetComponentsInChildren<ButtonWidget>(false)[2].gameObject.name);
        Assert.Contains(DialogMessage, game.Frame("click 模组"));
    }

    [Fact]
    public void ShortcutOpensAndClosesTheDialogOnlyOnTheMainMenu()
    {
        GameFolder.Create();
        var game = GameFolder.Launch();
        Assert.Contains(DialogMessage, game.Frame("F10"));
        Assert.DoesNotContain(DialogMessage, game.Frame("F10"));

        // Once Settings is the active menu, F10 must not open the dialog.
        game.UI.activeMenu = game.Settings;
        Assert.DoesNotContain(DialogMessage, game.Frame("F10"));
    }
}
