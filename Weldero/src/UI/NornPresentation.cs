/*
 * Runs the client-side damage presentation: a rolling damage meter on the HUD, a detailed ledger
 * window with settings buttons, a summary beside the character panel, floating perk damage labels,
 * and a one-time welcome guide with an optional intro animation. The constructor binds the config
 * entries and subscribes to DamageTelemetry hits. Tick must be called every frame; it builds the
 * UI lazily under Jotunn's front GUI canvas, resets telemetry when the world or player changes,
 * schedules the automatic guide, refreshes text from telemetry snapshots at a configured interval
 * and animates the floating numbers. Opening a window takes one GUIManager input block and closing
 * releases it, sometimes one frame later. Dispose unsubscribes and destroys what Build and
 * EnsureCharacter created.
 */
namespace Weldero.UI;

using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using Weldero.Core;
using Weldero.Effects;
using Weldero.Visuals;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Owns all of its Unity objects. Build creates them and Dispose destroys them, except the intro,
/// which has its own Dispose.
/// </summary>
public sealed class NornPresentation : IDisposable
{
    /// <summary>
    /// Reads GUIManager's private static count of input-block requests, which OtherInputOwned
    /// compares against this class's own request.
    /// </summary>
    private static readonly FieldInfo InputBlockRequests = typeof(GUIManager).GetField("InputBlockRequests", BindingFlags.NonPublic | BindingFlags.Static);
    /// <summary>
    /// Calls Player's non-public TakeInput through a compiled delegate, so the per-frame visibility
    /// check avoids reflection Invoke.
    /// </summary>
    private static readonly Func<Player, bool> PlayerTakesInput = AccessTools.MethodDelegate<Func<Player, bool>>(AccessTools.Method(typeof(Player), "TakeInput"));
    /// <summary>
    /// Scans the loaded assemblies for an optional stats panel controller type. It stays null when
    /// no such assembly is loaded, which makes both method lookups below null, and the ?. calls
    /// then skip the integration.
    /// </summary>
    private static readonly Type AzuStatsType = AppDomain.CurrentDomain.GetAssemblies().Select(assembly => assembly.GetType("AzuEPI.Game.Panels.Stats.StatsPanelController", false)).FirstOrDefault(type => type != null);
    private static readonly MethodInfo AzuStatsScroll = AzuStatsType?.GetMethod("GetScrollRect");
    private static readonly MethodInfo AzuRemoteStats = AzuStatsType?.GetMethod("IsViewingRemotePlayer");
    private readonly ConfigEntry<bool> _meterEnabled;
    private readonly ConfigEntry<bool> _characterEnabled;
    private readonly ConfigEntry<bool> _numbersEnabled;
    private readonly ConfigEntry<bool> _welcomeOnUpdate;
    private readonly ConfigEntry<bool> _introEnabled;
    private readonly ConfigEntry<bool> _equipmentSounds;
    private readonly ConfigEntry<float> _equipmentVolume;
    private readonly ConfigEntry<int> _window;
    private readonly ConfigEntry<float> _scale;
    private readonly ConfigEntry<float> _right;
    private readonly ConfigEntry<float> _top;
    private readonly ConfigEntry<float> _refresh;
    private readonly ConfigEntry<float> _numberDuration;
    private readonly ConfigEntry<float> _numberSize;
    private readonly ConfigEntry<string> _seenVersion;
    private readonly ConfigEntry<Vector2> _welcomePosition;
    private readonly ConfigEntry<Vector2> _detailsPosition;
    private readonly ConfigEntry<Vector2> _hudPosition;
    private readonly ConfigEntry<KeyboardShortcut> _detailsKey;
    private readonly ConfigFile _config;
    /// <summary>
    /// Maps each preset window length in seconds to its ledger button, so RefreshSettings can
    /// highlight the button that matches the current setting.
    /// </summary>
    private readonly Dictionary<int, Button> _windowButtons = new();
    private RectTransform _root;
    private RectTransform _hud;
    private RectTransform _world;
    private RectTransform _welcome;
    private RectTransform _details;
    private RectTransform _character;
    private TextMeshProUGUI _hudDps;
    private TextMeshProUGUI _hudTotal;
    private TextMeshProUGUI _hudWindow;
    private TextMeshProUGUI _hudStatus;
    private TextMeshProUGUI _characterNumbers;
    private TextMeshProUGUI _detailsNumbers;
    private TextMeshProUGUI _detailsBody;
    private TextMeshProUGUI _detailsWindow;
    private TextMeshProUGUI _recoveryStatus;
    private TextMeshProUGUI _recoveryDetails;
    private ScrollRect _welcomeScroll;
    private ScrollRect _detailsScroll;
    private Button _meterToggle;
    private Button _numbersToggle;
    private Button _scaleDown;
    private Button _scaleUp;
    private Button _equipmentToggle;
    private Button _equipmentQuieter;
    private Button _equipmentLouder;
    private TextMeshProUGUI _equipmentVolumeLabel;
    private TextMeshProUGUI _settingsLabel;
    private Button _characterButton;
    /// <summary>
    /// Holds the last settings signature built by RefreshSettings, so button labels and styles are
    /// rewritten only when a value changes. Build clears it so new buttons get styled.
    /// </summary>
    private string _settingsState = "";
    private WindowDragHandle _hudDrag;
    private WindowDragHandle _welcomeDrag;
    private WindowDragHandle _detailsDrag;
    private CanvasGroup _hudInput;
    private NornBrandIntro _intro;
    /// <summary>
    /// True while this class holds exactly one GUIManager input-block request. It guards against
    /// blocking twice and against releasing a block it never took.
    /// </summary>
    private bool _inputOwned;
    private readonly List<FloatingNumber> _floating = new();
    /// <summary>
    /// The frame on which a delayed input release should happen, or -1 when none is pending. Tick
    /// checks it first thing each frame.
    /// </summary>
    private int _releaseInputFrame = -1;
    /// <summary>
    /// Time in unscaled seconds of the next snapshot refresh. Setting it to 0 forces a refresh on
    /// the next Tick.
    /// </summary>
    private float _nextRefresh;
    /// <summary>
    /// Unscaled time of the last hit recorded by OnHit. The -1000 start makes the eight-second
    /// "recently dealt damage" test in ArrivalUnsafe pass before any hit.
    /// </summary>
    private float _lastDamageDealt = -1000f;
    /// <summary>
    /// Earliest unscaled time at which the automatic guide may open. The deadline below is when the
    /// attempt is given up for this session.
    /// </summary>
    private float _welcomeAt;
    private float _welcomeDeadline;
    /// <summary>
    /// Set by RequestWelcome. Tick opens the guide on the first frame with no other interface open
    /// and then clears the flag.
    /// </summary>
    private bool _requestedWelcome;
    /// <summary>
    /// Identifies the current world and player as "worldUID:playerID". An empty string means no
    /// session, so the next valid Tick treats the state as a new arrival.
    /// </summary>
    private string _sessionKey = "";
    /// <summary>
    /// Once true, the automatic guide or intro is not tried again until the session key changes.
    /// </summary>
    private bool _automaticWelcomeAttempted;
    /// <summary>
    /// True only while the guide on screen was opened automatically. Such a guide closes itself,
    /// without being acknowledged, when danger or another interface appears.
    /// </summary>
    private bool _automaticWindow;
    /// <summary>
    /// Reusable corner buffers for the overlap test in EnsureCharacter, so it does not allocate
    /// every frame.
    /// </summary>
    private readonly Vector3[] _characterCorners = new Vector3[4];
    private readonly Vector3[] _craftingCorners = new Vector3[4];

    /// <summary>
    /// Binds every setting once against the given config file and subscribes OnHit to telemetry.
    /// Dispose must be called to remove that subscription.
    /// </summary>
    public NornPresentation(ConfigFile config)
    {
        _config = config;
        _meterEnabled = config.Bind("Damage meter", "Enabled", true, "Show the rolling damage meter during gameplay, including while idle. Interactive windows temporarily hide it without pausing damage recording.");
        _characterEnabled = config.Bind("Damage meter", "CharacterPanel", true, "Show rolling damage statistics beside the character inventory.");
        // Values outside 10..1800 seconds are clamped by the acceptable-value range. The ledger
        // offers the presets 30, 60, 300, 600 and 1800.
        _window = config.Bind("Damage meter", "WindowSeconds", 300, new ConfigDescription("Rolling window in seconds. DPS = actual damage in the window / the full window, including idle time.", new AcceptableValueRange<int>(10, 1800)));
        _scale = config.Bind("Damage meter", "Scale", 1f, new ConfigDescription("Client HUD size.", new AcceptableValueRange<float>(0.65f, 1.6f)));
        _right = config.Bind("Damage meter", "RightMargin", 28f, new ConfigDescription("HUD offset from the right edge, in canvas units.", new AcceptableValueRange<float>(0f, 2400f)));
        _top = config.Bind("Damage meter", "TopMargin", 275f, new ConfigDescription("HUD offset from the top edge, in canvas units.", new AcceptableValueRange<float>(0f, 1600f)));
        _refresh = config.Bind("Damage meter", "RefreshSeconds", 0.2f, new ConfigDescription("How often to refresh damage totals, even while idle.", new AcceptableValueRange<float>(0.05f, 2f)));
        _detailsKey = config.Bind("Damage meter", "DetailsKey", new KeyboardShortcut(KeyCode.F9), "Open the detailed damage ledger and local settings.");
        _numbersEnabled = config.Bind("Damage numbers", "PerkNumbers", true, "Additional colored numbers show perk attribution already included in the native hit total.");
        _numberDuration = config.Bind("Damage numbers", "LifetimeSeconds", 1.8f, new ConfigDescription("Perk damage label lifetime.", new AcceptableValueRange<float>(0.5f, 4f)));
        _numberSize = config.Bind("Damage numbers", "FontSize", 18f, new ConfigDescription("Perk damage label size, always with three decimals.", new AcceptableValueRange<float>(12f, 32f)));
        _equipmentSounds = config.Bind("Audio", "EquipmentSounds", true, "Add matching spatial swing and impact accents for weapons with qualifying perk VFX. Original weapon sounds remain. Independent of rarity sounds.");
        _equipmentVolume = config.Bind("Audio", "EquipmentVolume", 0.35f, new ConfigDescription("Volume of additional perk weapon sounds, respecting Valheim's SFX mixer. Zero mutes these accents.", new AcceptableValueRange<float>(0f, 1f)));
        _welcomeOnUpdate = config.Bind("Welcome", "ShowOnUpdate", true, "Show the early-access guide once on first world entry after each version update.");
        _introEnabled = config.Bind("Welcome", "IntroAnimation", true, "Briefly reveal the Weldero raven before the automatic guide on safe world entry. Escape, Space or click skips it. ReducedEffects also disables this animation.");
        _seenVersion = config.Bind("Welcome", "LastSeenVersion", "", "Last guide version acknowledged on this client.");
        _welcomePosition = config.Bind("Window positions", "Welcome", new Vector2(.5f, .5f), "Guide position within the available screen area, normalized 0..1. Drag its header to move it.");
        _detailsPosition = config.Bind("Window positions", "DamageLedger", new Vector2(.5f, .5f), "Damage ledger position within the available screen area, normalized 0..1. Drag its header to move it.");
        // The (-1, -1) default is a sentinel. While either component is negative, PositionHud
        // places the HUD from the RightMargin and TopMargin entries, and the first drag stores a
        // real normalized position.
        _hudPosition = config.Bind("Window positions", "DamageMeter", new Vector2(-1f, -1f), "Dragged HUD position, normalized 0..1. Negative values use the legacy top/right margins until first dragged.");
        FateUi.ConfigurePosition(config);
        // Hits arrive through this event independently of Tick. OnHit only records a timestamp and
        // queues labels, and the positions are updated later in UpdateFloating.
        DamageTelemetry.HitRecorded += OnHit;
    }

    /// <summary>
    /// Counts only the guide and the ledger. The Unity bool conversion treats a destroyed panel as
    /// closed.
    /// </summary>
    public bool IsOpen => (_welcome && _welcome.gameObject.activeSelf) || (_details && _details.gameObject.activeSelf);

    /// <summary>
    /// Formats with thousands separators and three decimals in the invariant culture, for example
    /// 1234.5 becomes "1,234.500".
    /// </summary>
    private static string Number(double value) => value.ToString("N3", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Whole minutes are shown as minutes and everything else as seconds, for example 300 gives "5
    /// MIN", 30 gives "30 SEC" and 90 gives "90 SEC".
    /// </summary>
    private static string WindowLabel(double seconds) => seconds % 60 == 0 ? (seconds / 60).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " MIN" : seconds.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " SEC";
    /// <summary>
    /// The per-frame driver. It handles a pending input release, session changes, lazy building and
    /// layout, window keys, the automatic guide and intro, throttled snapshot rendering, HUD
    /// visibility and the floating numbers, in that order.
    /// </summary>
    public void Tick()
    {
        // Finishes a delayed close. The input block stays for the frame the close key was pressed
        // and is dropped on the next frame.
        if (_releaseInputFrame >= 0 && Time.frameCount >= _releaseInputFrame) ReleaseInput();
        Player player = Player.m_localPlayer;
        // Without a local player, a network instance or the front GUI canvas, or on a dedicated
        // server, everything is hidden and input is released immediately without acknowledging the
        // guide.
        if (!player || !ZNet.instance || ZNet.instance.IsDedicated() || !(GUIManager.CustomGUIFront != null))
        {
            if (_root) _root.gameObject.SetActive(false);
            if (_character) _character.gameObject.SetActive(false);
            CloseWindows(false, false);
            // Clearing the key means a later valid frame starts a new session, which resets
            // telemetry and schedules the guide again.
            if (_sessionKey.Length > 0) { _sessionKey = ""; DamageTelemetry.Reset(); }
            return;
        }
        // The session key combines the world UID and the player ID, so switching either character
        // or world counts as a new session.
        string key = $"{ZNet.instance.GetWorldUID().ToString(System.Globalization.CultureInfo.InvariantCulture)}:{player.GetPlayerID().ToString(System.Globalization.CultureInfo.InvariantCulture)}";
        // A new session closes windows, clears telemetry and hides pooled labels. It schedules the
        // automatic guide 2 seconds later and gives up 10 seconds after that, 12 seconds after
        // arrival.
        if (key != _sessionKey)
        {
            CloseWindows(false, false);
            _sessionKey = key;
            DamageTelemetry.Reset();
            _welcomeAt = Time.unscaledTime + 2f;
            _welcomeDeadline = _welcomeAt + 10f;
            _automaticWelcomeAttempted = false;
            _lastDamageDealt = -1000f;
            // Pooled labels are deactivated rather than removed, so the pool survives the session
            // change.
            foreach (FloatingNumber number in _floating)
            {
                number.Active = false;
                if (number.Text) number.Text.gameObject.SetActive(false);
            }
        }
        // Building has to happen before PositionHud and the window logic, which rely on the panels
        // existing.
        EnsureCreated();
        _root.gameObject.SetActive(true);
        PositionHud();
        EnsureCharacter();
        // The automatic guide is wanted only when it has not yet been tried this session,
        // ShowOnUpdate is on, and the last acknowledged guide version differs from the version
        // string the guide shows.
        bool automatic = !_automaticWelcomeAttempted && _welcomeOnUpdate.Value && _seenVersion.Value != "0.5.4";
        bool arriving = player.IsTeleporting() || player.InIntro();
        // While teleporting or in the intro, both times move forward every frame, so the 2-second
        // wait and the 10-second deadline count from the end of the arrival.
        if (automatic && arriving) { _welcomeAt = Time.unscaledTime + 2f; _welcomeDeadline = _welcomeAt + 10f; }
        // The expensive ArrivalUnsafe scan runs only when the automatic guide is pending after
        // arrival, or when an automatic guide or intro is showing. Otherwise && short-circuits it.
        bool arrivalUnsafe = (automatic && !arriving || _automaticWindow || (_intro?.IsPlaying ?? false)) && ArrivalUnsafe(player);
        // Danger cancels the automatic attempt for this session. An automatic guide or intro on
        // screen is closed without acknowledgment, so the guide can still appear in a later
        // session.
        if (arrivalUnsafe) { _automaticWelcomeAttempted = true; if (_automaticWindow || (_intro?.IsPlaying ?? false)) CloseWindows(false, false); }
        // An automatically opened guide gives way to any other interface. A guide the player
        // opened by hand stays open.
        if (_automaticWindow && OtherInterfaceOpen()) CloseWindows(false, false);
        // Death or arrival closes both windows without acknowledging and skips all key handling
        // this frame.
        if (player.IsDead() || arriving) CloseWindows(false, false);
        else
        {
            // The details key toggles. If either window is open, both close with a delayed
            // release; otherwise the ledger opens. Either way the automatic guide is not tried
            // again this session.
            if (_detailsKey.Value.IsDown()) { _automaticWelcomeAttempted = true; if (IsOpen) CloseAll(true); else OpenDetails(); }
            if (Input.GetKeyDown(KeyCode.Escape) && IsOpen) CloseAll(true);
            // Page Up and Page Down scrolling applies only while a window is open.
            if (IsOpen) ScrollReadingWindow();
            // A guide requested through RequestWelcome waits, across frames, until no other
            // interface is open.
            if (_requestedWelcome && !OtherInterfaceOpen()) { _requestedWelcome = false; OpenWelcome(); }
            // Once the intro is playing, it has to end in one of three ways: reduced effects skip
            // straight to the guide, a skip input or another interface stops it without a guide,
            // or the intro's own Tick reporting true opens the guide.
            if (_intro?.IsPlaying ?? false)
            {
                // Turning off IntroAnimation or enabling reduced effects or reduced motion while
                // the intro is playing cuts straight to the guide.
                if (!_introEnabled.Value || FateVisuals.Reduced || FateIcon.ReducedMotion)
                {
                    _intro.Stop(); OpenAutomaticWelcome();
                }
                else if (OtherInterfaceOpen() || Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Space) || Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1)) _intro.Stop();
                else if (_intro.Tick(Time.unscaledTime)) OpenAutomaticWelcome();
            }
            else if (!_automaticWelcomeAttempted && automatic && Time.unscaledTime >= _welcomeAt)
            {
                // After the deadline the attempt is abandoned, so the guide does not open long
                // after arrival. It will try again in the next session because nothing was
                // acknowledged.
                if (Time.unscaledTime > _welcomeDeadline) _automaticWelcomeAttempted = true;
                else if (!arrivalUnsafe && !IsOpen && !OtherInterfaceOpen() && !Input.anyKey)
                {
                    _automaticWelcomeAttempted = true;
                    // _intro is always set here, because EnsureCreated ran Build earlier in this
                    // Tick.
                    if (_introEnabled.Value && !FateVisuals.Reduced && !FateIcon.ReducedMotion) _intro.Play(Time.unscaledTime);
                    else OpenAutomaticWelcome();
                }
            }
        }
        // Snapshots are taken every RefreshSeconds, 0.05 to 2 seconds, even while idle, so the
        // rolling window keeps shrinking DPS when no hits arrive.
        if (Time.unscaledTime >= _nextRefresh)
        {
            _nextRefresh = Time.unscaledTime + _refresh.Value;
            RenderSnapshot(DamageTelemetry.Snapshot(_window.Value));
        }
        UpdateHudVisibility();
        UpdateFloating();
    }

    /// <summary>
    /// Shows the HUD only during plain gameplay. It checks for the active GameObject before
    /// toggling, so SetActive is called only on a change.
    /// </summary>
    private void UpdateHudVisibility()
    {
        if (!_hud) return;
        Player player = Player.m_localPlayer;
        // The HUD hides while either of these windows is open, while this class holds input, and
        // while any game menu, radial, piece selection, popup or password dialog is showing, as
        // well as whenever the player does not take input.
        bool visible = _meterEnabled.Value && player && Hud.instance && !player.IsDead() && !player.IsTeleporting() && !player.InIntro() && !IsOpen && !_inputOwned && !OtherInterfaceOpen() && PlayerTakesInput(player) && !Hud.IsPieceSelectionVisible() && !Hud.InRadial() && !UnifiedPopup.IsVisible() && !ZNet.IsPasswordDialogShowing();
        if (_hud.gameObject.activeSelf != visible) _hud.gameObject.SetActive(visible);
    }

    /// <summary>
    /// Lists the game and mod interfaces that count as "busy". It is used to delay the guide, to
    /// close automatic windows and to hide the HUD.
    /// </summary>
    private bool OtherInterfaceOpen() => OtherInputOwned() || InventoryGui.IsVisible() || Menu.IsVisible() || global::Console.IsVisible() || Minimap.IsOpen() || StoreGui.IsVisible() || ForgeController.IsOpen || EquipmentComparisonController.IsVisible || EquipmentComparisonController.TextDialogVisible || (Chat.instance && Chat.instance.HasFocus());
    /// <summary>
    /// This class's own block adds one request, so another owner exists only when the count goes
    /// above 1, or above 0 when this class holds nothing. If the field cannot be read as an int,
    /// the result is true.
    /// </summary>
    private bool OtherInputOwned() => InputBlockRequests?.GetValue(null) is int count ? count > (_inputOwned ? 1 : 0) : true;
    /// <summary>
    /// Treats as unsafe any movement state, damage taken or dealt within 8 seconds, and any
    /// alerted, untamed, living non-player enemy within 35 units, since 35 squared is 1225.
    /// </summary>
    private bool ArrivalUnsafe(Player player) => player.IsDead() || player.IsTeleporting() || player.InIntro() || player.InAttack() || player.InDodge() || player.IsStaggering() || player.IsKnockedBack() || Time.time - EffectRuntime.Get(player).LastDamage < 8f || Time.unscaledTime - _lastDamageDealt < 8f || Character.GetAllCharacters().Any(character => character && character != player && !character.IsDead() && !character.IsTamed() && !character.IsPlayer() && (character.transform.position - player.transform.position).sqrMagnitude <= 1225f && character.GetBaseAI() is { } ai && ai && ai.IsAlerted() && BaseAI.IsEnemy(player, character));
    /// <summary>
    /// Checks the conditions again at the moment of opening. _automaticWindow is set after
    /// OpenWelcome because OpenWelcome clears it.
    /// </summary>
    private void OpenAutomaticWelcome() { Player player = Player.m_localPlayer; if (player && !ArrivalUnsafe(player) && !OtherInterfaceOpen() && !Input.anyKey) { OpenWelcome(); _automaticWindow = true; } }

    /// <summary>
    /// Builds once, and again if Unity has destroyed the root, for example when the GUI canvas is
    /// recreated.
    /// </summary>
    private void EnsureCreated() { if (_root) return; Build(GUIManager.CustomGUIFront.transform); }

    /// <summary>
    /// Builds the whole tree under the parent. Pooled labels, the settings signature and the button
    /// map are cleared first because they point at objects from any earlier tree.
    /// </summary>
    internal void Build(Transform parent)
    {
        _floating.Clear();
        _settingsState = "";
        _windowButtons.Clear();
        _root = NornWidgets.Rect("WelderoPresentation", parent);
        NornWidgets.Fill(_root, 0, 0, 0, 0);
        _world = NornWidgets.Rect("PerkDamageNumbers", _root);
        NornWidgets.Fill(_world, 0, 0, 0, 0);
        _hud = NornWidgets.Panel("DamageMeter", _root, 284, 130, false);
        // Anchoring and the pivot at the top-right corner let PositionHud express margins as
        // negative offsets from that corner.
        _hud.anchorMin = _hud.anchorMax = _hud.pivot = Vector2.one;
        RectTransform header = NornWidgets.Rect("HeaderSurface", _hud);
        NornWidgets.At(header, 1, 2, 282, 33);
        NornWidgets.SurfaceAt(header, NornWidgets.HeaderSurface, false);
        NornWidgets.BrandMark(_hud, 14, 6, 26);
        NornWidgets.Label(_hud, "Title", "DAMAGE", 20, NornWidgets.Gold, 47, 8, 115, 28, true);
        _hudWindow = NornWidgets.Label(_hud, "Window", "5 MIN", 13, NornWidgets.Muted, 174, 10, 92, 25, false);
        _hudWindow.alignment = TextAlignmentOptions.Right;
        _hudDps = NornWidgets.Label(_hud, "Dps", "0.000", 29, NornWidgets.Pale, 16, 32, 174, 44);
        _hudDps.enableAutoSizing = true; _hudDps.fontSizeMin = 14; _hudDps.fontSizeMax = 29;
        _ = NornWidgets.Label(_hud, "DpsLabel", "DMG / SEC", 12, NornWidgets.Muted, 193, 47, 75, 20);
        RectTransform totalRule = NornWidgets.Rect("TotalsRule", _hud);
        NornWidgets.At(totalRule, 16, 76, 252, 1);
        NornWidgets.SurfaceAt(totalRule, NornWidgets.Border, false);
        _hudTotal = NornWidgets.Label(_hud, "Total", "0.000", 21, NornWidgets.Gold, 16, 77, 174, 28);
        _hudTotal.enableAutoSizing = true; _hudTotal.fontSizeMin = 12; _hudTotal.fontSizeMax = 21;
        _ = NornWidgets.Label(_hud, "TotalLabel", "TOTAL DMG", 12, NornWidgets.Muted, 193, 82, 76, 20);
        _hudStatus = NornWidgets.Label(_hud, "Status", "Rolling • F9 details", 11, NornWidgets.Muted, 16, 106, 253, 19);
        // The CanvasGroup starts non-blocking. PositionHud lets it catch clicks for dragging only
        // while the cursor is visible and unlocked.
        _hudInput = _hud.gameObject.AddComponent<CanvasGroup>();
        _hudInput.blocksRaycasts = false;
        // Each drag handle saves a normalized position when the drag finishes, and PositionHud
        // then keeps applying that stored value.
        _hudDrag = DragHeader(_hud, 0, 0, 284, 36, () => SaveWindowPosition(() => _hudPosition.Value = WindowDragHandle.Normalized(_hud)));
        CreateWelcome();
        CreateDetails();
        _welcomeDrag = DragHeader(_welcome, 26, 15, 745, 118, () => SaveWindowPosition(() => _welcomePosition.Value = WindowDragHandle.Normalized(_welcome)));
        _detailsDrag = DragHeader(_details, 26, 14, 540, 56, () => SaveWindowPosition(() => _detailsPosition.Value = WindowDragHandle.Normalized(_details)));
        // The old intro is disposed before a new one is bound to the new root, so a rebuild cannot
        // leave two intros behind.
        _intro?.Dispose();
        _intro = new NornBrandIntro(_root);
    }

    /// <summary>
    /// Applies scale and placement every frame. Windows being dragged are left alone, so a drag is
    /// not undone midway.
    /// </summary>
    private void PositionHud()
    {
        if (!_root || !_hud) return;
        UpdateHudVisibility();
        Vector2 container = _root.rect.size;
        float unit = NornUiMetrics.Scale(container);
        // The configured Scale is multiplied by the container's unit factor, and
        // NornUiMetrics.FitScale turns that into the uniform scale applied below.
        float scale = NornUiMetrics.FitScale(container, _hud.sizeDelta, _scale.Value * unit, 12);
        _hud.localScale = Vector3.one * scale;
        // Blocking raycasts only with a free cursor keeps the HUD from catching clicks during
        // normal camera play.
        if (_hudInput) _hudInput.blocksRaycasts = Cursor.visible && Cursor.lockState != CursorLockMode.Locked;
        if (!_hudDrag || !_hudDrag.IsDragging)
        {
            // A stored non-negative position is used as is. Otherwise the margins are clamped so
            // the scaled HUD stays inside the container. For example, with unit 1, a 1920-wide
            // container and scale 1, the right offset is limited to 0..1636.
            if (_hudPosition.Value.x >= 0 && _hudPosition.Value.y >= 0) WindowDragHandle.SetNormalized(_hud, _hudPosition.Value);
            else
            {
                // These are the HUD panel's built size of 284 by 130, multiplied by the applied
                // scale.
                float width = 284 * scale;
                float height = 130 * scale;
                _hud.anchoredPosition = new Vector2(
                    -Mathf.Clamp(_right.Value * unit, 0, Mathf.Max(0, container.x - width)),
                    -Mathf.Clamp(_top.Value * unit, 0, Mathf.Max(0, container.y - height)));
            }
        }
        // The guide and the ledger get their own fitted scale from the base unit, independent of
        // the HUD's Scale setting.
        foreach (RectTransform panel in new[] { _welcome, _details })
            if (panel) panel.localScale = Vector3.one * NornUiMetrics.FitScale(container, panel.sizeDelta, unit, 16);
        if (_welcome)
        {
            if (!_welcomeDrag || !_welcomeDrag.IsDragging) WindowDragHandle.SetNormalized(_welcome, _welcomePosition.Value);
        }
        if (_details)
        {
            if (!_detailsDrag || !_detailsDrag.IsDragging) WindowDragHandle.SetNormalized(_details, _detailsPosition.Value);
        }
    }

    /// <summary>
    /// The header gets an almost transparent surface that still receives raycasts, so the header
    /// area picks up drag events. The callback runs when the drag finishes.
    /// </summary>
    private WindowDragHandle DragHeader(RectTransform panel, float x, float y, float width, float height, Action finished) { RectTransform handle = NornWidgets.Rect("DragHeader", panel); NornWidgets.At(handle, x, y, width, height); NornWidgets.SurfaceAt(handle, new Color(1, 1, 1, .012f), true); WindowDragHandle drag = handle.gameObject.AddComponent<WindowDragHandle>(); drag.Initialize(panel, finished); return drag; }
    /// <summary>
    /// Turns off auto-save while the change is applied, so the file is written once by Save. The
    /// finally block puts the flag back even if the change throws.
    /// </summary>
    private void SaveWindowPosition(Action change) { bool autoSave = _config.SaveOnConfigSet; _config.SaveOnConfigSet = false; try { change(); } finally { _config.SaveOnConfigSet = autoSave; } _config.Save(); }

    /// <summary>
    /// Builds the guide once. The language, the rarity table and the key names are read at build
    /// time, so they refresh only when Build runs again.
    /// </summary>
    private void CreateWelcome()
    {
        bool german = EquipmentComparisonController.German;
        _welcome = NornWidgets.Panel("WelderoWelcome", _root, 800, 720, true);
        RectTransform header = NornWidgets.Rect("HeaderSurface", _welcome);
        NornWidgets.At(header, 1, 2, 798, 139);
        NornWidgets.SurfaceAt(header, NornWidgets.HeaderSurface, false);
        NornWidgets.BrandMark(_welcome, 28, 27, 110);
        NornWidgets.Label(_welcome, "Eyebrow", "EARLY ACCESS  /  0.5.4", 13, NornWidgets.Gold, 153, 23, 420, 22);
        NornWidgets.Label(_welcome, "DragHint", german ? "Am Titel verschieben" : "Drag title to move", 12, NornWidgets.Muted, 599, 23, 166, 22).alignment = TextAlignmentOptions.Right;
        NornWidgets.Label(_welcome, "Title", "WELDERO", 47, NornWidgets.Pale, 150, 45, 610, 62, true);
        NornWidgets.Label(_welcome, "Subtitle", german ? "Schicksal an der Schmiede. Dein nächstes Kapitel." : "Fate at the forge. A new story in every craft.", 18, NornWidgets.Pale, 153, 105, 610, 27);
        WelcomeFeature("Craft", german ? "01  /  FERTIGEN" : "01  /  CRAFT", german ? "Dauerhafte Fateprints" : "Permanent Fateprints", 30);
        WelcomeFeature("Reforge", german ? "02  /  NEU SCHMIEDEN" : "02  /  REFORGE", german ? "Ein Item. Neues Schicksal." : "One item. A new fate.", 280);
        WelcomeFeature("Salvage", german ? "03  /  VERWERTEN" : "03  /  SALVAGE", german ? "Materialien vorab prüfen" : "Preview your materials", 530);
        NornWidgets.Label(_welcome, "GuideLabel", german ? "DEIN LEITFADEN" : "YOUR GUIDE", 13, NornWidgets.Gold, 30, 212, 360, 21);
        NornWidgets.Label(_welcome, "ScrollHint", german ? "Chancen, Tipps & Wiederherstellung" : "Scroll for odds, tips & recovery", 12, NornWidgets.Muted, 525, 212, 240, 21).alignment = TextAlignmentOptions.Right;
        RectTransform content = NornWidgets.Scroll(_welcome, 241, 144, out ScrollRect guideScroll);
        NornWidgets.AttachScrollbar(guideScroll);
        _welcomeScroll = guideScroll;
        // The recovery paragraph comes first in the scroll content and starts hidden.
        // ShowRecoveryResult fills it in and scrolls to the top so it can be seen.
        _recoveryDetails = NornWidgets.Paragraph(content, "RecoveryDetails", "", 16, NornWidgets.Gold);
        _recoveryDetails.gameObject.SetActive(false);
        NornWidgets.Paragraph(content, "Crafting", german ? "<b>Fertige wie gewohnt. Entdecke dein Schicksal.</b>\nNeue Ausrüstung bleibt entweder Default ohne Perks oder erhält kompatible Perks mit unabhängig gewürfelter Stärke. Aufwertungen und Reparaturen bewahren das Ergebnis. Vorhandene Items bleiben Unrated." : "<b>Craft normally. Discover your fate.</b>\nNew equipment can stay Default with no perks, or roll compatible perks with independent strengths. Upgrades and repairs preserve the result. Existing items remain Unrated.", 17);
        NornWidgets.Paragraph(content, "FateForge", german ? "<b>Umschmieden</b>\nÖffne den dritten Reiter neben Herstellen und Aufwerten. Ziehe ein Item in das Feld und wähle Würfeln. Ein Klick verbraucht 75,00% der Grundmaterialien, je Material auf ganze Einheiten aufgerundet, und ersetzt sofort alle Perks und die Seltenheit. Ausrüstung als Rezeptzutat wird in ihre Grundmaterialien umgerechnet. Die Vorschau zeigt den genauen Preis. Die Perks werden nacheinander enthüllt. Verbesserungsstufe und Haltbarkeitsanteil bleiben erhalten." : "<b>Reforge</b>\nOpen Reforge beside Craft and Upgrade. Drag an item directly from your inventory or quickslots; held equipment is unequipped as it enters. Review the cost, then press Reforge item at the bottom. It spends 75.00% of base materials, rounded up, and replaces the entire fate. Perks, slot colour and Gear Score reveal together. Upgrades and durability percentage stay. Hover other items without leaving this tab; Return item takes back an idle selection.", 17);
        NornWidgets.Paragraph(content, "Salvage", german ? "<b>Verwerten mit Vorschau</b>\nZiehe ein Item in das Feld, wähle Verwerten und bestätige die Vorschau. Dabei wird dieses Item endgültig zerstört. Favoriten und angelegte Items sind geschützt. Standard: 20% der Grundmaterialien, je Material abgerundet. Verbesserungen und Seltenheit geben keinen Bonus. Roll-Materialien stammen zuerst aus dem Inventar, danach aus zugänglichen nahen Kisten bei aktivierter AzuCraftyBoxes-Entnahme." : "<b>Separate Salvage tab</b>\nOpen the fourth tab beside Reforge. Select one item, choose Review salvage, then confirm permanent removal. Switching tabs keeps your selection. Favorites remain protected. Default return: 20.00% of recoverable base materials, rounded down; upgrades and rarity add no refund. Reforge materials come from your inventory first, then accessible nearby chests when AzuCraftyBoxes pulling is enabled.", 17);
        NornWidgets.Paragraph(content, "OddsTitle", german ? "CHANCEN  •  je erfolgreicher Ausrüstungsfertigung" : "CRAFT CHANCES  •  per successful equipment craft", 16, NornWidgets.Gold);
        // Rarities are listed by rank. This order also decides which rarity the special, ultra and
        // rank-12 lookups find first.
        RarityDefinition[] display = Plugin.Settings.Rarities.OrderBy(r => r.Rank).ToArray();
        // Splits the list into two columns, with the first column taking the extra row, for
        // example 7 rarities give 4 rows.
        int rarityRows = (display.Length + 1) / 2;
        RectTransform odds = NornWidgets.Rect("RarityOdds", content);
        odds.gameObject.AddComponent<LayoutElement>().preferredHeight = rarityRows * 24 + 9;
        for (int index = 0; index < display.Length; index++)
        {
            RarityDefinition rarity = display[index];
            // Fills column by column. With 4 rows, index 5 lands in column 1, row 1, at x 365, y
            // 24.
            int column = index / rarityRows;
            int row = index % rarityRows;
            // Rank 0 reads "no perks" and negative ranks count "penalties". Otherwise the perk
            // count is shown, singular for exactly one.
            string perks = rarity.Rank == 0 ? (german ? "keine Perks" : "no perks") : $"{rarity.PerkCount}{(rarity.Rank < 0 ? (german ? " Abzüge" : " penalties") : rarity.PerkCount == 1 ? (german ? " Perk" : " perk") : (german ? " Perks" : " perks"))}";
            NornWidgets.Label(odds, $"Odds_{rarity.Id}", $"<color={rarity.Color}>{FateUi.Escape(rarity.Name)}</color>   {PercentageText.Format(rarity.Weight / 100d, german)}   ·   {perks}", 16, NornWidgets.Pale, column * 365, row * 24, 354, 24);
        }
        // The top band is the one with the largest MaxScore. Its share is its weight over the
        // summed weights, for example 10 out of 200 gives 5.
        var strength = Plugin.Settings.StrengthBands.OrderByDescending(b => b.MaxScore).First();
        string topBandShare = PercentageText.Number(100 * strength.Weight / Plugin.Settings.StrengthBands.Sum(b => b.Weight), german);
        var special = display.FirstOrDefault(r => r.SpecialSlots > 0);
        var ultra = display.FirstOrDefault(r => r.UltraSlots > 0);
        var transcendent = display.FirstOrDefault(r => r.Rank == 12);
        // Each clause appears only if a matching rarity exists, so the sentence can be empty. The
        // rarity with rank 12 is the one described as Transcendent.
        string extremes = (special == null ? "" : (german ? "Special-Perks ab +" : "Special perks from +") + special.Rank + ". ")
            + (ultra == null ? "" : (german ? "Ultra-Perks ab +" : "Ultra perks from +") + ultra.Rank + ". ")
            + (transcendent == null ? "" : "Transcendent: " + transcendent.StandardSlots + " Standard, " + transcendent.SpecialSlots + " Special, " + transcendent.UltraSlots + " Ultra. ");
        NornWidgets.Paragraph(content, "RollStrength", german ? "<b>Seltenheit und Wertequalität sind getrennt.</b>\nJeder Zahlenwert wird unabhängig gewürfelt. " + topBandShare + "% der Stärkewürfe landen im höchsten Qualitätsband. " + extremes + "Es gibt keinen Pity-Zähler." : "<b>Rarity and roll quality are separate.</b>\nEach numerical parameter rolls independently. " + topBandShare + "% of strength rolls land in the top quality band. " + extremes + "There is no pity counter.", 17);
        NornWidgets.Paragraph(content, "Tips", german ? "<b>Drei hilfreiche Tipps</b>\n• Zeige auf Ausrüstung und halte Shift: Grüne und rote Unterschiede erscheinen neben Werten und Perks. F6 zeigt Erklärungen und Beispiele.\n• " + _detailsKey.Value.ToString() + " öffnet dein Schadensprotokoll sowie Zeit- und Anzeigeoptionen. Farbige Perk-Zahlen sind bereits im normalen Trefferschaden enthalten.\n• Inventarsymbole zeigen die Seltenheit. Welteffekte folgen dagegen nur deinen Perks: Ab 25 % PQS des Hauptwerts erwacht ihre Essenz, unabhängig von der Item-Seltenheit. Höhere Werte verstärken sie; Feuer und Frost behalten ihre eigene Stärke. Auch ein Item mit nur einem Perk kann leuchten." : "<b>Three useful tips</b>\n• Hover equipment and hold Shift for green/red differences beside its values and perks. Press F6 for explanations and examples.\n• Press " + _detailsKey.Value.ToString() + " for your damage ledger, timing and display settings. Colored perk numbers are included in the normal hit total.\n• Icons show a compact Gear Score and rarity-coloured perk count, each with its own display toggle. World effects follow perk strength, starting at 25.00% primary-value PQS. Even a one-perk item can glow.", 17);
        NornWidgets.Paragraph(content, "PendingHelp", german ? "<b>Ein älteres Item wartet auf seinen Fateprint?</b>\nBehalte es angelegt oder im Inventar seines ursprünglichen Charakters und seiner ursprünglichen Welt. Wähle dann Ausstehende retten. Die Wiederherstellung nutzt den ursprünglichen Herstellungsvorgang; abgeschlossene Ergebnisse werden nie neu gewürfelt." : "<b>An older item stuck on Fateprint pending?</b>\nKeep it equipped or in your inventory on its original character and world, then choose Recover pending items. Recovery uses the original crafting transaction; completed outcomes never reroll.", 16);
        NornWidgets.Paragraph(content, "AuthorityHelp", german ? "<b>Sicher aktualisieren und wiederherstellen</b>\nDer Host speichert seine Signieridentität und Herstellungsvorgänge in BepInEx/WelderoData, mit automatischen Sicherungen in BepInEx/WelderoBackups. Bewahre beide beim Serverumzug auf. Ein inaktiver abgeschlossener Fateprint benötigt möglicherweise den ursprünglichen Serverschlüssel; Ausstehende retten erklärt den Unterschied. Sichere Welt, Charaktere und Autoritätsordner gemeinsam auch extern." : "<b>Safe updates and recovery</b>\nThe host stores its signing identity and craft records in BepInEx/WelderoData, with automatic backups in BepInEx/WelderoBackups. Keep both when moving the server. An inactive completed Fateprint may need the original server key; Recover pending items explains the difference. Keep an external backup of the world, characters and authority folders together.", 16);
        NornWidgets.Paragraph(content, "EarlyAccess", german ? "<b>Danke, dass du Weldero spielst.</b> Diese Mod ist im Early Access. Es kann Balance-Änderungen und gelegentliche Fehler geben. Sichere deinen Charakter, deine Welt und den Weldero-Autoritätsordner." : "<b>Thank you for playing Weldero.</b> This mod is in early access. Expect balance updates and occasional rough edges. Keep a backup of your character, world and Weldero authority folder.", 16, NornWidgets.Muted);
        _recoveryStatus = NornWidgets.Label(_welcome, "RecoveryStatus", "", 13, NornWidgets.Gold, 31, 579, 735, 25);
        RectTransform rule = NornWidgets.Rect("FooterRule", _welcome);
        NornWidgets.At(rule, 30, 602, 735, 1);
        NornWidgets.SurfaceAt(rule, NornWidgets.Border, false);
        NornWidgets.Label(_welcome, "Signature", german ? "Entwickelt von LANRIREL" : "Developed by LANRIREL", 30, NornWidgets.Gold, 30, 607, 450, 39, true);
        NornWidgets.Button(_welcome, "RecoverPending", german ? "Ausstehende retten" : "Recover pending items", 343, 648, 213, RecoverPending);
        NornWidgets.StyleButton(NornWidgets.Button(_welcome, "Continue", german ? "Weiter" : "Continue", 566, 648, 199, () => CloseAll(true)), true);
        NornWidgets.Label(_welcome, "CloseHint", german ? "F6 Vergleich  ·  " + _detailsKey.Value.ToString() + " Schaden  ·  Esc schließen" : "F6 compare  ·  " + _detailsKey.Value.ToString() + " damage  ·  Escape close", 13, NornWidgets.Muted, 31, 660, 305, 23);
        // Percentage normalization covers every text under the guide, including inactive ones, so
        // the hidden recovery paragraph is processed as well.
        foreach (TMP_Text text in _welcome.GetComponentsInChildren<TMP_Text>(true)) text.text = PercentageText.Normalize(text.text, german);
        _welcome.gameObject.SetActive(false);
    }

    /// <summary>
    /// Adds one 235-wide feature card at the given x. The three calls use 30, 280 and 530, a
    /// 250-unit step.
    /// </summary>
    private void WelcomeFeature(string name, string title, string description, float x)
    {
        RectTransform feature = NornWidgets.Rect(name + "Feature", _welcome); NornWidgets.At(feature, x, 151, 235, 53); NornWidgets.SurfaceAt(feature, NornWidgets.CardSurface, false);
        NornWidgets.Label(feature, "Title", title, 12, NornWidgets.Gold, 12, 6, 211, 20);
        NornWidgets.Label(feature, "Description", description, 16, NornWidgets.Pale, 12, 26, 211, 22);
    }

    /// <summary>
    /// Builds the ledger with its summary, scrolling breakdown and settings buttons. Every button
    /// goes through ChangeDisplaySetting, so the change shows at once.
    /// </summary>
    private void CreateDetails()
    {
        _details = NornWidgets.Panel("DamageLedger", _root, 730, 754, true);
        RectTransform header = NornWidgets.Rect("HeaderSurface", _details);
        NornWidgets.At(header, 1, 2, 728, 101);
        NornWidgets.SurfaceAt(header, NornWidgets.HeaderSurface, false);
        NornWidgets.BrandMark(_details, 29, 23, 46);
        NornWidgets.Label(_details, "Title", "Damage ledger", 37, NornWidgets.Pale, 87, 22, 485, 53, true);
        NornWidgets.Button(_details, "Close", "Close", 590, 31, 107, () => CloseAll(true));
        _detailsWindow = NornWidgets.Label(_details, "Window", "LAST 5 MIN • CONTINUOUS", 15, NornWidgets.Gold, 29, 78, 650, 26);
        RectTransform summary = NornWidgets.Rect("SummarySurface", _details);
        NornWidgets.At(summary, 25, 114, 679, 43);
        NornWidgets.SurfaceAt(summary, NornWidgets.CardSurface, false);
        _detailsNumbers = NornWidgets.Label(_details, "Numbers", "0.000 DMG / SEC   ·   0.000 TOTAL DMG", 25, NornWidgets.Pale, 29, 112, 665, 41);
        _detailsNumbers.enableAutoSizing = true; _detailsNumbers.fontSizeMin = 14; _detailsNumbers.fontSizeMax = 25;
        _ = NornWidgets.Label(_details, "Description", "Actual health removed. Perk shares are included, never added twice.", 16, NornWidgets.Muted, 30, 161, 664, 27);
        RectTransform content = NornWidgets.Scroll(_details, 203, 292, out ScrollRect detailsScroll);
        _detailsScroll = detailsScroll; NornWidgets.AttachScrollbar(detailsScroll);
        _detailsBody = NornWidgets.Paragraph(content, "Breakdown", "No damage in this window. The clock keeps running while you are idle.", 17);
        _settingsLabel = NornWidgets.Label(_details, "WindowSettings", "ROLLING WINDOW", 14, NornWidgets.Gold, 29, 481, 665, 23);
        // Each iteration declares its own seconds variable, so every button's lambda captures a
        // different value.
        int[] windows = { 30, 60, 300, 600, 1800 };
        for (int index = 0; index < windows.Length; index++)
        {
            int seconds = windows[index];
            _windowButtons[seconds] = NornWidgets.Button(_details, "Window" + seconds, WindowLabel(seconds), 29 + index * 136, 513, 126, () => ChangeDisplaySetting(() => _window.Value = seconds));
        }
        _meterToggle = NornWidgets.Button(_details, "ToggleMeter", "HUD: On", 29, 562, 156, () => ChangeDisplaySetting(() => _meterEnabled.Value = !_meterEnabled.Value));
        _numbersToggle = NornWidgets.Button(_details, "ToggleNumbers", "Perk numbers: On", 196, 562, 156, () => ChangeDisplaySetting(() => _numbersEnabled.Value = !_numbersEnabled.Value));
        // Scale moves in 0.1 steps, clamped to the configured 0.65..1.6 range, for example 0.7
        // minus 0.1 gives 0.65.
        _scaleDown = NornWidgets.Button(_details, "ScaleDown", "HUD −", 363, 562, 106, () => ChangeDisplaySetting(() => _scale.Value = Mathf.Max(.65f, _scale.Value - .1f)));
        _scaleUp = NornWidgets.Button(_details, "ScaleUp", "HUD +", 480, 562, 106, () => ChangeDisplaySetting(() => _scale.Value = Mathf.Min(1.6f, _scale.Value + .1f)));
        NornWidgets.Button(_details, "Guide", "Guide", 596, 562, 100, () => OpenWelcome());
        _equipmentToggle = NornWidgets.Button(_details, "ToggleEquipmentSounds", "Weapon sounds: On", 29, 613, 233, () => ChangeDisplaySetting(() => _equipmentSounds.Value = !_equipmentSounds.Value));
        // Volume moves in 0.05 steps, rounded to two decimals to prevent float drift, and is
        // clamped to 0..1. For example 0.35 becomes 0.30.
        _equipmentQuieter = NornWidgets.Button(_details, "EquipmentQuieter", "Sound −", 273, 613, 102, () => ChangeDisplaySetting(() => _equipmentVolume.Value = Mathf.Clamp01(Mathf.Round((_equipmentVolume.Value - .05f) * 100) / 100)));
        _equipmentLouder = NornWidgets.Button(_details, "EquipmentLouder", "Sound +", 386, 613, 102, () => ChangeDisplaySetting(() => _equipmentVolume.Value = Mathf.Clamp01(Mathf.Round((_equipmentVolume.Value + .05f) * 100) / 100)));
        _equipmentVolumeLabel = NornWidgets.Label(_details, "EquipmentSoundVolume", "VOLUME 35.00%", 14, NornWidgets.Gold, 504, 621, 192, 24);
        _equipmentVolumeLabel.alignment = TextAlignmentOptions.Right;
        NornWidgets.Label(_details, "Footer", "Wheel / PgUp / PgDn: scroll · Drag title to move · " + _detailsKey.Value.ToString() + " / Esc: close\nWeapon accents respect SFX volume. Native weapon sounds remain.", 14, NornWidgets.Muted, 30, 677, 666, 52).textWrappingMode = TextWrappingModes.Normal;
        // Styles the buttons to match the current settings before the ledger is hidden.
        RefreshSettings();
        _details.gameObject.SetActive(false);
    }

    /// <summary>
    /// Keeps the "Combat record" panel attached to the right parent and shows it only when it fits
    /// the current inventory view.
    /// </summary>
    private void EnsureCharacter()
    {
        InventoryGui inventory = InventoryGui.instance;
        if (!inventory)
        {
            if (_character) _character.gameObject.SetActive(false);
            return;
        }
        // The stats controller's GetScrollRect is called as a static method. When it is missing or
        // returns nothing, the game's info panel becomes the parent.
        ScrollRect azuStats = AzuStatsScroll?.Invoke(null, null) as ScrollRect;
        Transform parent = azuStats && azuStats.content ? azuStats.content : inventory.m_infoPanel;
        if (!parent)
        {
            if (_character) _character.gameObject.SetActive(false);
            return;
        }
        bool statsPanel = parent != inventory.m_infoPanel;
        // The panel is rebuilt whenever its parent changes, for example when the external stats
        // panel appears or disappears.
        if (!_character || _character.parent != parent)
        {
            // Unity's Destroy runs at the end of the frame, so the old panel can still exist
            // briefly beside the new one.
            if (_character) UnityEngine.Object.Destroy(_character.gameObject);
            _character = NornWidgets.Panel("WelderoCharacterDamage", parent, 330, 99, false);
            // Inside the stats list the panel takes part in layout at 105 height as the first
            // entry. Under the info panel it is anchored to the bottom-left corner and moved 9
            // units down.
            if (statsPanel)
            {
                LayoutElement layout = _character.gameObject.AddComponent<LayoutElement>();
                layout.minHeight = 105;
                layout.preferredHeight = 105;
                _character.SetAsFirstSibling();
            }
            else
            {
                _character.anchorMin = _character.anchorMax = Vector2.zero;
                _character.pivot = NornWidgets.TopLeft;
                _character.anchoredPosition = new Vector2(0, -9);
            }
            NornWidgets.BrandMark(_character, 12, 8, 28);
            NornWidgets.Label(_character, "Title", "Combat record", 23, NornWidgets.Gold, 47, 6, 265, 31, true);
            _characterNumbers = NornWidgets.Label(_character, "Values", "0.000 DPS  ·  0.000 total", 16, NornWidgets.Pale, 13, 38, 304, 28);
            _characterNumbers.enableAutoSizing = true; _characterNumbers.fontSizeMin = 10; _characterNumbers.fontSizeMax = 16;
            _characterButton = NornWidgets.Button(_character, "Details", "Damage details", 13, 66, 180, () => OpenDetails());
            ((RectTransform)_characterButton.transform).sizeDelta = new Vector2(180, 27);
        }
        // The panel hides while the external stats panel shows a remote player, because these
        // numbers belong to the local player.
        bool remote = statsPanel && AzuRemoteStats?.Invoke(null, null) is bool azuRemote && azuRemote;
        bool overlapsCrafting = false;
        // The overlap test uses axis-aligned world bounds of both rectangles, and runs only under
        // the info panel while crafting is active.
        if (!statsPanel && inventory.m_crafting && inventory.m_crafting.gameObject.activeInHierarchy)
        {
            _character.GetWorldCorners(_characterCorners);
            inventory.m_crafting.GetWorldCorners(_craftingCorners);
            Rect characterRect = Rect.MinMaxRect(_characterCorners.Min(c => c.x), _characterCorners.Min(c => c.y), _characterCorners.Max(c => c.x), _characterCorners.Max(c => c.y));
            Rect craftingRect = Rect.MinMaxRect(_craftingCorners.Min(c => c.x), _craftingCorners.Min(c => c.y), _craftingCorners.Max(c => c.x), _craftingCorners.Max(c => c.y));
            overlapsCrafting = characterRect.Overlaps(craftingRect);
        }
        _character.gameObject.SetActive(_characterEnabled.Value && InventoryGui.IsVisible() && parent.gameObject.activeInHierarchy && !remote && !overlapsCrafting);
    }

    /// <summary>
    /// Writes a snapshot into the HUD and the character panel every time. The ledger's text is
    /// built only while it is open.
    /// </summary>
    private void RenderSnapshot(DamageSnapshot snapshot)
    {
        // Checking the settings here makes changes made outside the ledger, such as config edits,
        // show up at the next refresh.
        RefreshSettings();
        if (_hudDps) _hudDps.text = Number(snapshot.Dps);
        if (_hudTotal) _hudTotal.text = Number(snapshot.TotalDamage);
        if (_hudWindow) _hudWindow.text = WindowLabel(snapshot.WindowSeconds);
        if (_hudStatus) _hudStatus.text = snapshot.CapacityLimited ? "High activity • retained history limited" : "Rolling • " + _detailsKey.Value.ToString() + " details";
        if (_characterNumbers) _characterNumbers.text = Number(snapshot.Dps) + " DPS   ·   " + Number(snapshot.TotalDamage) + " total";
        if (!_details || !_details.gameObject.activeSelf) return;
        if (_detailsWindow) _detailsWindow.text = $"LAST {WindowLabel(snapshot.WindowSeconds)}  •  {snapshot.HitCount} DAMAGE EVENTS";
        if (_detailsNumbers) _detailsNumbers.text = Number(snapshot.Dps) + " DMG / SEC   ·   " + Number(snapshot.TotalDamage) + " TOTAL DMG";
        List<string> lines = new() { "<b>Base damage</b>    " + Number(snapshot.BaseDamage), "<b>Perk damage</b>    " + Number(snapshot.PerkDamage), "" };
        // Breakdown rows skip the base entry and are sorted by damage, highest first. Labels are
        // escaped so they cannot inject markup.
        foreach (DamageSourceTotal source in snapshot.Sources.Where(x => x.SourceId != "base").OrderByDescending(x => x.Damage))
        {
            string color = ColorUtility.ToHtmlStringRGB(NornWidgets.ElementColor(source.Element));
            lines.Add($"<color=#{color}>{FateUi.Escape(source.Label)}</color>  ·  {FateUi.Escape(source.Element)}    <b>{Number(source.Damage)}</b>");
        }
        if (snapshot.HitCount == 0) lines.Add("No damage in this window. The clock keeps running while you are idle.");
        lines.Add("\nShared armor and mitigation are split proportionally between damage sources. Fire, poison and spirit count when their damage-over-time ticks actually land. Cosmetic labels never add damage.");
        if (snapshot.CapacityLimited) lines.Add("\nHistory capacity was reached. Older events were discarded; this window is incomplete.");
        if (_detailsBody) _detailsBody.text = string.Join("\n", lines);
    }

    /// <summary>
    /// Runs for every recorded hit. The timestamp is kept even when numbers are off, because
    /// ArrivalUnsafe reads it.
    /// </summary>
    private void OnHit(DamageHit hit)
    {
        _lastDamageDealt = Time.unscaledTime;
        if (!_numbersEnabled.Value || !_world || !Player.m_localPlayer) return;
        int row = 0;
        // The event id's stable hash picks a horizontal lane from -1 to 2, so x offsets of 49, 68,
        // 87 or 106 spread out overlapping hits.
        int side = (hit.EventId.GetStableHashCode() & 3) - 1;
        foreach (DamageRow damage in hit.Rows.Where(x => x.SourceId != "base" && x.Damage > 0))
        {
            // A free pooled label is reused first. A new one is created only while fewer than 96
            // exist.
            FloatingNumber number = _floating.FirstOrDefault(x => !x.Active);
            if (number == null && _floating.Count < 96)
            {
                TextMeshProUGUI text = NornWidgets.Text(_world, "PerkDamage", "", _numberSize.Value, Color.white, false);
                text.rectTransform.sizeDelta = new Vector2(345, 28);
                text.rectTransform.anchorMin = text.rectTransform.anchorMax = text.rectTransform.pivot = new Vector2(.5f, .5f);
                text.alignment = TextAlignmentOptions.Center;
                Shadow shadow = text.gameObject.AddComponent<Shadow>();
                shadow.effectColor = new Color(0, 0, 0, .9f);
                shadow.effectDistance = new Vector2(1.2f, -1.2f);
                number = new FloatingNumber { Text = text };
                _floating.Add(number);
            }
            // When all 96 are busy, the label that started earliest is taken over.
            if (number == null) number = _floating.OrderBy(x => x.Started).First();
            number.Active = true;
            number.Started = Time.unscaledTime;
            number.Duration = _numberDuration.Value;
            number.Position = hit.Position;
            // Each perk row of the same hit is placed 23 units lower, for example rows 0, 1 and 2
            // sit at -18, -41 and -64.
            number.Offset = new Vector2(68 + side * 19, -18 - row++ * 23);
            number.Color = NornWidgets.ElementColor(damage.Element);
            number.Text.color = number.Color;
            number.Text.fontSize = _numberSize.Value;
            // Shows the damage with three decimals, for example "+12.500  Label". Damage-over-time
            // hits get a tick suffix.
            number.Text.text = $"+{damage.Damage.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)}  {FateUi.Escape(damage.Label)}{(hit.IsDamageOverTime ? " · tick" : "")}";
            number.Text.gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// Projects each active label from its world position into the canvas, drifts it upward and
    /// fades it. Finished labels go back to the pool.
    /// </summary>
    private void UpdateFloating()
    {
        if (!_world) return;
        Camera camera = Camera.main;
        Canvas worldCanvas = _world.GetComponentInParent<Canvas>();
        // One scale factor from the canvas size is applied to both the label scale and the
        // offsets, so spacing follows resolution.
        float worldScale = NornUiMetrics.Scale(_world.rect.size);
        foreach (FloatingNumber number in _floating)
        {
            if (!number.Active || !number.Text) continue;
            // p is life progress from 0 to 1. For example, halfway through a 1.8-second lifetime p
            // is 0.5.
            float p = (Time.unscaledTime - number.Started) / number.Duration;
            // Labels end when their life runs out, when there is no camera, or when numbers are
            // turned off.
            if (p >= 1 || !camera || !_numbersEnabled.Value) { number.Active = false; number.Text.gameObject.SetActive(false); continue; }
            Vector3 screen = camera.WorldToScreenPoint(number.Position + Vector3.up * .35f);
            // Labels behind the camera or 80 or more units away are hidden but kept active, so
            // they can come back within their lifetime.
            bool visible = screen.z > 0 && Vector3.Distance(camera.transform.position, number.Position) < 80;
            number.Text.gameObject.SetActive(visible);
            if (visible)
            {
                number.Text.rectTransform.localScale = Vector3.one * worldScale;
                // Overlay canvases need a null camera for the conversion. Other render modes use
                // the canvas's world camera.
                if (RectTransformUtility.ScreenPointToLocalPointInRectangle(_world, screen, worldCanvas && worldCanvas.renderMode != RenderMode.ScreenSpaceOverlay ? worldCanvas.worldCamera : null, out Vector2 local))
                    number.Text.rectTransform.anchoredPosition = local + (number.Offset + new Vector2(p * 7, p * 44)) * worldScale;
                Color color = number.Color;
                // Alpha stays full until p reaches 2/3 and then falls linearly, for example p 0.8
                // gives alpha 0.6.
                color.a = Mathf.Clamp01((1 - p) * 3);
                number.Text.color = color;
            }
        }
    }

    /// <summary>
    /// Only sets a flag. Tick opens the guide once nothing else is open, so callers do not need to
    /// check UI state.
    /// </summary>
    public void RequestWelcome() => _requestedWelcome = true;

    /// <summary>
    /// Applies a change and then forces a snapshot refresh, restyles the buttons and moves the HUD,
    /// so the result shows at once.
    /// </summary>
    private void ChangeDisplaySetting(System.Action change)
    {
        change();
        _nextRefresh = 0;
        RefreshSettings();
        PositionHud();
        // Turning numbers off hides every pooled label right away instead of waiting for
        // UpdateFloating.
        if (!_numbersEnabled.Value) foreach (FloatingNumber number in _floating) { number.Active = false; if (number.Text) number.Text.gameObject.SetActive(false); }
    }

    /// <summary>
    /// Rebuilds button labels, styles and interactable states only when the settings signature
    /// changes.
    /// </summary>
    private void RefreshSettings()
    {
        if (!_settingsLabel) return;
        // The "R" format keeps the floats exact, so even small scale or volume changes produce a
        // different signature.
        string state = $"{_window.Value}:{_meterEnabled.Value}:{_numbersEnabled.Value}:{_scale.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture)}:{_equipmentSounds.Value}:{_equipmentVolume.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture)}";
        if (_settingsState == state) return;
        _settingsState = state;
        _settingsLabel.text = "ROLLING WINDOW  ·  HUD SIZE " + PercentageText.Format(_scale.Value * 100d, false);
        foreach (KeyValuePair<int, Button> pair in _windowButtons) NornWidgets.StyleButton(pair.Value, pair.Key == _window.Value);
        if (_meterToggle) { _meterToggle.GetComponentInChildren<TextMeshProUGUI>(true).text = "HUD: " + (_meterEnabled.Value ? "On" : "Off"); NornWidgets.StyleButton(_meterToggle, _meterEnabled.Value); }
        if (_numbersToggle) { _numbersToggle.GetComponentInChildren<TextMeshProUGUI>(true).text = "Perk numbers: " + (_numbersEnabled.Value ? "On" : "Off"); NornWidgets.StyleButton(_numbersToggle, _numbersEnabled.Value); }
        // The 0.0001 tolerance disables the step buttons at the range ends despite float error.
        if (_scaleDown) { _scaleDown.interactable = _scale.Value > .65f + .0001f; NornWidgets.StyleButton(_scaleDown, false); }
        if (_scaleUp) { _scaleUp.interactable = _scale.Value < 1.6f - .0001f; NornWidgets.StyleButton(_scaleUp, false); }
        if (_equipmentToggle) { _equipmentToggle.GetComponentInChildren<TextMeshProUGUI>(true).text = "Weapon sounds: " + (_equipmentSounds.Value ? "On" : "Off"); NornWidgets.StyleButton(_equipmentToggle, _equipmentSounds.Value); }
        if (_equipmentVolumeLabel) _equipmentVolumeLabel.text = "VOLUME " + PercentageText.Format(_equipmentVolume.Value * 100d, false);
        // The volume buttons turn off while weapon sounds are off, and at the range ends.
        if (_equipmentQuieter) { _equipmentQuieter.interactable = _equipmentSounds.Value && _equipmentVolume.Value > .0001f; NornWidgets.StyleButton(_equipmentQuieter, false); }
        if (_equipmentLouder) { _equipmentLouder.interactable = _equipmentSounds.Value && _equipmentVolume.Value < .9999f; NornWidgets.StyleButton(_equipmentLouder, false); }
    }

    /// <summary>
    /// Page Up and Page Down move the open window's scroll by 80% of the viewport. The guide wins
    /// when it is active.
    /// </summary>
    private void ScrollReadingWindow()
    {
        ScrollRect scroll = _welcome && _welcome.gameObject.activeSelf ? _welcomeScroll : _detailsScroll;
        if (!scroll || !scroll.content || !scroll.viewport) return;
        float extent = Mathf.Max(0, scroll.content.rect.height - scroll.viewport.rect.height);
        // When the content fits the viewport there is nothing to scroll, and the division below
        // would have no range.
        if (extent <= 0) return;
        float direction = Input.GetKeyDown(KeyCode.PageUp) ? 1 : (Input.GetKeyDown(KeyCode.PageDown) ? -1 : 0);
        if (direction != 0)
        {
            scroll.StopMovement();
            // The step is converted to a normalized position. For example, a viewport of 400 and
            // an extent of 1000 move 0.32 per key press.
            scroll.verticalNormalizedPosition = Mathf.Clamp01(scroll.verticalNormalizedPosition + direction * scroll.viewport.rect.height * .8f / extent);
        }
    }

    /// <summary>
    /// Runs the crafting service's legacy recovery, shows its text in the guide and logs it.
    /// </summary>
    private void RecoverPending()
    {
        string result = Weldero.Crafting.CraftingService.RecoverLegacyPending();
        ShowRecoveryResult(result);
        Plugin.LogInfo(result);
    }

    /// <summary>
    /// Fills the status line and the top paragraph, then rebuilds the layout so the content height
    /// includes the new text before scrolling.
    /// </summary>
    private void ShowRecoveryResult(string result)
    {
        bool german = EquipmentComparisonController.German;
        if (_recoveryStatus) _recoveryStatus.text = german ? "Wiederherstellung — Details oben im Leitfaden." : "Recovery status — full details at the top of this guide.";
        if (_recoveryDetails)
        {
            _recoveryDetails.text = (german ? "<b>Wiederherstellung</b>\n" : "<b>Recovery status</b>\n") + FateUi.Escape(result);
            _recoveryDetails.gameObject.SetActive(true);
        }
        if (_welcomeScroll)
        {
            Canvas.ForceUpdateCanvases();
            LayoutRebuilder.ForceRebuildLayoutImmediate(_welcomeScroll.content);
            _welcomeScroll.StopMovement();
            // A normalized value of 1 is the top, where the recovery paragraph sits.
            _welcomeScroll.verticalNormalizedPosition = 1f;
        }
    }

    /// <summary>
    /// Switching from the guide to the ledger counts as seeing the guide, so the acknowledgment
    /// happens before the guide is hidden.
    /// </summary>
    public void OpenDetails()
    {
        if (!_details) return;
        _intro?.Stop();
        _automaticWindow = false;
        // Opening anything by hand ends this session's automatic attempt and marks the window as
        // not automatic.
        _automaticWelcomeAttempted = true;
        AcknowledgeWelcome();
        if (_welcome) _welcome.gameObject.SetActive(false);
        _details.gameObject.SetActive(true);
        // Moving the window to the last sibling draws it above the HUD and the other window under
        // the shared root.
        _details.SetAsLastSibling();
        OwnInput();
        _nextRefresh = 0;
        UpdateHudVisibility();
    }

    /// <summary>
    /// Opening the guide does not acknowledge it. Acknowledgment happens on a close that
    /// acknowledges, or on switching to the ledger.
    /// </summary>
    private void OpenWelcome()
    {
        if (!_welcome) return;
        _intro?.Stop();
        _automaticWindow = false;
        _automaticWelcomeAttempted = true;
        if (_details) _details.gameObject.SetActive(false);
        _welcome.gameObject.SetActive(true);
        _welcome.SetAsLastSibling();
        OwnInput();
        UpdateHudVisibility();
    }

    /// <summary>
    /// Saves the shown version only if the guide is actually open, and writes the config at once so
    /// the version sticks.
    /// </summary>
    private void AcknowledgeWelcome()
    {
        if (_welcome && _welcome.gameObject.activeSelf) { _seenVersion.Value = "0.5.4"; _config.Save(); }
    }

    /// <summary>
    /// The close used for player actions: it acknowledges the guide and delays releasing input by a
    /// frame.
    /// </summary>
    private void CloseAll(bool delayed) => CloseWindows(delayed, true);

    /// <summary>
    /// Calls from Tick pass acknowledge false, so a guide interrupted by death, arrival, danger or
    /// a session change is not marked as seen.
    /// </summary>
    private void CloseWindows(bool delayed, bool acknowledge)
    {
        if (acknowledge) AcknowledgeWelcome();
        _intro?.Stop();
        _automaticWindow = false;
        if (_welcome) _welcome.gameObject.SetActive(false);
        if (_details) _details.gameObject.SetActive(false);
        // A delayed release is only scheduled while input is held; otherwise ReleaseInput runs at
        // once and has no effect.
        if (delayed && _inputOwned) _releaseInputFrame = Time.frameCount + 1;
        else ReleaseInput();
        UpdateHudVisibility();
    }

    /// <summary>
    /// Closes the forge and Fate windows so only one modal UI is up. Any pending delayed release is
    /// cancelled.
    /// </summary>
    private void OwnInput()
    {
        ForgeController.Close(false);
        FateUi.Close();
        _releaseInputFrame = -1;
        // At most one block request is ever added, matching the single release in ReleaseInput.
        if (!_inputOwned) { GUIManager.BlockInput(true); _inputOwned = true; }
    }

    private void ReleaseInput()
    {
        _releaseInputFrame = -1;
        if (_inputOwned) { GUIManager.BlockInput(false); _inputOwned = false; }
    }

    /// <summary>
    /// Unsubscribes first, so no hit can touch objects being destroyed. The character panel may
    /// live outside the root and is destroyed separately.
    /// </summary>
    public void Dispose()
    {
        DamageTelemetry.HitRecorded -= OnHit;
        _intro?.Dispose();
        _intro = null;
        ReleaseInput();
        if (_root) UnityEngine.Object.Destroy(_root.gameObject);
        if (_character) UnityEngine.Object.Destroy(_character.gameObject);
        _floating.Clear();
    }

    /// <summary>
    /// A pooled label's state. Active false means UpdateFloating skips it and OnHit may reuse it.
    /// </summary>
    private sealed class FloatingNumber
    {
        public TextMeshProUGUI Text;
        public Vector3 Position;
        public Vector2 Offset;
        public float Started;
        public float Duration;
        public Color Color;
        public bool Active;
    }

}
