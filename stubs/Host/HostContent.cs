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
        Item(db, scene, prefabs, "AxeIron", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Axes, Damage(slash: 30, chop: 40), 1);
        Item(db, scene, prefabs, "PickaxeIron", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Pickaxes, Damage(pierce: 20, pickaxe: 40), 1).m_attack.m_pickaxeSpecial = true;
        Item(db, scene, prefabs, "BowFineWood", ItemDrop.ItemData.ItemType.Bow, Skills.SkillType.Bows, Damage(pierce: 32), 1).m_attack.m_bowDraw = true;
        Item(db, scene, prefabs, "ShieldWood", ItemDrop.ItemData.ItemType.Shield, Skills.SkillType.Blocking, default, 1);
        Item(db, scene, prefabs, "ArmorIronChest", ItemDrop.ItemData.ItemType.Chest, Skills.SkillType.None, default, 1);
        Item(db, scene, prefabs, "HelmetIron", ItemDrop.ItemData.ItemType.Helmet, Skills.SkillType.None, default, 1);
        var pieces = new GameObject("_HammerPieceTable").AddComponent<PieceTable>();
        pieces.transform.SetParent(prefabs, false);
        Item(db, scene, prefabs, "Hammer", ItemDrop.ItemData.ItemType.Tool, Skills.SkillType.None, default, 1).m_buildPieces = pieces;
        Item(db, scene, prefabs, "Cultivator", ItemDrop.ItemData.ItemType.Tool, Skills.SkillType.None, default, 1).m_buildPieces = pieces;
        Item(db, scene, prefabs, "FishingRod", ItemDrop.ItemData.ItemType.Tool, Skills.SkillType.Fishing, default, 1).m_animationState = ItemDrop.ItemData.AnimationState.FishingRod;
        Recipe(db, "SwordIron", ("Wood", 2), ("Iron", 20));
        Recipe(db, "AxeIron", ("Wood", 2), ("Iron", 20));
        Recipe(db, "PickaxeIron", ("Wood", 3), ("Iron", 20));
        Recipe(db, "BowFineWood", ("Wood", 10), ("Resin", 5));
        Recipe(db, "ShieldWood", ("Wood", 10), ("Resin", 4));
        Recipe(db, "ArmorIronChest", ("Iron", 20));
        Recipe(db, "HelmetIron", ("Iron", 20));
        Recipe(db, "Hammer", ("Wood", 3), ("Stone", 2));
        Recipe(db, "Cultivator", ("Wood", 5), ("Iron", 5));
        Recipe(db, "FishingRod", ("Wood", 8), ("Resin", 2));
        Recipe(db, "Tar", ("Resin", 2));
        Foundry(scene, prefabs, db.GetItemPrefab("Iron"), db.GetItemPrefab("HelmetIron"));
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
        drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData
        {
            m_name = "$item_" + name.ToLowerInvariant(), m_itemType = type, m_skillType = skill, m_damages = damage,
            m_maxStackSize = stack, m_maxQuality = equipment ? 4 : 1, m_useDurability = equipment, m_maxDurability = equipment ? 200 : 100,
            m_armor = type is ItemDrop.ItemData.ItemType.Chest or ItemDrop.ItemData.ItemType.Helmet ? 14 : 0,
            m_blockPower = type == ItemDrop.ItemData.ItemType.Shield ? 20 : 0, m_weight = equipment ? 1.5f : 1f,
            m_icons = new[] { Sprite.Create(new Texture2D(4, 4), new Rect(0, 0, 4, 4), new Vector2(.5f, .5f)) }
        };
        drop.m_itemData.m_dropPrefab = go;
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
