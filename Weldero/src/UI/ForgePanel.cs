/*
 * Runs a panel that reforges or salvages one equipment item held in ForgeItemEscrow. The
 * constructor builds the widget tree once and leaves it hidden. Resize and LayoutAction place the
 * widgets. Refresh re-quotes the item and rebuilds the detail list only when a fingerprint string
 * changes, and Controls rewrites labels, status text and button states on every call. A reforge
 * click only queues the roll: TickPresentation, called each frame, starts it two frames later, and
 * when BeginReveal receives the new fateprint it reveals the perks one at a time on unscaled time.
 * Hide cancels queued work and moves the item back out of escrow unless a forge operation is busy
 * or pending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using Weldero.Core;
using Weldero.Forging;
using Weldero.Audio;
using Weldero.Visuals;
using Weldero.Items;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Weldero.UI;

/// <summary>
/// Owns the Root hierarchy and four helper visuals (presentation, perk details, loading bar, roll
/// button). Dispose hides the panel, disposes those helpers and destroys Root.
/// </summary>
public sealed class ForgePanel : IDisposable
{
    public RectTransform Root { get; }
    public RectTransform Header { get; }
    public RectTransform ItemSlot { get; }
    public bool Embedded { get; }
    private readonly RectTransform _parent;
    private readonly RectTransform _socketRegion;
    private readonly RectTransform _detailsRegion;
    private readonly RectTransform _detailsContent;
    private readonly RectTransform _gearRegion;
    private readonly TextMeshProUGUI _title, _subtitle, _itemTitle, _itemHint;
    private readonly TextMeshProUGUI _status;
    private readonly TextMeshProUGUI _footer;
    private readonly TextMeshProUGUI _gearLabel, _gearValue, _gearDelta;
    private readonly ForgeRevealPresentation _presentation;
    private readonly CompactPerkDetails _perkDetails;
    private readonly Image _gearGlow;
    private readonly ForgeRollLoadingVisual _loading;
    private readonly ForgeRollButtonVisual _rollButtonVisual;
    /// <summary>
    /// The style bitmask built in Controls ranges from 0 to 31, so -1 never matches and forces the
    /// first restyle.
    /// </summary>
    private int _buttonStyle = -1;
    /// <summary>
    /// Null means no layout has been applied yet, so the next LayoutAction call always runs
    /// whichever mode it is given.
    /// </summary>
    private bool? _logoLayout;
    private readonly ForgeItemSocket _socket;
    private readonly Button _close, _primary, _secondary, _returnProtected, _socketButton;
    private readonly Image _itemIcon;
    private readonly Action<Action> _execute;
    /// <summary>
    /// Colour used for errors, material shortfalls and the salvage confirmation warning.
    /// </summary>
    private static readonly Color Worse = new(0.98f, 0.62f, 0.51f);
    private ItemDrop.ItemData? _selected;
    /// <summary>
    /// A roll waiting to start: the item, the player who asked for it, and the frame of the click.
    /// All three are set by Primary and cleared together.
    /// </summary>
    private ItemDrop.ItemData? _queuedRollItem;
    private Player? _queuedRollPlayer;
    private int _queuedRollFrame;
    private ForgeQuote? _quote;
    /// <summary>
    /// The fateprint being revealed. It stays set after the reveal completes so the panel keeps
    /// showing it, and is cleared whenever the item or mode changes.
    /// </summary>
    private Fateprint? _revealFate;
    private bool _animateRevealCount;
    /// <summary>
    /// Cache for PresentationFate, keyed by source fateprint and perk count. A count of -1
    /// guarantees the first lookup misses.
    /// </summary>
    private Fateprint? _visibleFate;
    private Fateprint? _visibleSource;
    private int _visibleCount = -1;
    /// <summary>
    /// Canvas group on the newest perk row while it fades in; null when no fade is running.
    /// </summary>
    private CanvasGroup? _revealedGroup;
    /// <summary>
    /// Keys of the last reveal build. BuildDetails compares them to decide whether it can append
    /// rows instead of rebuilding everything.
    /// </summary>
    private Fateprint? _builtReveal;
    private ItemDrop.ItemData? _builtItem;
    private TextMeshProUGUI? _revealHeading;
    private readonly List<CompactPerkRow> _revealRows = new();
    private Vector2 _builtDetailsSize;
    private bool _revealEmptyShown;
    /// <summary>
    /// Gear score after each reveal count: entry i is the score with i perks shown. It is indexed
    /// by _revealed and _revealed + 1.
    /// </summary>
    private double[] _scoreSteps = Array.Empty<double>();
    private int _revealed;
    private bool _salvage;
    private bool _german;
    private bool _confirm;
    private string _builtMaterials = "";
    /// <summary>
    /// Earliest unscaled time at which a salvage confirmation click is accepted.
    /// </summary>
    private float _confirmationReadyAt;
    private float _nextReveal, _revealStarted;
    /// <summary>
    /// Starting at negative infinity lets Mathf.Max in BeginReveal fall back to the current time
    /// when no roll was ever requested.
    /// </summary>
    private float _startCueAt, _rollingRequestedAt = float.NegativeInfinity;
    private bool _startCuePending;
    private bool _revealComplete;
    private bool _successHolding;

    private float _phaseStarted, _phaseDuration;
    private string _fingerprint = "";
    private string _confirmation = "";
    private string _selectionError = "";
    private string _actionError = "";
    private string _transferError = "";
    private Vector2 _lastParentSize;
    /// <summary>
    /// Private InventoryGui drag state, read and reset through reflection so an inventory drag can
    /// be dropped into or out of the socket.
    /// </summary>
    private static readonly FieldInfo DragItem = AccessTools.Field(typeof(InventoryGui), "m_dragItem");
    private static readonly FieldInfo DragInventory = AccessTools.Field(typeof(InventoryGui), "m_dragInventory");
    private static readonly FieldInfo DragAmount = AccessTools.Field(typeof(InventoryGui), "m_dragAmount");
    private static readonly MethodInfo SetupDragItem = AccessTools.Method(typeof(InventoryGui), "SetupDragItem");

    /// <summary>
    /// Builds every widget hidden. Every button callback is routed through execute. Embedded mode
    /// omits the surface, frame, header, close button and footer so the panel can sit inside
    /// another window.
    /// </summary>
    public ForgePanel(RectTransform parent, Action close, Action<Action> execute, bool embedded = false)
    {
        _parent = parent;
        _execute = execute;
        Embedded = embedded;
        Root = NornWidgets.Rect("WelderoForge", parent); Root.pivot = Root.anchorMin = Root.anchorMax = new(.5f, .5f);
        Root.gameObject.SetActive(false);
        if (!Embedded)
        {
            NornWidgets.SurfaceAt(Root, NornWidgets.Surface, true);
            NornWidgets.Frame(Root);
        }
        Header = NornWidgets.Rect("Header", Root);
        Header.gameObject.SetActive(!Embedded);
        if (!Embedded)
        {
            NornWidgets.SurfaceAt(Header, NornWidgets.HeaderSurface, true);
            NornWidgets.BrandMark(Header, 18f, 11f, 54f);
        }
        _title = NornWidgets.Text(Header, "Title", "", 28f, NornWidgets.Pale, true);
        _subtitle = NornWidgets.Text(Header, "Subtitle", "", 15f, NornWidgets.Muted);
        _close = NornWidgets.Button(Root, "Close", "×", 0, 0, 42, close);
        _close.gameObject.SetActive(!Embedded);

        _socketRegion = NornWidgets.Rect("ItemSocket", Root);
        // Clicking the empty socket tries to take whatever item the inventory cursor is currently
        // dragging.
        _socketButton = NornWidgets.Button(_socketRegion, "DropSlot", "", 0, 0, 78, () => _execute(() => { TrySelectDraggedItem(); }));
        FateIcon.StyleNativeSlotBackground(_socketButton.gameObject);
        ItemSlot = (RectTransform)_socketButton.transform;
        _socket = _socketButton.gameObject.AddComponent<ForgeItemSocket>();
        // Three socket callbacks: drop a dragged item in; supply the item that may be dragged out
        // (only while visible, unlocked, escrowed, and while the inventory has no drag of its
        // own); and release a drag-out at a screen point, returning the item if that point is over
        // the player grid.
        _socket.Initialize(
            () => _execute(() => { TrySelectDraggedItem(); }),
            () => Visible && !Locked && _selected != null && ForgeItemEscrow.Owns(_selected) &&
                  !(InventoryGui.instance && DragItem.GetValue(InventoryGui.instance) != null) ? _selected : null,
            (point, camera) => _execute(() => { TryReturnDraggedItem(point, camera); }));
        var icon = NornWidgets.Rect("ItemIcon", ItemSlot); NornWidgets.Fill(icon, 7, 7, 7, 7);
        _itemIcon = icon.gameObject.AddComponent<Image>(); _itemIcon.preserveAspect = true; _itemIcon.raycastTarget = false; _itemIcon.enabled = false;
        _itemTitle = NornWidgets.Text(_socketRegion, "ItemTitle", "", 20f, NornWidgets.Gold, false);
        _itemTitle.textWrappingMode = TextWrappingModes.Normal;
        _itemHint = NornWidgets.Text(_socketRegion, "ItemHint", "", 13f, NornWidgets.Muted, false);
        _itemHint.textWrappingMode = TextWrappingModes.Normal;

        _detailsRegion = NornWidgets.Rect("Details", Root);
        // The detail ScrollRect is created here but switched off at the end of the constructor;
        // ScrollPage moves its content directly.
        _detailsContent = NornWidgets.Scroll(_detailsRegion, 0, 0, out var scroll);
        DetailScroll = scroll;
        NornWidgets.Fill(DetailScroll.transform.AsRectTransform(), 2, 2, 14, 2);
        var layout = _detailsContent.GetComponent<VerticalLayoutGroup>();
        layout.spacing = 2; layout.padding = new(3, 3, 3, 3);
        var parentCanvas = _parent.GetComponentInParent<Canvas>();
        // Perk tooltips are parented to the root canvas's RectTransform when one is found,
        // otherwise to the panel's parent.
        _perkDetails = new CompactPerkDetails(parentCanvas && parentCanvas.rootCanvas.transform is RectTransform parentCanvasRoot
            ? parentCanvasRoot
            : _parent);

        _gearRegion = NornWidgets.Rect("GearScore", Root);
        NornWidgets.SurfaceAt(_gearRegion, NornWidgets.CardSurface);
        var glowRegion = NornWidgets.Rect("ForgeGlow", _gearRegion);
        NornWidgets.Fill(glowRegion, 5, 5, 5, 5);
        // The glow starts fully transparent; TickPresentation rewrites its colour and alpha every
        // frame.
        _gearGlow = NornWidgets.SurfaceAt(glowRegion, new Color(1, .57f, .13f, 0));
        _gearLabel = NornWidgets.Text(_gearRegion, "Caption", "Gear Score", 17, NornWidgets.Gold, false);
        _gearLabel.enableAutoSizing = true; _gearLabel.fontSizeMin = 13; _gearLabel.fontSizeMax = 17;
        _gearValue = NornWidgets.Text(_gearRegion, "Value", "0.00", 27, NornWidgets.Gold, false); _gearValue.alignment = TextAlignmentOptions.MidlineRight;
        _gearValue.enableAutoSizing = true; _gearValue.fontSizeMin = 16; _gearValue.fontSizeMax = 27;
        _gearDelta = NornWidgets.Text(_gearRegion, "Delta", "", 15, NornWidgets.Gold); _gearDelta.alignment = TextAlignmentOptions.MidlineRight;
        _gearDelta.enableAutoSizing = true; _gearDelta.fontSizeMin = 10; _gearDelta.fontSizeMax = 15;
        // The presentation object drives the gear score value and delta texts during charge,
        // reveal and snap-to-final.
        _presentation = new(_detailsRegion, _gearValue, _gearDelta);
        _loading = new ForgeRollLoadingVisual(Root);
        _status = NornWidgets.Text(Root, "Status", "", 13, NornWidgets.Muted);
        _status.textWrappingMode = TextWrappingModes.Normal;
        _status.enableAutoSizing = true; _status.fontSizeMin = 11; _status.fontSizeMax = 13;
        _primary = NornWidgets.Button(Root, "Primary", "", 0, 0, 260, () => _execute(Primary));
        _rollButtonVisual = new ForgeRollButtonVisual(_primary);
        _secondary = NornWidgets.Button(Root, "Secondary", "", 0, 0, 220, () => _execute(Secondary));
        // Hidden until Controls shows it, which happens only for a favourite item while the panel
        // is unlocked and no confirmation is armed.
        _returnProtected = NornWidgets.Button(Root, "ReturnProtected", "Return item", 0, 0, 220, () => _execute(() => SelectItem(null)));
        _returnProtected.gameObject.SetActive(false);
        _footer = NornWidgets.Text(Root, "Footer", "", 12, NornWidgets.Muted);
        _footer.gameObject.SetActive(!Embedded);
        // Automatic navigation lets keyboard or controller focus move between the five buttons.
        foreach (var button in new[] { _close, _primary, _secondary, _returnProtected, _socketButton })
        {
            button.navigation = new Navigation { mode = Navigation.Mode.Automatic };
        }
        // Scrolling by input is disabled, and the scroll view is re-inset to 2 on every side,
        // replacing the 14-unit right inset set above.
        DetailScroll.vertical = false;
        DetailScroll.horizontal = false;
        DetailScroll.enabled = false;
        NornWidgets.Fill(DetailScroll.transform.AsRectTransform(), 2, 2, 2, 2);
    }

    private string T(string en, string de) => en;
    private static string E(string text) => FateUi.Escape(text ?? "");
    /// <summary>
    /// Falls back to the raw shared name token when no Localization instance exists.
    /// </summary>
    private static string Name(ItemDrop.ItemData item) => Localization.instance == null ? item.m_shared.m_name : Localization.instance.Localize(item.m_shared.m_name);
    public UnityEngine.GameObject FirstControl => ItemSlot.gameObject;
    public ScrollRect DetailScroll { get; }
    public ScrollRect ItemScroll => DetailScroll;
    /// <summary>
    /// Uses activeInHierarchy, so the panel also counts as hidden when any parent is inactive.
    /// </summary>
    public bool Visible => Root && Root.gameObject.activeInHierarchy;
    /// <summary>
    /// True from BeginReveal until CompleteReveal or FinishReveal. With reduced motion it is never
    /// true, because BeginReveal marks the reveal complete at once.
    /// </summary>
    public bool Revealing => _revealFate != null && !_revealComplete;
    public bool IsSalvage => _salvage;
    public bool CanSwitchMode => !Locked;
    public bool IsDraggingItem => _socket.IsDragging;
    public System.Action<float, int, bool>? RevealSound { get; set; }
    public System.Action? RevealStartSound { get; set; }
    public System.Action<int, bool>? RevealEndSound { get; set; }
    public ItemDrop.ItemData? SelectedItem => _selected;
    private bool RollQueued => _queuedRollItem != null;

    /// <summary>
    /// While locked, the panel refuses item changes, mode switches and socket drags, and the socket
    /// button is not interactable.
    /// </summary>
    private bool Locked => RollQueued || ForgeService.Busy || ForgeService.HasPending || Revealing;
    private bool CanUnmarkFavorite => _selected != null && ForgeService.IsFavorite(_selected);
    /// <summary>
    /// An item counts as equipped by its own flag or when the equipment interop list for the local
    /// player contains it.
    /// </summary>
    private bool Equipped(ItemDrop.ItemData item) => item.m_equipped ||
        Player.m_localPlayer &&
        Compatibility.EquipmentInterop.Equipped(Player.m_localPlayer).Contains(item);

    /// <summary>
    /// Adopts whatever escrow already holds, so reopening shows an item left behind by a pending
    /// operation. Selection state is reset before the first Refresh.
    /// </summary>
    public void Show(bool german, bool salvage = false)
    {
        _salvage = salvage;
        Root.gameObject.SetActive(true);
        _selected = ForgeItemEscrow.Item;
        ResetSelection();
        Refresh(false);
    }

    /// <summary>
    /// Clears confirmation and error text, forces LayoutAction and button restyling to run again,
    /// and scrolls to the top. _transferError is left for TransferSocket to manage.
    /// </summary>
    private void ResetSelection()
    {
        _confirm = false;
        _confirmation = "";
        _fingerprint = "";
        _actionError = "";
        _selectionError = "";
        _logoLayout = null;
        _buttonStyle = -1;
        DetailScroll.verticalNormalizedPosition = 1f;
    }

    /// <summary>
    /// Null returns the socketed item to the inventory. Any other item is validated and moved into
    /// escrow. Returns false when locked, when validation fails, or when the transfer fails;
    /// Controls is called first so the error shows. Example: a stack of 2 is rejected by the
    /// m_stack check.
    /// </summary>
    public bool SelectItem(ItemDrop.ItemData? item)
    {
        if (Locked) return false;
        if (item == null)
        {
            // On a failed return the selection is kept, so the panel still shows the item that
            // escrow holds.
            if (!TransferSocket(ForgeItemEscrow.Return, "Could not return the item: ")) { Controls(); return false; }
            _selected = null; _revealFate = null;
            _selectionError = "";
            _loading.Reset();
            _rollButtonVisual.Reset();
            // Finish(0) snaps the gear score display to zero for the empty socket.
            _presentation.Finish(0);
            ResetSelection(); Refresh(false); return true;
        }
        var player = Player.m_localPlayer;
        // The item must already be in escrow or in the local player's inventory, have a stack of
        // exactly 1, and be described by Classification.
        if (!player || (!ForgeItemEscrow.Owns(item) && !player.GetInventory().ContainsItem(item)) ||
            item.m_stack != 1 || Classification.Describe(item) == null)
        {
            _selectionError = T("Choose one equipment item from your inventory.",
                "Wähle ein einzelnes Ausrüstungsitem aus deinem Inventar.");
            Controls(); return false;
        }
        // The selection is read back from escrow rather than from the argument, so the panel
        // always mirrors what escrow actually holds.
        if (!TransferSocket(() => ForgeItemEscrow.Store(item), "Could not move the item into the forge: ")) { Controls(); return false; }
        _selected = ForgeItemEscrow.Item; _revealFate = null;
        _selectionError = ""; _loading.Reset(); _rollButtonVisual.Reset(); ResetSelection(); Refresh(false); return true;
    }
    /// <summary>
    /// Runs one escrow move and records its result in _transferError: empty on success, otherwise
    /// the escrow's own error or a generic retry hint. Selection and action errors are cleared
    /// first so they cannot hide the transfer error in the status chain. An exception
    /// resynchronises the selection with escrow, resets selection state and is logged.
    /// </summary>
    private bool TransferSocket(Func<bool> transfer, string failure)
    {
        _selectionError = "";
        _actionError = "";
        try
        {
            var moved = transfer();
            _transferError = moved
                ? ""
                : ForgeItemEscrow.Error.Length > 0
                    ? ForgeItemEscrow.Error
                    : "Item transfer is unavailable. Reopen the forge to retry.";
            return moved;
        }
        catch (Exception exception)
        {
            _selected = ForgeItemEscrow.Item;
            _revealFate = null;
            ResetSelection();
            _transferError = failure + exception.Message;
            Plugin.LogWarning("Reforge item transfer: " + exception);
            return false;
        }
    }

    /// <summary>
    /// Reads the inventory drag through reflection. Only a drag of amount 1 from the local player's
    /// own inventory is accepted. After a successful move into escrow, SetupDragItem(null, null, 1)
    /// clears the cursor drag.
    /// </summary>
    public bool TrySelectDraggedItem()
    {
        if (!Visible || Locked || !InventoryGui.instance || !Player.m_localPlayer) return false;
        var inventory = InventoryGui.instance;
        var item = DragItem.GetValue(inventory) as ItemDrop.ItemData;
        if (item == null) return false;
        if (DragInventory.GetValue(inventory) != Player.m_localPlayer.GetInventory() ||
            (int)DragAmount.GetValue(inventory) != 1)
        {
            _selectionError = T("Drag one equipment item from your own inventory.",
                "Ziehe ein einzelnes Ausrüstungsitem aus deinem eigenen Inventar hierher.");
            Controls(); return false;
        }
        if (!SelectItem(item)) return false;
        SetupDragItem.Invoke(inventory, new object?[] { null, null, 1 });
        return true;
    }
    /// <summary>
    /// Succeeds only when the release point lies inside the active player inventory grid and the
    /// socket holds an escrowed item; it then takes the same path as the Return button.
    /// </summary>
    public bool TryReturnDraggedItem(Vector2 position, Camera? camera = null)
    {
        if (!Visible || Locked || _selected == null || !ForgeItemEscrow.Owns(_selected) || !InventoryGui.instance) return false;
        var grid = InventoryGui.instance.m_playerGrid;
        if (!grid || !grid.gameObject.activeInHierarchy ||
            grid.transform is not RectTransform playerInventory ||
            !RectTransformUtility.RectangleContainsScreenPoint(playerInventory, position, camera))
        {
            return false;
        }
        return SelectItem(null);
    }
    /// <summary>
    /// Returns true without doing anything when already in the requested mode, even while locked.
    /// </summary>
    public bool TrySelectMode(bool salvage)
    {
        if (_salvage == salvage) return true;
        if (Locked) return false;
        _salvage = salvage;
        _revealFate = null;
        _loading.Reset();
        _rollButtonVisual.Reset();
        // Mode switching must not leave a prior roll's presentation half alive.
        // Otherwise the next item can wake up already charged and chase a target
        // from the previous operation.
        _presentation.Finish(_presentation.TargetScore);
        ResetSelection(); Refresh(false); return true;
    }
    /// <summary>
    /// Resynchronises with escrow first: if escrow holds a different item, any queued roll is
    /// cancelled and the reveal state is reset. While a roll is queued, only Controls runs.
    /// Otherwise it re-quotes, drops a stale confirmation, resizes, rebuilds details when the
    /// fingerprint changed, and updates the controls.
    /// </summary>
    public void Refresh(bool german)
    {
        _german = false;
        var storedItem = ForgeItemEscrow.Item;
        if (!ReferenceEquals(_selected, storedItem))
        {
            CancelQueuedRoll();
            _selected = storedItem; _revealFate = null; _startCuePending = false;
            _loading.Reset();
            _rollButtonVisual.Reset();
            _presentation.Finish(0);
            ResetSelection();
        }
        if (RollQueued)
        {
            Controls();
            return;
        }
        // A charge left running with no reveal and no busy service is ended here so the bar cannot
        // stay charged.
        if (_presentation.Charging && !Revealing && !ForgeService.Busy) _presentation.EndCharge();
        // No quote while a forge operation is pending. Salvage is quoted as a one-item batch.
        _quote = _selected is null || ForgeService.HasPending ? null :
            _salvage ? ForgeService.QuoteSalvage(new[] { _selected }) : ForgeService.QuoteReforge(_selected);
        // Outside a reveal the gear score shows the current item (0 when empty). During a reveal
        // the score steps drive it instead.
        if (_revealFate is null) _presentation.SetScore(_selected is null ? 0 : Items.GearScoreService.ForItem(_selected, int.MaxValue).Score);
        // A salvage confirmation lapses when anything in its signature changes, for example the
        // quote's Allowed flag or a material amount.
        if (_confirm && _confirmation != ConfirmationSignature()) { _confirm = false; _confirmation = ""; }
        Resize();
        var fingerprint = Fingerprint();
        // Details are rebuilt only on a changed fingerprint. Other methods set _fingerprint to
        // empty to force the next rebuild.
        if (fingerprint != _fingerprint)
        {
            _fingerprint = fingerprint;
            BuildDetails();
            LayoutRebuilder.ForceRebuildLayoutImmediate(_detailsContent);
            DetailScroll.content.anchoredPosition = Vector2.zero;
        }
        Controls();
    }

    /// <summary>
    /// Ignored unless visible and the item is the one selected. With reduced motion every perk is
    /// shown at once and the reveal is complete immediately. The start cue waits at least 0.7 s
    /// after both now and the roll request: a request at t=10.0 and a fate arriving at t=10.2 give
    /// a cue at max(10.9, 10.7) = 10.9.
    /// </summary>
    public void BeginReveal(ItemDrop.ItemData item, Fateprint fate)
    {
        if (!Visible || !ReferenceEquals(item, _selected)) return;
        _salvage = false;
        _revealFate = fate; _revealed = FateIcon.ReducedMotion || FateVisuals.Reduced ? fate.Perks.Count : 0;
        _revealComplete = FateIcon.ReducedMotion || FateVisuals.Reduced;
        _animateRevealCount = !_revealComplete;
        _scoreSteps = Items.GearScoreService.RevealScores(item, fate.Perks.Count);
        ForgeRevealAudio.PrepareReveal(
            fate.Perks.Select(perk =>
                perk.QualityScores.TryGetValue("amount", out var score) ? score / 10000f : 0f).ToArray());
        // Indexes _scoreSteps by _revealed (0, or the perk count under reduced motion), so
        // RevealScores must return at least that many entries plus one.
        _presentation.Begin(_scoreSteps[_revealed]);
        _startCueAt = Mathf.Max(Time.unscaledTime + .7f, _rollingRequestedAt + .7f);
        _startCuePending = Revealing;
        if (Revealing) _presentation.BeginCharge();
        _successHolding = false;
        // The first attempt phase begins at the start cue, not now, so the first reveal waits for
        // the cue plus one interval.
        _phaseStarted = _startCueAt;
        _phaseDuration = RevealInterval(fate.CosmeticSeed, 0);
        _nextReveal = _phaseStarted + _phaseDuration;
        _loading.Reset();
        _rollButtonVisual.Reset();
        _revealStarted = _revealComplete ? float.NegativeInfinity : Time.unscaledTime;
        ResetSelection();
        Refresh(_german);
        // With nothing to animate, one sound is played with the completion flag set.
        if (!Revealing) RevealSound?.Invoke(0, 0, true);
    }

    /// <summary>
    /// Called every frame. When hidden it only cancels a queued roll. Otherwise it advances the
    /// reveal state machine, fades the newest row, animates the glow and loading bar, updates
    /// controls, and finally starts a queued roll if one is due.
    /// </summary>
    public void TickPresentation()
    {
        if (!Visible)
        {
            CancelQueuedRoll();
            return;
        }
        // Turning on reduced motion mid-reveal jumps straight to the final state.
        if (Revealing && (FateIcon.ReducedMotion || FateVisuals.Reduced)) { FinishReveal(); Refresh(_german); }
        if (_startCuePending && !Revealing) _startCuePending = false;
        if (_startCuePending && Revealing && Time.unscaledTime >= _startCueAt)
        {
            _startCuePending = false;
            _presentation.EndCharge();
            _loading.Impact(0);
            _rollButtonVisual.Impact(0);
            RevealStartSound?.Invoke();
        }
        // Alternates between attempt phases (length RevealInterval) and success holds
        // (ForgeRevealTiming.SuccessHold). For two perks: attempt, reveal 1, hold, attempt, reveal
        // 2, hold, attempt, then CompleteReveal because nothing is left.
        if (Revealing && Time.unscaledTime >= _nextReveal)
        {
            if (_successHolding)
            {
                _successHolding = false;
                _phaseStarted = Time.unscaledTime;
                _phaseDuration = RevealInterval(_revealFate!.CosmeticSeed, _revealed);
                _nextReveal = _phaseStarted + _phaseDuration;
            }
            else if (_revealed < _revealFate!.Perks.Count)
            {
                // The perk's amount score mapped into 0..1 for the sound and the score step;
                // missing scores give 0.
                var value = _revealFate.Perks[_revealed++].QualityScores.TryGetValue("amount", out var score)
                    ? Mathf.Clamp01(score / 10_000f) : 0f;
                _revealStarted = Time.unscaledTime;
                _successHolding = true;
                _nextReveal = Time.unscaledTime + ForgeRevealTiming.SuccessHold;
                // Applied only while _scoreSteps still has an entry for the new count.
                if (_revealed < _scoreSteps.Length) _presentation.Step(_scoreSteps[_revealed], _revealed, value,
                    FateIcon.ReducedMotion || FateVisuals.Reduced);
                _loading.Impact(_revealed);
                _loading.ShowSuccess(_revealed);
                _rollButtonVisual.Impact(_revealed);
                // Clearing the fingerprint makes the Refresh below append the new perk row.
                _fingerprint = "";
                Refresh(_german);
                RevealSound?.Invoke(value, _revealed - 1, false);
                // Reaching twelve perks ends the reveal at once, skipping the hold, and reports
                // the full-reveal flag to the loading bar and end sound. Twelve is also the row
                // count the detail layout divides its height by.
                if (_revealed >= 12)
                {
                    CompleteReveal();
                }
            }
            else CompleteReveal();
        }
        if (_revealedGroup)
        {
            // Cubic ease-out over 0.32 s: at 0.16 s the phase is 0.5 and alpha is 1 - 0.5^3 =
            // 0.875.
            var revealPhase = Mathf.Clamp01((Time.unscaledTime - _revealStarted) / .32f);
            _revealedGroup.alpha = 1f - Mathf.Pow(1f - revealPhase, 3f);
        }
        _presentation.Tick(Time.unscaledTime, FateIcon.ReducedMotion || FateVisuals.Reduced);
        var reducedMotion = FateIcon.ReducedMotion || FateVisuals.Reduced;
        var impact = reducedMotion ? 0 : _presentation.ImpactPulse;
        var glow = _presentation.ImpactColor;
        // Idle glow breathes between alpha 0.006 and 0.030, plus 0.2 times the impact pulse; with
        // reduced motion it is invisible.
        glow.a = reducedMotion ? 0 : .018f + .012f * Mathf.Sin(Time.unscaledTime * 1.5f) + impact * .2f;
        _gearGlow.color = glow;
        // The bar shows reveal progress except during success holds, fills over 0.8 s while
        // charging, and is otherwise empty.
        if (Revealing) { if (!_successHolding) _loading.Set(RevealProgress(), _revealed, !reducedMotion, false); }
        else if (_presentation.Charging) _loading.Set(Mathf.Clamp01((Time.unscaledTime - _rollingRequestedAt) / .8f), 0, !reducedMotion, false);
        else _loading.Set(0, _revealed, false, false);
        Controls();
        // Runs after Controls so the non-interactable state of a newly queued roll is painted
        // before the roll starts.
        TickQueuedRoll();
    }

    /// <summary>
    /// 1 during a hold. Before the start cue it counts up from 0 to 1 over the last 0.7 s.
    /// Otherwise the phase fraction goes to ForgeRevealTiming, with the duration floored at 0.1 s
    /// to avoid dividing by zero.
    /// </summary>
    private float RevealProgress()
    {
        if (_successHolding) return 1f;
        if (_startCuePending) return 1 - Mathf.Clamp01((_startCueAt - Time.unscaledTime) / .7f);
        return ForgeRevealTiming.Progress(_revealFate?.CosmeticSeed ?? 0, _revealed,
            (Time.unscaledTime - _phaseStarted) / Mathf.Max(.1f, _phaseDuration));
    }

    /// <summary>
    /// Normal end of an animated reveal; the fingerprint is cleared so the heading switches from
    /// "revealed" to the final rarity label.
    /// </summary>
    private void CompleteReveal()
    {
        _revealComplete = true; _successHolding = false; _startCuePending = false;
        _presentation.EndCharge();
        _loading.Finish(_revealed >= 12);
        RevealEndSound?.Invoke(_revealed, _revealed >= 12);
        _fingerprint = "";
        Refresh(_german);
    }

    /// <summary>
    /// No-op without a queued roll; otherwise it also unwinds the charge and both loading visuals.
    /// </summary>
    private void CancelQueuedRoll()
    {
        if (!RollQueued) return;
        _queuedRollItem = null;
        _queuedRollPlayer = null;
        _presentation.EndCharge();
        _loading.Reset();
        _rollButtonVisual.Reset();
    }

    /// <summary>
    /// A queued roll is dropped if the panel hid, switched to salvage, changed player or item, lost
    /// escrow ownership, or if the service became busy or pending, or a reveal began. It starts
    /// only once at least two frames have passed since the click.
    /// </summary>
    private void TickQueuedRoll()
    {
        if (!RollQueued) return;
        if (!Visible || _salvage || _queuedRollPlayer != Player.m_localPlayer ||
            !ReferenceEquals(_queuedRollItem, _selected) ||
            !ForgeItemEscrow.Owns(_queuedRollItem!) ||
            ForgeService.HasPending || ForgeService.Busy || Revealing)
        {
            CancelQueuedRoll();
            Controls();
            return;
        }
        // Let the embedded window paint at least one non-interactable frame before the
        // actual roll begins.
        if (Time.frameCount - _queuedRollFrame < 2) return;
        var item = _queuedRollItem;
        _queuedRollItem = null;
        _queuedRollPlayer = null;
        // The queue is cleared before the call so a failing BeginReforge cannot start it again. If
        // no reveal, pending or busy state followed, the charge is ended here.
        _execute(() =>
        {
            Perform(() => ForgeService.BeginReforge(item!));
            if (!Revealing && !ForgeService.HasPending && !ForgeService.Busy)
                _presentation.EndCharge();
            _fingerprint = "";
        });
    }

    /// <summary>
    /// Jumps to the end state without end sounds: every perk counted, score at the last step (or
    /// the current target when there are no steps), fade finished, details forced to rebuild. Used
    /// by "Show all perks", Hide and reduced motion.
    /// </summary>
    private void FinishReveal()
    {
        _animateRevealCount = false;
        _startCuePending = false; _successHolding = false; _revealComplete = true;
        _loading.Reset();
        _rollButtonVisual.Reset();
        if (_revealFate != null) _revealed = _revealFate.Perks.Count;
        _presentation.Finish(_scoreSteps.Length == 0 || _revealFate is null
            ? _presentation.TargetScore : _scoreSteps[^1]);
        _revealStarted = float.NegativeInfinity;
        if (_revealedGroup) _revealedGroup.alpha = 1;
        _revealedGroup = null;
        _fingerprint = "";
    }

    public static float RevealInterval(int cosmeticSeed, int visibleCount) =>
        ForgeRevealTiming.AttemptDuration(cosmeticSeed, visibleCount);

    /// <summary>
    /// Runs only when the parent size changed. The standalone panel is clamped to 560–680 by
    /// 680–850, scaled to fit, and keeps its normalized position. Example: a 1920x1080 parent gives
    /// 680x850; a 500x600 parent gives 560x680 before scaling.
    /// </summary>
    public void Resize()
    {
        if (_lastParentSize == _parent.rect.size) return;
        _presentation.EndCharge();
        _presentation.RestoreMotion();
        var previous = _lastParentSize.x > 0 && !Embedded ? NornUiMetrics.NormalizedPosition(Root, _lastParentSize) : new(.5f, .5f);
        _lastParentSize = _parent.rect.size;
        var inset = Embedded ? 0 : 18f;
        var headerHeight = Embedded ? 0 : 84f;
        if (Embedded) { NornWidgets.Fill(Root, 0, 0, 0, 0); Root.localScale = Vector3.one; }
        else
        {
            var size = new Vector2(Mathf.Clamp(_parent.rect.width - 30, 560, 680), Mathf.Clamp(_parent.rect.height - 30, 680, 850));
            Root.sizeDelta = size;
            Root.localScale = Vector3.one * NornUiMetrics.FitScale(_parent.rect.size, size, NornUiMetrics.Scale(_parent.rect.size), 14f);
            NornWidgets.At(Header, 1, 1, size.x - 2, 78);
            NornWidgets.At(_title.rectTransform, 85, 9, size.x - 161, 36);
            NornWidgets.At(_subtitle.rectTransform, 86, 47, size.x - 110, 22);
            ResizeButton(_close, size.x - 60, 16, 42);
        }
        var width = Root.rect.width - inset * 2f;
        var height = Root.rect.height;
        NornWidgets.At(_socketRegion, inset, headerHeight + 5, width, 78);
        NornWidgets.At(ItemSlot, 0, 0, 72, 72);
        _itemTitle.enableAutoSizing = true; _itemTitle.fontSizeMin = 14f; _itemTitle.fontSizeMax = 20f;
        _itemHint.enableAutoSizing = true; _itemHint.fontSizeMin = 11f; _itemHint.fontSizeMax = 13f;
        var bottomInset = Embedded ? 0 : 22;
        // The loading bar and status text share one band above the buttons; Controls hides the
        // status while the bar is active.
        var loadingY = height - 132 - bottomInset;
        _loading.Layout(inset + 3, loadingY, width - 6, 39);
        // The details region takes what remains between the socket row and the action area, but
        // never less than 60 units.
        NornWidgets.At(_detailsRegion, inset, headerHeight + 85, width, Mathf.Max(60, height - headerHeight - 215 - bottomInset));
        NornWidgets.At(_status.rectTransform, inset + 3, height - 129 - bottomInset, width - 6, 34);
        _logoLayout = null;
        LayoutAction(!_salvage);
        NornWidgets.At(_footer.rectTransform, inset + 3, height - 22, width - 6, 18);
        if (!Embedded) WindowDragHandle.SetNormalized(Root, previous);
        _fingerprint = "";
    }

    /// <summary>
    /// Places the item title, gear score card and action buttons, running only when the mode
    /// changes or _logoLayout was cleared. Example: width 644 gives a gear card of min(206.08, 206)
    /// = 206 and a title width of 644 - 206 - 98 = 340; in salvage the title gets 546.
    /// </summary>
    private void LayoutAction(bool logoMode)
    {
        if (_logoLayout == logoMode) return; _logoLayout = logoMode;
        var inset = Embedded ? 0 : 18f;
        var headerHeight = Embedded ? 0 : 84f;
        var bottomInset = Embedded ? 0 : 22f;
        var width = Root.rect.width - inset * 2;
        var height = Root.rect.height;
        var gearWidth = Mathf.Clamp(width * .32f, 160, 206);
        var titleWidth = width - (_salvage ? 0 : gearWidth) - 98;
        NornWidgets.At(_itemTitle.rectTransform, 82, 0, titleWidth, 40);
        NornWidgets.At(_itemHint.rectTransform, 82, 41, titleWidth, 33);
        NornWidgets.At(_gearRegion, inset + width - gearWidth, headerHeight + 7, gearWidth, 68);
        NornWidgets.At(_gearLabel.rectTransform, 10, 2, gearWidth - 20, 19);
        NornWidgets.At(_gearValue.rectTransform, 10, 23, gearWidth - 20, 27);
        NornWidgets.At(_gearDelta.rectTransform, 10, 50, gearWidth - 20, 16);
        var halfWidth = (width - 8) * .5f;
        // The secondary button takes the full width unless the favourite return button is shown;
        // then each takes half of width minus 8, e.g. (644 - 8) / 2 = 318.
        NornWidgets.At(_secondary.transform.AsRectTransform(), inset, height - 91 - bottomInset, _returnProtected.gameObject.activeSelf ? halfWidth : width, 31);
        NornWidgets.At(_returnProtected.transform.AsRectTransform(), inset + halfWidth + 8, height - 91 - bottomInset, halfWidth, 31);
        NornWidgets.At(_primary.transform.AsRectTransform(), inset, height - 53 - bottomInset, width, 50);
    }

    /// <summary>
    /// Rewrites titles, icons, hint, status, labels and interactable flags from current state on
    /// every call, then reapplies layout and focus. The saved selection lets focus be repaired if a
    /// control was disabled.
    /// </summary>
    private void Controls()
    {
        var previousSelection = EventSystem.current
            ? EventSystem.current.currentSelectedGameObject
            : null;
        _title.text = _salvage ? "Salvage" : "Reforge"; _subtitle.text = _salvage ? "Recover materials from one item." : "One item. A new fate.";
        _socketButton.interactable = !Locked;
        _itemIcon.sprite = _selected?.GetIcon(); _itemIcon.enabled = _itemIcon.sprite;
        var slotFate = PresentationFate();
        FateIcon.ShowRevealSlot(ItemSlot.gameObject, _itemIcon, slotFate,
            _revealFate != null && !FateIcon.ReducedMotion && !FateVisuals.Reduced);
        // The perk count badge is hidden while a roll is in flight and no fate has arrived yet.
        var slotFateForCount = RollQueued || (_revealFate == null && (_presentation.Charging || ForgeService.Busy || ForgeService.HasPending))
            ? null
            : slotFate;
        GearScoreIcon.ShowRevealCount(ItemSlot.gameObject, _itemIcon, slotFateForCount,
            _revealFate != null && _animateRevealCount);
        _itemTitle.text = _selected == null ? "Drop an item here" : E(Name(_selected));
        _itemTitle.color = slotFate == null || slotFate.Rank == 0 ? NornWidgets.Gold : FateUi.ColorOf(slotFate.Rank);
        _itemHint.text = _selected == null ? "Drag from your inventory or quickslots" : "Level " + _selected.m_quality + (RollQueued ? " · preparing…" :
            Revealing ? " · revealing…" :
            ForgeService.HasPending || ForgeService.Busy ? " · secured in the forge" : " · drag back to return");
        _gearLabel.text = "Gear Score";
        _gearRegion.gameObject.SetActive(!_salvage);
        // The first matching case wins: a queued roll, then selection, action, transfer and escrow
        // errors, then pending status, reveal, favourite protection, quote refusal, and the
        // mode-specific hints.
        var status = RollQueued ? "Preparing the forge…" : _selectionError.Length > 0 ? _selectionError :
            _actionError.Length > 0 ? _actionError :
            _transferError.Length > 0 ? _transferError :
            ForgeItemEscrow.Error.Length > 0 ? ForgeItemEscrow.Error :
            ForgeService.HasPending ? ForgeService.Status :
            Revealing ? "New fate saved. Revealing perks…" :
            CanUnmarkFavorite ? "Favorite protected. Return it or unmark it to continue." :
            _quote is { Allowed: false } ? _quote.Error :
            _selected == null ? "Preview the cost or returned materials before you commit." :
            _salvage ? _confirm ? "This cannot be undone. Confirm to destroy the selected item." :
                "Review the materials before permanently destroying this item."
            : "Roll costs 75.00% of base materials, rounded up. Upgrades and durability stay.";
        _status.text = E(status);
        _status.color = _selectionError.Length > 0 || _actionError.Length > 0 || _transferError.Length > 0 || ForgeItemEscrow.Error.Length > 0 || _confirm || (_quote is { Allowed: false }) ? Worse : NornWidgets.Muted;
        _status.gameObject.SetActive(!_loading.Root.gameObject.activeSelf);
        _footer.text = "Hover a perk: details · Esc: close";
        // Reforge and salvage need an unlocked panel, a non-favourite item and an allowed quote.
        _primary.interactable = !Locked && !CanUnmarkFavorite && _selected != null && _quote?.Allowed == true;
        _secondary.interactable = !RollQueued && !ForgeService.Busy && (_selected != null || ForgeService.CanCancel || Revealing);
        Label(_primary, _salvage ? _confirm ? "Confirm salvage" : "Review salvage" : RollQueued || _presentation.Charging ? "Forging…" : Revealing ? "Revealing perks…" : "Reforge item");
        Label(_secondary, Revealing ? "Show all perks" : _confirm ? "Cancel salvage" : CanUnmarkFavorite ? "Unmark favorite" : "Return item");
        // A pending operation overrides both buttons: the primary retries or recovers, and the
        // secondary cancels only when the service allows it.
        if (ForgeService.HasPending)
        {
            Label(_primary, ForgeService.Busy ? "Processing…" : ForgeService.PendingUnpaid ? "Retry request" : "Recover result");
            Label(_secondary, "Cancel request");
            _primary.interactable = !ForgeService.Busy;
            _secondary.interactable = ForgeService.CanCancel;
        }
        // An armed salvage confirmation keeps the primary disabled for its 0.6 s delay.
        if (_confirm && Time.unscaledTime < _confirmationReadyAt) _primary.interactable = false;
        var protectedReturn = CanUnmarkFavorite && !Locked && !_confirm;
        if (_returnProtected.gameObject.activeSelf != protectedReturn)
        {
            _returnProtected.gameObject.SetActive(protectedReturn);
            _logoLayout = null;
        }
        _returnProtected.interactable = protectedReturn;
        _primary.gameObject.SetActive(true);
        // Restyling runs only when this bitmask changes. Example: salvage confirmation with both
        // buttons enabled is 1|2|8|16 = 27.
        var style = (_primary.interactable ? 1 : 0) | (_secondary.interactable ? 2 : 0) |
            (_returnProtected.interactable ? 4 : 0) | (_salvage ? 8 : 0) | (_confirm ? 16 : 0);
        if (_buttonStyle != style) { _buttonStyle = style; NornWidgets.StyleButton(_returnProtected, false); NornWidgets.StyleButton(_primary, true, _salvage && _confirm); NornWidgets.StyleButton(_secondary, false); }
        var logoMode = !_salvage;
        LayoutAction(logoMode);
        var actionProgress = Revealing ? RevealProgress() :
            _presentation.Charging ? Mathf.Clamp01((Time.unscaledTime - _rollingRequestedAt) / .8f) : 0f;
        _rollButtonVisual.Apply(logoMode, _primary.interactable, Revealing || _presentation.Charging,
            actionProgress, _revealFate != null ? _revealed : 0, FateIcon.ReducedMotion || FateVisuals.Reduced);
        // The pending labels are written again after the roll visual has been applied in logo
        // mode.
        if (logoMode && ForgeService.HasPending && !ForgeService.Busy)
            Label(_primary, ForgeService.PendingUnpaid ? "Retry request" : "Recover result");
        RestoreControlFocus(previousSelection);
    }
    // Replace a vanished selection only; preserve an explicit focus elsewhere.
    private void RestoreControlFocus(GameObject? previousSelection)
    {
        var eventSystem = EventSystem.current;
        if (!eventSystem) return;
        var selected = eventSystem.currentSelectedGameObject;
        if (!selected) selected = previousSelection;
        // Only focus inside this panel is repaired; a valid selection that is still active and
        // interactable is left alone.
        if (!selected || !selected.transform.IsChildOf(Root)) return;
        var selectable = selected.GetComponent<Selectable>();
        if (!selectable || (selectable.IsActive() && selectable.IsInteractable())) return;
        // Fallback order is the favourite return button, then the secondary button, then the
        // socket.
        var replacement = _returnProtected.IsActive() && _returnProtected.IsInteractable()
            ? _returnProtected
            : _secondary;
        if (!replacement.IsActive() || !replacement.IsInteractable()) replacement = _socketButton;
        if (replacement.IsActive() && replacement.IsInteractable())
            eventSystem.SetSelectedGameObject(replacement.gameObject);
    }

    /// <summary>
    /// During a reveal, when the same fate, item and material signature were built at the same
    /// region size and rows have not outrun the count, only new rows are appended. Otherwise the
    /// content is cleared and rebuilt for the pending, empty, salvage, reveal or stored-fate case.
    /// </summary>
    private void BuildDetails()
    {
        var reveal = _revealFate;
        var materialSignature = RevealMaterialSignature();
        if (reveal != null && ReferenceEquals(_builtReveal, reveal) &&
            ReferenceEquals(_builtItem, _selected) && !_salvage && !ForgeService.HasPending &&
            _builtMaterials == materialSignature)
        {
            if (_builtDetailsSize == _detailsRegion.rect.size && _revealHeading && _revealed >= _revealRows.Count)
            {
                UpdateRevealRows(reveal, _revealed);
                return;
            }
        }
        // Any open tooltip is closed and every cache tied to the destroyed rows is reset before
        // rebuilding.
        _perkDetails.Hide(null);
        Clear(_detailsContent);
        _revealedGroup = null;
        _builtReveal = null; _builtItem = null; _revealHeading = null; _revealRows.Clear();
        _revealEmptyShown = false;
        if (ForgeService.HasPending)
        {
            Paragraph("Pending", ForgeService.PendingUnpaid
                ? ForgeService.PendingSalvage
                    ? "Your item has not been consumed. Resolve the issue below, then retry, or cancel the request to unlock your item."
                    : "No materials have been spent. Resolve the issue below, then retry, or cancel the request to unlock your item. A successful retry pays the displayed cost once."
                : ForgeService.PendingPaid
                    ? "Your payment is saved. Recover the recorded result without paying or rolling again."
                    : "A saved forge operation needs recovery. Check the message below before retrying; payment has not been verified.", 16);
            return;
        }
        if (_selected == null)
        {
            Paragraph("Choose", _salvage
                ? "Drag equipment into the slot to preview what you will recover. Nothing is destroyed until you confirm."
                : "Drag equipment into the slot to preview its cost and perks. Each roll replaces its fate immediately.",
                16f, NornWidgets.Muted);
            return;
        }
        Materials();
        if (_salvage)
        {
            if (_confirm) Paragraph("SalvageConfirm", T("Confirm: permanently destroy ", "Bestätigen: endgültig zerstören – ") + E(Name(_selected)), 17, Worse);
            if (Equipped(_selected) || ForgeService.IsFavorite(_selected)) Paragraph("Protected", T("Equipped items and favorites are protected.", "Angelegte Items und Favoriten sind geschützt."), 15, Worse);
            return;
        }
        // Outside a reveal the item's stored fate is listed in full.
        var fate = _revealFate ?? ItemFate.Read(_selected);
        var presented = PresentationFate();
        var rarity = FateUi.Rarity(presented);
        var heading = NornWidgets.Text(_detailsContent, "Fate", Revealing && _revealed == 0 ? "Your fate is awakening…" : E(rarity?.Name ?? T("No fateprint", "Kein Fateprint")) + " · " + PerkCountLabel(presented), 16f, FateUi.ColorOf(presented?.Rank ?? 0), false);
        heading.gameObject.AddComponent<LayoutElement>().preferredHeight = 25;
        _revealHeading = heading;
        // A reveal build records its keys so the next call can take the append-only path above.
        if (_revealFate != null)
        {
            _builtReveal = _revealFate;
            _builtItem = _selected;
            _builtMaterials = materialSignature;
            _builtDetailsSize = _detailsRegion.rect.size;
            UpdateRevealRows(_revealFate, _revealed);
            return;
        }
        if (fate == null || fate.Perks.Count == 0)
        {
            if (!Revealing) Paragraph("NoPerks", T("No perks.", "Keine Perks."), 14, NornWidgets.Muted);
            return;
        }
        var shown = _revealFate == null ? fate.Perks.Count : _revealed;
        UpdateRevealRows(fate, shown);
    }

    /// <summary>
    /// Includes material availability, so a change in inventory or nearby chests forces a full
    /// rebuild during a reveal.
    /// </summary>
    private string RevealMaterialSignature()
    {
        if (_quote == null) return "";
        var signature = new StringBuilder(_quote.MaterialSource).Append(_quote.Allowed).Append(_quote.Error);
        foreach (var material in _quote.Materials)
            signature.Append('|').Append(material.Name).Append(':').Append(material.Amount)
                .Append(':').Append(material.Available).Append(':')
                .Append(material.InventoryAvailable);
        return signature.ToString();
    }

    /// <summary>
    /// Appends rows from the current row count up to shown; existing rows are never removed, only
    /// re-laid. Row height is floor((viewport height - materials height - 35) / 12) - 2, clamped to
    /// 18–27. Example: viewport 400 and materials 34 give 27 - 2 = 25 and font 16; viewport 300
    /// gives 17, raised to 18, with font 13.
    /// </summary>
    private void UpdateRevealRows(Fateprint fate, int shown)
    {
        var presented = PresentationFate();
        var rarity = FateUi.Rarity(presented);
        if (_revealHeading)
        {
            _revealHeading.text = Revealing && _revealed == 0 ? "Your fate is awakening…" :
                E(rarity?.Name ?? "No fateprint") + " · " + PerkCountLabel(presented);
            _revealHeading.color = FateUi.ColorOf(presented?.Rank ?? 0);
        }
        if (fate.Perks.Count == 0)
        {
            if (!Revealing && !_revealEmptyShown)
            {
                Paragraph("NoPerks", "No perks.", 14, NornWidgets.Muted);
                _revealEmptyShown = true;
            }
            return;
        }
        // When new rows arrive, the previous fade is snapped to opaque and released so only the
        // newest row fades.
        if (shown > _revealRows.Count && _revealedGroup) _revealedGroup.alpha = 1;
        if (shown > _revealRows.Count) _revealedGroup = null;
        var materialsHeight = _detailsContent.Find("Materials")?.GetComponent<LayoutElement>()?.preferredHeight ?? 27;
        var viewport = DetailScroll.viewport.rect;
        var rowHeight = Mathf.Clamp(Mathf.Floor((viewport.height - materialsHeight - 35) / 12) - 2, 18, 27);
        var fontSize = Mathf.Clamp(rowHeight - 7, 13, 16);
        for (int index = _revealRows.Count; index < Math.Min(shown, fate.Perks.Count); index++)
        {
            var rolled = fate.Perks[index];
            var definition = FateUi.Definition(rolled.Id);
            // Each row shows the score gained by its own reveal step; outside a reveal, or past
            // the step array, no gain is given.
            var stepGain = _revealFate == null || index + 1 >= _scoreSteps.Length
                ? (double?)null
                : _scoreSteps[index + 1] - _scoreSteps[index];
            var row = CompactPerkRow.Create(
                _detailsContent,
                "PerkRoll_" + rolled.Id,
                CompactPerkData.From(definition, rolled, false, stepGain, ""),
                _perkDetails,
                rowHeight);
            var rowElement = row.gameObject.AddComponent<LayoutElement>();
            rowElement.minHeight = rowElement.preferredHeight = rowHeight;
            rowElement.flexibleHeight = 0;
            _revealRows.Add(row);
            // Only the last shown row fades, and only if its reveal began less than 0.32 s ago.
            if (_revealFate != null && index == shown - 1 && Time.unscaledTime - _revealStarted < .32f)
            {
                _revealedGroup = row.gameObject.AddComponent<CanvasGroup>();
                _revealedGroup.alpha = 0;
            }
        }
        viewport = DetailScroll.viewport.rect;
        var contentWidth = viewport.width - 6;
        // Columns are measured across all rows so they line up, and every row is re-laid with the
        // shared widths.
        var columns = CompactPerkRow.MeasureColumns(_revealRows, contentWidth, fontSize);
        foreach (var row in _revealRows)
        {
            var rowElement = row.GetComponent<LayoutElement>();
            rowElement.minHeight = rowElement.preferredHeight = rowHeight;
            row.Layout(contentWidth, rowHeight, fontSize, columns);
        }
    }

    /// <summary>
    /// Empty socket: null. No reveal: the item's stored fate. Reveal finished: the full fate.
    /// During a reveal: a synthetic fateprint of the first _revealed perks whose rarity is the
    /// first default with that perk count and the same rank sign. Example: a negative-rank fate
    /// with 3 shown takes the first rarity with PerkCount 3 and Rank &lt; 0. Results are cached per
    /// source and count.
    /// </summary>
    private Fateprint? PresentationFate()
    {
        if (_selected == null) return null;
        if (_revealFate == null) return ItemFate.Read(_selected);
        if (!Revealing) return _revealFate;
        if (ReferenceEquals(_visibleSource, _revealFate) && _visibleCount == _revealed) return _visibleFate;
        var rarity = RevealRarities.FirstOrDefault(r =>
            r.PerkCount == _revealed && (_revealFate.Rank < 0 ? r.Rank < 0 : r.Rank >= 0));
        _visibleSource = _revealFate; _visibleCount = _revealed;
        var presentation = new Fateprint
        {
            Rank = rarity?.Rank ?? 0,
            RarityId = rarity?.Id ?? "default",
            CosmeticSeed = _revealFate.CosmeticSeed,
            Perks = _revealFate.Perks.Take(_revealed).ToList()
        };
        _visibleFate = presentation;
        return presentation;
    }

    /// <summary>
    /// During a reveal it reads "N revealed"; otherwise negative ranks count penalties, e.g. "1
    /// penalty", "2 penalties".
    /// </summary>
    private string PerkCountLabel(Fateprint? fate)
    {
        var count = fate?.Perks.Count ?? 0;
        if (Revealing) return count + " revealed";
        var plural = fate is { Rank: < 0 }
            ? count == 1 ? "penalty" : "penalties"
            : count == 1 ? "perk" : "perks";
        return count + " " + plural;
    }

    /// <summary>
    /// Reforge lays materials out as measured cells that flow left to right and stack when too
    /// wide. The code after that branch lists materials as one row each with a heading.
    /// </summary>
    private void Materials()
    {
        if (_quote is null) return;
        if (!_salvage)
        {
            // The material header and every material share one explicit two-line
            // height.
            var list = NornWidgets.Rect("Materials", _detailsContent);
            var listElement = list.gameObject.AddComponent<LayoutElement>();
            var titleHeight = 32f;
            var pairHeight = 32f; var columnGap = 12f;
            var title = NornWidgets.Text(list, "MaterialTitle", "Required /\navailable", 11, NornWidgets.Muted, false);
            NornWidgets.At(title.rectTransform, 0, 0, 78, titleHeight);
            var contentWidth = Mathf.Max(1, DetailScroll.viewport.rect.width - 6);
            var x = 82f;
            var y = 0f;
            var items = new List<(RectTransform Row, TextMeshProUGUI Name, TextMeshProUGUI Amount, float NameWidth, float AmountWidth)>();
            // The running width starts at x = 82, after the fixed title column.
            float total = x;
            bool stack;
            for (int index = 0; index < _quote.Materials.Count; index++)
            {
                var material = _quote.Materials[index];
                var materialName = Localization.instance is { } ? Localization.instance.Localize(material.Name) : material.Name;
                var cell = NornWidgets.Rect("Material_" + index, list);
                NornWidgets.SurfaceAt(cell, NornWidgets.CardSurface);
                var name = NornWidgets.Text(cell, "MaterialName", E(materialName), 13f, NornWidgets.Pale, false);
                var amount = NornWidgets.Text(cell, "MaterialAmount",
                    material.Amount + " / " + material.Available,
                    14, material.Available < material.Amount ? Worse : NornWidgets.Pale, false);
                // Use actual label widths so material names are never
                // clipped into a narrow fixed column.
                var amountWidth = Mathf.Ceil(amount.GetPreferredValues(amount.text, 32767f, 32767f).x) + 2;
                var nameWidth = Mathf.Ceil(name.GetPreferredValues(name.text, 32767f, 32767f).x) + 2;
                items.Add((cell, name, amount, nameWidth, amountWidth));
                // Each cell needs 52 units of icon and padding plus its two label widths, and 12
                // units of gap after the first cell.
                total += 52 + nameWidth + amountWidth + (index > 0 ? columnGap : 0);
                _perkDetails.Bind(cell, new CompactPerkData
                {
                    Name = E(materialName), Color = NornWidgets.Gold,
                    Details = material.Amount + " required / " + material.Available +
                        " available\nInventory: " + material.InventoryAvailable + " · Nearby chests: " +
                        (material.Available - material.InventoryAvailable) + "\n" +
                        _quote.MaterialSource + "\n\n" + _quote.Explanation
                });
            }
            // Example: names 60 and 70 wide and amounts 30 each give 82 + 142 + 164 = 388. In 350
            // units of content this stacks, so the cells become 101 and 111 wide and fit one line
            // at x = 82 and x = 191.
            stack = total > contentWidth;
            for (int index = 0; index < items.Count; index++)
            {
                var (cell, name, amount, nameWidth, amountWidth) = items[index];
                var colWidth = Mathf.Min(contentWidth, stack
                    ? 41 + Mathf.Max(nameWidth, amountWidth)
                    : 52f + nameWidth + amountWidth);
                // A cell that would cross the right edge wraps to x = 0, 38 units lower.
                if (x + colWidth > contentWidth) { x = 0; y += 38; }
                NornWidgets.At(cell, x, y, colWidth, pairHeight);
                var icon = NornWidgets.Rect("MaterialIcon", cell);
                NornWidgets.At(icon, 6, 5, 22, 22);
                var iconImage = icon.gameObject.AddComponent<UnityEngine.UI.Image>();
                iconImage.sprite = _quote.Materials[index].Icon; iconImage.preserveAspect = true;
                iconImage.raycastTarget = false; iconImage.enabled = iconImage.sprite;
                // The amount lane is capped so at least 70 units stay for the icon and name.
                amountWidth = Mathf.Min(amountWidth, Mathf.Max(1, colWidth - 70));
                if (stack)
                {
                    // Use the full available label width.
                    NornWidgets.At(name.rectTransform, 33, 0, Mathf.Max(1, colWidth - 41), 16);
                    NornWidgets.At(amount.rectTransform, 33, 16, Mathf.Max(1, colWidth - 41), 16);
                }
                else
                {
                    // Keep the label from stretching across the reserved value lane.
                    NornWidgets.At(name.rectTransform, 33, 0, Mathf.Max(1, colWidth - amountWidth - 51), 32);
                    NornWidgets.At(amount.rectTransform, colWidth - amountWidth - 8, 0, amountWidth, 32);
                }
                name.enableAutoSizing = true; name.fontSizeMin = 11f; name.fontSizeMax = 13f;
                amount.alignment = TextAlignmentOptions.MidlineRight; amount.enableAutoSizing = true;
                amount.fontSizeMin = 10f; amount.fontSizeMax = 14f;
                x += colWidth + (stack ? 8 : 12);
            }
            // The list is exactly as tall as its last line: its y offset plus the 32-unit cell
            // plus 2.
            listElement.minHeight = listElement.preferredHeight = y + pairHeight + 2;
            listElement.flexibleHeight = 0;
            return;
        }
        Paragraph("MaterialTitle", _salvage ? T("YOU RECEIVE", "DU ERHÄLTST") : T("COST / OWNED", "KOSTEN / VORHANDEN"), 13, NornWidgets.Gold);
        foreach (var material in _quote.Materials)
        {
            var row = NornWidgets.Rect("Material", _detailsContent);
            row.gameObject.AddComponent<LayoutElement>().preferredHeight = 30;
            var icon = NornWidgets.Rect("Icon", row);
            NornWidgets.At(icon, 0, 2, 26, 26);
            var image = icon.gameObject.AddComponent<UnityEngine.UI.Image>();
            image.sprite = material.Icon; image.preserveAspect = true; image.raycastTarget = false; image.enabled = image.sprite;
            var materialName = Localization.instance is { } ? Localization.instance.Localize(material.Name) : material.Name;
            var name = NornWidgets.Text(row, "MaterialName", E(materialName), 15, NornWidgets.Pale, false);
            NornWidgets.Fill(name.rectTransform, 34, 0, 112, 0);
            var amount = NornWidgets.Text(row, "Amount", material.Amount + (_salvage ? "" : " / " + material.Available), 15,
                !_salvage && material.Available < material.Amount ? Worse : NornWidgets.Pale, false);
            amount.rectTransform.anchorMin = new(1, 0); amount.rectTransform.anchorMax = Vector2.one;
            amount.rectTransform.offsetMin = new(-106, 0); amount.rectTransform.offsetMax = Vector2.zero;
            amount.alignment = TextAlignmentOptions.MidlineRight;
        }
        if (_salvage && _quote.Materials.Count == 0) Paragraph("NoMaterials", T("No materials will be returned.", "Es werden keine Materialien zurückgegeben."), 15, Worse);
    }

    /// <summary>
    /// Pending operations are recovered. Salvage needs two clicks: the first arms the confirmation,
    /// and the second, at least 0.6 s later with an unchanged signature, runs it. Reforge only
    /// queues the roll for TickQueuedRoll.
    /// </summary>
    private void Primary()
    {
        if (!Visible || RollQueued || ForgeService.Busy || Revealing) return;
        if (ForgeService.HasPending) { Perform(ForgeService.Recover); return; }
        else if (_salvage)
        {
            // Refreshing first makes the quote and confirmation checks below use current state.
            Refresh(_german);
            if (_selected == null || _quote?.Allowed != true) return;
            _transferError = "";
            var signature = ConfirmationSignature();
            if (!_confirm) { _confirm = true; _confirmation = signature; _confirmationReadyAt = Time.unscaledTime + .6f; _fingerprint = ""; return; }
            if (Time.unscaledTime < _confirmationReadyAt || _confirmation != signature) return;
            // Equipped and favourite state is checked again at the final click, as it may have
            // changed since the quote.
            if (Equipped(_selected) || ForgeService.IsFavorite(_selected)) return;
            Perform(() => ForgeService.BeginSalvage(new[] { _selected }));
            _confirm = false; _confirmation = "";
        }
        else
        {
            if (_selected == null || !Player.m_localPlayer || !ForgeItemEscrow.Owns(_selected)) return;
            _actionError = "";
            _selectionError = "";
            _transferError = "";
            _revealFate = null;
            _loading.Reset();
            _rollButtonVisual.Reset();
            // The request time also anchors the charge bar's 0.8 s fill and the earliest reveal
            // start cue.
            _rollingRequestedAt = Time.unscaledTime;
            _queuedRollItem = _selected;
            _queuedRollPlayer = Player.m_localPlayer;
            _queuedRollFrame = Time.frameCount;
            if (!FateIcon.ReducedMotion && !FateVisuals.Reduced)
                _presentation.BeginCharge();
            Controls();
        }
        _fingerprint = "";
    }
    /// <summary>
    /// Priority: ignored while a roll is queued or the service is busy; otherwise finish the
    /// reveal, cancel a pending request, disarm the salvage confirmation, unmark a favourite, or
    /// return the item.
    /// </summary>
    private void Secondary()
    {
        if (RollQueued || ForgeService.Busy) return;
        if (Revealing) { FinishReveal(); return; }
        if (ForgeService.HasPending) { if (ForgeService.CanCancel) Perform(ForgeService.Cancel); return; }
        if (_confirm) { _confirm = false; _confirmation = ""; _fingerprint = ""; return; }
        if (CanUnmarkFavorite)
        {
            ResetSelection();
            Perform(() => ForgeService.ToggleFavorite(_selected!));
            Refresh(_german);
            return;
        }
        SelectItem(null);
    }
    /// <summary>
    /// A failure is detected by ForgeService.FailureVersion changing during the action. The
    /// selection is then resynchronised with escrow, the service status becomes the action error,
    /// and the charge and start cue are dropped.
    /// </summary>
    private void Perform(Action action)
    {
        _actionError = "";
        _selectionError = "";
        _transferError = "";
        var before = ForgeService.FailureVersion;
        action();
        if (ForgeService.FailureVersion == before) return;
        _selected = ForgeItemEscrow.Item;
        _actionError = ForgeService.Status;
        _presentation.EndCharge();
        _startCuePending = false;
        _fingerprint = "";
    }
    /// <summary>
    /// Combines the quote's Allowed flag, the item's hash code, quality, stack, equipped and
    /// favourite state, its stored fate data and the material amounts. Any difference disarms a
    /// salvage confirmation.
    /// </summary>
    private string ConfirmationSignature()
    {
        var s = new StringBuilder().Append(_quote?.Allowed).Append(_selected?.GetHashCode()).Append(_selected?.m_quality).Append(_selected?.m_stack);
        if (_selected is not null)
        {
            s.Append(Equipped(_selected)).Append(ForgeService.IsFavorite(_selected));
            if (_selected.m_customData.TryGetValue("weldero.fate", out var fate)) s.Append(fate);
        }
        if (_quote is not null) foreach (var m in _quote.Materials) s.Append('|').Append(m.Name).Append(':').Append(m.Amount);
        return s.ToString();
    }
    /// <summary>
    /// Extends the confirmation signature with mode, panel size, service flags, reveal count, quote
    /// error and material availability; any change triggers a detail rebuild.
    /// </summary>
    private string Fingerprint()
    {
        var s = new StringBuilder(ConfirmationSignature()).Append(_german).Append(_salvage).Append(_confirm)
            .Append(Root.rect.size).Append(ForgeService.Busy).Append(ForgeService.HasPending)
            .Append(ForgeService.PendingUnpaid).Append(ForgeService.PendingPaid)
            .Append(ForgeService.PendingSalvage).Append(_revealed).Append(_revealFate != null);
        if (_quote is not null) { s.Append(_quote.Error); foreach (var m in _quote.Materials) s.Append('|').Append(m.Available); }
        return s.ToString();
    }
    private void Paragraph(string name, string value, float size, Color? color = null) =>
        NornWidgets.Paragraph(_detailsContent, name, value, size, color);
    private static void Label(Button button, string text) => button.GetComponentInChildren<TextMeshProUGUI>(true).text = text;
    /// <summary>
    /// Children are deactivated before Destroy because Unity destroys objects only at the end of
    /// the frame; inactive children are ignored by the layout rebuild that follows in the same
    /// frame.
    /// </summary>
    private static void Clear(RectTransform parent)
    {
        for (int index = parent.childCount - 1; index >= 0; index--)
        {
            var child = parent.GetChild(index).gameObject;
            child.SetActive(false); UnityEngine.Object.Destroy(child);
        }
    }
    /// <summary>
    /// Buttons are 34 units tall, with the optional gold rule drawn along their bottom 2 units.
    /// </summary>
    private static void ResizeButton(Button button, float x, float y, float width)
    {
        NornWidgets.At(button.transform.AsRectTransform(), x, y, width, 34);
        if (button.transform.Find("GoldRule") is RectTransform rule) NornWidgets.At(rule, 0, 32, width, 2);
    }
    /// <summary>
    /// Clamps between the top and the furthest offset that still fills the viewport, and to 0 when
    /// the content is shorter than the viewport.
    /// </summary>
    private static void RestoreScroll(ScrollRect scroll, float offset) =>
        scroll.content.anchoredPosition = new(0, Mathf.Clamp(offset, 0,
            Mathf.Max(0, scroll.content.rect.height - scroll.viewport.rect.height)));
    /// <summary>
    /// Builds a 6-unit track just outside the scroll view's right edge, with a full-height handle
    /// that AutoHide shows only when the content overflows.
    /// </summary>
    private static void Scrollbar(ScrollRect scroll)
    {
        var track = NornWidgets.Rect("Scrollbar", scroll.transform);
        NornWidgets.Fill(track, 0, 0, 0, 0);
        track.anchorMin = new(1, 0); track.offsetMin = new(6, 0); track.offsetMax = new(12, 0);
        NornWidgets.SurfaceAt(track, NornWidgets.HeaderSurface, true);
        var handle = NornWidgets.Rect("Handle", track);
        NornWidgets.Fill(handle, 0, 0, 0, 0);
        var image = NornWidgets.SurfaceAt(handle, Color.white, true);
        var bar = track.gameObject.AddComponent<Scrollbar>();
        bar.handleRect = handle; bar.targetGraphic = image; bar.direction = UnityEngine.UI.Scrollbar.Direction.BottomToTop;
        NornWidgets.StyleScrollbar(bar);
        scroll.verticalScrollbar = bar; scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
    }
    // Held PageUp/PageDown move 380 units a second, as in the F6 window.
    public void ScrollPage(int direction, float deltaTime) =>
        RestoreScroll(DetailScroll, DetailScroll.content.anchoredPosition.y + direction * 380f * deltaTime);

    /// <summary>
    /// Visible is captured before Root is deactivated, because afterwards it is always false. The
    /// queued roll, drag, tooltip, reveal and confirmation are all unwound first.
    /// </summary>
    public void Hide()
    {
        var returnItem = Visible;
        CancelQueuedRoll();
        _socket.CancelDrag();
        _perkDetails.Hide(null); FinishReveal();
        _confirm = false; _confirmation = "";
        if (Root) Root.gameObject.SetActive(false);
        // Closing must never discard an undecided socketed item. A pending forge
        // operation stays in escrow for recovery/return; normally move it back now.
        if (returnItem && !ForgeService.Busy && !ForgeService.HasPending)
        {
            TransferSocket(ForgeItemEscrow.Return, "Could not return the item: ");
            _selected = ForgeItemEscrow.Item;
        }
    }
    /// <summary>
    /// Hide runs first so the socketed item is returned before the helpers and the widget tree are
    /// destroyed.
    /// </summary>
    public void Dispose()
    {
        Hide();
        _presentation.Dispose(); _perkDetails.Dispose(); _loading.Dispose(); _rollButtonVisual.Dispose();
        if (Root) UnityEngine.Object.Destroy(Root.gameObject);
    }
    /// <summary>
    /// The default rarity table is captured once per type; PresentationFate searches it by perk
    /// count and rank sign.
    /// </summary>
    private static readonly Core.RarityDefinition[] RevealRarities =
        Defaults.Rarities().ToArray();
}
