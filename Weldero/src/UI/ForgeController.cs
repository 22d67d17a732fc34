/*
 * Runs a forge and salvage panel inside the game's inventory crafting area, with one tab and panel
 * pair built for the current inventory GUI. Tick runs each frame. It resets everything when the
 * local player changes and closes the panel whenever the availability checks fail. It builds the
 * host through EnsureHost when needed, then handles deferred open requests, throttled refreshes
 * and page-key scrolling. Open, Execute and the Reforged handler all work on that same host.
 * Exceptions go to Fail, which closes the panel and logs each new message once.
 */
using System;
using BepInEx.Configuration;
using Weldero.Forging;
using UnityEngine;

namespace Weldero.UI;

public static class ForgeController
{
    private static ForgePanel? _panel;
    private static NativeForgeTab? _tab;
    private static Player? _player;
    /// <summary>
    /// Unscaled time when the next periodic panel refresh is due; for example, opening at 10.0
    /// schedules the first refresh for 10.3.
    /// </summary>
    private static float _nextRefresh;
    /// <summary>
    /// Last failure message that was logged, so an exception repeating every frame is logged only
    /// once; Shutdown clears it.
    /// </summary>
    private static string _failure = "";
    private static bool _blocked;
    /// <summary>
    /// RequestOpen only records the request here; the panel opens on the next Tick, after
    /// availability and the host have been checked.
    /// </summary>
    private static bool _openRequested;
    private static bool _requestedSalvage;

    public static bool IsOpen => _panel?.Visible == true;
    internal static bool IsDraggingItem => IsOpen && _panel!.IsDraggingItem;

    internal static bool Owns(InventoryGui gui) => IsOpen && _tab?.Gui == gui;
    public static void Configure(ConfigFile config) {}

    static bool Available()
    {
        var player = Player.m_localPlayer;
        // The panel is usable only with a living, non-teleporting player and an open inventory,
        // while no menu, console, map, store, text dialog or focused chat is showing, and Tick was
        // not called with blocked.
        return !_blocked && player != null && !player.IsDead() && !player.IsTeleporting() &&
               InventoryGui.instance != null && InventoryGui.IsVisible() && !Menu.IsVisible() &&
               !Console.IsVisible() && !Minimap.IsOpen() && !StoreGui.IsVisible() &&
               !EquipmentComparisonController.TextDialogVisible &&
               (Chat.instance == null || !Chat.instance.HasFocus());
    }

    public static void Tick(bool blocked = false)
    {
        _blocked = blocked;
        try
        {
            // A player change, including to null, disposes the old tab and panel, so EnsureHost
            // builds them again for the new player.
            if (_player != Player.m_localPlayer) { Shutdown(); _player = Player.m_localPlayer; }
            if (!Available()) { Close(); return; }
            if (!EnsureHost()) { Close(); return; }
            // Mode switching stays enabled while the panel is closed; while it is open, the panel
            // decides.
            _tab!.SetModeSwitching(!IsOpen || _panel!.CanSwitchMode);

            _tab.Refresh();
            if (_openRequested) { _openRequested = false; Open(_requestedSalvage); }

            if (!IsOpen) return;
            if (EquipmentComparisonController.IsVisible) EquipmentComparisonController.Close(false);
            if (FateHoverController.IsDragging) UITooltip.HideTooltip();
            // Refreshes at most every 0.3 seconds of unscaled time, so they keep running while the
            // game is paused.
            if (Time.unscaledTime >= _nextRefresh) { _panel!.Refresh(EquipmentComparisonController.German); _nextRefresh = Time.unscaledTime + .3f; }
            _panel!.Resize();
            _panel.TickPresentation();

            if (Input.GetKey(KeyCode.PageDown)) _panel.ScrollPage(1, Time.unscaledDeltaTime);
            if (Input.GetKey(KeyCode.PageUp)) _panel.ScrollPage(-1, Time.unscaledDeltaTime);
        }
        catch (Exception exception) { Fail(exception); }
    }

    static bool EnsureHost()
    {
        var gui = InventoryGui.instance;
        if (gui == null || gui.m_crafting == null || !gui.m_crafting.gameObject.activeInHierarchy ||
            UnityEngine.EventSystems.EventSystem.current == null) return false;
        // The host is reused only for the same GUI instance with a live host; otherwise the old
        // pair is disposed and rebuilt.
        if (_tab?.Gui == gui && _tab.Host != null) return true;
        Close();
        _panel?.Dispose();
        _tab?.Dispose();
        _tab = new NativeForgeTab(gui, salvage => Open(salvage));
        _panel = new ForgePanel(_tab.Host, () => Close(), Execute, true)
        {
            RevealSound = Weldero.Audio.ForgeRevealAudio.PlayStep,
            RevealStartSound = Weldero.Audio.ForgeRevealAudio.PlayStart,
            RevealEndSound = Weldero.Audio.ForgeRevealAudio.PlayFinish,
        };
        // Unsubscribing before subscribing keeps exactly one handler attached, however often the
        // host is rebuilt.
        ForgeService.Reforged -= OnReforged;
        ForgeService.Reforged += OnReforged;
        return true;
    }

    private static void OnReforged(ItemDrop.ItemData item, Weldero.Core.Fateprint fate)
        => _panel?.BeginReveal(item, fate);

    public static bool Open(bool salvage = false)
    {
        try
        {
            if (!Available() || !EnsureHost()) return false;
            if (IsOpen)
            {
                // When the panel is already open, the call only switches mode; if the panel
                // refuses, false is returned and the tab keeps its mode.
                if (!_panel!.TrySelectMode(salvage)) return false;
                _tab!.SetModeSwitching(_panel.CanSwitchMode);
                _tab?.SetMode(salvage);
                return true;
            }
            if (!_tab!.Enter(salvage))
                return false;

            EquipmentComparisonController.Close(false);
            FateHoverController.Hidden();
            UITooltip.HideTooltip();
            _panel!.Show(EquipmentComparisonController.German, salvage);
            _tab!.SetModeSwitching(_panel.CanSwitchMode);
            _tab!.Focus(_panel.FirstControl);
            _nextRefresh = Time.unscaledTime + .3f;
            return true;
        }
        catch (Exception exception) { Fail(exception); return false; }
    }
    public static void RequestOpen(bool salvage = false)
    {
        _requestedSalvage = salvage;
        _openRequested = true;
    }

    private static void Execute(Action action)
    {
        // Panel actions run only while the panel is still open and available; afterwards the panel
        // refreshes at once instead of waiting for the throttle.
        if (!IsOpen || !Available()) { Close(); return; }
        try
        {
            action();
            _panel?.Refresh(EquipmentComparisonController.German);
        }
        catch (Exception exception) { Fail(exception); }
    }
    /// <summary>
    /// Closing from code hands the crafting area back to its native tab.
    /// </summary>
    public static void Close(bool delayed = false) => Leave(restoreTab: true);
    internal static void NativeTabSelected(InventoryGui gui)
    {
        // The user has already picked a native tab, so it is not restored over that choice.
        if (_tab?.Gui == gui) Leave(restoreTab: false);
    }

    private static void Leave(bool restoreTab)
    {
        bool wasOpen = IsOpen;
        _panel?.Hide();
        _tab?.Leave(restoreTab);
        // Expanded is reset only if the panel was visible before Hide.
        if (wasOpen) FateUi.Expanded = false;
    }

    static void Fail(Exception exception)
    {
        Close();
        string message = exception.GetType().Name + ": " + exception.Message;
        if (_failure != message) { _failure = message; Plugin.LogWarning("Reforge tab unavailable: " + message); }
    }
    public static void Shutdown()
    {
        ForgeService.Reforged -= OnReforged;
        Close();
        // Disposed objects are set to null, so the next Tick rebuilds them through EnsureHost.
        _panel?.Dispose(); _panel = null;
        _tab?.Dispose(); _tab = null;
        _player = null; _failure = "";
        _openRequested = false; _requestedSalvage = false;
    }
}
