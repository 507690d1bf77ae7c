// The stand-in game's scene and frames: a UI manager whose active menu is the main menu, the settings
// menu, the shared modal, and one frame per line of the player's input, after which the screen is printed as text.
using System;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Preloader;
using RTM.UISystem;
using UnityEngine;
using UnityEngine.UI;
using Voxels.TowerDefense.UI;

public sealed class Game
{
    public UIManager UI { get; private set; }
    public UserSettingsMenu Settings { get; private set; }

    /// <summary>Runs the preloader's part and the chainloader's on the game folder, then builds the scene.</summary>
    public static Game Launch(string folder)
    {
        Paths.GameRootPath = Path.GetFullPath(folder);
        Preloader.Run();
        Chainloader.Start();
        var game = new Game
        {
            UI = new GameObject("UI Manager", typeof(UIManager)).GetComponent<UIManager>(),
            Settings = new GameObject("Settings", typeof(RectTransform), typeof(UserSettingsMenu)).GetComponent<UserSettingsMenu>(),
        };
        new GameObject("Modal Overlay", typeof(RectTransform), typeof(ModalOverlay));
        game.ShowMainMenu();
        return game;
    }

    /// <summary>Makes a new main menu with its buttons the active menu.</summary>
    public MainMenu ShowMainMenu()
    {
        var menu = new GameObject("Main Menu", typeof(RectTransform), typeof(MainMenu)).GetComponent<MainMenu>();
        menu.AddButton("UI/MAIN_MENU/PLAY", () => true).SetNonLocalizedLabel("Play");
        menu.AddButton("UI/COMMON/SETTINGS", () => true).SetNonLocalizedLabel("Settings");
        menu.AddButton("UI/MAIN_MENU/QUIT", () => true).SetNonLocalizedLabel("Quit");
        UI.activeMenu = menu;
        return menu;
    }

    /// <summary>
    /// One frame: the line presses a key ("F10"), clicks a visible button by its label ("click 模组")
    /// or flips the N-th row of the open modal ("click 2"); then the plugins' Update runs.
    /// </summary>
    public string Frame(string line)
    {
        line = line.Trim();
        if (line.StartsWith("click "))
            Click(line.Substring(6).Trim());
        else if (Enum.TryParse(line, true, out KeyCode key))
            Input.Press(key);
        Chainloader.ManagerObject.SendMessage("Update");
        Input.EndFrame();
        return Screen();
    }

    private void Click(string label)
    {
        var modal = ModalOverlay.GetInstance();
        var screen = modal.isOpen ? (Component)modal : UI.activeMenu;
        if (modal.isOpen && int.TryParse(label, out var row))
            modal.GetComponentsInChildren<MultiSelectWidget>(false).ElementAtOrDefault(row - 1)?.Click();
        else
            screen.GetComponentsInChildren<ButtonWidget>(false).FirstOrDefault(button => button.label == label)?.Click();
    }

    /// <summary>The active menu's buttons, then the open modal's texts, numbered rows and buttons.</summary>
    public string Screen()
    {
        var screen = new StringBuilder(UI.activeMenu.name + ": ");
        screen.AppendLine(string.Join(" | ", UI.activeMenu.GetComponentsInChildren<ButtonWidget>(false).Select(button => button.label)));
        var modal = ModalOverlay.GetInstance();
        if (!modal.isOpen)
            return screen.ToString();
        var row = 0;
        foreach (var part in modal.GetComponentsInChildren<Component>(false))
        {
            if (part is Text text && text.text.Length > 0)
                screen.AppendLine("  " + text.text);
            else if (part is MultiSelectWidget widget)
                screen.AppendLine("  " + ++row + ". " + widget.label + " [" + widget.options[widget.value] + "]" + (widget.disabled ? " (disabled)" : ""));
            else if (part is ButtonWidget button)
                screen.AppendLine("  [" + button.label + "]");
        }
        return screen.ToString();
    }
}
