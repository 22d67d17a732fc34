/*
 * Drives a frost foundry in the host world to check that equipment it outputs refuses pickup and
 * shows a waiting text until its Fateprint is settled, and that timed destruction leaves it alone
 * meanwhile. The second test excludes the helmet through an item override and expects the drop to
 * end unrated, with a receipt filed under its transaction. It then, as a client, sends processor
 * replies that differ in output id, transaction or sender and expects only the exact match to
 * release the item. Foundry places and fills a station, and Output returns the single new helmet
 * drop an action makes.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Weldero.Core;
using Weldero.Host;
using Weldero.Items;
using Xunit;
using WelderoPlugin = global::Weldero.Plugin;

namespace Weldero.Tests.Plugin;

/// <summary>The foundry's equipment output is signed before anyone can pick it up.</summary>
[Collection("Plugin")]
public class ProcessorOutputTests
{
    /// <summary>
    /// The hover text a drop shows while it is still unsigned; both tests look for it.
    /// </summary>
    const string Waiting = "Waiting for the server to finish this item's Fateprint.";
    readonly PluginFixture fixture;
    public ProcessorOutputTests(PluginFixture fixture) => this.fixture = fixture;

    static Player P => HostWorld.LocalPlayer;

    /// <summary>Places a foundry, puts iron in and lets it work; the finished helmet stays in its slot.</summary>
    static CookingStation Foundry()
    {
        // UseItem must accept the first iron in the inventory, and 130 frames let the station
        // finish the helmet.
        var station = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_FrostFoundry"), new Vector3(3, 0, 0), Quaternion.identity).GetComponent<CookingStation>();
        Assert.True(station.UseItem(P, P.GetInventory().GetAllItems().First(i => i.m_shared.m_name == "$item_iron")));
        HostWorld.Frames(130);
        return station;
    }

    static ItemDrop Output(Action make)
    {
        // Snapshots the existing drops; Single then demands exactly one new drop named after the
        // helmet and throws on none or two.
        var before = ItemDrop.s_instances.ToList();
        make();
        return ItemDrop.s_instances.Except(before).Single(d => d.name.StartsWith("HelmetIron"));
    }

    [Fact]
    public void FoundryOutputIsSignedBeforeItCanBePickedUp()
    {
        using var bag = new InventoryScope();
        var station = Foundry();
        var output = Output(() => station.Interact(P, false, false));

        // Straight after output the drop refuses pickup.
        Assert.False(P.Pickup(output.gameObject, false, false));
        Assert.Contains(Waiting, output.GetHoverText());
        // Moving the spawn time far back makes TimedDestruction treat the drop as old; the drop
        // still existing shows that a waiting output is not removed.
        output.m_spawnTime -= 7200;
        output.TimedDestruction();
        Assert.True(output);

        HostWorld.Frames(20);
        var fate = ItemFate.Read(output.m_itemData);
        Assert.NotNull(fate);
        Assert.Equal("Host", fate.CrafterName);
        Assert.DoesNotContain(Waiting, output.GetHoverText());
        var stored = new ItemDrop.ItemData();
        ItemDrop.LoadFromZDO(stored, output.m_nview.GetZDO());
        // Reloading from the network object shows the signed Fateprint was stored there too, while
        // the processor marker was removed.
        Assert.Equal(output.m_itemData.m_customData[ItemFate.DataKey], stored.m_customData[ItemFate.DataKey]);
        Assert.DoesNotContain(ItemFate.ProcessorKey, stored.m_customData.Keys);
        var item = output.m_itemData;
        Assert.True(P.Pickup(output.gameObject, false, false));
        Assert.Contains(item, P.GetInventory().GetAllItems());
        ZNetScene.instance.Destroy(station.gameObject);
    }

    [Fact]
    public void ExcludedOutputsAndRepliesForUnknownItemsLeaveNoFateprint()
    {
        using var bag = new InventoryScope();
        // A JSON round trip copies the live settings, so adding the override leaves the live
        // object untouched.
        var config = JsonConvert.DeserializeObject<GameplayConfig>(JsonConvert.SerializeObject(WelderoPlugin.Settings));
        config.ItemOverrides.Add(new ItemOverride { Prefab = "HelmetIron", Enabled = false });
        ItemDrop excluded;
        string transaction;
        using (new SettingsScope(JsonConvert.SerializeObject(config)))
        {
            // The admin excluded the helmet; the foundry is torn down with it finished inside.
            var station = Foundry();
            excluded = Output(station.DropAllItems);
            // The transaction comes from the processor marker the drop carries while it waits; the
            // receipt file is later found under this name.
            transaction = (string)JObject.Parse(excluded.m_itemData.m_customData[ItemFate.ProcessorKey])["Transaction"];
            Assert.Contains(Waiting, excluded.GetHoverText());
            HostWorld.Frames(20);
            ZNetScene.instance.Destroy(station.gameObject);
        }
        // Checked after the settings scope has ended: the excluded drop keeps no weldero.-prefixed
        // data.
        Assert.DoesNotContain(excluded.m_itemData.m_customData.Keys, k => k.StartsWith("weldero."));
        Assert.Equal(FateStatus.Unrated, ItemFate.Diagnose(excluded.m_itemData).Status);
        Assert.True(P.Pickup(excluded.gameObject, false, false));
        var receipt = Directory.GetFiles(Path.Combine(fixture.Data, "BepInEx", "WelderoData", "authority"), transaction + ".json", SearchOption.AllDirectories).Single();
        Assert.Equal(JTokenType.Object, JObject.Parse(File.ReadAllText(receipt))["OutputExclusion"]?.Type);

        // On a client, the server's replies are applied only to the output they name.
        using var connection = new Connection();
        // Gets a valid hello from the request handler, then joins as a client of peer 777 and
        // replays that hello as the server's reply.
        var hello = connection.Call(4242, "Weldero.Authority.Request.v1", "Weldero.Authority.Reply.v1", CraftingTests.Hello(WelderoPlugin.PluginVersion));
        connection.JoinAsClient(server: 777);
        connection.Send(777, "Weldero.Authority.Reply.v1", hello);
        var foundry = Foundry();
        var output = Output(() => foundry.Interact(P, false, false));
        HostWorld.Frames(20);
        var id = output.m_nview.GetZDO().m_uid;
        var marker = JObject.Parse(output.m_itemData.m_customData[ItemFate.ProcessorKey]);
        string Reply(uint target, string forTransaction) => JsonConvert.SerializeObject(new
            { Version = WelderoPlugin.PluginVersion, Transaction = forTransaction, Peer = id.UserID, Id = target, Excluded = true });
        // These three replies each differ by one field, another output id, the earlier transaction
        // or sender 4242 instead of the server, and none may release the item.
        connection.Send(777, "Weldero.Processor.Reply.v1", Reply(id.ID + 1000, (string)marker["Transaction"]));
        connection.Send(777, "Weldero.Processor.Reply.v1", Reply(id.ID, transaction));
        connection.Send(4242, "Weldero.Processor.Reply.v1", Reply(id.ID, (string)marker["Transaction"]));
        Assert.Contains(Waiting, output.GetHoverText());
        Assert.False(P.Pickup(output.gameObject, false, false));
        // Only the server's reply with the matching id and transaction clears the waiting state
        // and allows pickup.
        connection.Send(777, "Weldero.Processor.Reply.v1", Reply(id.ID, (string)marker["Transaction"]));
        Assert.DoesNotContain(Waiting, output.GetHoverText());
        Assert.True(P.Pickup(output.gameObject, false, false));
        ZNetScene.instance.Destroy(foundry.gameObject);
    }
}
