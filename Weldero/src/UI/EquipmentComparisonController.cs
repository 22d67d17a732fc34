/*
 * Runs an F6 equipment-comparison window layered over the inventory screen. Tick runs each frame
 * and decides whether to open, close, refresh or scroll the panel. Open builds the panel on demand
 * on the root canvas of the current tooltip, or of the inventory if there is none. All state is
 * static and shared, including the inspected item, an optional pinned reference item and a flag
 * recording that this class has blocked game input. Close can defer releasing that input block by
 * one frame, and Tick finishes the release at its start.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using Weldero.Core;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;
namespace Weldero.UI;
public static class EquipmentComparisonController
{
    private static EquipmentComparisonPanel? _panel; private static RectTransform? _root; private static Canvas? _host;
    /// <summary>
    /// _inputOwned is set only after this class calls GUIManager.BlockInput(true), so ReleaseInput
    /// unblocks once and only when this class did the blocking.
    /// </summary>
    private static ItemDrop.ItemData? _item, _reference; private static ConfigEntry<Vector2>? _position; private static ConfigFile? _config; private static bool _inputOwned;
    /// <summary>
    /// _releaseFrame is -1 when no deferred release is pending; otherwise it holds the frame on
    /// which Tick releases input.
    /// </summary>
    private static float _nextRefresh; private static int _releaseFrame = -1; private static string _lastFailure = ""; private static Player? _player; private static GameObject? _previousSelection;
    private static readonly FieldInfo TextInstance = AccessTools.Field(typeof(TextInput), "m_instance");
    /// <summary>
    /// Reads TextInput's private static instance through reflection; true only when that instance
    /// exists and its panel is active in the hierarchy.
    /// </summary>
    internal static bool TextDialogVisible => TextInstance.GetValue(null) is TextInput input && input && input.m_panel && input.m_panel.activeInHierarchy;
    public static bool German => Localization.instance is not null && Localization.instance.GetSelectedLanguage() == "German";
    public static bool IsVisible => _panel?.Visible ?? false;
    public static void Configure(ConfigFile config)
    {
        _config = config; _position = config.Bind("Window positions", "Fateprint", new Vector2(0.5f,0.5f), "F6 comparison position within the available screen area, normalized 0..1. Drag its title to move it.");
    }
    public static void Tick()
    {
        // A Close(true) on frame 100 stores 101, so input stays blocked for the rest of frame 100
        // and is released when Tick runs on frame 101.
        if (_releaseFrame >= 0 && Time.frameCount >= _releaseFrame) ReleaseInput();
        // A different local player object closes the window and drops the pinned reference.
        if (_player != Player.m_localPlayer) { Close(); _reference = null; _player = Player.m_localPlayer; }
        // Any blocking context closes at once, without the one-frame delay.
        if (ForgeController.IsOpen || !Player.m_localPlayer || Player.m_localPlayer.IsDead() || !InventoryGui.IsVisible() || Menu.IsVisible() || Console.IsVisible()) { Close(); return; }
        var pressed = Input.GetKeyDown(KeyCode.F6);
        var closeRequested = Input.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyButtonB");
        if (IsVisible && (pressed || closeRequested))
        {
            // Resets the gamepad B state so ZInput no longer reports this press after the window
            // handles it.
            if (closeRequested) ZInput.ResetButtonStatus("JoyButtonB");
            Close(true); return;
        }
        if (pressed && !IsVisible && !TextDialogVisible && FateUi.InspectionItem is { } candidate) Open(candidate);
        // While hidden, input that is still owned with no release pending is freed here.
        if (!IsVisible) { if (_inputOwned && _releaseFrame < 0) Close(); return; }
        try
        {
            if (_item == null || _host == null || !_host.isActiveAndEnabled) { Close(); return; }
            // Rebuilds at most every 0.75 seconds of unscaled time, so updates continue while game
            // time is paused.
            if (Time.unscaledTime >= _nextRefresh)
            {
                _panel!.Show(EquipmentComparison.Build(_item, Player.m_localPlayer, _reference, German, true), German);
                _nextRefresh = Time.unscaledTime + 0.75f;
            }
            _panel!.Animate(Time.unscaledTime);
            // Scrolls at 380 units per second. A 0.02 s frame moves the content by 7.6.
            if (Input.GetKey(KeyCode.PageDown)) _panel.Scroll.content.anchoredPosition += Vector2.up * (380 * Time.unscaledDeltaTime);
            if (Input.GetKey(KeyCode.PageUp)) _panel.Scroll.content.anchoredPosition -= Vector2.up * (380 * Time.unscaledDeltaTime);
            // With content 900 tall and a viewport 400 tall, the maximum is 500 and y is clamped
            // to 0..500. Content shorter than the viewport gives 0.
            var maximum = Mathf.Max(0, _panel.Scroll.content.rect.height - _panel.Scroll.viewport.rect.height);
            _panel.Scroll.content.anchoredPosition = new Vector2(0, Mathf.Clamp(_panel.Scroll.content.anchoredPosition.y, 0, maximum));
        }
        catch (Exception error) { Fail(error); }
    }
    public static bool Open(ItemDrop.ItemData item)
    {
        if (ForgeController.IsOpen) return false;
        try
        {
            var source = AccessTools.Field(typeof(UITooltip), "m_current").GetValue(null) as UITooltip; var parent = source ? source!.GetComponentInParent<Canvas>() : InventoryGui.instance ? InventoryGui.instance.GetComponentInParent<Canvas>() : null;
            var rootCanvas = parent ? parent!.rootCanvas : null; var canvasParent = rootCanvas ? rootCanvas.transform as RectTransform : null;
            // Refuses root canvases smaller than 160 by 180 units.
            if (!rootCanvas || !canvasParent || canvasParent.rect.width < 160 || canvasParent.rect.height < 180) return false;
            // Rebuilds when the panel is missing, its root was destroyed, or the host root canvas
            // changed.
            if (_panel == null || !_panel.Root || _host != rootCanvas)
            {
                _panel?.Dispose(); if (_root) Object.Destroy(_root!.gameObject);
                _host = rootCanvas; _root = NornWidgets.Rect("WelderoComparisonCanvas", canvasParent); NornWidgets.Fill(_root, 0, 0, 0, 0);
                // A host order of 5 gives 2100, and a host order of 3000 gives 3002, so the window
                // sorts above its host.
                var canvas = _root.gameObject.AddComponent<Canvas>(); canvas.overrideSorting = true; canvas.sortingOrder = Mathf.Max(2100, rootCanvas.sortingOrder + 2); canvas.additionalShaderChannels = rootCanvas.additionalShaderChannels;
                // ignoreParentGroups keeps parent CanvasGroup settings from affecting the window.
                _root.gameObject.AddComponent<GraphicRaycaster>(); _root.gameObject.AddComponent<CanvasGroup>().ignoreParentGroups = true;
                NornWidgets.SurfaceAt(_root, new Color(0,0,0,0.42f), true); _panel = new EquipmentComparisonPanel(_root, () => Close(true), Pin, Unpin);
                _panel.Header.gameObject.AddComponent<WindowDragHandle>().Initialize(_panel.Root, SavePosition);
            }
            _root!.gameObject.SetActive(true); _root!.SetAsLastSibling(); _item = item; _player = Player.m_localPlayer; FateUi.Hovered = item;
            _panel!.SetReferenceState(_reference != null);
            _panel.Show(EquipmentComparison.Build(item, Player.m_localPlayer, _reference, German, true), German);
            _panel.SelectTab(0);
            WindowDragHandle.SetNormalized(_panel.Root, _position?.Value ?? new Vector2(0.5f,0.5f));
            // Resetting _releaseFrame cancels a release left pending by a recent delayed close, so
            // the reopened window keeps input blocked.
            _nextRefresh = Time.unscaledTime + 0.75f; _releaseFrame = -1;
            if (!_inputOwned) { GUIManager.BlockInput(true); _inputOwned = true; }
            FateUi.Expanded = true;
            // The previous selection is stored so Close can restore gamepad focus to it.
            _previousSelection = EventSystem.current ? EventSystem.current.currentSelectedGameObject : null;
            if (EventSystem.current && ZInput.IsGamepadActive()) EventSystem.current.SetSelectedGameObject(_panel.Root!.Find("Tab0")!.gameObject);
            return true;
        }
        catch (Exception error) { Fail(error); return false; }
    }
    private static void Pin()
    {
        // The next Open compares the hovered item against the pinned one.
        _reference = _item; Close(true);
        if (Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.Center, German ? "Referenz gemerkt. Anderes Item ansehen und F6 drücken." : "Reference saved. Hover another item and press F6.");
    }
    /// <summary>
    /// Setting _nextRefresh to 0 makes the next Tick rebuild without the pinned reference.
    /// </summary>
    private static void Unpin() { _reference = null; _panel?.SetReferenceState(false); _nextRefresh = 0; }
    public static void Close(bool delayed = false)
    {
        _panel?.Hide(); if (_root) _root!.gameObject.SetActive(false); FateUi.Expanded = false; _item = null;
        if (EventSystem.current && _previousSelection && _previousSelection.activeInHierarchy) EventSystem.current.SetSelectedGameObject(_previousSelection); _previousSelection = null;
        // The delay applies only when input is owned; otherwise ReleaseInput runs at once.
        if (delayed && _inputOwned) _releaseFrame = Time.frameCount + 1; else ReleaseInput();
    }
    private static void SavePosition()
    {
        if (_panel == null || !_panel.Root || _position == null) return;
        _position.Value = WindowDragHandle.Normalized(_panel.Root);
        _config?.Save();
    }
    private static void ReleaseInput()
    {
        _releaseFrame = -1;
        if (_inputOwned) { GUIManager.BlockInput(false); _inputOwned = false; }
    }
    private static void Fail(Exception error)
    {
        Close();
        var message = error.GetType().Name + ": " + error.Message;
        // Consecutive identical failures log only once; a different message logs and becomes the
        // new one to suppress.
        if (_lastFailure != message) { _lastFailure = message; Plugin.LogWarning("Equipment comparison unavailable: " + message); }
    }
    public static void Shutdown()
    {
        // Clearing _lastFailure lets the first error after shutdown log again.
        Close(); _panel?.Dispose(); _panel = null; if (_root) Object.Destroy(_root!.gameObject); _root = null; _host = null; _reference = null; _player = null; _lastFailure = "";
    }
}
