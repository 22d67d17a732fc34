/*
 * Exercises the plug-in's inventory interface inside the running host: gear score badges on grid
 * and hotbar slots, the window F6 opens over a hovered item, the hover panel that replaces the
 * game tooltip, the guide and arrival intro, and rarity tints and colours. Most tests craft
 * through the open inventory with rarity weights forced to one outcome, move the pointer with
 * Hover, hold keys with Press and advance frames so the controllers see each change before the
 * test asserts on named UI objects found through the small lookup helpers. Config entries and
 * world state that a test changes are set back in finally blocks.
 */
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Weldero.Core;
using Weldero.Host;
using Weldero.Items;
using Weldero.UI;
using Xunit;
using weldero = global::Weldero.Plugin;

namespace Weldero.Tests.Plugin;

/// <summary>Gear score badges, the F6 window, the hover panel, the guide and the rarity accents.</summary>
[Collection("Plugin")]
public class PanelsTests
{
    static Player P => HostWorld.LocalPlayer;
    static InventoryGui Gui => InventoryGui.instance;

    /// <summary>A craft whose roll can only land on one rarity (a server admin's gameplay.json), with the inventory left open.</summary>
    static ItemDrop.ItemData Craft(string item, string rarity)
    {
        // Opening the inventory first matters: Crafting.Craft hides the window afterwards only
        // when it was closed at the start, so the crafted item stays on a visible grid for slot
        // lookups.
        Crafting.Gui();
        using (new SettingsScope(CraftingTests.WithWeights(weldero.Settings, rarity))) return Crafting.Craft(item);
    }

    /// <summary>
    /// Matches the grid element by position, not by item; First throws when no element has the
    /// item's grid position, for example after the item has left the inventory.
    /// </summary>
    static InventoryElement Slot(ItemDrop.ItemData item) => Gui.m_playerGrid.m_elements.First(e => e.m_pos == item.m_gridPos);

    /// <summary>The pointer enters the item's slot, as the event system reports it.</summary>
    static InventoryElement Hover(ItemDrop.ItemData item)
    {
        var slot = Slot(item);
        // Exits any tooltip that is still current, so the previous slot's tooltip is not left up
        // beside the new one.
        if (UITooltip.m_current) UITooltip.m_current.OnPointerExit(new PointerEventData(EventSystem.current));
        // Moves the pointer to the slot as well, so the position in the event and
        // Input.mousePosition agree.
        Input.mousePosition = slot.transform.position;
        slot.m_tooltip.OnPointerEnter(new PointerEventData(EventSystem.current) { position = Input.mousePosition });
        // Two frames let the hover controllers react before the caller asserts.
        HostWorld.Frames(2);
        return slot;
    }

    static void Press(KeyCode key, int frames = 1)
    {
        // The key is held for the given number of frames and then released with one more frame, so
        // the release is seen before the next Press; callers needing a long hold, such as PageUp
        // for 30 frames, pass a larger count.
        Input.SetKey(key, true); HostWorld.Frames(frames); Input.SetKey(key, false); HostWorld.Frames();
    }

    /// <summary>
    /// Without includeInactive only active texts are joined, so hidden labels never satisfy a
    /// Contains check; Text and Find below do include inactive objects, so tests can assert on the
    /// activeSelf of hidden ones.
    /// </summary>
    static string Texts(Component root) => string.Join("\n", root.GetComponentsInChildren<TMP_Text>().Select(t => t.text));
    static TMP_Text Text(Component root, string name) => root.GetComponentsInChildren<TMP_Text>(true).FirstOrDefault(t => t.name == name);
    static RectTransform Find(Component root, string name) => root.GetComponentsInChildren<RectTransform>(true).FirstOrDefault(r => r.name == name);
    /// <summary>
    /// Searches from the inventory's root transform, so the window is found wherever it sits under
    /// that root.
    /// </summary>
    static RectTransform Comparison => Find(Gui.transform.root, "WelderoEquipmentComparison");
    /// <summary>
    /// Score always prints two decimals, while Badge rounds half away from zero and drops trailing
    /// zeros: a score of 12.5 gives "12.50" here and "12.5" on a badge, and 12 gives "12.00" and
    /// "12".
    /// </summary>
    static string Score(ItemDrop.ItemData item) => GearScoreService.ForItem(item).Score.ToString("0.00", CultureInfo.InvariantCulture);
    static string Badge(ItemDrop.ItemData item) => Math.Round(GearScoreService.ForItem(item).Score, 2, MidpointRounding.AwayFromZero).ToString("0.##", CultureInfo.InvariantCulture);
    static string Rarity(ItemDrop.ItemData item) => FateUi.Rarity(ItemFate.Read(item)).Name;
    /// <summary>
    /// Yields display names rather than ids, so assertions match the text the interface shows.
    /// </summary>
    static IEnumerable<string> Perks(ItemDrop.ItemData item) => ItemFate.Read(item).Perks.Select(p => FateUi.Definition(p.Id).Name);

    // Gear score -----------------------------------------------------------------------------

    [Fact]
    public void CraftedEquipmentShowsItsGearScoreOnGridAndHotbarAndTheEquippedScoreInCharacterStats()
    {
        using var bag = new InventoryScope();
        var sword = Craft("SwordIron", "rare");
        // Two frames let the slot badges refresh after the craft.
        HostWorld.Frames(2);
        var slot = Slot(sword);
        // A rare craft carries three perks, shown as "+3" beside the score badge.
        Assert.Equal((Badge(sword), "+3"), (Text(slot, "ItemGearScore").text, Text(slot, "PerkCount").text));
        // The sword must land in the first row, because the test uses its column as the index into
        // the hotbar elements.
        Assert.Equal(0, sword.m_gridPos.y);
        var hotbar = Hud.instance.GetComponentInChildren<HotkeyBar>().m_elements[sword.m_gridPos.x].m_go.transform;
        Assert.Equal(Badge(sword), Text(hotbar, "ItemGearScore").text);
        Assert.True(Text(hotbar, "ItemGearScore").gameObject.activeInHierarchy);

        P.EquipItem(sword);
        // Twenty frames give the equipment score widget time to update after equipping.
        HostWorld.Frames(20);
        var equipped = GearScoreService.ForEquipment(P).Score;
        Assert.True(equipped > 0);
        // The widget label shows the equipped score with two decimals.
        Assert.Contains(equipped.ToString("0.00", CultureInfo.InvariantCulture), Gui.GetComponent<GearScoreInventoryWidget>().Label.text);

        // An armour piece's pierce and spirit resistances count in its score.
        var helmet = ObjectDB.instance.GetItemPrefab("HelmetIron").GetComponent<ItemDrop>().m_itemData;
        // The baseline is scored on a clone before any modifier is added; the later clones see the
        // added resistance through the shared data.
        var plain = GearScoreService.ForItem(helmet.Clone()).Score;
        foreach (var type in new[] { HitData.DamageType.Pierce, HitData.DamageType.Spirit })
        {
            helmet.m_shared.m_damageModifiers.Add(new() { m_type = type, m_modifier = HitData.DamageModifier.Resistant });
            // The finally clears the shared modifier list after each type, even when the assertion
            // fails, so Spirit is not scored together with the Pierce entry; the type name is the
            // failure message.
            try { Assert.True(GearScoreService.ForItem(helmet.Clone()).Score > plain, type.ToString()); }
            finally { helmet.m_shared.m_damageModifiers.Clear(); }
        }
    }

    [Fact]
    public void BadgesGoOnlyOnEquipmentCountsOnlyOnRolledPerksAndTheSwitchesApplyNextFrame()
    {
        using var bag = new InventoryScope();
        // The axe crafted at default rarity is the equipment case that has a badge but no perk
        // count.
        var plain = Craft("AxeIron", "default");
        // Wood in the inventory serves as the material that must get no badge; First throws if
        // there is none.
        var unrated = P.GetInventory().GetAllItems().First(i => i.m_shared.m_name == "$item_wood");
        // A helmet cloned straight from its prefab, never crafted, has no Fateprint and stands for
        // unrated equipment.
        P.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("HelmetIron").GetComponent<ItemDrop>().m_itemData.Clone());
        var helmet = P.GetInventory().GetAllItems().Single(i => i.m_shared.m_name == "$item_helmetiron");
        var rolled = Craft("SwordIron", "uncommon");
        HostWorld.Frames(2);
        // A missing label counts as not shown, through the null-conditional and the comparison
        // with true.
        bool Shown(ItemDrop.ItemData item, string name) => Text(Slot(item), name)?.gameObject.activeInHierarchy == true;

        Assert.False(Shown(unrated, "ItemGearScore"));            // a material
        Assert.True(Shown(helmet, "ItemGearScore"));              // unrated equipment: a score, no count
        Assert.False(Shown(helmet, "PerkCount"));
        Assert.Null(ItemFate.Read(helmet));
        Assert.True(Shown(plain, "ItemGearScore"));               // Default: no perks, no count
        Assert.False(Shown(plain, "PerkCount"));
        Assert.True(Shown(rolled, "PerkCount"));

        // Binding an existing section and key returns the plug-in's live entry, so setting Value
        // here changes what the interface reads; the default given here only applies to a new
        // entry.
        var badges = weldero.Current.Config.Bind("Interface", "ShowGearScoreBadges", true);
        var counts = weldero.Current.Config.Bind("Interface", "ShowPerkCounts", true);
        try
        {
            badges.Value = false;
            HostWorld.Frames(2);
            // With badges off the score hides but the perk count stays visible.
            Assert.Equal((false, true), (Shown(rolled, "ItemGearScore"), Shown(rolled, "PerkCount")));
            counts.Value = false;
            HostWorld.Frames(2);
            // With both switches off the whole badge container is inactive, not just its labels.
            Assert.False(Find(Slot(rolled), "GearScoreBadge").gameObject.activeSelf);
            badges.Value = true;
            HostWorld.Frames(2);
            // The switches act independently: badges come back while counts stay hidden.
            Assert.Equal((true, false), (Shown(rolled, "ItemGearScore"), Shown(rolled, "PerkCount")));
        }
        finally { badges.Value = counts.Value = true; }
    }

    // The F6 window --------------------------------------------------------------------------

    [Fact]
    public void F6OverAHoveredItemOpensItsFateprintWindowWithThreeTabsScrollAndEscape()
    {
        using var bag = new InventoryScope();
        var sword = Craft("SwordIron", "epic");
        Hover(sword);
        // F6 is read while a slot is hovered, and the window opens for that slot's item.
        Press(KeyCode.F6);
        Assert.True(EquipmentComparisonController.IsVisible);
        var window = Comparison;
        var compare = Texts(window);
        // The score follows a TextMeshPro monospace tag, so the expected text includes that tag
        // exactly.
        Assert.Contains("Gear Score <mspace=0.55em>" + Score(sword), compare);
        Assert.Contains(Rarity(sword), compare);
        Assert.All(Perks(sword), name => Assert.Contains(name, compare));

        // Invoking a tab button's onClick switches the view at once, so no frames are advanced
        // before the texts are read.
        window.GetComponentsInChildren<Button>().First(b => b.name == "Tab1").onClick.Invoke();
        Assert.Contains("THIS ITEM · PERKS EXPLAINED", Texts(window));
        window.GetComponentsInChildren<Button>().First(b => b.name == "Tab2").onClick.Invoke();
        Assert.Contains("SAVED VALUES · THIS ITEM", Texts(window));
        var scroll = window.GetComponentInChildren<ScrollRect>();
        // The saved-values view must overflow its viewport, otherwise the paging checks below
        // would pass without any scrolling.
        Assert.True(scroll.content.rect.height > scroll.viewport.rect.height);
        Press(KeyCode.PageDown, 10);
        // Ten frames of PageDown move the content up from the top.
        Assert.True(scroll.content.anchoredPosition.y > 0);
        Press(KeyCode.PageUp, 30);
        // Thirty frames of PageUp bring it back to exactly zero, so the position stops at the top
        // instead of overshooting.
        Assert.Equal(0f, scroll.content.anchoredPosition.y);

        Press(KeyCode.Escape);
        Assert.False(EquipmentComparisonController.IsVisible);
        // Escape also collapses the expanded state, not only the window.
        Assert.False(FateUi.Expanded);
        // After closing, the console inspect command still reports this sword's item id.
        Assert.Contains(ItemFate.Read(sword).ItemId, string.Join("\n", HostWorld.Command("weldero inspect")));
    }

    [Fact]
    public void PinnedItemBecomesTheReferenceTheTitleDragsAndTheWindowClosesWithF6OrTheInventory()
    {
        using var bag = new InventoryScope();
        var first = Craft("SwordIron", "common");
        var second = Craft("SwordIron", "rare");
        HostWorld.Frames(2);
        Press(KeyCode.F6);                                           // nothing hovered: nothing opens
        Assert.False(EquipmentComparisonController.IsVisible);

        Hover(first);
        Press(KeyCode.F6);
        // Pinning stores the hovered item as the reference and closes the window, which the centre
        // message confirms.
        Comparison.GetComponentsInChildren<Button>().First(b => b.name == "Pin").onClick.Invoke();
        HostWorld.Frames(2);
        Assert.False(EquipmentComparisonController.IsVisible);
        Assert.StartsWith("Reference saved", MessageHud.instance.m_messageCenterText.text);

        Hover(second);
        Press(KeyCode.F6);
        var window = Comparison;
        // Counts banners afresh on each call, because the window's content changes after
        // unpinning.
        int Banners() => Comparison.GetComponentsInChildren<RectTransform>().Count(r => r.name == "ItemBanner");
        Assert.Equal(2, Banners());                                  // the reference beside this item
        // The change summary between the reference and this item reports added perks.
        Assert.Contains(" added   ·   ", Text(window, "ChangeCounts").text);
        var unpin = window.GetComponentsInChildren<Button>().First(b => b.name == "Unpin");
        Assert.True(unpin.interactable);

        var header = Find(window, "Header").GetComponent<WindowDragHandle>();
        var start = window.position;
        // The drag is reported as begin, move and end, ending 150 units left of and 80 units above
        // the starting point.
        header.OnBeginDrag(new PointerEventData(EventSystem.current) { position = start });
        header.OnDrag(new PointerEventData(EventSystem.current) { position = (Vector2)start + new Vector2(-150, 80) });
        header.OnEndDrag(new PointerEventData(EventSystem.current) { position = (Vector2)start + new Vector2(-150, 80) });
        var saved = weldero.Current.Config.Bind("Window positions", "Fateprint", new Vector2(.5f, .5f));
        // The stored position is normalised around a centred default, so moving left and up gives
        // an x below and a y above 0.5.
        Assert.True(saved.Value.x < .5f && saved.Value.y > .5f);
        // Resets the stored position so later tests open the window centred.
        saved.Value = new Vector2(.5f, .5f);

        unpin.onClick.Invoke();
        HostWorld.Frames(2);
        Assert.Equal(1, Banners());                                  // nothing equipped to compare with
        Press(KeyCode.F6);                                           // F6 toggles the window shut
        Assert.False(EquipmentComparisonController.IsVisible);
        Hover(second);
        Press(KeyCode.F6);
        // Hiding the inventory closes the window as well.
        Gui.Hide();
        HostWorld.Frames(2);
        Assert.False(EquipmentComparisonController.IsVisible);
    }

    // The hover panel ------------------------------------------------------------------------

    [Fact]
    public void HoverReplacesTheGameTooltipWithCompactPerkRowsAndShiftComparesWithTheEquippedItem()
    {
        using var bag = new InventoryScope();
        var worn = Craft("SwordIron", "common");
        var candidate = Craft("SwordIron", "very_rare");
        // Equipping the common sword gives Shift an item to compare against.
        P.EquipItem(worn);
        Hover(candidate);
        Assert.True(FateHoverController.IsVisible);
        Assert.True(FateHoverController.NativeSuppressed);
        var panel = FateHoverController.Root;
        // A very rare roll shows its rarity name and its four perks in a single label.
        Assert.Equal("Very Rare · +4", Text(panel, "Rarity").text);
        Assert.Contains(Score(candidate), Text(panel, "GearScore").text);
        // Perk names are compared as sorted sequences, so row order in the panel does not matter,
        // but each perk must appear as often as it was rolled.
        Assert.Equal(Perks(candidate).OrderBy(n => n), panel.GetComponentsInChildren<TMP_Text>().Where(t => t.name == "PerkName").Select(t => t.text).OrderBy(n => n));
        // Without Shift the comparison context line stays inactive.
        Assert.False(Text(panel, "ComparisonContext").gameObject.activeSelf);
        var row = panel.GetComponentsInChildren<CompactPerkRow>().First();     // a perk row explains itself
        row.OnPointerEnter(new PointerEventData(EventSystem.current));
        // Details are searched from the panel's parent, so they are found whether they sit inside
        // the panel or beside it.
        var details = Find(panel.parent, "CompactPerkDetails");
        Assert.True(details.gameObject.activeSelf);
        Assert.Equal(Text(row, "PerkName").text, Text(details, "PerkTitle").text);
        row.OnPointerExit(new PointerEventData(EventSystem.current));

        Input.SetKey(KeyCode.LeftShift, true);
        // Two frames let the controller notice the held Shift.
        HostWorld.Frames(2);
        try
        {
            Assert.True(FateHoverController.Comparing);
            // The context names the equipped item by its bracketed token.
            Assert.Contains("[item_swordiron]", Text(panel, "ComparisonContext").text);
            var delta = GearScoreService.ForItem(candidate).Score - GearScoreService.ForItem(worn).Score;
            // Only the size of the difference is checked, so the test holds whichever sword scores
            // higher.
            Assert.Contains(Math.Abs(delta).ToString("0.00", CultureInfo.InvariantCulture), Text(panel, "GearScore").text);
            // Lost perks are the worn item's perks whose id the candidate lacks: worn A and B
            // against candidate B, C and D gives one, shown as "−1 removed" with a minus sign
            // character rather than a hyphen.
            var lost = ItemFate.Read(worn).Perks.Count(p => ItemFate.Read(candidate).Perks.All(c => c.Id != p.Id));
            Assert.Contains("−" + lost + " removed", Text(panel, "ChangeSummary").text);
            Assert.Contains("Release Shift", Text(panel, "Footer").text);
        }
        finally { Input.SetKey(KeyCode.LeftShift, false); }
        // Shift is released in the finally so a failure cannot leave it held for later tests; two
        // more frames end the comparison.
        HostWorld.Frames(2);
        Assert.False(FateHoverController.Comparing);
    }

    [Fact]
    public void TheWheelOverThePanelGoesToItAndMaterialsAndDraggingKeepTheGameTooltip()
    {
        using var bag = new InventoryScope();
        var sword = Craft("SwordIron", "legendary");
        Hover(sword);
        var panel = FateHoverController.Root;
        var content = panel.GetComponentInChildren<ScrollRect>().content;
        var corners = new Vector3[4];
        panel.GetWorldCorners(corners);
        // GetWorldCorners puts bottom-left at index 0 and top-right at index 2, so their mean is
        // the panel's centre.
        Input.mousePosition = (corners[0] + corners[2]) / 2;        // the pointer moves onto the panel
        HostWorld.Frames(2);
        // The panel stays up when the pointer leaves the slot for the panel itself.
        Assert.True(FateHoverController.IsVisible);
        var recipes = Gui.m_crafting.GetComponentInChildren<ScrollRect>();
        var before = recipes.verticalNormalizedPosition;
        // A scroll event sent to the recipe list at the pointer's position must leave the list
        // where it was while the pointer is over the panel.
        recipes.OnScroll(new PointerEventData(EventSystem.current) { position = Input.mousePosition, scrollDelta = new Vector2(0, -1) });
        Assert.Equal(before, recipes.verticalNormalizedPosition);   // the inventory below does not scroll
        // The wheel input itself is then fed for a frame, and the panel must survive it.
        Input.mouseScrollDelta = new Vector2(0, -1);
        HostWorld.Frames();
        Assert.True(FateHoverController.IsVisible);

        var wood = P.GetInventory().GetAllItems().First(i => i.m_shared.m_name == "$item_wood");
        Hover(wood);
        Assert.False(FateHoverController.IsVisible);
        // For a material the game's tooltip is shown and not suppressed.
        Assert.True(UITooltip.m_tooltip && !FateHoverController.NativeSuppressed);
        Hover(sword);
        Assert.True(FateHoverController.IsVisible);
        // Starting a drag of the sword hides both the panel and the game tooltip.
        Gui.SetupDragItem(sword, P.GetInventory(), 1);
        HostWorld.Frames(2);
        Assert.False(FateHoverController.IsVisible);
        Assert.False(UITooltip.m_tooltip);
        // Ends the drag so later tests start without a dragged item.
        Gui.SetupDragItem(null, null, 1);
    }

    // The guide and intro --------------------------------------------------------------------

    [Fact]
    public void WelcomeCommandOpensTheGuideAndEscapeClosesIt()
    {
        // The console command answers with a single line.
        var lines = HostWorld.Command("weldero welcome");
        Assert.Equal("The Weldero guide opens in the current world.", lines.Single());
        HostWorld.Frames(2);
        // The guide sits under the front GUI canvas and is found by name, inactive objects
        // included.
        var guide = Find(Jotunn.Managers.GUIManager.CustomGUIFront.transform, "WelderoWelcome");
        Assert.True(guide.gameObject.activeInHierarchy);
        var text = Texts(guide);
        Assert.Contains("EARLY ACCESS  /  0.5.4", text);
        // The rare odds line closes its colour tag before the percentage, so the expected text
        // includes that tag.
        Assert.Contains("Rare</color>   6.60%", text);
        // Escape closes the guide and records the shown version as last seen.
        Press(KeyCode.Escape);
        Assert.False(guide.gameObject.activeInHierarchy);
        Assert.Equal("0.5.4", weldero.Current.Config.Bind("Welcome", "LastSeenVersion", "").Value);
    }

    [Fact]
    public void OnEnteringAWorldWithANewVersionTheIntroPlaysThenTheGuideOnceAndSpaceSkipsTheIntro()
    {
        var seen = weldero.Current.Config.Bind("Welcome", "LastSeenVersion", "");
        var world = ZNet.instance.m_worldUID;
        var front = Jotunn.Managers.GUIManager.CustomGUIFront.transform;
        if (InventoryGui.IsVisible()) Gui.Hide();
        HostWorld.Frames(490);                                       // a calm arrival: no hits for 8 s
        try
        {
            seen.Value = "";
            ZNet.instance.m_worldUID = world + 1;                    // another world: a new session
            // 130 frames into the new session the intro is showing.
            HostWorld.Frames(130);
            var intro = Find(front, "NornBrandIntro");
            Assert.True(intro.gameObject.activeInHierarchy);
            // The lockup image must use the named sprite.
            Assert.Equal("Weldero lockup", Find(intro, "Lockup").GetComponent<Image>().sprite.name);
            Assert.Contains("F A T E   A T   T H E   F O R G E", Texts(intro));
            // Another 130 frames later the intro has gone and the guide has followed it.
            HostWorld.Frames(130);
            var guide = Find(front, "WelderoWelcome");
            Assert.False(intro.gameObject.activeInHierarchy);
            Assert.True(guide.gameObject.activeInHierarchy);
            // Continue records the version and hides the guide.
            guide.GetComponentsInChildren<Button>().First(b => b.name == "Continue").onClick.Invoke();
            HostWorld.Frames(2);
            Assert.Equal(("0.5.4", false), (seen.Value, guide.gameObject.activeSelf));

            ZNet.instance.m_worldUID = world + 2;                    // this version was seen: nothing opens
            HostWorld.Frames(300);
            // After 300 frames neither has opened, because the stored version matches.
            Assert.False(intro.gameObject.activeSelf || guide.gameObject.activeSelf);

            seen.Value = "";
            ZNet.instance.m_worldUID = world + 3;
            HostWorld.Frames(130);
            Assert.True(intro.gameObject.activeSelf);
            // Space skips the intro and, with it, the guide that would follow.
            Press(KeyCode.Space);
            Assert.False(intro.gameObject.activeSelf || guide.gameObject.activeSelf);
        }
        finally { seen.Value = "0.5.4"; ZNet.instance.m_worldUID = world; HostWorld.Frames(); }
    }

    // Rarity accents -------------------------------------------------------------------------

    [Fact]
    public void ARevealShowsTheToastTintsTheSlotAndColoursTheNameOnTheGround()
    {
        using var bag = new InventoryScope();
        var sword = Craft("SwordIron", "rare");
        HostWorld.Frames(2);
        // The toast may still be queued or already on screen, so both the queued texts and the
        // current message are searched.
        var toasts = MessageHud.instance.m_msgQeue.Select(m => m.m_text).Append(MessageHud.instance.m_messageText.text);
        Assert.Contains(toasts, t => t.EndsWith("<color=#4B92F1>Rare</color> · 3 perks"));
        var background = Slot(sword).GetComponent<Image>();
        // The tint is checked by channel: blue must exceed red by more than 0.3.
        Assert.True(background.color.b > background.color.r + .3f);   // the native white, tinted blue
        var plain = Craft("AxeIron", "default");
        HostWorld.Frames(2);
        // An item at default rarity leaves its slot the native white.
        Assert.Equal(Color.white, Slot(plain).GetComponent<Image>().color);

        P.DropItem(P.GetInventory(), sword, 1);
        HostWorld.Frames();
        // Last picks the newest sword drop, skipping destroyed instances through Unity's bool
        // conversion.
        var drop = ItemDrop.s_instances.Last(d => d && d.m_itemData.m_shared.m_name == "$item_swordiron");
        // On the ground the name and the first hover line carry the same rarity colour as the
        // toast.
        Assert.Equal("<color=#4B92F1>$item_swordiron</color>", drop.GetHoverName());
        Assert.StartsWith("<color=#4B92F1>[item_swordiron]</color>\n", drop.GetHoverText());
        // The background Image belongs to the slot, which the drop has emptied and untinted.
        Assert.Equal(Color.white, background.color);                  // the emptied slot is native again
        // The drop is destroyed and a frame is run so it is gone before later tests look at
        // ItemDrop.s_instances.
        UnityEngine.Object.Destroy(drop.gameObject);
        HostWorld.Frames();
    }
}
