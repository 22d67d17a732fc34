/*
 * Picks short lists of existing game sound clips for each of twelve effect families, separately
 * for swing and impact, by reading the loaded ObjectDB. Index reflects over the public EffectList
 * fields of every item's shared data, attacks and projectiles. It maps effect prefab names, and
 * item names with /swing or /impact, to ZSFX components. Resolve looks up the family's named
 * accent first, then its candidate weapons, and filters the clips through Collect and Suitable. It
 * caches each result until the ObjectDB instance changes, WarmUp forces a rebuild or Reset clears
 * everything. Describe and Diagnose turn the results and the raw effect data into text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Audio;

namespace Weldero.Audio;

/// <summary>
/// Discovers and captures existing Valheim sounds from the live game. No file is read from disk.
/// </summary>
internal static partial class EquipmentNativeAudio
{
    /// <summary>
    /// One chosen clip, with the mixer group of its source, a path label used for sorting and
    /// display, and a volume level.
    /// </summary>
    internal sealed class Sample { internal AudioClip Clip; internal AudioMixerGroup Mixer; internal string Path = ""; internal float Level = 1; }
    /// <summary>
    /// Cache of Resolve results keyed by family * 2 + (impact ? 1 : 0).
    /// </summary>
    private static readonly Dictionary<int, Sample[]> Samples = new();
    /// <summary>
    /// The ObjectDB the index was built from; comparing against it detects a swapped database.
    /// </summary>
    private static ObjectDB database;
    private static Dictionary<string, ZSFX[]> sourceIndex;

    /// <summary>
    /// Row per family: element 0 is the swing accent and element 1 the impact accent. Empty names
    /// skip straight to the weapon candidates.
    /// </summary>
    private static readonly string[][] Accents =
    {
        new[] { "", "" },
        new[] { "", "" },
        new[] { "sfx_weapons_lightning_enable", "sfx_weapons_lightning_impact" },
        new[] { "sfx_Poison_Start", "sfx_Poison_Start" },
        new[] { "sfx_stafforbofahri_cast", "sfx_stafforbofahri_explosion" },
        new[] { "sfx_sword_swing_overlay", "sfx_sword_hit_overlay" },
        new[] { "sfx_shield", "sfx_shield" },
        new[] { "sfx_staff_elder_root_swing", "sfx_staff_elder_root_hit" },
        new[] { "sfx_spear_throw", "sfx_sword_swing_overlay" },
        new[] { "sfx_staffthunderblood_cast", "sfx_staffthunderblood_thunder" },
        new[] { "sfx_stafforbofahri_cast", "sfx_stafforbofahri_explosion" },
        new[] { "sfx_stafffrostorbs_shield_spawn", "sfx_stafffrostorbs_shield_bounce" }
    };

    /// <summary>
    /// Candidate item prefabs per family, tried in order. The row count sets the valid family
    /// range, so Accents needs at least as many rows.
    /// </summary>
    private static readonly string[][] Weapons =
    {
        new[] { "StaffFireball", "SwordDyrnwyn", "SwordIronFire" },
        new[] { "StaffIceShards", "MaceSilver", "SwordMistwalker" },
        new[] { "StaffLightning", "AtgeirHimminAfl", "SwordNiedhoggLightning" },
        new[] { "StaffGreenRoots", "BowDraugrFang", "AxeJotunBane" },
        new[] { "StaffSpiritCaller", "StaffSkeleton", "SwordSilver" },
        new[] { "SwordSilver", "SwordBlackmetal", "SwordIron" },
        new[] { "StaffShield", "MaceSilver", "StaffSpiritCaller" },
        new[] { "StaffGreenRoots", "BowDraugrFang", "StaffShield" },
        new[] { "SpearWolfFang", "AtgeirHimminAfl", "SwordSilver" },
        new[] { "StaffShield", "StaffSkeleton", "StaffSpiritCaller" },
        new[] { "StaffSpiritCaller", "StaffShield", "StaffIceShards" },
        new[] { "StaffIceShards", "SpearChitin", "SwordMistwalker" }
    };

    internal static bool Suitable(AudioClip clip, AudioSource source)
    {
        // Rejects looping sources, empty clips and clips shorter than 0.035 s or longer than 3.5
        // s.
        if (!clip || !source || source.loop || clip.samples < 1 || clip.length < 0.035f || clip.length > 3.5f)
            return false;
        string name = clip.name.ToLowerInvariant();
        // The name filter is case-insensitive because the name is lowered first.
        return !name.Contains("loop") && !name.Contains("vibration") && !name.Contains("amplified")
            && !name.Contains("music");
    }

    private static Sample[] Collect(IEnumerable<ZSFX> sources, string path)
    {
        List<Sample> result = new();
        foreach (ZSFX effect in sources)
        {
            if (!effect) continue;
            AudioSource source = effect.GetComponent<AudioSource>();
            // A null clip array is treated as empty.
            AudioClip[] clips = effect.m_audioClips ?? Array.Empty<AudioClip>();
            for (int i = 0; i < clips.Length; i++)
            {
                AudioClip clip = clips[i];
                // The same clip reached through several effects is kept once.
                if (!Suitable(clip, source) || result.Any(x => x.Clip == clip)) continue;
                // Level is the mean of the effect's minimum and maximum volume, clamped to 0.1–1.
                // For example, 0.6 and 1.0 give 0.8, and 0.05 and 0.05 give 0.1.
                result.Add(new Sample
                {
                    Clip = clip,
                    Mixer = source.outputAudioMixerGroup,
                    Path = path + "/" + clip.name,
                    Level = Mathf.Clamp((effect.m_minVol + effect.m_maxVol) * .5f, .100f, 1f)
                });
            }
        }
        // An ordinal sort by path makes the pick independent of discovery order; at most six are
        // kept.
        return result.OrderBy(x => x.Path, StringComparer.Ordinal).Take(6).ToArray();
    }

    /// <summary>
    /// The row's named accent effect when the game has it, else the first candidate weapon whose
    /// own hit (impact) or start, trigger and trail (swing) effects hold suitable clips. Results
    /// are cached until ObjectDB changes or WarmUp drops the index.
    /// </summary>
    internal static Sample[] Resolve(int family, bool impact)
    {
        // An out-of-range family or a missing or empty ObjectDB returns empty without touching the
        // cache.
        if (family < 0 || family >= Weapons.Length || !ObjectDB.instance || ObjectDB.instance.m_items.Count == 0)
            return Array.Empty<Sample>();
        // A different ObjectDB instance invalidates the index.
        if (database != ObjectDB.instance) { sourceIndex = null; database = ObjectDB.instance; }
        // Rebuilding the index also clears Samples, because cached arrays came from the old index.
        if (sourceIndex == null) { Samples.Clear(); sourceIndex = Index(); }
        // Family 3 impact gives key 7.
        int key = family * 2 + (impact ? 1 : 0);
        if (Samples.TryGetValue(key, out Sample[] cached)) return cached;
        string accent = Accents[family][impact ? 1 : 0], kind = impact ? "/impact" : "/swing";
        // The named accent wins when it yields at least one sample.
        Sample[] result = accent.Length > 0 && sourceIndex.TryGetValue(accent, out ZSFX[] named) ? Collect(named, accent) : Array.Empty<Sample>();
        foreach (string prefab in Weapons[family])
            if (result.Length == 0 && sourceIndex.TryGetValue(prefab + kind, out ZSFX[] own)) result = Collect(own, prefab + kind);
        // Empty results are cached too, so a silent family is not searched again until the index
        // drops.
        return Samples[key] = result;
    }

    /// <summary>
    /// Sounds keyed by effect prefab name and by "item/swing" or "item/impact", read from the
    /// effect lists of every item, its attacks and their projectiles.
    /// </summary>
    private static Dictionary<string, ZSFX[]> Index()
    {
        Dictionary<string, List<ZSFX>> index = new();
        // Merges sound arrays under one key when several items or fields share it.
        void Add(string key, ZSFX[] sounds) { if (!index.TryGetValue(key, out var list)) index[key] = list = new(); list.AddRange(sounds); }
        foreach (GameObject prefab in ObjectDB.instance.m_items)
        {
            ItemDrop item = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (!item) continue;
            List<object> owners = new() { item.m_itemData.m_shared };
            foreach (Attack attack in new[] { item.m_itemData.m_shared.m_attack, item.m_itemData.m_shared.m_secondaryAttack })
            {
                if (attack == null) continue;
                owners.Add(attack);
                // Projectile components are gathered from inactive children too.
                if (attack.m_attackProjectile) owners.AddRange(attack.m_attackProjectile.GetComponentsInChildren<Projectile>(true));
            }
            foreach (object owner in owners)
                foreach (FieldInfo field in owner.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (field.GetValue(owner) is not EffectList effects) continue;
                    string name = field.Name.ToLowerInvariant();
                    // A field name containing "water" never gets a kind; "hit" maps to impact
                    // before start, trigger or trail is checked, so a name with both counts as
                    // impact.
                    string kind = name.Contains("water") ? null : name.Contains("hit") ? "/impact"
                        : name.Contains("start") || name.Contains("trigger") || name.Contains("trail") ? "/swing" : null;
                    foreach (EffectList.EffectData data in effects.m_effectPrefabs ?? Array.Empty<EffectList.EffectData>())
                    {
                        if (data == null || !data.m_enabled || !data.m_prefab) continue;
                        ZSFX[] sounds = data.m_prefab.GetComponentsInChildren<ZSFX>(true);
                        // Each enabled effect is indexed under its own prefab name whatever its
                        // field, which is how Accents names are found.
                        Add(data.m_prefab.name, sounds);
                        if (kind != null) Add(prefab.name + kind, sounds);
                    }
                }
        }
        // Duplicate components are dropped per key, and lookups use ordinal matching.
        return index.ToDictionary(x => x.Key, x => x.Value.Distinct().ToArray(), StringComparer.Ordinal);
    }

    internal static string Describe(int family, bool impact)
    {
        // This calls Resolve, so it can build the index and fill the cache as a side effect.
        Sample[] selected = Resolve(family, impact);
        return string.Join(" | ", selected.Select(x => $"{x.Path} [{x.Clip.length.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)}s; mixer={(x.Mixer ? x.Mixer.name : "master fallback")}]"));
    }

    internal static void WarmUp()
    {
        if (!ObjectDB.instance || ObjectDB.instance.m_items.Count == 0) return;
        // Forces an index rebuild and fills the cache for every family and kind: 24 lookups with
        // twelve rows.
        sourceIndex = null;
        for (int profile = 0; profile < Weapons.Length; profile++)
        {
            Resolve(profile, false);
            Resolve(profile, true);
        }
    }

    /// <summary>
    /// Lists each distinct candidate weapon with its effect fields, then every loaded ZSFX whose
    /// name holds a keyword, with each clip's Suitable verdict. It does not read or write the
    /// cache.
    /// </summary>
    internal static string Diagnose()
    {
        List<string> lines = new();
        foreach (string prefab in Weapons.SelectMany(x => x).Distinct())
        {
            GameObject obj = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop item = obj ? obj.GetComponent<ItemDrop>() : null;
            lines.Add($"WEAPON {prefab} exists={(bool)item}");
            if (!item) continue;
            Inspect(item.m_itemData.m_shared, prefab + "/shared");
            foreach (Attack attack in new[] { item.m_itemData.m_shared.m_attack, item.m_itemData.m_shared.m_secondaryAttack })
            {
                if (attack == null) continue;
                Inspect(attack, prefab + "/attack");
                if (attack.m_attackProjectile)
                    foreach (Projectile proj in attack.m_attackProjectile.GetComponentsInChildren<Projectile>(true))
                        Inspect(proj, prefab + "/projectile");
            }
        }
        void Inspect(object target, string path)
        {
            foreach (FieldInfo field in target.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                if (field.GetValue(target) is not EffectList effects) continue;
                foreach (EffectList.EffectData data in effects.m_effectPrefabs ?? Array.Empty<EffectList.EffectData>())
                    if (data?.m_prefab)
                        lines.Add($"{path}/{field.Name} -> {data.m_prefab.name} enabled={data.m_enabled} sfx={data.m_prefab.GetComponentsInChildren<ZSFX>(true).Length} audio={data.m_prefab.GetComponentsInChildren<AudioSource>(true).Length} components={string.Join(",", data.m_prefab.GetComponents<Component>().Where(c => c).Select(component => component.GetType().Name))}");
            }
        }
        foreach (ZSFX effect in Resources.FindObjectsOfTypeAll<ZSFX>())
        {
            if (!effect) continue;
            string n = effect.name.ToLowerInvariant();
            // The keyword match is case-insensitive because the name is lowered first.
            if (!new[] { "fire", "ice", "frost", "lightning", "staff", "spirit", "sword", "bow", "shield", "poison", "silver", "spear", "magic", "root" }.Any(n.Contains)) continue;
            AudioSource source = effect.GetComponent<AudioSource>();
            foreach (AudioClip clip in effect.m_audioClips ?? Array.Empty<AudioClip>())
                if (clip)
                    lines.Add($"SFX {effect.name} | {clip.name} | {clip.length}s | loop={source && source.loop} suitable={Suitable(clip, source)} | {clip.loadType}/{clip.loadState}");
        }
        return string.Join("\n", lines);
    }

    internal static void Reset()
    {
        // Clearing database as well means the next Resolve rebinds to whatever ObjectDB is
        // current.
        Samples.Clear();
        sourceIndex = null;
        database = null;
    }
}
