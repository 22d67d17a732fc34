using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Weldero.Core;
using Weldero.Items;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Weldero.UI;

/// <summary>Equipped gear score label for the visible inventory.</summary>
public sealed class GearScoreInventoryWidget : MonoBehaviour
{
    /// <summary>
    /// Every widget that has built its label registers here so Shutdown can reach them all;
    /// OnDestroy removes the entry again.
    /// </summary>
    static readonly HashSet<GearScoreInventoryWidget> Live = new();

    /// <summary>
    /// Reused buffer that GetWorldCorners fills with four corners on each ScreenBounds call, so
    /// measuring allocates nothing.
    /// </summary>
    readonly Vector3[] corners = new Vector3[4];
    /// <summary>
    /// Reused for each placement pass and cleared at the start of Place.
    /// </summary>
    readonly List<Rect> obstacles = new();
    InventoryGui inventory;
    Player player;
    /// <summary>
    /// Unscaled time before which a non-forced Show for the same player skips rebuilding the text.
    /// </summary>
    float nextRefresh;

    public RectTransform Root { get; private set; }
    public TextMeshProUGUI Label { get; private set; }

    /// <summary>
    /// Creates the widget on the inventory's own GameObject on first use and reuses it after that,
    /// so there is one widget per inventory; returns early if the inventory, owner or player panel
    /// is missing or destroyed.
    /// </summary>
    public static void Refresh(InventoryGui inventory, Player owner, bool force = false)
    {
        if (!inventory || !owner || !inventory.m_player) return;
        GearScoreInventoryWidget widget = inventory.GetComponent<GearScoreInventoryWidget>();
        if (!widget) widget = inventory.gameObject.AddComponent<GearScoreInventoryWidget>();
        widget.Show(inventory, owner, force);
    }

    void Show(InventoryGui gui, Player owner, bool force)
    {
        inventory = gui;
        // Rebuilds when there is no label yet or when the player panel has been replaced,
        // destroying the old root first.
        if (!Root || Root.parent != gui.m_player)
        {
            if (Root) Destroy(Root.gameObject);
            Root = NornWidgets.Rect("WelderoEquippedGearScore", gui.m_player);
            // Anchors and pivot sit at the panel's bottom-left corner, so anchoredPosition is an
            // offset from that corner; Place depends on this when it subtracts area.rect.min.
            Root.anchorMin = Root.anchorMax = Root.pivot = Vector2.zero;
            NornWidgets.SurfaceAt(Root, NornWidgets.CardSurface, false);
            // The label must not catch clicks meant for the inventory beneath it.
            CanvasGroup group = Root.gameObject.AddComponent<CanvasGroup>();
            group.blocksRaycasts = false;
            group.interactable = false;
            Label = NornWidgets.Text(Root, "EquippedGearScore", "", 23f, NornWidgets.Gold, false);
            NornWidgets.Fill(Label.rectTransform, 10f, 2f, 10f, 2f);
            Label.alignment = TextAlignmentOptions.Center;
            Label.textWrappingMode = TextWrappingModes.NoWrap;
            Label.overflowMode = TextOverflowModes.Ellipsis;
            Label.enableAutoSizing = true;
            Label.fontSizeMin = 18f;
            Label.fontSizeMax = 23f;
            // Borrows the armor text's font, or else the player name's, so the label matches the
            // native UI.
            TMP_Text source = gui.m_armor ? gui.m_armor : gui.m_playerName;
            if (source && source.font)
            {
                Label.font = source.font;
                Label.fontSharedMaterial = source.fontSharedMaterial;
            }
            Live.Add(this);
            // A freshly built label is filled at once and is not held back by the throttle.
            force = true;
        }

        // Throttle: when not forced, a refresh for the same player runs at most every 0.25
        // seconds; a change of owner always refreshes.
        if (!force && player == owner && Time.unscaledTime < nextRefresh) return;
        player = owner;
        nextRefresh = Time.unscaledTime + 0.25f;
        GearScoreResult equipped = GearScoreService.ForEquipment(owner);
        Label.text = $"<size=13>EQUIPPED GEAR SCORE</size>  <b>{FateUi.GearScoreDigits(FateUi.GearScoreNumber(equipped.Score))}</b>";
        Place(gui);
    }

    void LateUpdate()
    {
        // Keeps the score current while the inventory is shown; Show's throttle limits this to
        // about four updates a second.
        if (inventory && Player.m_localPlayer && InventoryGui.IsVisible())
            Show(inventory, Player.m_localPlayer, false);
    }

    void Place(InventoryGui gui)
    {
        if (!Root) return;
        RectTransform area = gui.m_player;
        // Measure with the same font as the visible label, plus breathing room.
        float requested = Mathf.Max(310f,
            Label ? Label.GetPreferredValues(Label.text, 32767f, 32767f).x + 24f : 310f);
        // Caps the width at the panel width minus 10 but never below 160; for example, a requested
        // 400 in a 300-wide panel gives min(400, max(160, 290)) = 290.
        float width = Mathf.Min(requested, Mathf.Max(160f, area.rect.width - 10f));
        Root.sizeDelta = new Vector2(width, 34f);
        // Overlay canvases need a null camera for RectTransformUtility conversions; other render
        // modes use the canvas camera.
        Canvas canvas = Root.GetComponentInParent<Canvas>();
        Camera camera = canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay
            ? canvas.worldCamera : null;
        Rect bounds = ScreenBounds(area, camera);
        // Only the widget's size is used; its current position does not affect where it goes.
        Rect widget = ScreenBounds(Root, camera);
        obstacles.Clear();
        // The player panel itself is an obstacle, so no candidate may cover it; null or inactive
        // rects are skipped by AddObstacle.
        AddObstacle(area, camera);
        AddObstacle(gui.m_container, camera);
        AddObstacle(gui.m_crafting, camera);
        AddObstacle(gui.m_infoPanel as RectTransform, camera);
        AddObstacle(gui.m_armor ? gui.m_armor.rectTransform : null, camera);
        AddObstacle(gui.m_weight ? gui.m_weight.rectTransform : null, camera);
        // Keeps an 8-pixel margin on every screen edge; Max(1, ...) keeps the size positive on
        // very small screens.
        Rect screen = new(8f, 8f, Mathf.Max(1, Screen.width - 16), Mathf.Max(1, Screen.height - 16));
        Rect target = ChoosePlacement(bounds, widget.size, screen, obstacles);
        // Converts the chosen bottom-left screen point into the panel's local space, which is
        // relative to the panel pivot, then turns it into an offset from the panel's bottom-left
        // corner; if the conversion fails the position stays unchanged.
        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
            area, target.min, camera, out Vector2 local))
            Root.anchoredPosition = local - area.rect.min;
    }

    void AddObstacle(RectTransform rect, Camera camera)
    {
        if (rect && rect.gameObject.activeInHierarchy) obstacles.Add(ScreenBounds(rect, camera));
    }

    /// <summary>
    /// Returns the axis-aligned screen rectangle that encloses all four projected corners, so
    /// scaled or rotated rects still give their full extent.
    /// </summary>
    Rect ScreenBounds(RectTransform rect, Camera camera)
    {
        rect.GetWorldCorners(corners);
        Vector2 min = new(float.PositiveInfinity, float.PositiveInfinity);
        Vector2 max = new(float.NegativeInfinity, float.NegativeInfinity);
        foreach (Vector3 world in corners)
        {
            Vector2 screenPoint = RectTransformUtility.WorldToScreenPoint(camera, world);
            min = Vector2.Min(min, screenPoint);
            max = Vector2.Max(max, screenPoint);
        }
        return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
    }

    /// <summary>
    /// Tries the candidates in order and returns the first one that lies wholly inside the area and
    /// overlaps no blocked rect. The order is below the inventory, then above it, then below each
    /// obstacle in the same column, then to its right aligned at the bottom and then at the top.
    /// Screen y grows upward, so yMin - gap - size.y is below.
    /// </summary>
    static Rect ChoosePlacement(
        Rect inventory, Vector2 size, Rect area, IReadOnlyList<Rect> blocked)
    {
        // With a height of 34, 34 * 0.35 = 11.9, so the gap is the 12 minimum.
        float gap = Mathf.Max(12f, size.y * 0.35f);
        // The Max keeps the upper bound at least area.xMin when the widget is wider than the area;
        // for example, inventory.xMin 5 in an area starting at 8 gives left 8.
        float left = Mathf.Clamp(
            inventory.xMin, area.xMin, Mathf.Max(area.xMin, area.xMax - size.x));
        var candidates = new List<Vector2>
        {
            new(left, inventory.yMin - gap - size.y),
            new(left, inventory.yMax + gap)
        };
        foreach (Rect obstacle in blocked)
        {
            // Only obstacles that share the widget's horizontal span can push it downward.
            if (obstacle.xMin < left + size.x && obstacle.xMax > left)
                candidates.Add(new(left, obstacle.yMin - gap - size.y));
        }
        candidates.Add(new(inventory.xMax + gap, inventory.yMin));
        candidates.Add(new(inventory.xMax + gap, inventory.yMax - size.y));
        foreach (Vector2 candidatePosition in candidates)
        {
            Rect candidate = new(candidatePosition, size);
            if (candidate.xMin < area.xMin || candidate.xMax > area.xMax ||
                candidate.yMin < area.yMin || candidate.yMax > area.yMax) continue;
            bool overlaps = false;
            foreach (Rect obstacle in blocked)
            {
                if (!candidate.Overlaps(obstacle)) continue;
                overlaps = true;
                break;
            }
            if (!overlaps) return candidate;
        }
        // If no candidate fits, falls back to the spot below the inventory clamped into the area,
        // even if it overlaps something.
        float y = Mathf.Clamp(inventory.yMin - gap - size.y, area.yMin,
            Mathf.Max(area.yMin, area.yMax - size.y));
        return new(new(left, y), size);
    }

    public static void Shutdown()
    {
        // Loops over a copy of the set, then empties the set afterwards.
        foreach (GearScoreInventoryWidget widget in new List<GearScoreInventoryWidget>(Live))
        {
            if (!widget) continue;
            widget.Clear();
            Destroy(widget);
        }
        Live.Clear();
    }

    void Clear()
    {
        if (Root)
        {
            // Hides the root at once, because Destroy only takes effect at the end of the frame.
            Root.gameObject.SetActive(false);
            Destroy(Root.gameObject);
        }
        Root = null;
        Label = null;
        player = null;
        inventory = null;
    }

    void OnDestroy()
    {
        Clear();
        Live.Remove(this);
    }
}

[HarmonyPatch(typeof(InventoryGui), "UpdateCharacterStats")]
static class GearScoreCharacterStatsPatch
{
    /// <summary>
    /// Refreshes the widget, without forcing, each time the game updates the character stats.
    /// </summary>
    static void Postfix(InventoryGui __instance, Player player)
        => GearScoreInventoryWidget.Refresh(__instance, player);
}

/// <summary>Adds fate and equipped gear score markers to native hotbar icons.</summary>
[HarmonyPatch(typeof(HotkeyBar), "UpdateIcons")]
static class HotbarAccentPatch
{
    sealed class Slot
    {
        internal GameObject Owner;
        internal Image Image;
        internal RectTransform Durability;
    }

    /// <summary>
    /// Reflection handles for the hotbar's private element list, item list and the fields of its
    /// inner element type.
    /// </summary>
    static readonly System.Reflection.FieldInfo Elements =
        AccessTools.Field(typeof(HotkeyBar), "m_elements");
    static readonly System.Reflection.FieldInfo Items =
        AccessTools.Field(typeof(HotkeyBar), "m_items");
    static readonly System.Type ElementType = AccessTools.Inner(typeof(HotkeyBar), "ElementData");
    static readonly System.Reflection.FieldInfo Used = AccessTools.Field(ElementType, "m_used");
    static readonly System.Reflection.FieldInfo Owner = AccessTools.Field(ElementType, "m_go");
    static readonly System.Reflection.FieldInfo Image = AccessTools.Field(ElementType, "m_icon");
    static readonly System.Reflection.FieldInfo Durability = AccessTools.Field(ElementType, "m_durability");
    // One cached slot per native hotbar element.
    static readonly ConditionalWeakTable<object, Slot> Slots = new();

    /// <summary>
    /// Runs late among postfixes so the markers go on after other patches have changed the icons.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    static void Postfix(HotkeyBar __instance, Player player)
    {
        if (Elements.GetValue(__instance) is not IList slots) return;
        var items = Items.GetValue(__instance) as List<ItemDrop.ItemData>;
        Apply(slots, items, player && !player.IsDead());
    }

    static void Apply(IList elements, List<ItemDrop.ItemData> items, bool playerAlive)
    {
        // Only elements flagged as used take the next item, so the n-th used element shows
        // items[n]; when the player is dead or the list is missing, every slot gets null and its
        // markers are cleared.
        int usedSlot = 0;
        foreach (object data in elements)
        {
            // Reads the element's fields once on first sight and reuses them later; Durability
            // stays null when the element has no GuiBar.
            Slot slot = Slots.GetValue(data, static value => new Slot
            {
                Owner = (GameObject)Owner.GetValue(value),
                Image = (Image)Image.GetValue(value),
                Durability = (Durability.GetValue(value) as GuiBar)?.transform as RectTransform
            });
            // A skipped element does not advance usedSlot.
            if (!slot.Owner || !slot.Image) continue;
            ItemDrop.ItemData item = playerAlive && (bool)Used.GetValue(data) &&
                items != null && usedSlot < items.Count ? items[usedSlot++] : null;
            FateIcon.ShowSlot(slot.Owner, slot.Image, item == null ? null : ItemFate.Read(item),
                slot.Durability);
            GearScoreIcon.ShowInventory(slot.Owner, slot.Image, item);
        }
    }
}
