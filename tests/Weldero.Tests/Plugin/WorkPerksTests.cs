using Weldero.Core;
using Weldero.Host;
using Weldero.Items;
using UnityEngine;
using Xunit;
using static Weldero.Tests.Plugin.Crafting;

namespace Weldero.Tests.Plugin;

/// <summary>
/// Work, fishing and survival perks, driven from the host: a crafted item whose signed
/// Fateprint holds the perks under test (the authority's own signing), then the game's action
/// (a swing, a click, a cast, a step) against the same action without the perks.
/// </summary>
[Collection("Plugin")]
public partial class WorkPerksTests
{
    static Player P => HostWorld.LocalPlayer;

    /// <summary>Puts the fed player at the spot, looking down by the pitch, with full stamina.</summary>
    static void Stand(float x, float z, float pitch = 0f)
    {
        P.transform.position = new Vector3(x, 0, z); P.transform.rotation = Quaternion.identity;
        P.m_eye.localRotation = Quaternion.Euler(pitch, 0, 0);
        if (!P.m_foods.Any(f => f.m_name == "work-test")) P.m_foods.Add(new Player.Food { m_name = "work-test", m_stamina = 100, m_health = 10, m_time = 9999 });
        HostWorld.Frames(1);
        P.m_stamina = P.GetMaxStamina();
    }

    /// <summary>
    /// Leaves the shared world as it was: the inventory (the same items, stacks and places; crafted
    /// and picked-up items go), food, place, look and input.
    /// </summary>
    sealed class Scope : IDisposable
    {
        readonly List<(ItemDrop.ItemData Item, int Stack, Vector2i Place)> items = P.GetInventory().GetAllItems().Select(i => (i, i.m_stack, i.m_gridPos)).ToList();
        readonly ItemDrop.ItemData[] equipped = P.GetInventory().GetEquippedItems().ToArray();

        public void Dispose()
        {
            var inventory = P.GetInventory();
            foreach (var item in inventory.GetAllItems().ToArray()) if (!items.Any(x => x.Item == item)) { P.UnequipItem(item); inventory.RemoveItem(item); }
            foreach (var (item, stack, place) in items) { item.m_stack = stack; item.m_gridPos = place; if (!inventory.ContainsItem(item)) inventory.m_inventory.Add(item); }
            foreach (var item in equipped) P.EquipItem(item);
            inventory.Changed();
            P.m_foods.RemoveAll(f => f.m_name == "work-test");
            P.transform.position = Vector3.zero; P.m_eye.localRotation = Quaternion.identity;
            P.m_enableAutoPickup = true; P.m_blocking = false; P.m_moveDir = Vector3.zero;
            HostWorld.Frames(2);
        }
    }

    static void Click(KeyCode key) { Input.SetKey(key, true); HostWorld.Frames(1); Input.SetKey(key, false); HostWorld.Frames(30); }
    static T[] Live<T>() where T : Component => UnityEngine.Object.FindObjectsOfType<T>().Where(c => c.GetComponent<ZNetView>() is { } v && v.IsValid()).ToArray();
    static GameObject Spawn(string prefab, Vector3 at) => UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);
    static void Clear<T>(Func<T, bool> which) where T : Component { foreach (var c in Live<T>().Where(which)) ZNetScene.instance.Destroy(c.gameObject); }

    /// <summary>
    /// A woodcutter at full axe skill swings until the tree falls; returns the health each stroke
    /// took and the wood lying on the ground.
    /// </summary>
    static (List<float> Strokes, int Wood) Fell(Vector3 at)
    {
        var lying = Live<ItemDrop>();
        var tree = Spawn("Beech1", at + new Vector3(0, 0, 1.2f));
        var zdo = tree.GetComponent<ZNetView>().GetZDO();
        var skill = P.GetSkills().GetSkill(Skills.SkillType.Axes);
        var level = skill.m_level; skill.m_level = 100f;
        var strokes = new List<float>();
        for (var health = tree.GetComponent<TreeBase>().m_health; tree && strokes.Count < 30;)
        {
            P.m_stamina = P.GetMaxStamina();
            Assert.True(P.StartAttack(null, false));
            HostWorld.Frames(40);
            var left = tree ? zdo.GetFloat(ZDOVars.s_health, health) : 0f;
            strokes.Add(health - left); health = left;
        }
        skill.m_level = level;
        // Only the wood this tree dropped counts (and goes), not wood lying about from before.
        var wood = Live<ItemDrop>().Where(d => d.m_itemData.m_shared.m_name == "$item_wood" && !lying.Contains(d)).ToArray();
        foreach (var d in wood) ZNetScene.instance.Destroy(d.gameObject);
        return (strokes, wood.Length);
    }

    // The hit is stamped with the axe's proof, the tree's owner verifies it and adds drops,
    // and the receipt counts the strokes that make every sixth one a veinbreaker stroke.
    [Fact]
    public void Felling_with_gathering_perks_yields_more_wood_and_a_harder_sixth_stroke()
    {
        using var scope = new Scope();
        // The plain axe has no perks: a rolled one (Resource Breaker, a yield perk) would change the plain fell.
        var axe = Perks(Craft("AxeIron"));
        P.EquipItem(axe);
        Stand(40, 0);
        P.m_enableAutoPickup = false;
        var limits = global::Weldero.Plugin.Settings.Limits;
        var cap = limits.ResourceBonusPercent;
        (List<float> Strokes, int Wood) plain, perked;
        try
        {
            limits.ResourceBonusPercent = 250;
            plain = Fell(P.transform.position);
            Perks(axe, ("veinbreaker", 90), ("earths_bounty", 50), ("natures_favor", 20));
            perked = Fell(P.transform.position);
        }
        finally { limits.ResourceBonusPercent = cap; }
        Assert.Equal(10, plain.Wood);
        Assert.True(perked.Wood > 10, $"wood {perked.Wood}");
        // A full-skill stroke takes 34-40; every sixth hits 1.9 times as hard (65-76).
        var hard = perked.Strokes.Select((s, i) => (s, i)).Where(x => x.s > 50f).Select(x => x.i).ToArray();
        Assert.True(hard.Length > 0 && hard.Zip(hard.Skip(1), (a, b) => b - a).All(d => d == 6), string.Join(" ", perked.Strokes));
        Assert.DoesNotContain(plain.Strokes, s => s > 50f);
    }

    // Rules: an edited Fateprint loses its proof, and the configured resource limit bounds the bonus.
    [Fact]
    public void Gathering_bonus_needs_a_verified_proof_and_stays_within_the_resource_limit()
    {
        using var scope = new Scope();
        var axe = Perks(Craft("AxeIron"), ("earths_bounty", 50), ("natures_favor", 20));
        P.EquipItem(axe);
        Stand(40, 20);
        P.m_enableAutoPickup = false;
        var limits = global::Weldero.Plugin.Settings.Limits;
        var cap = limits.ResourceBonusPercent;
        try
        {
            limits.ResourceBonusPercent = 0;
            Assert.Equal(10, Fell(P.transform.position).Wood);
            limits.ResourceBonusPercent = cap;
            axe.m_customData[ItemFate.DataKey] = axe.m_customData[ItemFate.DataKey].Replace("\"amount\":50", "\"amount\":250");
            Assert.Null(axe.Read());
            Assert.Equal(10, Fell(P.transform.position).Wood);
        }
        finally { limits.ResourceBonusPercent = cap; }
    }

    // The placement transpiler lets the discounted cost decide, the build stamina and the
    // durability loss (DurabilityLoss transpiler) drop, the equip transpiler shortens the equip,
    // and the wall keeps the hammer's proof against hits.
    [Fact]
    public void Hammer_perks_place_below_native_cost_with_less_wear_and_a_warded_wall()
    {
        using var scope = new Scope();
        var hammer = Craft("Hammer");
        var results = new List<(float Equip, bool Placed, float Stamina, float Wear, float Hit)>();
        foreach (var perks in new[] { new (string, double)[0], new[] { ("efficient_labor", 20.0), ("tool_care", 50.0), ("tool_grace", 50.0), ("fortress_oath", 50.0) } })
        {
            Perks(hammer, perks);
            P.UnequipItem(hammer); P.m_actionQueue.Clear();
            P.QueueEquipAction(hammer);
            var equip = P.m_actionQueue[0].m_duration;
            HostWorld.Frames(70);
            Stand(60, 40 * results.Count, 35);
            P.m_selectedPiece = 0; P.m_stamina = 17; var durability = hammer.m_durability;
            Click(KeyCode.Mouse0);
            var wall = Live<WearNTear>().FirstOrDefault(w => w.name == "woodwall");
            var hit = new HitData(); hit.m_damage.m_blunt = 40;
            if (wall) { wall.Damage(hit); HostWorld.Frames(1); }
            results.Add((equip, wall, 17 - P.m_stamina, durability - hammer.m_durability, wall ? 100 - wall.GetHealth() : 0));
            Clear<WearNTear>(w => w.name == "woodwall");
        }
        Assert.Equal((1f, false), (results[0].Equip, results[0].Placed));
        Assert.Equal((.5f, true, 16f, .5f, 20f), results[1]);
    }

    // One plant grows in half the time; with Left Shift the garden plants nine at nine places
    // for nine seeds and half the stamina of nine.
    [Fact]
    public void Cultivator_grows_faster_and_freyrs_garden_plants_nine_at_nine_places()
    {
        using var scope = new Scope();
        var cultivator = Craft("Cultivator");
        P.EquipItem(cultivator);
        P.GetInventory().AddItem("CarrotSeeds", 30, 1, 0, 0L, "", new Vector2i(-1, -1));
        var grow = new List<float>();
        foreach (var perks in new[] { new (string, double)[0], new[] { ("verdant_clock", 50.0), ("freyrs_garden", 50.0) } })
        {
            Perks(cultivator, perks);
            Stand(80, 40 * grow.Count, 35);
            Click(KeyCode.Mouse0);
            grow.Add(Live<Plant>().Single().GetGrowTime());
            Clear<Plant>(_ => true);
        }
        Stand(80, 20, 35);
        var seeds = P.GetInventory().CountItems("$item_carrotseeds");
        var stamina = P.m_stamina;
        Input.SetKey(KeyCode.LeftShift, true);
        Click(KeyCode.Mouse0);
        Input.SetKey(KeyCode.LeftShift, false);
        var garden = Live<Plant>().Select(p => p.transform.position).ToArray();
        var spent = stamina - P.m_stamina;
        seeds -= P.GetInventory().CountItems("$item_carrotseeds");
        Clear<Plant>(_ => true);
        Assert.Equal(new[] { 4000f, 2000f }, grow);
        Assert.Equal(9, garden.Length);
        Assert.Equal(9, garden.Select(p => (Mathf.Round(p.x * 10), Mathf.Round(p.z * 10))).Distinct().Count());
        Assert.Equal(9, seeds);
        Assert.Equal(90f, spent, 2);
    }

    // Error path: the garden is refused as a whole, and nothing is planted, without seeds for all nine.
    [Fact]
    public void Freyrs_garden_refuses_without_seeds_for_all_nine()
    {
        using var scope = new Scope();
        var cultivator = Perks(Craft("Cultivator"), ("freyrs_garden", 50));
        P.EquipItem(cultivator);
        P.GetInventory().AddItem("CarrotSeeds", 8, 1, 0, 0L, "", new Vector2i(-1, -1));
        Stand(80, 60, 35);
        Input.SetKey(KeyCode.LeftShift, true);
        Click(KeyCode.Mouse0);
        Input.SetKey(KeyCode.LeftShift, false);
        var plants = Live<Plant>().Length;
        var seeds = P.GetInventory().CountItems("$item_carrotseeds");
        Assert.Equal((0, 8), (plants, seeds));
        Assert.Equal("Freyr's Garden needs the full seed cost for all nine plants.", MessageHud.instance.m_messageCenterText.text);
    }

    static int Painted(Vector3 at) => TerrainComp.FindTerrainCompiler(at)?.m_modifiedPaint.Count(p => p) ?? 0;

    // The hoe's widened brush reaches the terrain once (sent as the game's settings with the
    // proof, rebuilt by the receiver); a received brush with a forged proof stays native.
    [Fact]
    public void Hoe_paints_a_wider_brush_only_for_a_verified_proof()
    {
        using var scope = new Scope();
        var hoe = Craft("Hoe");
        P.EquipItem(hoe);
        var cells = new List<int>();
        foreach (var perks in new[] { new (string, double)[0], new[] { ("pathfinder", 100.0) } })
        {
            Perks(hoe, perks);
            Stand(-110, -25 + 20 * cells.Count, 35);
            var before = Painted(P.transform.position);
            Click(KeyCode.Mouse0);
            cells.Add(Painted(P.transform.position) - before);
        }
        var comp = TerrainComp.FindTerrainCompiler(P.transform.position);
        int Received(string fate, float z)
        {
            var before = Painted(P.transform.position);
            var pkg = new ZPackage();
            pkg.Write(new Vector3(-110, 0, z));
            new TerrainOp.Settings { m_paintRadius = 2f }.Serialize(pkg);
            pkg.Write(0x4E465447);
            pkg.Write(string.Join("\x1f", "Hoe", hoe.m_customData[ItemFate.IssuerKey], hoe.m_customData[ItemFate.SignatureKey], fate));
            pkg.Write(false);
            comp.GetComponent<ZNetView>().InvokeRPC("ApplyOperation", pkg);
            return Painted(P.transform.position) - before;
        }
        var signed = Received(hoe.m_customData[ItemFate.DataKey], 10.3f);
        var forged = Received(hoe.m_customData[ItemFate.DataKey].Replace("\"amount\":100", "\"amount\":250"), 25.3f);
        // A 2 m brush paints 12 cells of the 1 m grid; +100% makes it 4 m (48 cells), not 8 m.
        Assert.Equal(new[] { 12, 48 }, cells);
        Assert.Equal((cells[1], cells[0]), (signed, forged));
    }

    static FishingFloat Cast()
    {
        P.m_blocking = false;
        Assert.True(P.StartAttack(null, false));
        HostWorld.Frames(90);
        return Live<FishingFloat>().Single();
    }

    static Fish Nibble(FishingFloat lure)
    {
        var fish = Spawn("Fish2", lure.transform.position + new Vector3(2, 0, 2)).GetComponent<Fish>();
        for (var i = 0; i < 600 && !lure.m_nibbler; i++) HostWorld.Frames(1);
        Assert.True(lure.m_nibbler == fish);
        return fish;
    }

    static (ItemDrop.ItemData Rod, ItemDrop.ItemData Bait) Rod()
    {
        var rod = Craft("FishingRod");
        P.EquipItem(rod);
        P.GetInventory().AddItem("FishingBait", 10, 1, 0, 0L, "", new Vector2i(-1, -1));
        var bait = P.GetInventory().GetAllItems().First(i => i.m_shared.m_name == "$item_fishingbait");
        P.EquipItem(bait);
        return (rod, bait);
    }

    // Cast, nibble, reel and catch: the line holds longer, reeling costs less, the catch
    // claim gives one extra fish on the confirmed pickup, the bait comes back, and long_cast
    // lands the float farther.
    [Fact]
    public void Fishing_perks_give_an_extra_fish_keep_the_bait_and_ease_the_reel()
    {
        using var scope = new Scope();
        var (rod, bait) = Rod();
        var results = new List<(float Break, int Fish, int Bait, float Stamina, float Cast)>();
        foreach (var perks in new[] { new (string, double)[0], new[] { ("aegirs_favor", 100.0), ("bait_keeper", 100.0), ("unbroken_line", 100.0), ("patient_angler", 25.0) }, new[] { ("long_cast", 50.0) } })
        {
            Perks(rod, perks);
            Stand(-60, 40 * results.Count);
            int fishBefore = P.GetInventory().CountItems("$item_fish2"), baitBefore = P.GetInventory().CountItems("$item_fishingbait");
            var lure = Cast();
            var line = lure.m_breakDistance; var cast = lure.transform.position.z - P.transform.position.z;
            Nibble(lure);
            P.m_blocking = true; var stamina = P.m_stamina;
            for (var i = 0; i < 600 && lure; i++) HostWorld.Frames(1);
            Assert.False(lure);
            results.Add((line, P.GetInventory().CountItems("$item_fish2") - fishBefore, baitBefore - P.GetInventory().CountItems("$item_fishingbait"), stamina - P.m_stamina, cast));
        }
        Assert.Equal((4f, 1, 1), (results[0].Break, results[0].Fish, results[0].Bait));
        Assert.Equal((8f, 2, 0), (results[1].Break, results[1].Fish, results[1].Bait));
        Assert.InRange(results[1].Stamina / results[0].Stamina, .72f, .78f);
        // long_cast 50 flies the float 1.5 times as far from the launch 1.5 m ahead: 7.1 m becomes 9.9 m.
        Assert.InRange(results[2].Cast / results[0].Cast, 1.35f, 1.45f);
    }

    // Rules: a late pull misses the native 0.5 s hook window, which hook_window widens; a
    // catch claim pays only on a pickup confirmed within its 6 s, so a fish picked up later gives one.
    [Fact]
    public void Hook_window_widens_the_late_pull_and_a_catch_claim_expires()
    {
        using var scope = new Scope();
        var (rod, bait) = Rod();
        var hooked = new List<bool>();
        foreach (var perks in new[] { new (string, double)[0], new[] { ("hook_window", 100.0), ("aegirs_favor", 100.0) } })
        {
            Perks(rod, perks);
            Stand(-60, 80 + 40 * hooked.Count);
            var lure = Cast();
            var fish = Nibble(lure);
            HostWorld.Frames(42);
            P.m_blocking = true; HostWorld.Frames(5);
            hooked.Add(fish.IsHooked());
            if (!fish.IsHooked()) { ZNetScene.instance.Destroy(lure.gameObject); ZNetScene.instance.Destroy(fish.gameObject); HostWorld.Frames(1); }
        }
        // The second fish is on the line; the catch fails on a full inventory and is picked up after the claim ran out.
        var fillers = new List<ItemDrop.ItemData>();
        for (var y = 0; y < P.GetInventory().GetHeight(); y++)
            for (var x = 0; x < P.GetInventory().GetWidth(); x++)
                if (P.GetInventory().GetItemAt(x, y) == null) fillers.Add(P.GetInventory().AddItem("Tar", 1, 1, 0, 0L, "", new Vector2i(x, y)));
        var caught = Live<Fish>().Single();
        for (var i = 0; i < 600 && Live<FishingFloat>().Length > 0; i++) HostWorld.Frames(1);
        foreach (var filler in fillers) P.GetInventory().RemoveItem(filler);
        HostWorld.Frames(400);
        Assert.True(P.Pickup(caught.gameObject, false, false));
        var fishes = P.GetInventory().CountItems("$item_fish2");
        Assert.Equal(new[] { false, true }, hooked);
        Assert.Equal(1, fishes);
    }

    static (float Carry, float Walked, float Stamina, float Noise, float Wet, float Rested) Measure()
    {
        HostWorld.Frames(2);
        P.GetTotalFoodValue(out _, out var stamina, out _);
        var start = P.transform.position;
        P.m_moveDir = Vector3.forward; HostWorld.Frames(60); P.m_moveDir = Vector3.zero;
        var walked = (P.transform.position - start).magnitude;
        P.m_noiseRange = 0; P.Dodge(Vector3.forward); HostWorld.Frames(1);
        var noise = P.m_noiseRange;
        var wet = (SE_Wet)P.GetSEMan().AddStatusEffect(SEMan.s_statusEffectWet, true);
        var rested = P.GetSEMan().AddStatusEffect("Rested".GetStableHashCode(), true);
        HostWorld.Frames(60);
        var result = (P.GetMaxCarryWeight(), walked, stamina, noise, wet.m_time, rested.m_ttl);
        P.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectWet, true); P.GetSEMan().RemoveStatusEffect("Rested".GetStableHashCode(), true);
        HostWorld.Frames(30);
        return result;
    }

    // Worn perks change the game's carry weight, walking speed (movement transpiler), food
    // stamina, noise, how fast Wet wears off, and how long Rested lasts.
    [Fact]
    public void Worn_survival_perks_change_carry_walk_food_noise_wet_and_rest()
    {
        using var scope = new Scope();
        var chest = Perks(Craft("ArmorIronChest")); var helmet = Perks(Craft("HelmetIron"));
        P.EquipItem(chest); P.EquipItem(helmet);
        Stand(0, 60);
        var plain = Measure();
        Perks(chest, ("haulers_strength", 15), ("fleetfoot", 5), ("endurance", 10));
        Perks(helmet, ("muffled_steps", 50), ("rain_shedding", 50), ("camp_memory", 50));
        Stand(0, 60);
        var perked = Measure();
        Assert.Equal((1.15f, 1.05f, 1.1f, .5f, 2f, 1.5f), (R(perked.Carry / plain.Carry), R(perked.Walked / plain.Walked), R(perked.Stamina / plain.Stamina),
            R(perked.Noise / plain.Noise), R(perked.Wet / plain.Wet), R(perked.Rested / plain.Rested)));
        static float R(float ratio) => MathF.Round(ratio, 3);
    }

    // Limits: stacked noise reduction stops at 80%, and the configured movement limit bounds the speed bonus.
    [Fact]
    public void Survival_perks_stay_within_the_balance_limits()
    {
        using var scope = new Scope();
        var chest = Perks(Craft("ArmorIronChest"), ("muffled_steps", 50), ("fleetfoot", 5));
        var helmet = Perks(Craft("HelmetIron"), ("muffled_steps", 50));
        P.EquipItem(chest); P.EquipItem(helmet);
        var limits = global::Weldero.Plugin.Settings.Limits;
        var cap = limits.MovementSpeedPercent;
        limits.MovementSpeedPercent = 2;
        Stand(0, 80);
        try
        {
            var capped = Measure();
            Assert.Equal(1f, capped.Noise, 3);
            Assert.Equal(10.2f, capped.Walked, 1);
        }
        finally { limits.MovementSpeedPercent = cap; }
    }
}
