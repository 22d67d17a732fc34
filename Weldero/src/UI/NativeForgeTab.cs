/*
 * Adds Reforge and Salvage tabs beside the crafting tabs of InventoryGui, and swaps the crafting
 * panel's own widgets for an empty Host rect while one of them is in use. Both tabs are clones of
 * an existing tab button, registered with the TabHandler that owns the craft and upgrade tabs, and
 * each click reports its mode to the open delegate. Enter hides the native widgets and records
 * their earlier active state in _visibility; Leave restores that state and returns to the
 * remembered native tab. SelectTab and OnActiveTabChanged drive each other, so _synchronizing
 * stops the echo. The Harmony patches forward native tab presses and Hide to ForgeController, and
 * skip crafting updates and input while ForgeController.Owns is true.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Weldero.UI
{
    internal sealed class NativeForgeTab : IDisposable
    {
        /// <summary>
        /// Both methods are resolved once by reflection: Focus calls SetActiveGroup(int, bool) with
        /// group 3, and RefreshTextColors calls ButtonTextColor.Update directly so tab colors
        /// change within the same call.
        /// </summary>
        private static readonly MethodInfo SetActiveGroup = AccessTools.Method(typeof(InventoryGui), "SetActiveGroup", new[] { typeof(int), typeof(bool) });
        private static readonly MethodInfo UpdateTextColor = AccessTools.Method(typeof(ButtonTextColor), "Update");
        private readonly Button _button;
        private readonly Button _salvageButton;
        /// <summary>
        /// Receives true for the salvage tab and false for the reforge tab.
        /// </summary>
        private readonly Action<bool> _open;
        private readonly TMP_Text _caption;
        private readonly TMP_Text _selectedCaption;
        private readonly Transform _selected;
        private readonly TMP_Text _salvageCaption;
        private readonly TMP_Text _salvageSelectedCaption;
        private readonly Transform _salvageSelected;
        /// <summary>
        /// True between a successful Enter and the next Leave; interactability, selection highlight
        /// and tab syncing all depend on it.
        /// </summary>
        private bool _entered;
        /// <summary>
        /// Captured in Enter and read by Leave(true) to choose whether the upgrade tab or the craft
        /// tab is restored.
        /// </summary>
        private bool _wasUpgrade;
        /// <summary>
        /// Set only while SelectTab drives the handler, so OnActiveTabChanged ignores the event
        /// that SelectTab itself raises.
        /// </summary>
        private bool _synchronizing;
        private bool _disposed;
        private bool _salvage;
        /// <summary>
        /// These four are saved on entry or first focus and put back in Leave, then cleared.
        /// </summary>
        private GameObject _previousSelection;
        private GameObject _defaultElement;
        private GameObject _rightStick;
        private GameObject _focusControl;
        private UIGroupHandler _group;
        private TabHandler _handler;
        private TabHandler.Tab _nativeTab;
        private TabHandler.Tab _nativeSalvageTab;
        /// <summary>
        /// The last native craft or upgrade button the handler showed; used to fall back when a
        /// clone tab cannot be entered, and to pick the active tab in Dispose.
        /// </summary>
        private Button _lastNativeTab;

        internal InventoryGui Gui { get; }
        internal RectTransform Host { get; }

        /// <summary>
        /// Both clones call the same parameterless action; the salvage flag is dropped.
        /// </summary>
        internal NativeForgeTab(InventoryGui gui, Action open)
            : this(gui, _ => open()) { }

        internal NativeForgeTab(InventoryGui gui, Action<bool> open)
        {
            Gui = gui;
            _open = open;
            // Clones the upgrade tab when it exists, otherwise the craft tab, under the same
            // parent so it sits in the same tab row.
            var source = gui.m_tabUpgrade ? gui.m_tabUpgrade : gui.m_tabCraft;
            _button = UnityEngine.Object.Instantiate(source, source.transform.parent);
            _button.name = "WelderoReforgeTab";
            // The two private default colors are copied by reflection from the source's
            // ButtonTextColor onto the clone's.
            var sourceColor = source.GetComponent<ButtonTextColor>();
            var buttonColor = _button.GetComponent<ButtonTextColor>();
            if (sourceColor && buttonColor)
            {
                foreach (var field in new[] { "m_defaultColor", "m_defaultMeshColor" })
                {
                    var info = AccessTools.Field(typeof(ButtonTextColor), field);
                    info.SetValue(buttonColor, info.GetValue(sourceColor));
                }
            }
            // "Text" is the idle caption and "Selected" is the highlighted variant that
            // UpdateSelection swaps in.
            _caption = _button.transform.Find("Text")?.GetComponent<TMP_Text>();
            _selected = _button.transform.Find("Selected");
            _selectedCaption = _selected ? _selected.GetComponentInChildren<TMP_Text>(true) : null;
            foreach (var text in new[] { _caption, _selectedCaption })
                if (text)
                {
                    // Auto-sizing lets the captions shrink to anything from 10 to 16 points to fit
                    // the cloned tab's width.
                    text.enableAutoSizing = true;
                    text.fontSizeMin = 10;
                    text.fontSizeMax = 16;
                }
            // A fresh event discards the click listeners copied from the source, so the clone no
            // longer runs the native tab's handler.
            _button.onClick = new Button.ButtonClickedEvent();
            // Gamepad hint and event-trigger components are disabled at once, because Destroy only
            // takes effect at the end of the frame.
            foreach (var behaviour in _button.GetComponentsInChildren<MonoBehaviour>(true))
                if (behaviour is UIGamePad or EventTrigger)
                {
                    behaviour.enabled = false;
                    UnityEngine.Object.Destroy(behaviour);
                }
            _button.onClick.AddListener(() => open(false));
            _button.navigation = new Navigation { mode = Navigation.Mode.Automatic };
            _button.gameObject.SetActive(true);
            // The salvage tab is cloned from the reforge clone, then gets its own colors, captions
            // and click event in the same way.
            _salvageButton = UnityEngine.Object.Instantiate(_button, source.transform.parent);
            _salvageButton.name = "WelderoSalvageTab";
            var salvageColor = _salvageButton.GetComponent<ButtonTextColor>();
            if (sourceColor && salvageColor)
            {
                foreach (var field in new[] { "m_defaultColor", "m_defaultMeshColor" })
                {
                    var info = AccessTools.Field(typeof(ButtonTextColor), field);
                    info.SetValue(salvageColor, info.GetValue(sourceColor));
                }
            }
            _salvageCaption = _salvageButton.transform.Find("Text")?.GetComponent<TMP_Text>();
            _salvageSelected = _salvageButton.transform.Find("Selected");
            _salvageSelectedCaption = _salvageSelected ? _salvageSelected.GetComponentInChildren<TMP_Text>(true) : null;
            _salvageButton.onClick = new Button.ButtonClickedEvent();
            _salvageButton.onClick.AddListener(() => open(true));
            // Host sits under the crafting panel and stays hidden until Enter.
            Host = NornWidgets.Rect("WelderoForgeHost", gui.m_crafting);
            Host.gameObject.SetActive(false);
            _lastNativeTab = gui.InUpradeTab() ? gui.m_tabUpgrade : gui.m_tabCraft;
            // The handler chosen must list both native tabs and have no tab page that contains
            // Host. Only the first match is used; if none matches, _handler stays null and every
            // tab sync is skipped.
            foreach (var handler in gui.GetComponentsInChildren<TabHandler>(true))
            {
                var hasCraftTab = false;
                var hasUpgradeTab = false;
                var foreign = false;
                foreach (var item in handler.m_tabs)
                {
                    hasCraftTab |= item.m_button == gui.m_tabCraft;
                    hasUpgradeTab |= item.m_button == gui.m_tabUpgrade;
                    if (item.m_page && Host.IsChildOf(item.m_page)) foreign = true;
                }
                if (!hasCraftTab || !hasUpgradeTab || foreign) continue;
                _handler = handler;
                // Clicking the reforge button first runs open(false) (added earlier), then this
                // listener, which selects the tab only if that call left the controller entered in
                // reforge mode.
                _nativeTab = new TabHandler.Tab { m_button = _button, m_onClick = new UnityEvent() };
                _nativeTab.m_onClick.AddListener(() => open(false));
                _button.onClick.AddListener(() =>
                {
                    if (_entered && !_salvage) SelectTab(_button);
                });
                handler.m_tabs.Add(_nativeTab);
                _nativeSalvageTab = new TabHandler.Tab { m_button = _salvageButton, m_onClick = new UnityEvent() };
                _nativeSalvageTab.m_onClick.AddListener(() => open(true));
                _salvageButton.onClick.AddListener(() =>
                {
                    if (_entered && _salvage) SelectTab(_salvageButton);
                });
                handler.m_tabs.Add(_nativeSalvageTab);
                // The clone tabs are appended after the native ones, so their indices follow the
                // existing tabs.
                handler.ActiveTabChanged += OnActiveTabChanged;
                break;
            }
            Refresh();
        }

        /// <summary>
        /// Maps each hidden object to its activeSelf before Hide, for Leave to restore; tracked
        /// objects are hidden again on each Refresh.
        /// </summary>
        private readonly Dictionary<GameObject, bool> _visibility = new();
        /// <summary>
        /// Reused buffer for GetWorldCorners, shared by Refresh and TabBounds.
        /// </summary>
        private readonly Vector3[] _corners = new Vector3[4];
        /// <summary>
        /// When false while entered, the tab of the other mode is not clickable and its text keeps
        /// the default color.
        /// </summary>
        private bool _modeSwitching = true;
        private readonly FieldInfo _rightStickField = AccessTools.Field(typeof(UIGroupHandler), "m_rightStickSelectable");

        /// <summary>
        /// Returns without acting when there is no handler, the button is not listed, or it is
        /// already active; the finally block clears _synchronizing even if SetActiveTab throws.
        /// </summary>
        private void SelectTab(Button button)
        {
            if (!_handler) return;
            var index = _handler.m_tabs.FindIndex(tab => tab.m_button == button);
            if (index < 0 || _handler.GetActiveTab() == index) return;
            _synchronizing = true;
            try { _handler.SetActiveTab(index, false, false); }
            finally { _synchronizing = false; }
        }

        /// <summary>
        /// When a clone tab becomes active, open is called if not entered or the mode differs, and
        /// the handler is then pinned to the current mode's tab. If open did not enter, the handler
        /// snaps back, e.g. picking Salvage while entry fails reselects the last craft or upgrade
        /// tab.
        /// </summary>
        private void OnActiveTabChanged(int index)
        {
            if (_synchronizing || !_handler) return;
            if (index < 0 || index >= _handler.m_tabs.Count) return;
            var button = _handler.m_tabs[index].m_button;
            if (button == _button || button == _salvageButton)
            {
                var salvage = button == _salvageButton;
                if (!_entered || _salvage != salvage) _open(salvage);
                if (_entered) SelectTab(_salvage ? _salvageButton : _button);
                else if (_lastNativeTab) SelectTab(_lastNativeTab);
                return;
            }
            // Only native tab changes are remembered; ForgeController is told about any non-clone
            // tab while entered.
            if (button == Gui.m_tabCraft || button == Gui.m_tabUpgrade) _lastNativeTab = button;
            if (_entered) ForgeController.NativeTabSelected(Gui);
        }

        /// <summary>
        /// Does nothing once disposed or when the GUI, reforge button or Host is gone.
        /// </summary>
        internal void Refresh()
        {
            if (_disposed || !Gui || !_button || !Host) return;
            if (_caption) _caption.text = "REFORGE";
            if (_selectedCaption) _selectedCaption.text = "REFORGE";
            if (_salvageCaption) _salvageCaption.text = "SALVAGE";
            if (_salvageSelectedCaption) _salvageSelectedCaption.text = "SALVAGE";
            // Layout copies the upgrade tab's rect settings, or the craft tab's when the upgrade
            // tab is inactive.
            var source = (RectTransform)Gui.m_tabUpgrade.transform;
            if (!source.gameObject.activeSelf) source = (RectTransform)Gui.m_tabCraft.transform;
            var reforge = (RectTransform)_button.transform;
            reforge.anchorMin = source.anchorMin;
            reforge.anchorMax = source.anchorMax;
            reforge.pivot = source.pivot;
            reforge.localScale = source.localScale;
            reforge.localRotation = source.localRotation;
            reforge.sizeDelta = source.sizeDelta;
            var tabCraftBounds = TabBounds((RectTransform)Gui.m_tabCraft.transform);
            var tabUpgradeBounds = TabBounds((RectTransform)Gui.m_tabUpgrade.transform);
            // Gap is the horizontal spacing between the native tabs, never negative, e.g. craft
            // xMax 100 and upgrade xMin 104 give 4.
            var gap = Mathf.Max(0f, tabUpgradeBounds.xMin - tabCraftBounds.xMax);
            reforge.anchoredPosition = source.anchoredPosition;
            var reference = source == Gui.m_tabUpgrade.transform ? tabUpgradeBounds : tabCraftBounds;
            // Reforge starts on top of the source, so its xMin equals the source's; this shift
            // puts it one gap past the source's right edge, e.g. source 104..204 with gap 4 moves
            // it to start at 208.
            reforge.anchoredPosition += new Vector2(reference.xMax + gap - TabBounds(reforge).xMin, 0f);
            var salvage = (RectTransform)_salvageButton.transform;
            salvage.anchorMin = reforge.anchorMin;
            salvage.anchorMax = reforge.anchorMax;
            salvage.pivot = reforge.pivot;
            salvage.localScale = reforge.localScale;
            salvage.localRotation = reforge.localRotation;
            salvage.sizeDelta = reforge.sizeDelta;
            salvage.anchoredPosition = reforge.anchoredPosition;
            // Salvage goes one more gap past reforge's right edge, e.g. reforge 208..308 gives
            // salvage a start of 312.
            salvage.anchoredPosition += new Vector2(TabBounds(reforge).xMax + gap - TabBounds(salvage).xMin, 0f);
            _button.gameObject.SetActive(Gui.m_crafting.gameObject.activeInHierarchy);
            _salvageButton.gameObject.SetActive(Gui.m_crafting.gameObject.activeInHierarchy);
            // Before entry both tabs are clickable; once entered, the current mode's tab is not,
            // and the other one is only while mode switching is allowed.
            _button.interactable = !_entered || (_salvage && _modeSwitching);
            _salvageButton.interactable = !_entered || (!_salvage && _modeSwitching);
            // Corner 0 is the source tab's bottom-left, so the height runs from the tabs' bottom
            // edge to the panel's top, plus 5.
            source.GetWorldCorners(_corners);
            var top = Gui.m_crafting.InverseTransformPoint(_corners[0]).y;
            var height = Gui.m_crafting.rect.yMax - top + 5;
            NornWidgets.Fill(Host, 12, height, 12, 16);
            if (_entered)
            {
                // Native tabs stay clickable while entered so the user can switch back, and
                // tracked widgets are forced off again.
                Gui.m_tabCraft.interactable = Gui.m_tabUpgrade.interactable = true;
                foreach (var item in _visibility) if (item.Key) item.Key.SetActive(false);
            }
            UpdateSelection();
            RefreshTextColors();
        }

        /// <summary>
        /// Returns the axis-aligned box of the four world corners in the parent's local space, so
        /// scale and rotation are included.
        /// </summary>
        private Rect TabBounds(RectTransform tab)
        {
            tab.GetWorldCorners(_corners);
            var min = new Vector2(float.PositiveInfinity, float.PositiveInfinity);
            var max = new Vector2(float.NegativeInfinity, float.NegativeInfinity);
            for (var i = 0; i < _corners.Length; i++)
            {
                var point = (Vector2)tab.parent.InverseTransformPoint(_corners[i]);
                min = Vector2.Min(min, point);
                max = Vector2.Max(max, point);
            }
            return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        }

        private void RefreshTextColors()
        {
            // Each active ButtonTextColor is updated first; only while entered with switching
            // disabled is the other mode's caption then set to its default mesh color, e.g. in
            // salvage mode the reforge text.
            foreach (var button in new[] { Gui.m_tabCraft, Gui.m_tabUpgrade, _button, _salvageButton })
            {
                var color = button ? button.GetComponent<ButtonTextColor>() : null;
                if (color && color.isActiveAndEnabled) UpdateTextColor.Invoke(color, null);
                if (!_entered || _modeSwitching) continue;
                if (button != (_salvage ? _button : _salvageButton)) continue;
                if (!color) continue;
                var text = button.transform.Find("Text")?.GetComponent<TMP_Text>();
                if (!text) continue;
                text.color = (Color)AccessTools.Field(typeof(ButtonTextColor), "m_defaultMeshColor").GetValue(color);
            }
        }

        private void UpdateSelection()
        {
            // The highlighted variant shows only when a handler exists, the controller is entered
            // in that mode, and both the Selected object and its caption exist; otherwise the
            // plain caption shows.
            var reforge = _handler && _entered && !_salvage && _selected && _selectedCaption;
            if (_selected) _selected.gameObject.SetActive(reforge);
            if (_caption) _caption.gameObject.SetActive(!reforge);
            if (_selectedCaption) _selectedCaption.gameObject.SetActive(reforge);
            var salvage = _handler && _entered && _salvage && _salvageSelected && _salvageSelectedCaption;
            if (_salvageSelected) _salvageSelected.gameObject.SetActive(salvage);
            if (_salvageCaption) _salvageCaption.gameObject.SetActive(!salvage);
            if (_salvageSelectedCaption) _salvageSelectedCaption.gameObject.SetActive(salvage);
        }

        internal void SetMode(bool salvage)
        {
            _salvage = salvage;
            if (_entered) SelectTab(salvage ? _salvageButton : _button);
            Refresh();
        }

        /// <summary>
        /// Stored only; it takes effect at the next Refresh or Leave.
        /// </summary>
        internal void SetModeSwitching(bool enabled)
        {
            _modeSwitching = enabled;
        }

        /// <summary>
        /// When already entered this switches mode and returns true; it returns false when
        /// disposed, the GUI is gone or the crafting panel is inactive.
        /// </summary>
        internal bool Enter(bool salvage = false)
        {
            if (_entered)
            {
                SetMode(salvage);
                return true;
            }
            if (_disposed || !Gui || !Gui.m_crafting.gameObject.activeInHierarchy) return false;
            // The upgrade tab is remembered if it is open, or if a clone tab is active and the
            // last native tab was the upgrade tab.
            _wasUpgrade = Gui.InUpradeTab() || (_handler != null && _nativeTab != null &&
                (_handler.GetActiveTab() == _handler.m_tabs.IndexOf(_nativeTab) ||
                 _handler.GetActiveTab() == _handler.m_tabs.IndexOf(_nativeSalvageTab)) &&
                _lastNativeTab == Gui.m_tabUpgrade);
            // A non-negative m_craftTimer means a craft is running, so it is cancelled through the
            // private cancel handler before the panel is hidden.
            var timer = AccessTools.Field(typeof(InventoryGui), "m_craftTimer");
            if (timer != null && (float)timer.GetValue(Gui) >= 0f)
                AccessTools.Method(typeof(InventoryGui), "OnCraftCancelPressed").Invoke(Gui, null);
            Gui.OnCraftPointerExit();
            _previousSelection = EventSystem.current ? EventSystem.current.currentSelectedGameObject : null;
            // Cleared before hiding so Leave restores exactly the objects hidden on this entry.
            _visibility.Clear();
            HideContentParent(Gui.m_recipeListRoot);
            HideContentParent(Gui.m_recipeDecription.transform);
            Hide(Gui.m_recipeListRoot.GetComponentInParent<ScrollRect>()?.gameObject ?? Gui.m_recipeListRoot.gameObject);
            Hide(Gui.m_recipeListScroll);
            Hide(Gui.m_recipeName);
            Hide(Gui.m_recipeDecription);
            Hide(Gui.m_recipeIcon);
            foreach (var go in Gui.m_recipeRequirementList) Hide(go);
            Hide(Gui.m_variantButton);
            Hide(Gui.m_craftButton);
            Hide(Gui.m_craftCancelButton);
            Hide(Gui.m_craftProgressPanel);
            Hide(Gui.m_upgradeItemIcon);
            Hide(Gui.m_upgradeItemDurability);
            Hide(Gui.m_upgradeItemName);
            Hide(Gui.m_upgradeItemQuality);
            Hide(Gui.m_upgradeItemQualityArrow);
            Hide(Gui.m_upgradeItemNextQuality);
            Hide(Gui.m_upgradeItemIndex);
            Hide(Gui.m_itemCraftType);
            Hide(Gui.m_qualityPanel);
            Hide(Gui.m_minStationLevelIcon);
            Hide(Gui.m_minStationLevelText);
            // Mode and _entered are set only after hiding, so Refresh and SelectTab see the
            // entered state.
            _salvage = salvage;
            _entered = true;
            Host.gameObject.SetActive(true);
            SelectTab(salvage ? _salvageButton : _button);
            Refresh();
            return true;
        }

        private void Hide(Component component)
        {
            if (component) Hide(component.gameObject);
        }

        /// <summary>
        /// Climbs to the child of m_crafting that contains source and hides it, unless it holds
        /// Host, a native tab or the repair button, e.g. a recipe list nested two levels deep hides
        /// its top-level container.
        /// </summary>
        private void HideContentParent(Transform source)
        {
            if (!source || !source.IsChildOf(Gui.m_crafting)) return;
            var child = source;
            while (child.parent && child.parent != Gui.m_crafting) child = child.parent;
            if (child == Gui.m_crafting || child == Host ||
                Gui.m_tabCraft.transform.IsChildOf(child) ||
                Gui.m_tabUpgrade.transform.IsChildOf(child) ||
                Gui.m_repairButton && Gui.m_repairButton.transform.IsChildOf(child)) return;
            Hide(child.gameObject);
        }

        private void Hide(GameObject obj)
        {
            // The first recorded state wins, so hiding an object twice cannot overwrite its
            // original visibility with false.
            if (!obj || obj == Gui.m_crafting.gameObject || _visibility.ContainsKey(obj)) return;
            _visibility.Add(obj, obj.activeSelf);
            obj.SetActive(false);
        }

        internal void Focus(GameObject control)
        {
            if (!_entered || !Gui || !control) return;
            // Only UI group 3 is redirected; the first call saves its default element and
            // right-stick selectable, later calls keep that saved state.
            if (Gui.m_uiGroups.Length > 3 && Gui.m_uiGroups[3])
            {
                if (!_group)
                {
                    _group = Gui.m_uiGroups[3];
                    _defaultElement = _group.m_defaultElement;
                    _rightStick = _rightStickField?.GetValue(_group) as GameObject;
                }
                _focusControl = control;
                _group.m_defaultElement = control;
                _rightStickField?.SetValue(_group, null);
                SetActiveGroup.Invoke(Gui, new object[] { 3, false });
            }
            // The control is selected directly only when a gamepad is active.
            if (EventSystem.current && ZInput.IsGamepadActive()) EventSystem.current.SetSelectedGameObject(control);
        }

        internal void Leave(bool restoreTab)
        {
            if (!_entered) return;
            _entered = false;
            if (Host) Host.gameObject.SetActive(false);
            foreach (var item in _visibility)
                if (item.Key) item.Key.SetActive(item.Value);
            _visibility.Clear();
            if (_group)
            {
                // Group settings are restored only if they still hold the values Focus set.
                if (_group.m_defaultElement == _focusControl) _group.m_defaultElement = _defaultElement;
                if (_rightStickField?.GetValue(_group) == null) _rightStickField?.SetValue(_group, _rightStick);
            }
            _group = null;
            _defaultElement = null;
            _rightStick = null;
            _focusControl = null;
            if (_button) _button.interactable = true;
            if (_salvageButton) _salvageButton.interactable = true;
            UpdateSelection();
            if (Gui && restoreTab)
            {
                // Falls back to the craft tab if the upgrade tab was hidden meanwhile; the
                // selected native tab becomes non-clickable and the other clickable.
                var tab = _wasUpgrade && Gui.m_tabUpgrade.gameObject.activeSelf ? Gui.m_tabUpgrade : Gui.m_tabCraft;
                _lastNativeTab = tab;
                SelectTab(tab);
                Gui.m_tabCraft.interactable = tab != Gui.m_tabCraft;
                Gui.m_tabUpgrade.interactable = tab != Gui.m_tabUpgrade;
                if (Player.m_localPlayer)
                {
                    // The native press handler also runs the patch prefix below, and the tab
                    // actually shown is then read back from InUpradeTab.
                    if (tab == Gui.m_tabUpgrade) Gui.OnTabUpgradePressed();
                    else Gui.OnTabCraftPressed();
                    var selected = Gui.InUpradeTab() ? Gui.m_tabUpgrade : Gui.m_tabCraft;
                    _lastNativeTab = selected;
                    SelectTab(selected);
                }
            }
            // Earlier selection returns only if it is still active in the hierarchy.
            if (EventSystem.current && _previousSelection && _previousSelection.activeInHierarchy)
                EventSystem.current.SetSelectedGameObject(_previousSelection);
            _previousSelection = null;
            RefreshTextColors();
        }

        public void Dispose()
        {
            if (_disposed) return;
            // Leave runs before _disposed is set, and the handler is unsubscribed before the tab
            // list changes so the re-selection below raises no sync.
            Leave(true);
            _disposed = true;
            if (_handler)
            {
                _handler.ActiveTabChanged -= OnActiveTabChanged;
                var was = _handler.GetActiveTab();
                var wasTab = was >= 0 && was < _handler.m_tabs.Count ? _handler.m_tabs[was] : null;
                // The non-short-circuit | makes both removals run. Indices shift afterwards, so
                // the previous tab's new index is used, else the last native tab, else 0.
                var removed = (_nativeTab is not null && _handler.m_tabs.Remove(_nativeTab)) |
                              (_nativeSalvageTab is not null && _handler.m_tabs.Remove(_nativeSalvageTab));
                if (removed && _handler.m_tabs.Count > 0)
                {
                    var index = wasTab is null ? -1 : _handler.m_tabs.IndexOf(wasTab);
                    if (index < 0) index = _handler.m_tabs.FindIndex(tab => tab.m_button == _lastNativeTab);
                    if (index < 0) index = 0;
                    if (_handler.GetActiveTab() != index) _handler.SetActiveTab(index, true, false);
                }
            }
            _handler = null;
            _nativeTab = null;
            _nativeSalvageTab = null;
            if (_button)
            {
                // Objects are deactivated first because Destroy only takes effect at the end of
                // the frame.
                _button.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(_button.gameObject);
            }
            if (_salvageButton)
            {
                _salvageButton.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(_salvageButton.gameObject);
            }
            if (Host)
            {
                Host.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(Host.gameObject);
            }
        }
    }

    /// <summary>
    /// Runs before the native craft-tab press so ForgeController learns of it before the tab
    /// switches.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnTabCraftPressed))]
    internal static class NativeForgeCraftTabPatch
    {
        [HarmonyPrefix]
        private static void Prefix(InventoryGui __instance) => ForgeController.NativeTabSelected(__instance);
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnTabUpgradePressed))]
    internal static class NativeForgeUpgradeTabPatch
    {
        [HarmonyPrefix]
        private static void Prefix(InventoryGui __instance) => ForgeController.NativeTabSelected(__instance);
    }

    /// <summary>
    /// Before the inventory closes, ForgeController.Close is called with false.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
    internal static class NativeForgeHidePatch
    {
        [HarmonyPrefix]
        private static void Prefix() => ForgeController.Close(false);
    }

    /// <summary>
    /// Patches only the listed InventoryGui methods that exist; names not found are skipped.
    /// </summary>
    [HarmonyPatch]
    internal static class NativeForgeCraftingInputPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var name in new[] { nameof(InventoryGui.UpdateRecipe), nameof(InventoryGui.UpdateCraftingPanel), "UpdateRecipeGamepadInput", "OnCraftPressed", "DoCrafting", "OnCraftPointerDown" })
            {
                var method = AccessTools.Method(typeof(InventoryGui), name);
                if (method != null) yield return method;
            }
        }
        /// <summary>
        /// Priority.First makes this prefix run early; returning false skips the original while
        /// ForgeController owns this GUI.
        /// </summary>
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static bool Prefix(InventoryGui __instance) => !ForgeController.Owns(__instance);
    }
}
