// Stand-in for the game's own UI classes, which are the game's and not to be had here. Written from
// what the mod calls: menus, buttons, on/off widgets and the shared modal, holding labels, values and
// states. Nothing is drawn, localized or played: terms stay as they are and audio calls do nothing.
using System;
using RTM.UISystem;
using UnityEngine;
using UnityEngine.UI;

namespace RTM.UISystem
{
    public class UIManager : MonoBehaviour
    {
        public static UIManager instance;
        public UIMenu activeMenu;

        private void Awake() => instance = this;
    }

    public class UIMenu : MonoBehaviour { }

    public class UIInteractable : MonoBehaviour
    {
        public bool disabled;
    }

    public class UINavigable : UIInteractable
    {
        public event Action<bool> onFocusChanged;

        public void SetFocus(bool focused) => onFocusChanged?.Invoke(focused);
    }
}

namespace Voxels.TowerDefense.UI
{
    public class MainMenu : UIMenu
    {
        /// <summary>Adds a button after the menu's buttons.</summary>
        public ButtonWidget AddButton(string term, Func<bool> onClick) => ButtonWidget.Create(term, onClick, transform);
    }

    /// <summary>The one modal dialog the game shares: a title, a message and a row of buttons.</summary>
    public class ModalOverlay : MonoBehaviour
    {
        private static ModalOverlay instance;
        private Text title, message;
        private Transform buttons;
        private Action closeAction;

        public bool isOpen { get; private set; }

        public static ModalOverlay GetInstance() => instance;

        private void Awake()
        {
            instance = this;
            title = AddChild("Title", typeof(RectTransform), typeof(Text)).GetComponent<Text>();
            message = AddChild("Message", typeof(RectTransform), typeof(Text)).GetComponent<Text>();
            buttons = AddChild("Buttons", typeof(RectTransform)).transform;
        }

        private GameObject AddChild(string name, params Type[] components)
        {
            var child = new GameObject(name, components);
            child.transform.SetParent(transform, false);
            return child;
        }

        /// <summary>Opens the modal with this title and message, dropping the buttons and close action it had.</summary>
        public ModalOverlay InitializeNonLocalized(string title, string message, bool cancellable)
        {
            foreach (var button in buttons.GetComponentsInChildren<ButtonWidget>(true))
                Destroy(button.gameObject);
            closeAction = null;
            this.title.text = title;
            this.message.text = message;
            isOpen = true;
            return this;
        }

        /// <summary>The button runs the action, and dismisses the modal when there is none or it returns true.</summary>
        public ButtonWidget AddOKButton(Func<bool> onClick) => ButtonWidget.Create("UI/COMMON/OK", () =>
        {
            if (onClick == null || onClick())
                Dismiss();
            return true;
        }, buttons).SetNonLocalizedLabel("OK");

        public void SetCloseAction(Action action) => closeAction = action;

        public void Dismiss()
        {
            isOpen = false;
            var action = closeAction;
            closeAction = null;
            action?.Invoke();
        }
    }

    public class GeneratedMenu : UIMenu
    {
        private MultiSelectWidget multiSelectWidgetPrefab;

        protected virtual void Awake()
        {
            multiSelectWidgetPrefab = new GameObject("MultiSelectWidget", typeof(RectTransform), typeof(MultiSelectWidget)).GetComponent<MultiSelectWidget>();
        }
    }

    public class UserSettingsMenu : GeneratedMenu
    {
        private static UserSettingsMenu _instance;

        protected override void Awake()
        {
            base.Awake();
            _instance = this;
        }
    }

    public static class TransformExtensions
    {
        /// <summary>Nothing is laid out in the stand-in.</summary>
        public static void ForceChildLayoutUpdates(this Transform transform) { }
    }
}

public class Localize : MonoBehaviour
{
    public string Term;
}

public class ButtonWidget : UINavigable
{
    public Localize localize;
    private Func<bool> onClick;

    public string label { get; private set; }

    internal static ButtonWidget Create(string term, Func<bool> onClick, Transform parent)
    {
        var gameObject = new GameObject(term, typeof(RectTransform), typeof(Localize), typeof(ButtonWidget));
        gameObject.transform.SetParent(parent, false);
        var button = gameObject.GetComponent<ButtonWidget>();
        button.localize = gameObject.GetComponent<Localize>();
        button.localize.Term = button.label = term;
        button.onClick = onClick;
        return button;
    }

    public ButtonWidget SetNonLocalizedLabel(string text)
    {
        label = text;
        return this;
    }

    public ButtonWidget SetSuccessAudio(string eventName) => this;
    public ButtonWidget SetHoverAudio(string eventName) => this;

    public void Click()
    {
        if (!disabled)
            onClick?.Invoke();
    }
}

/// <summary>A widget that steps through options; SetOnOff makes them Off and On.</summary>
public class MultiSelectWidget : UINavigable
{
    private Func<int> getValue;
    private Func<int, bool> setValue;

    public string label { get; private set; }
    public string[] options { get; private set; } = new string[0];
    public int value { get; private set; }

    public MultiSelectWidget SetOnOff()
    {
        options = new[] { "Off", "On" };
        return this;
    }

    public void Initialize(string term, Func<int> getValue, Func<int, bool> setValue)
    {
        label = term;
        this.getValue = getValue;
        this.setValue = setValue;
    }

    public void SetNonLocalizedLabel(string text) => label = text;

    public void ForceUpdate() => value = getValue();

    /// <summary>Steps to the next option through the setter, unless disabled.</summary>
    public void Click()
    {
        if (!disabled && setValue((value + 1) % options.Length))
            ForceUpdate();
    }
}

public static class FabricID
{
    public const string uiHover = "UI/Menu/Hover";
}
