/*
 * Tests the plug-in's interop with other mods inside a hosted game world. Each test registers one
 * or more mod identifiers through the nested disposable scope. It then drives crafting, combat,
 * forging, storage or tool use through the game's own objects and simulated input, and checks
 * inventory counts, damage-ledger lanes, HUD text and item custom data. The helpers spawn what a
 * test needs (a chest beside the player, a greydwarf in front of it, the forge panel) and call
 * HostWorld.Frames so queued game logic runs before each assertion. All tests share the local
 * player, so each wraps the bag in an InventoryScope and resets any station, equipped item,
 * toggle, skill, food or position it changed in a finally block; the xUnit collection keeps them
 * from running in parallel with one another.
 */
using UnityEngine;
using Weldero.Core;
using Weldero.Effects;
using Weldero.Forging;
using Weldero.Host;
using Weldero.Items;
using Weldero.Networking;
using Weldero.StandIn.Mods;
using Weldero.UI;
using Xunit;

namespace Weldero.Tests.Plugin;

/// <summary>Each other mod's stand-in registered as the loader would, and the plug-in's interop doing its part.</summary>
[Collection("Plugin")]
public class InteropTests
{
    /// <summary>
    /// Read from HostWorld on every access rather than cached, so each test sees the current local
    /// player.
    /// </summary>
    static Player P => HostWorld.LocalPlayer;
    static Inventory Bag => P.GetInventory();

    /// <summary>The other mod is present for the scope of a test (its plug-in entry and object), then gone.</summary>
    sealed class Mod : IDisposable
    {
        /// <summary>
        /// Exactly the identifiers registered by the constructor; Dispose unregisters these same
        /// ones, so the mods are absent again once the using block ends.
        /// </summary>
        readonly string[] guids;
        /// <summary>
        /// Several identifiers make several mods present at once, as the quality-and-pulling test
        /// needs.
        /// </summary>
        public Mod(params string[] guids) { this.guids = guids; foreach (var g in guids) ModRegistry.Register(g); }
        public void Dispose() { foreach (var g in guids) ModRegistry.Unregister(g); }
    }

    /// <summary>
    /// Text of the HUD's center message line, where the plug-in shows its refusal of a craft.
    /// </summary>
    static string Center => MessageHud.instance.m_messageCenterText.text;
    /// <summary>
    /// Spawns a wood chest two units to the player's right and fills it with each (item, amount)
    /// pair at quality 1, letting AddItem place the stacks through the (-1, -1) grid position.
    /// </summary>
    static Container Chest(params (string Item, int Amount)[] items)
    {
        var chest = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), P.transform.position + P.transform.right * 2, Quaternion.identity).GetComponent<Container>();
        foreach (var (item, amount) in items) chest.GetInventory().AddItem(item, amount, 1, 0, 0L, "", new Vector2i(-1, -1));
        return chest;
    }

    [Fact]
    public void SequentialCraftingBonus_SkipsWelderoEquipment_ButStillRaisesOtherOutput()
    {
        using var bag = new InventoryScope();
        using var mod = new Mod("Azumatt.AzuAntiArthriticCrafting");
        var first = Crafting.Craft("SwordIron");
        var second = Crafting.Craft("SwordIron");
        // The mod's sequential bonus would raise the second sword's quality; both staying at 1,
        // with a Fate record still written, shows Weldero equipment is passed over.
        Assert.Equal((1, 1), (first.m_quality, second.m_quality));
        Assert.NotNull(ItemFate.Read(second));
        Crafting.Craft("Tar");
        // Non-equipment still gets the bonus: the first Tar craft gives 2, the second adds 3, so
        // the count goes 2 then 5.
        Assert.Equal(2, Bag.CountItems("$item_tar"));
        Crafting.Craft("Tar");
        Assert.Equal(2 + 3, Bag.CountItems("$item_tar"));
    }

    [Fact]
    public void QualityIngredientsWithChestPulling_RefuseTheEquipmentCraft_WithoutConsumingMaterials()
    {
        using var bag = new InventoryScope();
        // A workbench is needed for the belt recipe; the finally block clears it again.
        P.SetCraftingStation(HostWorld.Workbench);
        try
        {
            // Two quality-3 fish: the baseline belt uses one, leaving the single fish that the
            // refused craft must not touch.
            Bag.AddItem("Fish1", 2, 3, 0, 0L, "", new Vector2i(-1, -1));
            // With neither mod there the belt crafts as usual.
            Assert.NotNull(ItemFate.Read(Crafting.Craft("BeltStrength")));
            var iron = Bag.CountItems("$item_iron");
            using var mods = new Mod("MidnightsFX.ImpactfulSkills", "Azumatt.AzuCraftyBoxes");
            var gui = Crafting.Gui();
            gui.SetRecipe(Crafting.Recipe("BeltStrength"));
            // Pressing craft through the GUI sends the craft through the GUI path, where the
            // refusal and its HUD message occur.
            gui.OnCraftPressed();
            HostWorld.Frames(130);
            Assert.StartsWith("This equipment recipe has conflicting ingredient-quality and container-pulling rules.", Center);
            // Still one belt, one fish and the same iron as before the mods arrived: the refused
            // craft consumed nothing.
            Assert.Equal((1, 1, iron), (Bag.CountItems("$item_beltstrength"), Bag.CountItems("$item_fish1"), Bag.CountItems("$item_iron")));
            // Pulling turned off for the character: the ingredients come from the inventory and the craft goes on.
            var pulling = AzuCraftyBoxes.AzuCraftyBoxesPlugin.preventPulling;
            // Setting preventPulling to On stops pulling for the character; the inner finally sets
            // it back to Off before the outer cleanup.
            pulling.Value = AzuCraftyBoxes.AzuCraftyBoxesPlugin.Toggle.On;
            try { Assert.NotNull(ItemFate.Read(Crafting.Craft("BeltStrength"))); }
            finally { pulling.Value = AzuCraftyBoxes.AzuCraftyBoxesPlugin.Toggle.Off; }
        }
        finally { P.SetCraftingStation(null); }
    }

    [Fact]
    public void CraftingSkillBonusOutput_IsAdmittedWithinImpactfulSkillsBound_AndEveryPieceSigned()
    {
        using var bag = new InventoryScope();
        using var mod = new Mod("MidnightsFX.ImpactfulSkills");
        var skill = P.GetSkills().GetSkill(Skills.SkillType.Crafting);
        // Full crafting skill gives the mod's largest bonus; the level goes back to 0 in the
        // finally block.
        skill.m_level = 100;
        try
        {
            Bag.AddItem("Fish1", 1, 1, 0, 0L, "", new Vector2i(-1, -1));
            Crafting.Gui().SetRecipe(Crafting.Recipe("BeltStrength"));
            InventoryGui.instance.OnCraftPressed();
            HostWorld.Frames(200);
            // One belt plus the mod's bonus of 2 at full skill, each with its own signed Fateprint.
            var belts = Bag.GetAllItems().Where(i => i.m_shared.m_name == "$item_beltstrength").ToList();
            Assert.Equal(3, belts.Count);
            // Every belt, the bonus ones included, carries the network trust fingerprint under the
            // issuer key.
            Assert.All(belts, b => Assert.Equal(NetworkAuthority.TrustFingerprint, b.m_customData[ItemFate.IssuerKey]));
            // Three distinct ItemIds means each bonus belt got its own Fate record rather than a
            // copy of the first one's.
            Assert.Equal(3, belts.Select(b => ItemFate.Read(b).ItemId).Distinct().Count());
        }
        finally { skill.m_level = 0; }
    }

    [Fact]
    public void EpicLootDamagePreview_AddsWelderoDamageOnce_OnTopOfItsOwn()
    {
        using var bag = new InventoryScope();
        using var mod = new Mod("randyknapp.mods.epicloot");
        var sword = Crafting.Perks(Crafting.Craft("SwordIron"), ("razor_edge", 20), ("runic_potency", 50));
        // EpicLoot reads its effect value as a string from custom data; 10 means 10% of the
        // physical damage added as fire.
        sword.m_customData["EpicLoot.AddFireDamage"] = "10";
        var preview = EpicLoot.MagicItemEffects.ModifyDamage.GetDamageWithMagicEffects(sword);
        // 55 slash raised 20% once; EpicLoot's fire (10% of the 55) raised by the runic 50%.
        Assert.Equal(66f, preview.m_slash, 3);
        // Traced: 55 × 1.2 = 66 slash; fire is 55 × 0.10 = 5.5, then × 1.5 for runic potency =
        // 8.25.
        Assert.Equal(8.25f, preview.m_fire, 3);
    }

    static Character Greydwarf()
    {
        var t = P.transform;
        // The greydwarf stands 1.2 units ahead of the player and faces it; one frame passes before
        // its components are read.
        var go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf"), t.position + t.forward * 1.2f, Quaternion.LookRotation(-t.forward));
        HostWorld.Frames();
        var greydwarf = go.GetComponent<Character>();
        greydwarf.GetBaseAI().SetAlerted(true);
        return greydwarf;
    }

    /// <summary>Swings the equipped weapon at a fresh greydwarf and returns what the hit added to the damage ledger, per source/element.</summary>
    static Dictionary<string, double> Swing(float health = 200)
    {
        var target = Greydwarf();
        // Max health 1000 keeps one hit from killing it; the health argument sets how wounded it
        // starts, e.g. 150 of 1000 for the executioner checks.
        target.SetMaxHealth(1000); target.SetHealth(health);
        // Ledger totals are cumulative, so a snapshot taken before the swing is subtracted at the
        // end.
        var before = Lanes();
        // Full stamina so StartAttack is not refused for lack of it.
        P.m_stamina = P.m_maxStamina;
        Assert.True(P.StartAttack(null, false));
        var attack = P.m_currentAttack;
        // Reseeding Unity's random generator with 7 on every frame before the hit makes randomness
        // in consecutive swings repeat, so two swings can be compared lane by lane.
        while (!attack.m_triggered) { UnityEngine.Random.InitState(7); HostWorld.Frames(); }
        // Thirty more frames for the hit to land and be recorded in the ledger.
        HostWorld.Frames(30);
        ZNetScene.instance.Destroy(target.gameObject);
        // Per-lane difference; a lane absent before the swing counts from 0.
        return Lanes().ToDictionary(x => x.Key, x => x.Value - before.GetValueOrDefault(x.Key));
    }
    /// <summary>
    /// Keys are "source/element", e.g. "runic_potency/damage" or "executioner/slash".
    /// </summary>
    static Dictionary<string, double> Lanes() => DamageTelemetry.Snapshot().Sources.ToDictionary(x => x.SourceId + "/" + x.Element, x => x.Damage);

    [Fact]
    public void EpicLootHits_ConvertedDamageKeepsItsSources_AndItsOwnSpiritStrikeGetsNoWelderoPerk()
    {
        using var bag = new InventoryScope();
        using var mod = new Mod("randyknapp.mods.epicloot");
        var axe = Crafting.Perks(Crafting.Craft("AxeJotunBane"), ("runic_potency", 50), ("executioner", 7));
        // The inventory panel is hidden before equipping and attacking.
        InventoryGui.instance.Hide();
        P.EquipItem(axe);
        // Half the poison becomes true damage; a third of that poison was the runic perk's.
        axe.m_customData["EpicLoot.PoisonToTrueDamage"] = "50";
        var converted = Swing();
        // Traced: base poison x plus runic 50% gives 0.5x from the perk; half of each part becomes
        // true damage, so the runic lane over the base lane is 0.25x / 0.5x = 0.5.
        Assert.Equal(.5, converted["runic_potency/damage"] / converted["base/damage"], 3);
        // Removed so the following swings carry no conversion.
        axe.m_customData.Remove("EpicLoot.PoisonToTrueDamage");

        // Against a wounded target the executioner adds to the swing, not to EpicLoot's spirit hit.
        var plain = Swing(150);
        axe.m_customData["EpicLoot.SpiritStrike"] = "10";
        var struck = Swing(150);
        Assert.True(struck["base/spirit"] > 0);
        // The executioner's slash is the same, to two decimals, with or without the spirit strike,
        // so the spirit hit received none of the perk.
        Assert.Equal(plain["executioner/slash"], struck["executioner/slash"], 2);
    }

    static Transform Forge => InventoryGui.instance.m_crafting.Find("WelderoForgeHost/WelderoForge");
    static void Press(Transform button) => button.GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
    /// <summary>
    /// Shows the inventory, switches to the reforge tab and, given an item, drags it from the bag
    /// onto the socket's drop slot; null only opens the panel, which is how the sword is taken back
    /// later.
    /// </summary>
    static void OpenForgeWith(ItemDrop.ItemData item)
    {
        var gui = InventoryGui.instance;
        gui.Show(null); HostWorld.Frames();
        Press(gui.m_tabUpgrade.transform.parent.Find("WelderoReforgeTab"));
        if (item == null) return;
        gui.SetupDragItem(item, Bag, 1);
        Press(Forge.Find("ItemSocket/DropSlot"));
        HostWorld.Frames(5);
    }

    [Fact]
    public void ExtraSlotRow_ItsBeltCountsAsEquipped_AndForgeReturnsKeepToOrdinaryRows()
    {
        using var bag = new InventoryScope();
        P.SetCraftingStation(HostWorld.Workbench);
        Bag.AddItem("Fish1", 1, 1, 0, 0L, "", new Vector2i(-1, -1));
        var belt = Crafting.Craft("BeltStrength");
        var sword = Crafting.Craft("SwordIron");
        // Waits 30 frames, then reads the single TMP text named EquippedGearScore; Single throws
        // if there is none or more than one.
        string Score() { HostWorld.Frames(30); return UnityEngine.Object.FindObjectsOfType<TMPro.TMP_Text>().Single(t => t.name == "EquippedGearScore").text; }
        static string Shown(double score) => "<b>" + FateUi.GearScoreDigits(FateUi.GearScoreNumber(score)) + "</b>";
        // Height of the ordinary rows before any are added; the finally block writes it back to
        // the inventory.
        var rows = Bag.GetHeight();
        using (new Mod("shudnal.ExtraSlots"))
            try
            {
                InventoryGui.instance.Show(null);
                // A belt lying in an ordinary row is not worn, so the shown score is zero.
                Assert.EndsWith(Shown(0), Score());
                Bag.RemoveItem(belt);
                // Row index rows is the first row past the ordinary ones, so the belt sits in the
                // mod's slot row and now counts as equipped.
                Bag.AddItem(belt, 1, 0, rows);
                var worn = GearScoreService.ForItem(belt).Score;
                Assert.True(worn > 0);
                Assert.EndsWith(Shown(worn), Score());

                // The ordinary rows full, a sword taken out of the forge socket stays there rather than go into the slot row.
                OpenForgeWith(sword);
                Assert.True(ForgeItemEscrow.Owns(sword));
                var stone = ObjectDB.instance.GetItemPrefab("Stone").GetComponent<ItemDrop>().m_itemData;
                // Fills every empty cell of the ordinary rows with stone; the range covers rows ×
                // width cells, so the slot row stays untouched.
                var fillers = Enumerable.Range(0, rows * Bag.GetWidth()).Select(i => new Vector2i(i % Bag.GetWidth(), i / Bag.GetWidth()))
                    .Where(c => Bag.GetItemAt(c.x, c.y) == null).Select(c => { var s = stone.Clone(); Bag.AddItem(s, 1, c.x, c.y); return s; }).ToList();
                // Hiding the panel tries to hand the socketed sword back; with no ordinary slot
                // free it stays in escrow and the error is set.
                InventoryGui.instance.Hide();
                Assert.True(ForgeItemEscrow.Owns(sword));
                Assert.StartsWith("Free a normal inventory slot to take this item back.", ForgeItemEscrow.Error);
                Bag.RemoveItem(fillers[^1]);
                OpenForgeWith(null);
                InventoryGui.instance.Hide();
                Assert.True(Bag.ContainsItem(sword));
                // Reopening and closing the panel returns the sword to exactly the one cell just
                // freed.
                Assert.Equal(fillers[^1].m_gridPos, sword.m_gridPos);
            }
            finally { InventoryGui.instance.Hide(); Bag.RemoveItem(belt); Bag.m_height = rows; P.SetCraftingStation(null); }
    }

    [Fact]
    public void ForgeQuote_IsPaidFromANearbyChest_ThroughItsOwnersLease()
    {
        using var bag = new InventoryScope();
        P.SetCraftingStation(HostWorld.Workbench);
        var sword = Crafting.Craft("SwordIron");
        // Removes all iron so the bag holds only the 5 added next.
        foreach (var iron in Bag.GetAllItems().Where(i => i.m_shared.m_name == "$item_iron").ToList()) Bag.RemoveItem(iron);
        Bag.AddItem("Iron", 5, 1, 0, 0L, "", new Vector2i(-1, -1));
        var chest = Chest(("Iron", 20));
        try
        {
            using var mod = new Mod("Azumatt.AzuCraftyBoxes");
            OpenForgeWith(sword);
            // Amounts read need / have: 15 iron needed against 5 in the bag plus 20 in the chest =
            // 25.
            Assert.Equal(new[] { "15 / 25", "2 / 48" }, Forge.GetComponentsInChildren<TMPro.TextMeshProUGUI>().Where(t => t.name == "MaterialAmount").Select(t => t.text));
            Press(Forge.Find("Primary"));
            // Polls up to 600 frames for the reforge to finish.
            for (var i = 0; i < 600 && ForgeService.LastReforgedItem != sword; i++) HostWorld.Frames();
            Assert.Same(sword, ForgeService.LastReforgedItem);
            // The inventory's 5 first, the chest the other 10, saved to the chest's ZDO; the chest is free again.
            Assert.Equal((0, 10), (Bag.CountItems("$item_iron"), chest.GetInventory().CountItems("$item_iron")));
            var stored = new Inventory("saved", null, 5, 2);
            // Loading the chest's saved items from its ZDO checks that the withdrawal was
            // persisted, not only applied in memory.
            stored.Load(new ZPackage(chest.m_nview.GetZDO().GetString("items", "")));
            Assert.Equal(10, stored.CountItems("$item_iron"));
            // The chest is no longer marked in use once the payment is done.
            Assert.False(chest.IsInUse());
        }
        finally { InventoryGui.instance.Hide(); ZNetScene.instance.Destroy(chest.gameObject); P.SetCraftingStation(null); }
    }

    [Fact]
    public void FatedEquipment_NeverQuickStacksIntoChests_NorGoesIntoDrawers()
    {
        using var bag = new InventoryScope();
        var fated = Crafting.Craft("SwordIron");
        // The fated sword is moved to cell (0, 2) and a plain one is placed beside it at (1, 2),
        // so both start in the same row.
        Bag.RemoveItem(fated); Bag.AddItem(fated, 1, 0, 2);
        var plain = Bag.AddItem("SwordIron", 1, 1, 0, 0L, "", new Vector2i(1, 2));
        var chest = Chest(("SwordIron", 1));
        var drawer = new GameObject("drawer", typeof(ZNetView)) { transform = { position = P.transform.position + P.transform.forward * 3 } }.AddComponent<ItemDrawers.Game.DrawerComponent>();
        try
        {
            using (new Mod("goldenrevolver.quick_stack_store"))
            {
                Input.SetKey(KeyCode.P, true); HostWorld.Frames(); Input.SetKey(KeyCode.P, false); HostWorld.Frames();
                // The plain sword left the bag and joined the chest's one (1 + 1 = 2), while the
                // fated sword stayed.
                Assert.Equal((false, true, 2), (Bag.ContainsItem(plain), Bag.ContainsItem(fated), chest.GetInventory().CountItems("$item_swordiron")));
            }
            using (new Mod("com.rossdwest.itemdrawers"))
            {
                // The drawer is set to hold SwordIron, so both dropped swords match it.
                drawer.m_nview.GetZDO().Set("Prefab", "SwordIron");
                Bag.RemoveItem(fated);
                var lying = ItemDrop.DropItem(fated, 1, drawer.transform.position, Quaternion.identity);
                var other = ItemDrop.DropItem(ObjectDB.instance.GetItemPrefab("SwordIron").GetComponent<ItemDrop>().m_itemData.Clone(), 1, drawer.transform.position, Quaternion.identity);
                HostWorld.Frames(120);
                // A destroyed Unity object converts to false: the fated drop still exists, the
                // plain one was taken in, and the drawer holds 1.
                Assert.Equal((true, false, 1), ((bool)lying, (bool)other, drawer.Amount));
                ZNetScene.instance.Destroy(lying.gameObject);
            }
        }
        finally { ZNetScene.instance.Destroy(chest.gameObject); UnityEngine.Object.Destroy(drawer.gameObject); }
    }

    [Fact]
    public void AreaRepair_MendsThePiecesAround_WithTheHammersDurabilityPerk()
    {
        using var bag = new InventoryScope();
        var hammer = Crafting.Perks(Crafting.Craft("Hammer"), ("tool_care", 50));
        InventoryGui.instance.Hide();
        P.EquipItem(hammer);
        // Selects the hammer's repair piece as the build piece.
        P.m_selectedPiece = P.m_buildPieces.m_pieces.FindIndex(p => p.GetComponent<Piece>().m_repairPiece);
        var t = P.transform;
        // Walls at 2 m ahead, 3 m to either side of that point, and 12 m ahead.
        var walls = new[] { t.forward * 2, t.forward * 2 + t.right * 3, t.forward * 2 - t.right * 3, t.forward * 12 }
            .Select(o => UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("woodwall"), t.position + o, t.rotation).GetComponent<WearNTear>()).ToArray();
        HostWorld.Frames();
        var area = AzuAreaRepair.AzuAreaRepairPlugin.EnableAreaRepair;
        area.Value = AzuAreaRepair.AzuAreaRepairPlugin.Toggle.On;
        try
        {
            // Each wall loses 40 of its 100 health, so an unrepaired wall reads 60.
            foreach (var wall in walls) wall.ApplyDamage(40);
            // Pitches the view 20 degrees so the aim falls on the nearest wall.
            P.m_eye.localRotation = Quaternion.Euler(20, 0, 0);
            P.m_stamina = P.m_maxStamina;
            HostWorld.Frames(30);
            var durability = hammer.m_durability;
            Input.SetKey(KeyCode.Mouse0, true); HostWorld.Frames(); Input.SetKey(KeyCode.Mouse0, false); HostWorld.Frames();
            // The wall aimed at and the two within 7.5 m are mended, the far one not; each cost the hammer 1 durability, halved by tool care.
            Assert.Equal(new[] { 100f, 100f, 100f, 60f }, walls.Select(w => w.GetHealth()));
            // Three repairs at 1 durability each, halved by tool care 50: 3 × 0.5 = 1.5.
            Assert.Equal(durability - 3 * .5f, hammer.m_durability, 3);
        }
        finally
        {
            area.Value = AzuAreaRepair.AzuAreaRepairPlugin.Toggle.Off;
            P.m_eye.localRotation = Quaternion.identity;
            P.UnequipItem(hammer);
            foreach (var wall in walls) ZNetScene.instance.Destroy(wall.gameObject);
        }
    }

    [Fact]
    public void DirtyHoeRadius_WidensAWelderoBrushOnce_BeforeItsPerk()
    {
        using var bag = new InventoryScope();
        var hoe = Crafting.Perks(Crafting.Craft("Hoe"), ("pathfinder", 100));
        InventoryGui.instance.Hide();
        P.EquipItem(hoe);
        // Extra food stamina so no dig is cut short; it is removed by name in finally.
        P.m_foods.Add(new Player.Food { m_name = "interop-test", m_stamina = 100, m_health = 10, m_time = 9999 });
        P.m_eye.localRotation = Quaternion.Euler(35, 0, 0);
        var cells = new List<int>();
        // Each dig moves the player to a new z and counts painted cells before and after the
        // stroke, so the difference is only this stroke's cells.
        void Dig(float z)
        {
            P.transform.position = new Vector3(110, 0, z);
            HostWorld.Frames(); P.m_stamina = P.GetMaxStamina();
            // No terrain compiler there yet means nothing painted, counted as 0.
            var before = TerrainComp.FindTerrainCompiler(P.transform.position)?.m_modifiedPaint.Count(p => p) ?? 0;
            Input.SetKey(KeyCode.Mouse0, true); HostWorld.Frames(); Input.SetKey(KeyCode.Mouse0, false); HostWorld.Frames(30);
            cells.Add(TerrainComp.FindTerrainCompiler(P.transform.position).m_modifiedPaint.Count(p => p) - before);
        }
        try
        {
            Dig(-110);
            using (new Mod("MagicMike.MyDirtyHoe"))
            {
                // The radius key held and the wheel turned: the hoe's radius grows 1 m.
                Input.SetKey(KeyCode.LeftControl, true); Input.mouseScrollDelta = new Vector2(0, 2);
                HostWorld.Frames();
                Input.SetKey(KeyCode.LeftControl, false);
                Dig(-90);
                // The final count expects the hoe's own radius after this call, so pathfinder no
                // longer applies once Perks is called with only tool care.
                Crafting.Perks(hoe, ("tool_care", 10));
                Dig(-70);
                // The mod's scroll total is a static field and outlives this test, so it is set
                // back to 0 before the scope ends.
                MyDirtyHoe.MyDirtyHoePlugin.lastTotalDelta = 0;
            }
        }
        finally { P.UnequipItem(hoe); P.m_foods.RemoveAll(f => f.m_name == "interop-test"); P.transform.position = Vector3.zero; P.m_eye.localRotation = Quaternion.identity; }
        // Cells of the 1 m grid painted: the perk's 2 m × 2 = 4 m; with the hoe's +1 m first, (2 + 1) × 2 = 6 m;
        // a hoe without a brush perk paints the hoe's own 3 m.
        Assert.Equal(new[] { 48, 110, 26 }, cells);
    }
}
