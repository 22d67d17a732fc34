/*
 * Checks the forge opened at the host workbench's inventory window: its quick reforge, its
 * salvage, rollback and recovery of failed payments, its quotes and locks, and its cost and
 * journal rules. Most tests run inside WithSword. WithSword stocks 60 iron and 50 wood, crafts an
 * iron sword (20 iron and 2 wood), runs the scenario, and restores the inventory. In a scenario, a
 * forge tab opens the panel, and dropping the sword on the socket moves it into escrow. Primary
 * and Secondary then drive ForgeService until its Busy and HasPending flags clear. The journal
 * files under WelderoData and WelderoBackups record each transaction's state.
 */
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Weldero.Core;
using Weldero.Forging;
using Weldero.Host;
using Weldero.Items;
using Weldero.Networking;
using Weldero.UI;
using Xunit;

namespace Weldero.Tests.Plugin;

/// <summary>The forge, from the inventory at the host's workbench, on a crafted and signed item.</summary>
[Collection("Plugin")]
public class ForgeTests(PluginFixture world)
{
    static Player P => HostWorld.LocalPlayer;
    static Inventory Inv => P.GetInventory();
    static InventoryGui Gui => InventoryGui.instance;
    /// <summary>
    /// Every control helper below looks up a child of this panel by its path.
    /// </summary>
    static Transform Panel => Gui.m_crafting.Find("WelderoForgeHost/WelderoForge");
    static void Click(string path) => Panel.Find(path).GetComponent<Button>().onClick.Invoke();
    static void Tab(string name) => Gui.m_tabUpgrade.transform.parent.Find(name).GetComponent<Button>().onClick.Invoke();
    static string Text(string path) => Panel.Find(path).GetComponent<TextMeshProUGUI>().text;
    static string Label(string button) => Panel.Find(button).GetComponentInChildren<TextMeshProUGUI>(true).text;
    static int Count(string prefab) => Inv.CountItems("$item_" + prefab.ToLowerInvariant());
    static string[] Texts(string name) => Panel.GetComponentsInChildren<TextMeshProUGUI>().Where(t => t.name == name).Select(t => t.text).ToArray();

    /// <summary>
    /// Runs up to 900 frames, stopping early once the condition holds. It returns the final check
    /// so the caller can assert on it.
    /// </summary>
    static bool Until(Func<bool> done, int frames = 900)
    {
        for (var i = 0; i < frames && !done(); i++) HostWorld.Frames();
        return done();
    }

    static void Stock(string prefab, int amount)
    {
        // Removes every stack of the prefab, matched by drop-prefab name, and then adds the
        // amount. An amount of 0 leaves none.
        foreach (var item in Inv.GetAllItems().Where(i => i.m_dropPrefab && i.m_dropPrefab.name == prefab).ToArray()) Inv.RemoveItem(item);
        if (amount > 0) Inv.AddItem(prefab, amount, 1, 0, 0L, "", new Vector2i(-1, -1));
    }

    /// <summary>Runs a forge scenario on a fresh sword with 60 iron and 50 wood, then puts the inventory back.</summary>
    static void WithSword(Action<ItemDrop.ItemData> scenario)
    {
        // Remembers the item objects and their stack sizes so that finally can rebuild the
        // inventory exactly.
        var kept = Inv.GetAllItems().Select(i => (Item: i, i.m_stack)).ToList();
        try
        {
            Stock("Iron", 60); Stock("Wood", 50);
            // Crafted at the workbench, whose inventory window the forge tab is in.
            P.SetCraftingStation(HostWorld.Workbench);
            Gui.Show(null);
            var sword = Crafting.Craft("SwordIron");
            Assert.Equal(40, Count("Iron"));
            scenario(sword);
        }
        finally
        {
            // Hiding the window closes the forge, which returns a socketed item. Then every item
            // is unequipped and the remembered list is rebuilt in place.
            Gui.Hide();
            foreach (var item in Inv.GetAllItems().Where(i => i.m_equipped).ToArray()) P.UnequipItem(item, false);
            Inv.GetAllItems().Clear();
            foreach (var (item, stack) in kept) { item.m_stack = stack; Inv.GetAllItems().Add(item); }
            // Changed lets the inventory and its listeners see the list that was replaced
            // directly.
            Inv.Changed();
            P.SetCraftingStation(null);
        }
    }

    /// <summary>Makes every fate rolled until disposal take the given rarity, then restores the configuration.</summary>
    static IDisposable Rarity(string id) => new SettingsScope(CraftingTests.WithWeights(Weldero.Plugin.Settings, id));

    /// <summary>
    /// Flattens the Records array of every forge journal file in the given folder.
    /// </summary>
    JObject[] Journal(string folder) =>
        Directory.GetFiles(Path.Combine(world.Data, "BepInEx", folder, "forge"), "*.json")
            .SelectMany(f => ((JArray)JObject.Parse(File.ReadAllText(f))["Records"]).Cast<JObject>()).ToArray();

    [Fact]
    public void QuickReforgeFromTheTabPaysFromTheInventoryAndRevealsANewSignedFate()
    {
        WithSword(sword =>
        {
            HostWorld.Frames();
            Tab("WelderoReforgeTab");
            Assert.True(ForgeController.IsOpen);
            // The game's own crafting is held while the forge owns the window.
            Gui.m_selectedRecipe = ObjectDB.instance.m_recipes.First(r => r.name == "Recipe_AxeIron");
            // While the forge owns the window, pressing craft must not start the game's craft
            // timer.
            Gui.OnCraftPressed();
            Assert.True(Gui.m_craftTimer < 0);

            // Dropped on the socket, the sword leaves the inventory into escrow.
            Gui.SetupDragItem(sword, Inv, 1);
            Click("ItemSocket/DropSlot");
            Assert.False(Inv.ContainsItem(sword));
            Assert.True(ForgeItemEscrow.Owns(sword));
            Assert.True(P.m_customData.ContainsKey("weldero.forge.escrow"));
            // Reforge needs three quarters of the recipe, rounded up: 15 of the 20 iron and 2 for
            // 2 wood. Wood held is 48 because the craft spent 2 of the 50.
            Assert.Equal(new[] { "15 / 40", "2 / 48" }, Texts("MaterialAmount"));

            var oldFate = sword.m_customData[ItemFate.DataKey];
            // The new fate is rolled as a three-perk Rare: the reveal's length grows with the perk count.
            var chimed = false;
            // Rare rolls three perks. chimed records whether any forge sound played at any point
            // while waiting for the reveal to finish.
            using (Rarity("rare"))
            {
                Click("Primary");
                Assert.True(Until(() =>
                {
                    chimed |= UnityEngine.Object.FindObjectsOfType<AudioSource>().Any(s => s.clip && s.clip.name.StartsWith("Weldero forge "));
                    return ForgeService.LastReforgedItem == sword && Label("Primary") == "Reforge item";
                }));
            }

            // Paid from the inventory once, in the verified save, and the new signed fate is written.
            Assert.Equal((25, 46), (Count("Iron"), Count("Wood")));
            // Loads the character file from disk to prove that the payment is already in the saved
            // inventory.
            var profile = new PlayerProfile(Game.instance.GetPlayerProfile().GetFilename(), FileHelpers.FileSource.Local);
            Assert.True(profile.Load());
            var saved = new Inventory("Saved", null, 8, 4);
            saved.Load(new ZPackage(profile.m_playerData));
            Assert.Equal(25, saved.CountItems("$item_iron"));
            Assert.False(P.m_customData.ContainsKey("weldero.forge.session"));
            var fate = sword.m_customData[ItemFate.DataKey];
            Assert.NotEqual(oldFate, fate);
            // The new fate must verify against the sword prefab, its signature and the issuer, and
            // the forge lock must be gone.
            Assert.True(NetworkAuthority.Verify(fate, "SwordIron", sword.m_customData[ItemFate.SignatureKey], sword.m_customData["weldero.issuer"]));
            Assert.False(sword.m_customData.ContainsKey("weldero.forge.lock"));
            // The reveal showed the new fate perk by perk, with its sounds.
            var revealed = ItemFate.Read(sword);
            Assert.Equal(("rare", 3), (revealed.RarityId, revealed.Perks.Count));
            Assert.Equal(revealed.Perks.Count, Texts("PerkName").Length);
            Assert.Contains(" · " + revealed.Perks.Count + " ", Text("Details/Scroll/Viewport/Content/Fate"));
            Assert.True(chimed);

            // The server's journal and its backup hold the applied transaction.
            var record = Journal("WelderoData").Single(r => (string)r["CandidatePayload"] != "" && (string)JObject.Parse((string)r["CandidatePayload"])["Json"] == fate);
            Assert.Equal((int)ForgeState.Applied, (int)record["State"]);
            Assert.Contains(Journal("WelderoBackups"), r => JToken.DeepEquals(r, record));

            // PageDown and PageUp scroll the details when they overflow.
            var scroll = Panel.GetComponentInChildren<ScrollRect>(true);
            // Thirty frames of PageDown scroll the details to the bottom (content height minus
            // viewport height), and PageUp scrolls back to the top.
            Input.SetKey(KeyCode.PageDown, true); HostWorld.Frames(30); Input.SetKey(KeyCode.PageDown, false);
            Assert.True(scroll.content.anchoredPosition.y > 0);
            Assert.Equal(scroll.content.rect.height - scroll.viewport.rect.height, scroll.content.anchoredPosition.y, 3);
            Input.SetKey(KeyCode.PageUp, true); HostWorld.Frames(30); Input.SetKey(KeyCode.PageUp, false);
            Assert.Equal(0, scroll.content.anchoredPosition.y, 3);

            // Hiding the inventory closes the forge and returns the item.
            Gui.Hide();
            Assert.False(ForgeController.IsOpen);
            Assert.True(Inv.ContainsItem(sword));
            Assert.False(P.m_customData.ContainsKey("weldero.forge.escrow"));
        });
    }

    [Fact]
    public void SalvageFromTheConsoleCommandTakesTwoPressesAndGivesTheQuotedMaterials()
    {
        WithSword(sword =>
        {
            // The command opens the forge and tells the player to open the inventory.
            Assert.Contains("open your inventory", HostWorld.Command("weldero forge").Single());
            Assert.True(ForgeController.IsOpen);
            Tab("WelderoSalvageTab");
            Assert.Equal("Salvage", Text("Header/Title"));
            Gui.SetupDragItem(sword, Inv, 1);
            Click("ItemSocket/DropSlot");
            // 20% of the recipe, rounded down per material: 20 iron gives 4, 2 wood gives none.
            Assert.Equal(new[] { "4" }, Texts("Amount"));

            // The first press only changes the button to a confirmation. The second press starts
            // the salvage, and the item stays in escrow meanwhile.
            Click("Primary");
            Assert.Equal("Confirm salvage", Label("Primary"));
            Click("Primary");
            HostWorld.Frames(5);
            Assert.True(ForgeItemEscrow.Owns(sword));
            HostWorld.Frames(40);
            Click("Primary");
            Assert.True(Until(() => !ForgeService.HasPending && !ForgeService.Busy));
            Assert.Equal("Equipment salvaged. Materials returned to your inventory.", ForgeService.Status);
            // 40 + 4 = 44 iron. Wood stays at 48, and the journal holds a completed salvage.
            Assert.Equal((44, 48), (Count("Iron"), Count("Wood")));
            Assert.Null(ForgeItemEscrow.Item);
            Assert.DoesNotContain(sword, Inv.GetAllItems());
            Assert.Contains(Journal("WelderoData"), r => (int)r["Kind"] == (int)ForgeKind.Salvage && (int)r["State"] == (int)ForgeState.Completed);
            // Choosing the game's craft tab leaves the forge.
            Gui.m_tabCraft.onClick.Invoke();
            Assert.False(ForgeController.IsOpen);
        });
    }

    [Fact]
    public void AFailedPaymentRollsBackAndIsThenCancelledOrRecovered()
    {
        WithSword(sword =>
        {
            var helmet = Inv.AddItem("HelmetIron", 1, 1, 0, 0L, "", new Vector2i(-1, -1));
            Assert.True(P.EquipItem(helmet));
            HostWorld.Frames();
            Tab("WelderoReforgeTab");
            Gui.SetupDragItem(sword, Inv, 1);
            Click("ItemSocket/DropSlot");
            var oldFate = sword.m_customData[ItemFate.DataKey];

            // The save inside the payment fails after the change touched the worn helmet.
            void Roll()
            {
                Click("Primary");
                Assert.True(Until(() => ForgeService.Busy));
                Action fault = null;
                fault = () => { Inv.m_onChanged -= fault; P.UnequipItem(helmet, false); throw new IOException("disk full"); };
                Inv.m_onChanged += fault;
                Assert.True(Until(() => !ForgeService.Busy));
            }
            Roll();
            // The socket is read back from the restored save.
            var socketed = ForgeItemEscrow.Item;
            Assert.True(ForgeService.PendingUnpaid);
            Assert.Equal(("Retry request", "Cancel request"), (Label("Primary"), Label("Secondary")));
            Assert.Equal(40, Count("Iron"));
            // The rollback must re-equip the helmet, keep the old fate and leave the 40 iron
            // unpaid. The item stays forge-locked while the operation is pending.
            Assert.True(helmet.m_equipped && P.IsItemEquiped(helmet));
            Assert.Equal(oldFate, socketed.m_customData[ItemFate.DataKey]);
            Assert.True(socketed.m_customData.ContainsKey("weldero.forge.lock"));

            // Cancelling the unpaid operation removes the lock and records the Cancelled state.
            Click("Secondary");
            Assert.True(Until(() => !ForgeService.HasPending));
            Assert.Equal("Unpaid operation cancelled.", ForgeService.Status);
            Assert.False(socketed.m_customData.ContainsKey("weldero.forge.lock"));
            Assert.Equal(40, Count("Iron"));
            Assert.Contains(Journal("WelderoData"), r => (int)r["State"] == (int)ForgeState.Cancelled);

            // Pending again, the character reloads: the saved operation is recovered by itself.
            Roll();
            Assert.True(ForgeService.PendingUnpaid);
            var me = P;
            // Dropping the local player for a frame and setting it back stands for a character
            // reload. The pending operation must then run again by itself and finish paid, with 25
            // iron.
            Player.m_localPlayer = null;
            HostWorld.Frames();
            me.SetLocalPlayer();
            Assert.True(Until(() => ForgeService.HasPending && ForgeService.Busy));
            Assert.True(Until(() => !ForgeService.HasPending && !ForgeService.Busy));
            Assert.Equal(25, Count("Iron"));
            Assert.NotEqual(oldFate, ForgeItemEscrow.Item.m_customData[ItemFate.DataKey]);

            // Reopened after the reload, the forge still holds the item; dragged back onto the grid, it leaves the socket.
            Assert.False(ForgeController.IsOpen);
            Tab("WelderoReforgeTab");
            var reforged = ForgeItemEscrow.Item;
            var slot = Panel.Find("ItemSocket/DropSlot").gameObject;
            var grid = (RectTransform)Gui.m_playerGrid.transform;
            // A drag from the socket that ends over the centre of the player grid puts the item
            // back in the inventory.
            var drag = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left, position = grid.TransformPoint(grid.rect.center) };
            slot.GetComponent<IBeginDragHandler>().OnBeginDrag(drag);
            slot.GetComponent<IEndDragHandler>().OnEndDrag(drag);
            Assert.True(Inv.ContainsItem(reforged));
            Assert.Null(ForgeItemEscrow.Item);
        });
    }

    [Fact]
    public void QuotesRefuseIneligibleEquipmentAndShortMaterialsWithoutPaying()
    {
        WithSword(sword =>
        {
            // The quote's error alone, checked once for each condition in turn.
            string Refusal() => ForgeService.QuoteReforge(sword).Error;
            P.SetCraftingStation(null);
            Assert.Equal("Use the matching, usable crafting station at its required level.", Refusal());
            P.SetCraftingStation(HostWorld.Workbench);
            P.EquipItem(sword);
            Assert.Equal("Unequip the item first.", Refusal());
            P.UnequipItem(sword);
            var fate = sword.m_customData[ItemFate.DataKey];
            var signature = sword.m_customData[ItemFate.SignatureKey];
            // A reversed signature no longer verifies. The original is put back before the
            // favourite check so each refusal stands alone.
            sword.m_customData[ItemFate.SignatureKey] = new string(signature.Reverse().ToArray());
            Assert.Equal("Test, pending or unverified items cannot be forged.", Refusal());
            sword.m_customData[ItemFate.SignatureKey] = signature;
            sword.m_customData["weldero.forge.favorite"] = "1";
            Assert.Equal("This item is protected as a favorite.", Refusal());

            // In the forge a favourite is offered to unmark; short materials are named and nothing is paid.
            Stock("Iron", 10);
            HostWorld.Frames();
            Tab("WelderoReforgeTab");
            Gui.SetupDragItem(sword, Inv, 1);
            Click("ItemSocket/DropSlot");
            Assert.Equal("Unmark favorite", Label("Secondary"));
            Click("Secondary");
            Assert.False(ForgeService.IsFavorite(sword));
            Assert.Equal("Put the required materials in your inventory, or enable nearby chest pulling in AzuCraftyBoxes.", Text("Status"));
            Assert.False(Panel.Find("Primary").GetComponent<Button>().interactable);
            // Pressing the disabled button must start nothing, pay nothing and leave the fate as
            // it was.
            Click("Primary");
            HostWorld.Frames(10);
            Assert.False(ForgeService.HasPending);
            Assert.Equal(10, Count("Iron"));
            Assert.Equal(fate, sword.m_customData[ItemFate.DataKey]);
            // A second Secondary press takes the sword back out of the socket into the inventory.
            Click("Secondary");
            Assert.True(Inv.ContainsItem(sword));
        });
    }

    [Fact]
    public void ForgeLockedItemsCannotBeEquippedStoredOrSocketed()
    {
        var helmet = Inv.AddItem("HelmetIron", 1, 1, 0, 0L, "", new Vector2i(-1, -1));
        try
        {
            // Marks the helmet as forge-locked. Equipping it, storing it in a chest and socketing
            // it must all be refused, and the helmet must stay in the inventory.
            helmet.m_customData["weldero.forge.lock"] = "00000000000000000000000000000000";
            Assert.False(P.EquipItem(helmet));
            Assert.False(helmet.m_equipped);
            Assert.Contains(MessageHud.instance.m_msgQeue, m => m.m_text == "Finish the pending forge operation first.");
            Assert.False(new Inventory("Chest", null, 4, 4).AddItem(helmet));
            Assert.True(Inv.ContainsItem(helmet));
            Assert.False(ForgeItemEscrow.Store(helmet));
            Assert.True(Inv.ContainsItem(helmet));
        }
        finally { Inv.RemoveItem(helmet); }
    }

    [Fact]
    public void ReforgeCostIsThreeQuartersOfTheBaseMaterialsRoundedUpPerMaterial()
    {
        // Three quarters rounded up: 1→1, 4→3, 10→7.5→8, 20→15. Zero materials is out of range.
        Assert.Equal(new[] { 1, 3, 8, 15 }, new[] { 1, 4, 10, 20 }.Select(ReforgeCost.Discount));
        Assert.Throws<ArgumentOutOfRangeException>(() => ReforgeCost.Discount(0));
        ReforgeCostMaterial M(string prefab, int amount) => new(prefab, amount);
        // Equipment ingredients are priced as their own base materials, summed before rounding.
        var recipes = new Dictionary<string, IReadOnlyList<ReforgeCostMaterial>> { ["Blade"] = new[] { M("Iron", 3) } };
        // Each blade prices as 3 iron, so the base is 20 + 2×3 = 26 iron and 2 wood. Three
        // quarters rounded up gives 19.5→20 iron and 1.5→2 wood.
        var cost = ReforgeCost.Calculate("Sword", new[] { M("Wood", 2), M("Iron", 20), M("Blade", 2) }, p => recipes.GetValueOrDefault(p));
        Assert.Equal(new[] { ("Iron", 20), ("Wood", 2) }, cost.Select(m => (m.Prefab, m.Amount)));
        // Sword needs a blade and the blade needs itself, so the expansion must fail with a cycle
        // error.
        recipes["Blade"] = recipes["Sword"] = new[] { M("Blade", 1) };
        Assert.Contains("cycle", Assert.Throws<InvalidOperationException>(() => ReforgeCost.Calculate("Sword", new[] { M("Blade", 1) }, p => recipes.GetValueOrDefault(p))).Message);

        // An equipment ingredient with only an upgrade-only recipe and no conversion has no base cost and is refused.
        var cape = ObjectDB.instance.m_recipes.Single(r => r.m_item && r.m_item.gameObject.name == "CapeLinen");
        var sword = ScriptableObject.CreateInstance<Recipe>();
        sword.m_item = ObjectDB.instance.GetItemPrefab("SwordIron").GetComponent<ItemDrop>();
        sword.m_resources = new[] { new Piece.Requirement { m_resItem = cape.m_item, m_amount = 1 } };
        // Makes the shared linen cape recipe upgrade-only, so the cape has no base cost and the
        // reforge quote must name it. The finally block resets the flag on the shared recipe.
        cape.m_noCraftOnlyUpgrade = true;
        try { Assert.Contains("CapeLinen", Assert.Throws<InvalidOperationException>(() => ForgeRecipeCost.Reforge(sword, null)).Message); }
        finally { cape.m_noCraftOnlyUpgrade = false; }
    }

    [Fact]
    public void TheJournalKeepsItsOrderWritesAheadAndRecoversThePaidRoll()
    {
        string saved = null;
        var journal = new ForgeTransactionJournal();
        void Save(string s) => saved = s;
        // Prepares t1. A second transaction can't be prepared while t1 is open, and t1 can't be
        // revealed before it is paid.
        journal.PrepareImmediateReforge("t1", "owner", "host", "req", "item", "{}", "{\"q\":1}", Save);
        Assert.Throws<InvalidOperationException>(() => journal.PrepareImmediateReforge("t2", "owner", "host", "req", "item", "{}", "{}", Save));
        Assert.Throws<InvalidOperationException>(() => journal.RevealReforge("t1", "owner", "host", _ => "{}", Save));
        // A write that fails leaves the journal where it was.
        Assert.Throws<IOException>(() => journal.ConfirmPayment("t1", "owner", "host", "proof", _ => throw new IOException()));
        Assert.Equal(ForgeState.Prepared, journal.Find("t1", "owner", "host").State);
        journal.ConfirmPayment("t1", "owner", "host", "proof", Save);
        // Once paid, the transaction can no longer be cancelled as unpaid.
        Assert.Throws<InvalidOperationException>(() => journal.CancelPrepared("t1", "owner", "host", Save));
        var rolls = 0;
        // Reveals the roll after the three saved steps: Applied, at revision 3, with an Apply
        // decision.
        var applied = journal.RevealReforge("t1", "owner", "host", _ => "{\"roll\":" + ++rolls + "}", Save);
        Assert.Equal((ForgeState.Applied, 3, ForgeDecision.Apply), (applied.State, applied.Revision, applied.Decision));
        // Recovery, also from the saved snapshot, returns the paid roll without rolling again.
        var reloaded = new ForgeTransactionJournal(saved);
        // A journal rebuilt from the last saved snapshot returns the paid roll ("roll":1). The
        // roll function is not called again, so the counter stays at 1.
        Assert.Equal("{\"roll\":1}", reloaded.RevealReforge("t1", "owner", "host", _ => "{\"roll\":" + ++rolls + "}", Save).CandidatePayload);
        Assert.Equal(1, rolls);
        // A snapshot of only whitespace is refused with an ArgumentException.
        Assert.Throws<ArgumentException>(() => new ForgeTransactionJournal(" "));
    }
}
