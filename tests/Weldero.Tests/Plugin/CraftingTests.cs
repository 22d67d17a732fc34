/*
 * Tests the crafting authority and the signed fateprint it gives crafted equipment, driving the
 * host world through routed RPCs, the crafting GUI and the console command. The authority protocol
 * is JSON text sent on the request and reply method names. A reply carries Kind, Version, Error,
 * PublicKey and Config, and an empty Error means accepted. Three helpers at the end follow one
 * pattern: field initialisers capture the current state when the object is built, the test runs
 * inside a using block, and Dispose puts that state back. Connection swaps in a fresh ZRoutedRpc
 * session, so a test can send requests as any peer ID and catch the reply.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Weldero.Core;
using Weldero.Host;
using Weldero.Items;
using Weldero.Networking;
using Xunit;
using WelderoPlugin = global::Weldero.Plugin;

namespace Weldero.Tests.Plugin;

/// <summary>The authority and the crafting roll, driven through the host's world.</summary>
[Collection("Plugin")]
public class CraftingTests
{
    /// <summary>
    /// Routed RPC method names. Send hashes them with GetStableHashCode, so they must match the
    /// names the services register.
    /// </summary>
    const string AuthorityRequest = "Weldero.Authority.Request.v1", AuthorityReply = "Weldero.Authority.Reply.v1";
    readonly PluginFixture fixture;
    public CraftingTests(PluginFixture fixture) => this.fixture = fixture;

    static Player P => HostWorld.LocalPlayer;
    static Inventory Bag => P.GetInventory();

    [Fact]
    public void HostAuthorityAnswersAClientHelloThatTheClientAppliesAndVerifiesAgainst()
    {
        // Restores the inventory and HUD messages after the test, whatever the crafts below add.
        using var bag = new InventoryScope();
        Assert.True(NetworkAuthority.Ready);
        var root = Path.Combine(fixture.Data, "BepInEx");
        // The authority keeps its private key under WelderoData and its identity record under
        // WelderoBackups.
        Assert.True(File.Exists(Path.Combine(root, "WelderoData", "authority", "authority-private-key.xml")));
        Assert.True(File.Exists(Path.Combine(root, "WelderoBackups", "authority", "authority-identity.json")));
        var hostKey = NetworkAuthority.TrustFingerprint;
        var sword = Crafting.Craft("SwordIron");
        // The host's settings as JSON. The hello reply must carry exactly this text as Config.
        var serverConfig = JsonConvert.SerializeObject(WelderoPlugin.Settings);

        using var connection = new Connection();
        // 4242 is a peer the host doesn't know. A hello is still answered, because it only
        // exchanges version, public key and configuration.
        var reply = JObject.Parse(connection.Call(4242, AuthorityRequest, AuthorityReply, Hello(WelderoPlugin.PluginVersion)));
        Assert.Equal(("hello", WelderoPlugin.PluginVersion, ""), ((string)reply["Kind"], (string)reply["Version"], (string)reply["Error"]));
        Assert.Contains("<Modulus>", (string)reply["PublicKey"]);
        // The public key is XML with a Modulus element, and the private-exponent element D must
        // not be sent.
        Assert.DoesNotContain("<D>", (string)reply["PublicKey"]);
        Assert.Equal(serverConfig, (string)reply["Config"]);

        // The client starts with its own settings and no trusted key, then hears the host.
        connection.JoinAsClient(server: 777);
        // The client first applies settings weighted entirely to "common", so they differ from the
        // host's. The check that they become the host's settings later is therefore meaningful.
        WelderoPlugin.ApplyConfiguration(WithWeights(JsonConvert.DeserializeObject<GameplayConfig>(serverConfig), "common"));
        Assert.False(NetworkAuthority.Ready);
        // Without a trusted key the client can't verify the host-signed sword yet, so Read returns
        // null.
        Assert.Null(ItemFate.Read(sword));
        // A reply from peer 999, which isn't the joined server 777, must be ignored.
        connection.Send(999, AuthorityReply, reply.ToString(Formatting.None));
        Assert.False(NetworkAuthority.Ready);
        connection.Send(777, AuthorityReply, reply.ToString(Formatting.None));
        Assert.True(NetworkAuthority.Ready);
        Assert.Equal(hostKey, NetworkAuthority.TrustFingerprint);
        // The status message quotes the first 12 characters of the trusted fingerprint.
        Assert.Equal("Connected to the crafting authority. Identity: " + hostKey[..12] + ".", NetworkAuthority.StatusMessage);
        Assert.Equal(serverConfig, JsonConvert.SerializeObject(WelderoPlugin.Settings));
        // After trusting the host's key, the sword crafted earlier now reads as a valid fate.
        Assert.NotNull(ItemFate.Read(sword));
    }

    [Fact]
    public void AuthorityRefusesRequestsOutsideItsRules()
    {
        using var connection = new Connection();
        // The host's own routed ID counts as a connected player, unlike 4242.
        var self = ZRoutedRpc.instance.m_id;
        // Sends one request as the given peer and returns only the Error field of the reply.
        string Ask(long sender, object request) => (string)JObject.Parse(connection.Call(sender, AuthorityRequest, AuthorityReply,
            JsonConvert.SerializeObject(request)))["Error"];
        object Prepare(string transaction, string recipe, string prefab, int count) =>
            new { Kind = "prepare", Version = WelderoPlugin.PluginVersion, Transaction = transaction, Recipe = recipe, Prefab = prefab, Multiplier = 1, Count = count };
        // A fresh identifier in "N" form: 32 hex digits with no separators.
        var transaction = Guid.NewGuid().ToString("N");

        // Each refusal below changes one thing from a valid request: wrong version, unknown
        // sender, a path-like identifier, a non-equipment recipe, and an output count of 2 where
        // only 1 is possible.
        Assert.Equal("Weldero versions must match exactly.", Ask(4242, JObject.Parse(Hello("0.0.1"))));
        Assert.Equal("Unknown connected player.", Ask(4242, Prepare(transaction, "Recipe_SwordIron", "SwordIron", 1)));
        Assert.Equal("Invalid transaction identifier.", Ask(self, Prepare("../../escape", "Recipe_SwordIron", "SwordIron", 1)));
        Assert.Contains("not eligible equipment", Ask(self, Prepare(transaction, "Recipe_Tar", "Tar", 1)));
        Assert.Contains("output limit is not possible", Ask(self, Prepare(transaction, "Recipe_SwordIron", "SwordIron", 2)));
        // A commit for a transaction that was never prepared is refused.
        Assert.StartsWith("Original craft transaction not found", Ask(self, new { Kind = "commit", Version = WelderoPlugin.PluginVersion, Transaction = transaction, Count = 1 }));
        // None of the refused requests may leave a file named after the transaction in the
        // authority's data folder.
        Assert.Empty(Directory.GetFiles(Path.Combine(fixture.Data, "BepInEx", "WelderoData", "authority"), transaction + "*", SearchOption.AllDirectories));
        // A prepared transaction cannot be reused for another craft.
        Assert.Equal("", Ask(self, Prepare(transaction, "Recipe_SwordIron", "SwordIron", 1)));
        Assert.Contains("cannot be reused", Ask(self, Prepare(transaction, "Recipe_AxeIron", "AxeIron", 1)));
    }

    [Fact]
    public void CraftingTwoPiecesOfEquipmentGivesEachASignedRevealedFateprint()
    {
        using var bag = new InventoryScope();
        // All rarity weight goes to "transcendent", so each craft below must roll it with its 12
        // perks.
        using var settings = new SettingsScope(WithWeights(WelderoPlugin.Settings, "transcendent"));
        // Each craft must leave a rarity sound with a clip and the celebration overlay in the
        // scene.
        static void ChimeAndCelebration()
        {
            Assert.Contains(UnityEngine.Object.FindObjectsOfType<AudioSource>(), a => a.name == "Weldero rarity sound" && a.clip != null);
            Assert.Contains(UnityEngine.Object.FindObjectsOfType<RectTransform>(), t => t.name == "WelderoCraftCelebration");
        }
        var sword = Crafting.Craft("SwordIron");
        ChimeAndCelebration();
        var chest = Crafting.Craft("ArmorIronChest");
        ChimeAndCelebration();

        // The messages still queued plus the one on screen, searched below for each item's
        // announcement.
        var messages = MessageHud.instance.m_msgQeue.Select(m => m.m_text).Append(MessageHud.instance.m_messageText.text).ToList();
        foreach (var item in new[] { sword, chest })
        {
            Assert.Equal(NetworkAuthority.TrustFingerprint, item.m_customData[ItemFate.IssuerKey]);
            Assert.NotEmpty(item.m_customData[ItemFate.SignatureKey]);
            Assert.DoesNotContain(ItemFate.PendingKey, item.m_customData.Keys);
            var fate = ItemFate.Read(item);
            // The crafter ID is stored as the player ID in text form.
            Assert.Equal(("transcendent", 12, P.GetPlayerID().ToString()), (fate.RarityId, fate.Perks.Count, fate.CrafterId));
            Assert.Equal(item.GetMaxDurability(), item.m_durability);
            // The announcement names the rarity, the perk count and the item's name without its
            // leading '$'.
            Assert.Contains(messages, m => m.Contains("Transcendent</color> · 12 perks") && m.Contains(item.m_shared.m_name.TrimStart('$')));
        }
        Assert.NotEqual(ItemFate.Read(sword).ItemId, ItemFate.Read(chest).ItemId);

        // Inspect reads equipped or hovered equipment, so the sword is equipped just for the
        // command and then unequipped.
        P.EquipItem(sword);
        var inspected = string.Join("\n", HostWorld.Command("weldero inspect"));
        P.UnequipItem(sword);
        Assert.Contains("Transcendent</b></color> · 12 perks", inspected);
    }

    [Fact]
    public void CancelledAndNonEquipmentCraftsGetNoFateprint()
    {
        using var bag = new InventoryScope();
        var gui = Crafting.Gui();
        var (iron, swords) = (Bag.CountItems("$item_iron"), Bag.CountItems("$item_swordiron"));
        // Cancels both ways, with the cancel button and by hiding the GUI. A fresh GUI reference
        // is taken for each way.
        foreach (var cancel in new Action[] { gui.m_craftCancelButton.onClick.Invoke, gui.Hide })
        {
            gui = Crafting.Gui();
            gui.m_craftRecipe = Crafting.Recipe("SwordIron");
            // Starting the craft asks the authority first; the craft waits for its answer.
            gui.DoCrafting(P);      // the authority is asked first; the craft waits for its answer
            cancel();
            HostWorld.Frames(10);
            // The iron spent and the sword count must be exactly as before the cancelled attempt.
            Assert.Equal((iron, swords), (Bag.CountItems("$item_iron"), Bag.CountItems("$item_swordiron")));
        }

        var tar = Crafting.Craft("Tar");
        // Non-equipment gets no "weldero." keys at all, and its stack size of 50 is kept.
        Assert.DoesNotContain(tar.m_customData.Keys, k => k.StartsWith("weldero."));
        Assert.Null(ItemFate.Read(tar));
        Assert.Equal(50, tar.m_shared.m_maxStackSize);
    }

    [Fact]
    public void TamperedOrMovedFateprintsAreRejected()
    {
        using var bag = new InventoryScope();
        var sword = Crafting.Craft("SwordIron");
        // Clones the item and changes one custom-data key; a null result removes the key. The
        // assertion makes sure every case really alters something.
        ItemDrop.ItemData With(ItemDrop.ItemData item, string key, Func<string, string> change)
        {
            var copy = item.Clone();
            var value = change(copy.m_customData[key]);
            Assert.NotEqual(copy.m_customData[key], value);
            if (value is null) copy.m_customData.Remove(key); else copy.m_customData[key] = value;
            return copy;
        }
        var signature = sword.m_customData[ItemFate.SignatureKey];
        // An iron axe carrying the sword's data, signature and issuer. The test expects it to fail
        // as an invalid signature, so a fate that is moved to another prefab is rejected.
        var axe = ObjectDB.instance.GetItemPrefab("AxeIron").GetComponent<ItemDrop>().m_itemData.Clone();
        foreach (var key in new[] { ItemFate.DataKey, ItemFate.SignatureKey, ItemFate.IssuerKey }) axe.m_customData[key] = sword.m_customData[key];

        Assert.NotNull(ItemFate.Read(sword));
        foreach (var (item, status) in new[]
        {
            (With(sword, ItemFate.SignatureKey, s => (s[0] == 'A' ? "B" : "A") + s[1..]), FateStatus.InvalidSignature),
            (With(sword, ItemFate.DataKey, s => s.Replace("\"CrafterName\":\"Host\"", "\"CrafterName\":\"Thief\"")), FateStatus.InvalidSignature),
            (axe, FateStatus.InvalidSignature),
            (With(sword, ItemFate.IssuerKey, s => new string('0', s.Length)), FateStatus.DifferentAuthority),
            (With(sword, ItemFate.SignatureKey, _ => null), FateStatus.MissingProof),
            (With(sword, ItemFate.DataKey, _ => "{not a fateprint"), FateStatus.InvalidData),
        })
        {
            Assert.Null(ItemFate.Read(item));
            Assert.Equal(status, ItemFate.Diagnose(item).Status);
        }
        // Writing the sword's signed fate onto the axe must throw, so a fate can't be attached to
        // another item.
        Assert.Throws<InvalidOperationException>(() => ItemFate.WriteSigned(axe.Clone(),
            new SignedFate { Json = sword.m_customData[ItemFate.DataKey], Signature = signature, Issuer = NetworkAuthority.TrustFingerprint }));
    }

    [Fact]
    public void PendingCraftsRecoverAutomaticallyAndByCommandWithoutRerolling()
    {
        using var bag = new InventoryScope();
        var gui = Crafting.Gui();
        gui.SetRecipe(Crafting.Recipe("SwordIron"));
        // Starts the craft without waiting. The loop gives up after 300 frames if no output has
        // appeared that holds a pending transaction.
        gui.OnCraftPressed();
        ItemDrop.ItemData crafted = null;
        for (var i = 0; (crafted = Bag.GetAllItems().SingleOrDefault(x => x.m_customData.ContainsKey(ItemFate.PendingKey))) == null; i++)
        { Assert.True(i < 300); HostWorld.Frames(); }
        // The character is saved while the crafted sword still waits for its signed result.
        var saved = new ZPackage();
        // The inventory is saved while the sword still waits for its signed result. Three frames
        // then let that result arrive.
        Bag.Save(saved);
        HostWorld.Frames(3);
        var original = crafted.m_customData[ItemFate.DataKey];
        // Looks the item up by its grid cell after each load, rather than keeping a reference to
        // it.
        ItemDrop.ItemData Restored() => Bag.GetItemAt(crafted.m_gridPos.x, crafted.m_gridPos.y);

        Bag.Load(new ZPackage(saved.GetArray()));
        // Loading the earlier save brings the pending state back. Recovery must then yield exactly
        // the data first issued, not a new roll.
        Assert.Equal(FateStatus.Pending, ItemFate.Diagnose(Restored()).Status);
        HostWorld.Frames(3);
        Assert.Equal(original, Restored().m_customData[ItemFate.DataKey]);
        Assert.NotNull(ItemFate.Read(Restored()));

        Bag.Load(new ZPackage(saved.GetArray()));
        // Recovery by command must report the one pending item and restore the same data.
        Assert.Contains("Recovery requested for 1 pending item(s).", string.Join("\n", HostWorld.Command("weldero recover")));
        HostWorld.Frames(2);
        Assert.Equal(original, Restored().m_customData[ItemFate.DataKey]);

        // An output whose transaction the authority never saw stays pending: no new roll.
        var stranger = ObjectDB.instance.GetItemPrefab("AxeIron").GetComponent<ItemDrop>().m_itemData.Clone();
        stranger.m_crafterID = P.GetPlayerID();
        stranger.m_customData[ItemFate.PendingKey] = Guid.NewGuid().ToString("N");
        stranger.m_customData[ItemFate.OutputKey] = "0";
        stranger.m_customData[ItemFate.OutputCountKey] = "1";
        Bag.AddItem(stranger);
        HostWorld.Command("weldero recover");
        HostWorld.Frames(2);
        // The authority answers that the transaction is unknown, and the axe stays pending rather
        // than being rolled anew.
        Assert.StartsWith("Weldero recovery: Original craft transaction not found", MessageHud.instance.m_messageCenterText.text);
        Assert.Equal(FateStatus.Pending, ItemFate.Diagnose(stranger).Status);
    }

    [Fact]
    public void FatedItemsNeverStackEvenWhereTheirPrefabStacks()
    {
        using var bag = new InventoryScope();
        // Removes any leftover iron swords so that the stacking checks count only the items made
        // here.
        foreach (var leftover in Bag.GetAllItems().Where(i => i.m_shared.m_name == "$item_swordiron").ToList()) Bag.RemoveItem(leftover);
        var prefab = ObjectDB.instance.GetItemPrefab("SwordIron");
        var shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
        // The prefab's shared data is made stackable to 10; the finally block sets it back to 1.
        shared.m_maxStackSize = 10;     // as a stack-size mod would
        try
        {
            var fated = Crafting.Craft("SwordIron");
            var plain = Bag.AddItem("SwordIron", 1, 1, 0, 0L, "", new Vector2i(-1, -1));
            Assert.NotSame(shared, fated.m_shared);
            // The fated sword must hold its own shared data with a stack size of 1, while the
            // prefab keeps 10.
            Assert.Equal((1, 10), (fated.m_shared.m_maxStackSize, shared.m_maxStackSize));
            Assert.False(plain.IsSameType(fated) || fated.IsSameType(plain));
            Bag.RemoveItem(fated);
            // The fated sword can't be dropped onto the plain sword's cell, but it can be added to
            // a free slot.
            Assert.False(Bag.AddItem(fated, plain.m_gridPos));
            Assert.True(Bag.AddItem(fated));
            Bag.AddItem("SwordIron", 1, 1, 0, 0L, "", new Vector2i(-1, -1));
            // A second plain sword stacks onto the first, making 2, while the fated one stays
            // alone.
            Assert.Equal((2, 1), (plain.m_stack, fated.m_stack));

            // A ground copy that another peer loads from the world data gets its own item data too.
            var ground = UnityEngine.Object.Instantiate(prefab, Vector3.zero, Quaternion.identity).GetComponent<ItemDrop>();
            // Saves the fated item into a ground copy's ZDO and loads it back, as another peer
            // would. The copy must keep the fate and get its own unstackable shared data.
            ItemDrop.SaveToZDO(fated, ground.m_nview.GetZDO());
            ground.Load();
            Assert.Equal(fated.m_customData[ItemFate.DataKey], ground.m_itemData.m_customData[ItemFate.DataKey]);
            Assert.NotSame(shared, ground.m_itemData.m_shared);
            Assert.Equal(1, ground.m_itemData.m_shared.m_maxStackSize);
            ZNetScene.instance.Destroy(ground.gameObject);
        }
        finally { shared.m_maxStackSize = 1; }
    }

    /// <summary>
    /// The minimal hello request: only Kind and Version.
    /// </summary>
    internal static string Hello(string version) => JsonConvert.SerializeObject(new { Kind = "hello", Version = version });

    internal static string WithWeights(GameplayConfig config, string rarity)
    {
        // A JSON round trip makes a deep copy, so the caller's configuration is left unchanged.
        var copy = JsonConvert.DeserializeObject<GameplayConfig>(JsonConvert.SerializeObject(config));
        // Gives the named rarity weight 10000 and every other rarity 0. With "rare", for example,
        // every roll comes out rare.
        foreach (var r in copy.Rarities) r.Weight = r.Id == rarity ? 10000 : 0;
        return JsonConvert.SerializeObject(copy);
    }
}

/// <summary>Puts the player's inventory back as it was (a character save and load), and the HUD's messages.</summary>
sealed class InventoryScope : IDisposable
{
    /// <summary>
    /// Field initialisers run before the constructor body, so the HUD is captured first and the
    /// inventory is then saved into this package.
    /// </summary>
    readonly ZPackage saved = new();
    readonly MessageHud.MsgData[] queued = MessageHud.instance.m_msgQeue.ToArray();
    readonly (string, string) shown = (MessageHud.instance.m_messageText.text, MessageHud.instance.m_messageCenterText.text);
    public InventoryScope() => HostWorld.LocalPlayer.GetInventory().Save(saved);
    public void Dispose()
    {
        MessageHud.instance.m_msgQeue.Clear();
        foreach (var message in queued) MessageHud.instance.m_msgQeue.Enqueue(message);
        (MessageHud.instance.m_messageText.text, MessageHud.instance.m_messageCenterText.text) = shown;
        var player = HostWorld.LocalPlayer;
        // Unequips everything before loading the saved inventory, then hides the inventory window
        // and waits two frames.
        foreach (var item in player.GetInventory().GetEquippedItems()) player.UnequipItem(item, false);
        player.GetInventory().Load(new ZPackage(saved.GetArray()));
        if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
        HostWorld.Frames(2);
    }
}

sealed class SettingsScope : IDisposable
{
    /// <summary>
    /// Captured before the constructor applies the new JSON, so Dispose can restore the settings
    /// that were active before.
    /// </summary>
    readonly string original = JsonConvert.SerializeObject(WelderoPlugin.Settings);
    public SettingsScope(string json) => WelderoPlugin.ApplyConfiguration(json);
    public void Dispose() => WelderoPlugin.ApplyConfiguration(original);
}

/// <summary>
/// A fresh routed-RPC session (as after a reconnect), whose handlers a test may listen on; on
/// Dispose the host's own session comes back and every service registers on it again.
/// </summary>
sealed class Connection : IDisposable
{
    /// <summary>
    /// The host's own session and settings, restored in Dispose.
    /// </summary>
    readonly ZRoutedRpc original = ZRoutedRpc.instance;
    readonly string settings = JsonConvert.SerializeObject(WelderoPlugin.Settings);
    ZNetPeer server;

    /// <summary>
    /// A new routed-RPC object with the host's ID, relied on to become the current instance. One
    /// frame lets the services register their handlers on it.
    /// </summary>
    public Connection() { _ = new ZRoutedRpc { m_id = original.m_id }; HostWorld.Frames(); }

    public void Send(long sender, string method, string json)
    {
        var package = new ZPackage();
        package.Write(json);
        // Delivers the call as if it came from sender and was addressed to this process. The
        // parameters are a fresh package built from the written bytes, as a receiver would get
        // them.
        ZRoutedRpc.instance.HandleRoutedRPC(new ZRoutedRpc.RoutedRPCData { m_senderPeerID = sender, m_targetPeerID = ZRoutedRpc.instance.m_id,
            m_methodHash = method.GetStableHashCode(), m_parameters = new ZPackage(package.GetArray()) });
    }

    /// <summary>Sends a request as the given peer and returns the reply sent back to it.</summary>
    public string Call(long sender, string request, string replyMethod, string json)
    {
        string reply = null;
        // The reply handler stores the answer. Call returns null if no reply was sent while the
        // request was handled.
        ZRoutedRpc.instance.Register<string>(replyMethod, (_, answer) => reply = answer);
        Send(sender, request, json);
        return reply;
    }

    /// <summary>This process becomes a client of a server peer that lives elsewhere.</summary>
    public void JoinAsClient(long server)
    {
        // Turns the process into a client: no longer the server, the given peer first in the peer
        // list, and a fresh RPC session for the client services.
        ZNet.m_isServer = false;
        ZNet.instance.m_peers.Insert(0, this.server = new ZNetPeer(null) { m_uid = server });
        _ = new ZRoutedRpc { m_id = original.m_id };
        HostWorld.Frames();
    }

    public void Dispose()
    {
        ZNet.m_isServer = true;
        ZNet.instance.m_peers.Remove(server);
        ZRoutedRpc.instance = original;
        // Applies the host settings again, because the client test replaced them. The final
        // assertion fails the test if the authority doesn't come back ready.
        WelderoPlugin.ApplyConfiguration(settings);
        HostWorld.Frames(2);
        Assert.True(NetworkAuthority.Ready);
    }
}
