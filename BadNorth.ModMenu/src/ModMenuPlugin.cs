/*
 * Adds a mod-toggle entry to the game's main menu and opens a modal where each local plugin can be
 * switched on or off for the next launch. The plugin's Update polls the UI manager every frame,
 * installs the button once per MainMenu instance, and toggles the dialog on a configurable
 * shortcut. The dialog borrows the game's shared ModalOverlay and, through reflection, the
 * settings menu's toggle prefab, then builds a scrollable list inside the modal's message text.
 * Toggles edit a draft copy of the selection read on open; saving writes the draft only when it
 * differs, and the close action restores the borrowed message layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Voxels.TowerDefense.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BepInEx.Bootstrap;

namespace BadNorth.ModMenu
{
    [BepInPlugin(ModMenuBootstrap.MenuId, "Bad North Mod Menu", "1.1.1")]
    public sealed class ModMenuPlugin : BaseUnityPlugin
    {
        private ConfigEntry<KeyboardShortcut> shortcut;
        /// <summary>
        /// Remembers which MainMenu instance already received the button, so a recreated menu gets
        /// a new one and the same menu never gets a duplicate.
        /// </summary>
        private MainMenu installedIn;
        private NativeModDialog dialog;

        private void Awake()
        {
            shortcut = Config.Bind("Menu", "Shortcut", new KeyboardShortcut(KeyCode.F10), "Open or close the local mod menu from the main menu.");
            dialog = new NativeModDialog(Logger);
        }

        private void Update()
        {
            var ui = RTM.UISystem.UIManager.instance;
            // The UI manager can be absent, for example before the game UI exists, so nothing else
            // runs until it appears.
            if (!ui)
                return;

            var main = ui.activeMenu as MainMenu;
            if (main && installedIn != main)
                InstallButton(main);

            if (!shortcut.Value.IsDown())
                return;

            // The shortcut can close an open dialog from any menu, but it opens one only while the
            // main menu is active.
            if (dialog.IsOpen)
                dialog.Close();
            else if (ui.activeMenu is MainMenu)
                dialog.Open();
        }

        private void InstallButton(MainMenu main)
        {
            installedIn = main;
            // The Settings button is looked up before AddButton runs, because the new button is
            // created with the same term and could otherwise match.
            var settings = main.GetComponentsInChildren<global::ButtonWidget>(true)
                .FirstOrDefault(button => button.localize && button.localize.Term == "UI/COMMON/SETTINGS");
            var button = main.AddButton("UI/COMMON/SETTINGS", dialog.Open);
            button.gameObject.name = "Local Mods";
            button.SetNonLocalizedLabel("模组")
                .SetSuccessAudio("UI/Menu/Settings")
                .SetHoverAudio(FabricID.uiHover);
            // The sibling index is only meaningful when both buttons share a parent. For example,
            // Settings at index 3 puts the new button at index 4.
            if (settings && button.transform.parent == settings.transform.parent)
                button.transform.SetSiblingIndex(settings.transform.GetSiblingIndex() + 1);
            // Forces a layout pass so the reordered button is positioned right away.
            main.transform.ForceChildLayoutUpdates();
            Logger.LogInfo("Added Local Mods to the main menu.");
        }
    }

    internal sealed class NativeModDialog
    {
        private const BindingFlags PrivateInstance = BindingFlags.Instance | BindingFlags.NonPublic;

        /// <summary>
        /// Any of these lookups yields null if the private member is not found. Open checks that
        /// before touching them.
        /// </summary>
        private static readonly FieldInfo ModalMessage = typeof(ModalOverlay)
            .GetField("message", PrivateInstance);
        private static readonly FieldInfo TogglePrefab = typeof(GeneratedMenu)
            .GetField("multiSelectWidgetPrefab", PrivateInstance);
        private static readonly FieldInfo SettingsInstance = typeof(UserSettingsMenu)
            .GetField("_instance", BindingFlags.Static | BindingFlags.NonPublic);

        private readonly ManualLogSource log;

        private ModalOverlay modal;
        private RectTransform body;
        private Text notice;
        private Dictionary<string, bool> saved;
        /// <summary>
        /// Both dictionaries compare keys case-insensitively. A key that is missing means the mod
        /// keeps its current state (see NextEnabled).
        /// </summary>
        private Dictionary<string, bool> draft;

        public NativeModDialog(ManualLogSource log)
        {
            this.log = log;
        }

        /// <summary>
        /// This becomes false once the close action clears modal, and it stays false on the error
        /// paths, which never assign it.
        /// </summary>
        public bool IsOpen => modal && modal.isOpen;

        public bool Open()
        {
            if (IsOpen)
                return true;
            // The settings menu's static instance supplies the toggle prefab. If that menu does
            // not exist yet, the error message below is shown instead.
            var userSettings = SettingsInstance?.GetValue(null) as UserSettingsMenu;
            var togglePrefab = userSettings ? TogglePrefab?.GetValue(userSettings) as global::MultiSelectWidget : null;
            if (!ModMenuBootstrap.CatalogueReady || !togglePrefab || ModalMessage == null)
            {
                ModalOverlay.GetInstance().InitializeNonLocalized("模组", "无法读取本地模组。请查看 BepInEx 日志。", false)
                    .AddOKButton(null);
                return true;
            }
            try
            {
                saved = PluginSelection.Read();
                // This is a separate copy, so unsaved toggles never alter saved and Save can
                // compare the two.
                draft = new Dictionary<string, bool>(saved, StringComparer.OrdinalIgnoreCase);
                modal = ModalOverlay.GetInstance();
                modal.InitializeNonLocalized("模组", "保存后重启游戏，开关才会生效。", true);
                var message = (Text)ModalMessage.GetValue(modal);
                AddBody(message, togglePrefab);
                modal.AddOKButton(Save).SetNonLocalizedLabel("保存");
                modal.transform.ForceChildLayoutUpdates();
                return true;
            }
            catch (Exception exception)
            {
                log.LogError(exception);
                // Dismisses any half-built modal before the same shared overlay is reinitialised
                // with the error message.
                Close();
                ModalOverlay.GetInstance().InitializeNonLocalized("模组", "无法打开模组设置。请查看 BepInEx 日志。", false)
                    .AddOKButton(null);
                return true;
            }
        }

        public void Close()
        {
            if (IsOpen)
                modal.Dismiss();
        }

        private void AddBody(Text message, global::MultiSelectWidget prefab)
        {
            var layout = message.GetComponent<LayoutElement>();
            // Records whether the LayoutElement was created here, so the close action removes it
            // instead of restoring old values.
            var addedLayout = !layout;
            if (addedLayout)
                layout = message.gameObject.AddComponent<LayoutElement>();

            var previousWidth = layout.preferredWidth;
            var previousHeight = layout.preferredHeight;
            var previousPriority = layout.layoutPriority;
            var previousAlignment = message.alignment;
            var mods = ModMenuBootstrap.Plugins.ToArray();
            var rowHeight = Mathf.Max(64f, LayoutUtility.GetPreferredHeight(prefab.transform as RectTransform));
            layout.preferredWidth = 864f;
            // Height is 88 plus the list height clamped to 96–440. With five mods at a row height
            // of 64: 5×72+8=368, giving 456. With ten mods: 728 is clamped to 440, giving 528, and
            // the rest scrolls. With zero mods: 8 becomes 96, giving 184.
            layout.preferredHeight = 88f + Mathf.Clamp(mods.Length * (rowHeight + 8f) + 8f, 96f, 440f);
            // The high priority lets these preferred sizes win over other layout components on the
            // message object.
            layout.layoutPriority = 10;
            message.alignment = TextAnchor.UpperCenter;
            // Undoes everything AddBody changes on the borrowed message. Clearing modal is what
            // makes IsOpen false again.
            modal.SetCloseAction(() =>
            {
                if (body)
                {
                    // Destroy is deferred, so the body is also deactivated to hide it immediately.
                    body.gameObject.SetActive(false);
                    UnityEngine.Object.Destroy(body.gameObject);
                }
                if (addedLayout)
                    UnityEngine.Object.Destroy(layout);
                else
                {
                    layout.preferredWidth = previousWidth;
                    layout.preferredHeight = previousHeight;
                    layout.layoutPriority = previousPriority;
                }
                message.alignment = previousAlignment;
                body = null;
                notice = null;
                modal = null;
            });

            body = AddRect("Local Mod Settings", message.rectTransform);
            Stretch(body, Vector2.zero, Vector2.zero);
            var viewport = AddRect("Installed Mod List", body);
            // The viewport leaves 34 units at the bottom for the 30-unit notice and gives up 54
            // units at the top.
            Stretch(viewport, new Vector2(0, 34), new Vector2(0, -54));
            // The clear Image gives the viewport a raycast target so scroll input reaches the
            // ScrollRect. RectMask2D clips rows outside it.
            viewport.gameObject.AddComponent<Image>().color = Color.clear;
            viewport.gameObject.AddComponent<RectMask2D>();

            var content = AddRect("Mod Rows", viewport);
            // Content is pinned to the top and spans the full width. The fitter sets its height to
            // the rows' preferred height, which creates the overflow that ScrollRect scrolls.
            content.anchorMin = new Vector2(0, 1);
            content.anchorMax = Vector2.one;
            content.pivot = new Vector2(0.5f, 1);
            content.sizeDelta = Vector2.zero;
            var layoutGroup = content.gameObject.AddComponent<VerticalLayoutGroup>();
            layoutGroup.spacing = 8;
            layoutGroup.padding = new RectOffset(4, 4, 4, 4);
            layoutGroup.childControlWidth = true;
            layoutGroup.childControlHeight = true;
            layoutGroup.childForceExpandWidth = true;
            layoutGroup.childForceExpandHeight = false;
            var fitter = content.gameObject.AddComponent<ContentSizeFitter>();
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            var scroll = viewport.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = viewport;
            scroll.content = content;
            scroll.horizontal = false;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 32;

            notice = AddLabel(string.Empty, message, body);
            // Anchors the notice along the bottom edge of the body with a fixed height of 30.
            notice.rectTransform.anchorMin = Vector2.zero;
            notice.rectTransform.anchorMax = Vector2.right;
            notice.rectTransform.offsetMin = Vector2.zero;
            notice.rectTransform.offsetMax = new Vector2(0, 30);

            foreach (var mod in mods)
                AddRow(mod, prefab, content, rowHeight, scroll);
            RefreshNotice();
        }

        private void AddRow(LocalMod mod, global::MultiSelectWidget prefab, RectTransform parent, float minHeight, ScrollRect scroll)
        {
            var row = UnityEngine.Object.Instantiate(prefab, parent, false);
            // The getter reads the draft and falls back to the mod's current state. The setter
            // records the choice and re-evaluates the notice. The term is replaced by a
            // non-localized label on the next lines.
            row.SetOnOff().Initialize("UI/COMMON/SETTINGS", () => NextEnabled(draft, mod) ? 1 : 0, value =>
            {
                draft[mod.Key] = value != 0;
                RefreshNotice();
                return true;
            });
            // A mod counts as loaded when any plugin the chainloader loaded came from its active
            // path, compared case-insensitively.
            var running = Chainloader.PluginInfos.Values.Any(plugin =>
                string.Equals(plugin.Location, mod.ActivePath, StringComparison.OrdinalIgnoreCase));
            // Precedence runs conflict, then failed change, then loaded or not loaded.
            var stateLabel = mod.ConflictingFiles ? "文件冲突" : mod.ChangeFailed ? "切换失败" : running ? "已加载" : "未加载";
            row.SetNonLocalizedLabel(mod.Name + "（" + stateLabel + "）");
            var layout = row.GetComponent<LayoutElement>();
            if (!layout)
                layout = row.gameObject.AddComponent<LayoutElement>();
            layout.minHeight = Mathf.Max(layout.minHeight, minHeight);
            layout.preferredHeight = Mathf.Max(layout.preferredHeight, minHeight);
            // The menu's own entry and mods with conflicting files are listed but cannot be
            // toggled.
            if (mod.IsMenu || mod.ConflictingFiles)
            {
                foreach (var interactable in row.GetComponentsInChildren<RTM.UISystem.UIInteractable>(true))
                    interactable.disabled = true;
            }
            row.ForceUpdate();
            var navigable = row.GetComponentInChildren<RTM.UISystem.UINavigable>(true);
            if (navigable)
                navigable.onFocusChanged += focused => { if (focused) RevealRow(scroll, row.transform as RectTransform); };
        }

        private void RefreshNotice()
        {
            // The warning appears only while some save-compatibility mod would be disabled on the
            // next launch.
            var compatibility = ModMenuBootstrap.Plugins.Any(mod => mod.IsSaveCompatibility && !NextEnabled(draft, mod));
            notice.text = compatibility ? "关闭存档兼容补丁可能让旧档再次无法读取。" : string.Empty;
        }

        private bool Save()
        {
            // Comparing through NextEnabled treats a missing key as equal to the mod's current
            // state, so unchanged entries never count as a change.
            var changed = ModMenuBootstrap.Plugins.Any(mod => NextEnabled(saved, mod) != NextEnabled(draft, mod));
            if (!changed)
                return true;
            try
            {
                PluginSelection.Save(draft);
                log.LogInfo("Saved local mod selection for the next launch.");
                return true;
            }
            catch (Exception exception)
            {
                // On failure the notice shows the error and Save returns false.
                notice.text = "保存失败。请查看 BepInEx 日志。";
                log.LogError(exception);
                return false;
            }
        }

        private static bool NextEnabled(Dictionary<string, bool> selection, LocalMod mod)
        {
            return !selection.TryGetValue(mod.Key, out var value) ? mod.IsEnabled : value;
        }

        private static RectTransform AddRect(string name, Transform parent)
        {
            var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            // Copies the parent's layer so the new object is treated like the rest of the modal by
            // layer-based culling and raycast masks.
            rect.gameObject.layer = parent.gameObject.layer;
            rect.SetParent(parent, false);
            return rect;
        }

        private static void Stretch(RectTransform rect, Vector2 min, Vector2 max)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = min;
            rect.offsetMax = max;
        }

        private static Text AddLabel(string value, Text style, Transform parent)
        {
            var text = AddRect("Text", parent).gameObject.AddComponent<Text>();
            text.font = style.font;
            text.fontSize = style.fontSize;
            text.color = style.color;
            // Decorative labels do not intercept clicks meant for the controls beneath them.
            text.raycastTarget = false;
            text.alignment = TextAnchor.MiddleCenter;
            text.text = value;
            return text;
        }

        private static void RevealRow(ScrollRect scroll, RectTransform row)
        {
            // Overflow is how far the content can scroll. When it is zero or negative everything
            // already fits.
            var overflow = scroll.content.rect.height - scroll.viewport.rect.height;
            if (overflow <= 0)
                return;
            // Normalized position 1 is the top, so offset is the current scroll distance from the
            // top.
            var offset = (1 - scroll.verticalNormalizedPosition) * overflow;
            // Recovers the row's top distance from the content top, from its top-anchored position
            // and pivot.
            var top = -row.anchoredPosition.y - row.rect.height * (1 - row.pivot.y);
            var bottom = top + row.rect.height - scroll.viewport.rect.height;
            // Clamping offset to [bottom, top] moves only as far as needed to show the row.
            // Example: overflow 360, viewport 440, offset 0, row top 500, height 72. That gives
            // bottom=132, so the offset clamps to 132 and the normalized position becomes
            // 1−132/360≈0.633.
            scroll.verticalNormalizedPosition = 1 - Mathf.Clamp01(Mathf.Clamp(offset, bottom, top) / overflow);
        }
    }
}
