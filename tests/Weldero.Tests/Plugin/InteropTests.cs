using UnityEngine;
using Weldero.Host;
using Weldero.Items;
using Weldero.StandIn.Mods;
using Xunit;
using Xunit.Abstractions;

namespace Weldero.Tests.Plugin;

[Collection("Plugin")]
public class InteropTests(ITestOutputHelper output)
{
    static Player P => HostWorld.LocalPlayer;
    static Inventory Bag => P.GetInventory();

    /// <summary>Puts the given perks into the item's Fateprint and has the authority sign it again, as the forge does.</summary>
    static ItemDrop.ItemData Perks(ItemDrop.ItemData item, params (string Id, double Amount)[] perks)
    {
        var defaults = Weldero.Core.Registry.CreateDefault(true).ToDictionary(d => d.Id);
        var fate = ItemFate.Read(item);
        fate.Perks = perks.Select(p => new Weldero.Core.RolledPerk { Id = p.Id, DefinitionVersion = defaults[p.Id].DefinitionVersion,
            Values = defaults[p.Id].Parameters.ToDictionary(x => x.Id, x => x.Id == "amount" ? p.Amount : x.Max),
            QualityScores = defaults[p.Id].Parameters.ToDictionary(x => x.Id, _ => 5000) }).ToList();
        fate.Odds = null;
        fate.Rank = perks.Length;
        fate.RarityId = Weldero.Core.Defaults.Rarities().First(r => r.Rank == perks.Length).Id;
        ItemFate.Write(item, fate);
        return item;
    }

    string Label() => string.Join("|", UnityEngine.Object.FindObjectsOfType<TMPro.TMP_Text>().Where(t => t.name == "EquippedGearScore").Select(t => t.text));

    static Character Spawn()
    {
        var t = P.transform;
        var go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf"), t.position + t.forward * 1.2f, Quaternion.LookRotation(-t.forward));
        HostWorld.Frames();
        var c = go.GetComponent<Character>(); c.GetBaseAI().SetAlerted(true); return c;
    }
    static void Swing()
    {
        P.m_stamina = P.m_maxStamina;
        Assert.True(P.StartAttack(null, false));
        var attack = P.m_currentAttack;
        while (!attack.m_triggered) { UnityEngine.Random.InitState(7); HostWorld.Frames(); }
        HostWorld.Frames(30);
    }
    string Ledger() => string.Join("; ", Weldero.Effects.DamageTelemetry.Snapshot().Sources.Select(x => x.SourceId + "/" + x.Element + "=" + x.Damage));

    [Fact]
    public void ExploreHits()
    {
        using var bag = new InventoryScope();
        var axe = Perks(Crafting.Craft("AxeJotunBane"), ("razor_edge", 20));
        P.EquipItem(axe);
        ModRegistry.Register("randyknapp.mods.epicloot");
        try
        {
            var g = Spawn(); var h = g.GetHealth(); Swing();
            output.WriteLine("plain lost " + (h - g.GetHealth()) + " :: " + Ledger());
            axe.m_customData["EpicLoot.PoisonToTrueDamage"] = "50";
            g = Spawn(); h = g.GetHealth(); Swing();
            output.WriteLine("conv lost " + (h - g.GetHealth()) + " :: " + Ledger());
            axe.m_customData.Remove("EpicLoot.PoisonToTrueDamage");
            Perks(axe, ("executioner", 7));
            axe.m_customData["EpicLoot.SpiritStrike"] = "10";
            g = Spawn(); g.SetMaxHealth(1000); g.SetHealth(150); h = g.GetHealth(); Swing();
            output.WriteLine("spirit lost " + (h - g.GetHealth()) + " :: " + Ledger());
        }
        finally { P.UnequipItem(axe); ModRegistry.Unregister("randyknapp.mods.epicloot"); }
    }

    [Fact]
    public void ExploreSlots()
    {
        using var bag = new InventoryScope();
        Bag.AddItem("Fish1", 2, 1, 0, 0L, "", new Vector2i(-1, -1));
        var belt = Crafting.Craft("BeltStrength");
        output.WriteLine("h " + Bag.GetHeight() + " belt at " + belt.m_gridPos);
        ModRegistry.Register("shudnal.ExtraSlots");
        try
        {
            output.WriteLine("h " + Bag.GetHeight());
            InventoryGui.instance.Show(null);
            HostWorld.Frames(30);
            output.WriteLine("label " + Label() + " score " + GearScoreService.ForEquipment(P).Score);
            Bag.RemoveItem(belt); Bag.AddItem(belt, 1, 0, 4);
            HostWorld.Frames(30);
            output.WriteLine("label " + Label() + " score " + GearScoreService.ForEquipment(P).Score + " at " + belt.m_gridPos);
        }
        finally { ModRegistry.Unregister("shudnal.ExtraSlots"); output.WriteLine("h after " + Bag.GetHeight()); }
    }

    [Fact]
    public void ExplorePreview()
    {
        using var bag = new InventoryScope();
        ModRegistry.Register("randyknapp.mods.epicloot");
        try
        {
            var sword = Perks(Crafting.Craft("SwordIron"), ("razor_edge", 20));
            sword.m_customData["EpicLoot.ModifyDamage"] = "10";
            var d = EpicLoot.MagicItemEffects.ModifyDamage.GetDamageWithMagicEffects(sword);
            output.WriteLine($"preview {d.m_slash} getdamage {sword.GetDamage().m_slash}");
            P.EquipItem(sword);
            d = EpicLoot.MagicItemEffects.ModifyDamage.GetDamageWithMagicEffects(sword);
            output.WriteLine($"equipped preview {d.m_slash} getdamage {sword.GetDamage().m_slash}");
            P.UnequipItem(sword);
        }
        finally { ModRegistry.Unregister("randyknapp.mods.epicloot"); }
    }
}
