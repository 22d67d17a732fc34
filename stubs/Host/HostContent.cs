// The game's data that the start puts in its world: a few item prefabs and recipes. Not the real game.
using UnityEngine;

namespace Weldero.Host;

public static class HostContent
{
    public static readonly (string Name, int Amount)[] StartingItems = { ("Wood", 50), ("Iron", 60), ("Stone", 40), ("Resin", 20) };

    public static void Fill(ObjectDB db, ZNetScene scene, Transform prefabs)
    {
        static HitData.DamageTypes Damage(float slash = 0, float blunt = 0, float pierce = 0, float chop = 0, float pickaxe = 0) =>
            new() { m_slash = slash, m_blunt = blunt, m_pierce = pierce, m_chop = chop, m_pickaxe = pickaxe };
        Item(db, scene, prefabs, "Wood", ItemDrop.ItemData.ItemType.Material, Skills.SkillType.None, default, 50);
        Item(db, scene, prefabs, "Iron", ItemDrop.ItemData.ItemType.Material, Skills.SkillType.None, default, 30);
        Item(db, scene, prefabs, "Stone", ItemDrop.ItemData.ItemType.Material, Skills.SkillType.None, default, 50);
        Item(db, scene, prefabs, "Resin", ItemDrop.ItemData.ItemType.Material, Skills.SkillType.None, default, 50);
        Item(db, scene, prefabs, "Tar", ItemDrop.ItemData.ItemType.Material, Skills.SkillType.None, default, 50);
        var sword = Item(db, scene, prefabs, "SwordIron", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Swords, Damage(slash: 55), 1);
        // The sword's own swing and hit sounds, as effect prefabs with a sound player.
        sword.m_attack.m_triggerEffect.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = Sound(prefabs, "sfx_sword_swing", .4f) } };
        sword.m_attack.m_hitEffect.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = Sound(prefabs, "sfx_sword_hit", .5f) } };
        Item(db, scene, prefabs, "KnifeFlint", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Knives, Damage(slash: 20), 1);
        Item(db, scene, prefabs, "MaceIron", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Clubs, Damage(blunt: 40), 1);
        Item(db, scene, prefabs, "AxeIron", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Axes, Damage(slash: 30, chop: 40), 1);
        Item(db, scene, prefabs, "PickaxeIron", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Pickaxes, Damage(pierce: 20, pickaxe: 40), 1).m_attack.m_pickaxeSpecial = true;
        var bow = Item(db, scene, prefabs, "BowFineWood", ItemDrop.ItemData.ItemType.Bow, Skills.SkillType.Bows, Damage(pierce: 32), 1).m_attack;
        bow.m_bowDraw = true;
        // The bow looses an arrow projectile.
        bow.m_attackType = Attack.AttackType.Projectile;
        bow.m_attackProjectile = new GameObject("bow_projectile");
        bow.m_attackProjectile.transform.SetParent(prefabs, false);
        bow.m_attackProjectile.AddComponent<ZNetView>(); bow.m_attackProjectile.AddComponent<Projectile>();
        bow.m_projectileVel = 60f; bow.m_projectileVelMin = 2f;
        // A crossbow that reloads between shots and looses the bolts equipped as its ammo, straight (no spread).
        var crossbow = Item(db, scene, prefabs, "CrossbowArbalest", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Crossbows, Damage(pierce: 60), 1);
        crossbow.m_animationState = ItemDrop.ItemData.AnimationState.Crossbow;
        var shot = crossbow.m_attack;
        shot.m_attackType = Attack.AttackType.Projectile; shot.m_requiresReload = true; shot.m_reloadTime = 2f; shot.m_reloadStaminaDrain = 2f;
        shot.m_projectileVel = shot.m_projectileVelMin = 100f; shot.m_projectileAccuracy = shot.m_projectileAccuracyMin = 0f;
        var bolt = Item(db, scene, prefabs, "BoltIron", ItemDrop.ItemData.ItemType.Ammo, Skills.SkillType.None, Damage(pierce: 20), 100).m_attack;
        bolt.m_attackProjectile = new GameObject("bolt_projectile");
        bolt.m_attackProjectile.transform.SetParent(prefabs, false);
        bolt.m_attackProjectile.AddComponent<ZNetView>(); bolt.m_attackProjectile.AddComponent<Projectile>();
        bolt.m_projectileVel = bolt.m_projectileVelMin = bolt.m_projectileAccuracy = bolt.m_projectileAccuracyMin = 0f;
        Item(db, scene, prefabs, "ShieldWood", ItemDrop.ItemData.ItemType.Shield, Skills.SkillType.Blocking, default, 1);
        Item(db, scene, prefabs, "ArmorIronChest", ItemDrop.ItemData.ItemType.Chest, Skills.SkillType.None, default, 1);
        Item(db, scene, prefabs, "HelmetIron", ItemDrop.ItemData.ItemType.Helmet, Skills.SkillType.None, default, 1);
        Item(db, scene, prefabs, "ArmorIronLegs", ItemDrop.ItemData.ItemType.Legs, Skills.SkillType.None, default, 1);
        Item(db, scene, prefabs, "CapeLinen", ItemDrop.ItemData.ItemType.Shoulder, Skills.SkillType.None, default, 1);
        var pieces = new GameObject("_HammerPieceTable").AddComponent<PieceTable>();
        pieces.transform.SetParent(prefabs, false);
        Item(db, scene, prefabs, "Hammer", ItemDrop.ItemData.ItemType.Tool, Skills.SkillType.None, default, 1).m_buildPieces = pieces;
        Item(db, scene, prefabs, "Cultivator", ItemDrop.ItemData.ItemType.Tool, Skills.SkillType.None, default, 1).m_buildPieces = Table(prefabs, "_CultivatorPieceTable");
        Item(db, scene, prefabs, "Hoe", ItemDrop.ItemData.ItemType.Tool, Skills.SkillType.None, default, 1).m_buildPieces = Table(prefabs, "_HoePieceTable");
        var rod = Item(db, scene, prefabs, "FishingRod", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Fishing, default, 1);
        rod.m_animationState = ItemDrop.ItemData.AnimationState.FishingRod;
        Work(db, scene, prefabs, pieces, rod);
        Recipe(db, "SwordIron", ("Wood", 2), ("Iron", 20));
        Recipe(db, "AxeIron", ("Wood", 2), ("Iron", 20));
        Recipe(db, "KnifeFlint", ("Wood", 2), ("Stone", 2));
        Recipe(db, "MaceIron", ("Wood", 2), ("Iron", 20));
        Recipe(db, "PickaxeIron", ("Wood", 3), ("Iron", 20));
        Recipe(db, "BowFineWood", ("Wood", 10), ("Resin", 5));
        Recipe(db, "ShieldWood", ("Wood", 10), ("Resin", 4));
        Recipe(db, "CrossbowArbalest", ("Wood", 10), ("Iron", 10));
        Recipe(db, "BoltIron", ("Wood", 2), ("Iron", 1));
        Recipe(db, "ArmorIronChest", ("Iron", 20));
        Recipe(db, "HelmetIron", ("Iron", 20));
        Recipe(db, "ArmorIronLegs", ("Iron", 20));
        Recipe(db, "CapeLinen", ("Wood", 2));
        Recipe(db, "Hammer", ("Wood", 3), ("Stone", 2));
        Recipe(db, "Cultivator", ("Wood", 5), ("Iron", 5));
        Recipe(db, "FishingRod", ("Wood", 8), ("Resin", 2));
        Recipe(db, "Hoe", ("Wood", 5), ("Stone", 2));
        // Tar gets a recipe here (two resin). In the game, tar is gathered, not crafted.
        Recipe(db, "Tar", ("Resin", 2));
        Foundry(scene, prefabs, db.GetItemPrefab("Iron"), db.GetItemPrefab("HelmetIron"));
        Workbench(scene, prefabs);
        ModContent(db, scene, prefabs);
        Creature(scene, prefabs, "Greydwarf", 200f);
        // Staves whose cast raises an area on the caster: an elemental nova that hurts enemies, a blood ward that shields the caster.
        // The nova costs eitr, the blood ward health.
        Staff(db, scene, prefabs, "StaffNova", Skills.SkillType.ElementalMagic, Damage(blunt: 20), Area(prefabs, "staff_nova_aoe", "")).m_attackEitr = 20f;
        Effect<SE_Shield>(db, "Staff_shield", 60f);
        var ward = Area(prefabs, "staff_shield_aoe", "Staff_shield");
        ward.m_hitOwner = ward.m_hitFriendly = true; ward.m_hitEnemy = false;
        Staff(db, scene, prefabs, "StaffShield", Skills.SkillType.BloodMagic, default, ward).m_attackHealth = 10f;
        // The game's burning, poison and wet effects, which hits and SEMan add by name.
        Effect<SE_Burning>(db, "Burning", 5f); Effect<SE_Burning>(db, "Spirit", 3f); Effect<SE_Poison>(db, "Poison", 0f); Effect<SE_Wet>(db, "Wet", 60f);
        // Rested, which resting by a fire gives (its length grows with comfort).
        Effect<SE_Rested>(db, "Rested", 0f);
    }

    static PieceTable Table(Transform prefabs, string name)
    {
        var table = new GameObject(name).AddComponent<PieceTable>();
        table.transform.SetParent(prefabs, false);
        return table;
    }

    /// <summary>
    /// What work needs: a tree and a rock with drop tables (wood and stone lie on the item layer
    /// as the game's items do), a wall and the repair tool for the hammer, carrot seeds and their
    /// sapling for the cultivator, a level-ground piece for the hoe, and the rod's cast: a
    /// fishing float, bait and a fish.
    /// </summary>
    static void Work(ObjectDB db, ZNetScene scene, Transform prefabs, PieceTable hammer, ItemDrop.ItemData.SharedData rod)
    {
        GameObject Prefab(string name, string layer, Vector3 size, params Type[] components)
        {
            var go = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
            go.transform.SetParent(prefabs, false);
            go.AddComponent<ZNetView>();
            if (size != Vector3.zero) { var box = go.AddComponent<BoxCollider>(); box.size = size; box.center = new Vector3(0f, size.y / 2f, 0f); }
            foreach (var type in components) go.AddComponent(type);
            scene.m_prefabs.Add(go);
            scene.m_namedPrefabs[name.GetStableHashCode()] = go;
            return go;
        }
        Piece.Requirement[] Cost(string item, int amount) => new[] { new Piece.Requirement { m_resItem = db.GetItemPrefab(item).GetComponent<ItemDrop>(), m_amount = amount } };
        DropTable.DropData Drop(string item, int stack) => new() { m_item = db.GetItemPrefab(item), m_stackMin = stack, m_stackMax = stack, m_weight = 1f };
        foreach (var name in new[] { "Wood", "Stone" })
        {
            var item = db.GetItemPrefab(name);
            item.layer = LayerMask.NameToLayer("item");
            item.AddComponent<Rigidbody>(); item.AddComponent<BoxCollider>().size = Vector3.one * .3f;
        }
        var tree = Prefab("Beech1", "static_solid", new Vector3(.6f, 8f, .6f), typeof(TreeBase)).GetComponent<TreeBase>();
        tree.m_health = 400f; tree.m_dropWhenDestroyed.m_drops.Add(Drop("Wood", 10));
        var rock = Prefab("rock4_copper", "static_solid", new Vector3(2f, 1.5f, 2f), typeof(MineRock)).GetComponent<MineRock>();
        rock.m_health = 200f; rock.m_dropItems.m_drops.Add(Drop("Stone", 10));
        var wall = Prefab("woodwall", "piece", new Vector3(2f, 2f, .2f), typeof(Piece), typeof(WearNTear));
        wall.GetComponent<Piece>().m_name = "$piece_woodwall"; wall.GetComponent<Piece>().m_resources = Cost("Wood", 1);
        var repair = Prefab("Repair", "piece", Vector3.zero, typeof(Piece)).GetComponent<Piece>();
        repair.m_repairPiece = true;
        hammer.m_pieces.AddRange(new[] { wall, repair.gameObject });
        Item(db, scene, prefabs, "CarrotSeeds", ItemDrop.ItemData.ItemType.Material, Skills.SkillType.None, default, 100);
        var sapling = Prefab("sapling_carrot", "piece_nonsolid", new Vector3(.2f, .5f, .2f), typeof(Piece), typeof(Plant));
        sapling.GetComponent<Piece>().m_name = "$piece_sapling_carrot"; sapling.GetComponent<Piece>().m_resources = Cost("CarrotSeeds", 1);
        var plant = sapling.GetComponent<Plant>();
        plant.m_name = "$piece_sapling_carrot"; plant.m_growTime = plant.m_growTimeMax = 4000f; plant.m_growRadius = .5f;
        db.GetItemPrefab("Cultivator").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces.Add(sapling);
        var level = Prefab("mud_road", "piece", Vector3.zero, typeof(Piece), typeof(TerrainOp));
        level.GetComponent<Piece>().m_name = "$piece_mud_road";
        level.GetComponent<TerrainOp>().m_settings = new TerrainOp.Settings { m_level = true, m_levelRadius = 2f, m_square = true, m_paintCleared = true, m_paintRadius = 2f };
        db.GetItemPrefab("Hoe").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces.Add(level);
        // The rod's drawn cast looses a falling projectile that takes the bait equipped as its ammo
        // and spawns the float where it lands.
        Item(db, scene, prefabs, "FishingBait", ItemDrop.ItemData.ItemType.Ammo, Skills.SkillType.None, default, 100);
        var fishingFloat = Prefab("FishingFloat", "Default", Vector3.zero, typeof(FishingFloat)).GetComponent<FishingFloat>();
        fishingFloat.m_pullLineSpeed = 3f;
        var cast = Prefab("fishingrod_projectile", "Default", Vector3.zero, typeof(Projectile)).GetComponent<Projectile>();
        cast.m_gravity = 9.81f; cast.m_spawnOnHit = fishingFloat.gameObject;
        rod.m_attack.m_attackType = Attack.AttackType.Projectile; rod.m_attack.m_bowDraw = true;
        rod.m_attack.m_attackProjectile = cast.gameObject;
        rod.m_attack.m_projectileVel = rod.m_attack.m_projectileVelMin = 10f; rod.m_attack.m_projectileAccuracy = rod.m_attack.m_projectileAccuracyMin = 0f;
        Item(db, scene, prefabs, "Fish2", ItemDrop.ItemData.ItemType.Fish, Skills.SkillType.None, default, 20);
        var fishPrefab = db.GetItemPrefab("Fish2");
        fishPrefab.AddComponent<Fish>().m_baits.Add(db.GetItemPrefab("FishingBait"));
        fishPrefab.GetComponent<Fish>().m_pickupItem = fishPrefab;
        // An older fish with no item of its own: its catch is picked up through the fish's Pickup RPC.
        var legacy = Prefab("Fish2Legacy", "Default", Vector3.zero, typeof(Fish)).GetComponent<Fish>();
        legacy.m_baits.Add(db.GetItemPrefab("FishingBait")); legacy.m_pickupItem = fishPrefab;
    }

    /// <summary>A creature prefab: a body collider on the character layer, its AI and health.</summary>
    static void Creature(ZNetScene scene, Transform prefabs, string name, float health)
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer("character") };
        go.transform.SetParent(prefabs, false);
        go.AddComponent<ZNetView>(); go.AddComponent<BaseAI>();
        go.AddComponent<CapsuleCollider>().center = Vector3.up;
        var creature = go.AddComponent<Character>();
        creature.m_name = "$enemy_" + name.ToLowerInvariant();
        creature.m_health = health;
        scene.m_prefabs.Add(go);
        scene.m_namedPrefabs[name.GetStableHashCode()] = go;
    }

    static Attack Staff(ObjectDB db, ZNetScene scene, Transform prefabs, string name, Skills.SkillType skill, HitData.DamageTypes damage, Aoe area)
    {
        var cast = Item(db, scene, prefabs, name, ItemDrop.ItemData.ItemType.TwoHandedWeapon, skill, damage, 1).m_attack;
        cast.m_attackType = Attack.AttackType.None;
        cast.m_attackAnimation = "staff_cast";
        cast.m_spawnOnTrigger = area.gameObject;
        Recipe(db, name, ("Wood", 5), ("Resin", 2));
        return cast;
    }

    static Aoe Area(Transform prefabs, string name, string statusEffect)
    {
        var go = new GameObject(name);
        go.transform.SetParent(prefabs, false);
        var area = go.AddComponent<Aoe>();
        area.m_radius = 4f; area.m_ttl = 1f; area.m_statusEffect = statusEffect;
        return area;
    }

    static void Effect<T>(ObjectDB db, string name, float ttl) where T : StatusEffect
    {
        var effect = ScriptableObject.CreateInstance<T>();
        effect.name = name; effect.m_name = "$se_" + name.ToLowerInvariant(); effect.m_ttl = ttl;
        db.m_StatusEffects.Add(effect);
    }

    /// <summary>
    /// What the other mods' interop works on: a fish (an ingredient with quality levels), a belt
    /// crafted from it at the workbench, an axe whose hits carry poison, and a chest piece.
    /// </summary>
    static void ModContent(ObjectDB db, ZNetScene scene, Transform prefabs)
    {
        Item(db, scene, prefabs, "Fish1", ItemDrop.ItemData.ItemType.Material, Skills.SkillType.None, default, 20).m_maxQuality = 5;
        Item(db, scene, prefabs, "BeltStrength", ItemDrop.ItemData.ItemType.Utility, Skills.SkillType.None, default, 1);
        Recipe(db, "BeltStrength", ("Fish1", 1), ("Iron", 5));
        db.m_recipes[^1].m_craftingStation = scene.GetPrefab("piece_workbench").GetComponent<CraftingStation>();
        Item(db, scene, prefabs, "AxeJotunBane", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Axes, new HitData.DamageTypes { m_slash = 40, m_poison = 20, m_chop = 40 }, 1);
        Recipe(db, "AxeJotunBane", ("Wood", 2), ("Iron", 10));
        var chest = new GameObject("piece_chest_wood");
        chest.transform.SetParent(prefabs, false);
        chest.AddComponent<ZNetView>();
        var container = chest.AddComponent<Container>();
        container.m_name = "$piece_chestwood"; container.m_width = 5; container.m_height = 2;
        scene.m_prefabs.Add(chest);
        scene.m_namedPrefabs[chest.name.GetStableHashCode()] = chest;
    }

    /// <summary>The workbench piece: a crafting station (the forge works at the player's station).</summary>
    static void Workbench(ZNetScene scene, Transform prefabs)
    {
        var go = new GameObject("piece_workbench");
        go.transform.SetParent(prefabs, false);
        go.AddComponent<ZNetView>();
        var station = go.AddComponent<CraftingStation>();
        station.m_name = "$piece_workbench"; station.m_craftingSkill = Skills.SkillType.Crafting;
        scene.m_prefabs.Add(go);
        scene.m_namedPrefabs[go.name.GetStableHashCode()] = go;
    }

    /// <summary>The foundry piece: a cooking station with two slots that turns iron into a helmet.</summary>
    static void Foundry(ZNetScene scene, Transform prefabs, GameObject input, GameObject output)
    {
        var go = new GameObject("piece_FrostFoundry");
        go.transform.SetParent(prefabs, false);
        go.AddComponent<ZNetView>();
        var station = go.AddComponent<CookingStation>();
        station.m_slots = new[] { new GameObject("slot0").transform, new GameObject("slot1").transform };
        foreach (var slot in station.m_slots) slot.SetParent(go.transform, false);
        station.m_recordCrafter = true;
        station.m_conversion.Add(new CookingStation.ItemConversion { m_from = input.GetComponent<ItemDrop>(), m_to = output.GetComponent<ItemDrop>(), m_cookTime = 2f });
        scene.m_prefabs.Add(go);
        scene.m_namedPrefabs[go.name.GetStableHashCode()] = go;
    }

    static ItemDrop.ItemData.SharedData Item(ObjectDB db, ZNetScene scene, Transform prefabs, string name, ItemDrop.ItemData.ItemType type, Skills.SkillType skill, HitData.DamageTypes damage, int stack)
    {
        var go = new GameObject(name, typeof(ZNetView));
        go.transform.SetParent(prefabs, false);
        var drop = go.AddComponent<ItemDrop>();
        var equipment = type != ItemDrop.ItemData.ItemType.Material;
        // Every item's shared data follows the same few rules here instead of the game's own
        // per-item values. Any type other than Material counts as equipment, so ammo, fish and
        // tools count too. Equipment gets quality 4, durability 200 and weight 1.5. Chests and
        // helmets get armour 14 and shields block power 20. Each icon is a blank 4x4 texture in
        // place of the game's drawn icon.
        drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData
        {
            m_name = "$item_" + name.ToLowerInvariant(), m_itemType = type, m_skillType = skill, m_damages = damage,
            m_maxStackSize = stack, m_maxQuality = equipment ? 4 : 1, m_useDurability = equipment, m_maxDurability = equipment ? 200 : 100,
            m_armor = type is ItemDrop.ItemData.ItemType.Chest or ItemDrop.ItemData.ItemType.Helmet ? 14 : 0,
            m_blockPower = type == ItemDrop.ItemData.ItemType.Shield ? 20 : 0, m_weight = equipment ? 1.5f : 1f,
            m_icons = new[] { Sprite.Create(new Texture2D(4, 4), new Rect(0, 0, 4, 4), new Vector2(.5f, .5f)) }
        };
        drop.m_itemData.m_dropPrefab = go;
        // Equipment gets the single shared box mesh from Model as its look rather than a model of
        // its own, as items have in the game. Materials get no attach child at all.
        if (equipment) Model(go.transform);
        db.m_items.Add(go);
        scene.m_prefabs.Add(go);
        scene.m_namedPrefabs[name.GetStableHashCode()] = go;
        return drop.m_itemData.m_shared;
    }

    static Mesh s_box;

    /// <summary>The item's model: an "attach" child holding a small box mesh, which equipping and stands copy.</summary>
    static void Model(Transform item)
    {
        if (!s_box)
        {
            s_box = new Mesh { name = "box" };
            s_box.vertices = Enumerable.Range(0, 8).Select(i => new Vector3((i & 1) * .1f - .05f, (i >> 1 & 1) * .8f, (i >> 2 & 1) * .04f - .02f)).ToArray();
            s_box.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            s_box.normals = s_box.vertices.Select(v => (v - new Vector3(0, .4f, 0)).normalized).ToArray();
            s_box.RecalculateBounds();
        }
        var attach = new GameObject("attach", typeof(MeshFilter), typeof(MeshRenderer));
        attach.transform.SetParent(item, false);
        attach.GetComponent<MeshFilter>().sharedMesh = s_box;
    }

    static GameObject Sound(Transform prefabs, string name, float seconds)
    {
        var go = new GameObject(name, typeof(AudioSource));
        go.transform.SetParent(prefabs, false);
        // The clip is given a length but no samples are written to it, so these sound prefabs
        // carry no recorded sound, unlike the game's. For example, .4 seconds at 44100 Hz gives
        // (int)(.4f * 44100) = 17640 mono samples, and .5 seconds gives 22050.
        var clip = AudioClip.Create(name, (int)(seconds * 44100), 1, 44100, false);
        go.AddComponent<ZSFX>().m_audioClips = new[] { clip };
        return go;
    }

    static void Recipe(ObjectDB db, string item, params (string Name, int Amount)[] resources)
    {
        var recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "Recipe_" + item;
        recipe.m_item = db.GetItemPrefab(item).GetComponent<ItemDrop>();
        recipe.m_resources = resources.Select(r => new Piece.Requirement { m_resItem = db.GetItemPrefab(r.Name).GetComponent<ItemDrop>(), m_amount = r.Amount }).ToArray();
        db.m_recipes.Add(recipe);
    }
}
