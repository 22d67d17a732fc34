// Stand-in for the game's skills, AI, animation events and damage text (assembly_valheim.dll); not the real game.
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Skills : MonoBehaviour
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed, Pickaxes, WoodCutting, Crossbows, Jump = 100, Sneak, Run, Swim, Fishing, Cooking, Crafting = 107 }

    public class Skill { public float m_level, m_accumulator; }

    public Dictionary<SkillType, Skill> m_skillData = new();

    public Skill GetSkill(SkillType type) => m_skillData.TryGetValue(type, out var skill) ? skill : m_skillData[type] = new Skill();
    public float GetSkillLevel(SkillType type) => type == SkillType.None ? 0f : GetSkill(type).m_level;
    public float GetSkillFactor(SkillType type) => Mathf.Clamp01(GetSkillLevel(type) / 100f);

    public void GetRandomSkillRange(out float min, out float max, SkillType skillType)
    {
        float center = Mathf.Lerp(.4f, 1f, GetSkillFactor(skillType));
        min = Mathf.Clamp01(center - .15f);
        max = Mathf.Clamp01(center + .15f);
    }

    public float GetRandomSkillFactor(SkillType skillType)
    {
        GetRandomSkillRange(out float min, out float max, skillType);
        return Mathf.Lerp(min, max, UnityEngine.Random.value);
    }

    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None) return;
        var skill = GetSkill(skillType);
        if (skill.m_level >= 100f) return;
        skill.m_accumulator += factor;
        float next = Mathf.Pow(Mathf.Floor(skill.m_level) + 1f, 1.5f) * .5f + .5f;
        if (skill.m_accumulator < next) return;
        skill.m_level = Mathf.Min(100f, Mathf.Floor(skill.m_level) + 1f);
        skill.m_accumulator = 0f;
    }
}

public class BaseAI : MonoBehaviour
{
    public bool m_alerted;

    public bool IsAlerted() => m_alerted;
    public void SetAlerted(bool alert) => m_alerted = alert;

    public static bool IsEnemy(Character a, Character b)
    {
        if (a == b || !a || !b) return false;
        bool tamedA = a.IsTamed(), tamedB = b.IsTamed();
        var fa = a.GetFaction();
        var fb = b.GetFaction();
        if (tamedA || tamedB) return !(tamedA && tamedB) && !(tamedA && fb == Character.Faction.Players) && !(tamedB && fa == Character.Faction.Players);
        if (fa == fb) return false;
        if (fa == Character.Faction.Boss || fb == Character.Faction.Boss) return fa == Character.Faction.Players || fb == Character.Faction.Players;
        return true;
    }
}

public class CharacterAnimEvent : MonoBehaviour
{
    public Character m_character;
    public float m_speed = 1f;

    public void Awake() => m_character = GetComponentInParent<Character>();

    /// <summary>
    /// Only records the scale in m_speed. The game's handler changes the animator's playback speed
    /// instead.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Speed(float speedScale) => m_speed = speedScale;
}

public class DamageText : MonoBehaviour
{
    public enum TextType { Normal, Resistant, Weak, Immune, Heal, TooHard, Blocked, Bonus }

    public class WorldTextInstance { public TextType m_type; public Vector3 m_worldPos; public string m_text; public bool m_player; public float m_timer; }

    public static DamageText instance;
    public float m_textDuration = 1.5f;
    public List<WorldTextInstance> m_worldTexts = new();

    public void Awake() => instance = this;
    public void OnDestroy() { if (instance == this) instance = null; }

    public void LateUpdate()
    {
        foreach (var text in m_worldTexts) text.m_timer += Time.deltaTime;
        m_worldTexts.RemoveAll(t => t.m_timer > m_textDuration);
    }

    public void ShowText(HitData.DamageModifier type, Vector3 pos, float dmg, bool player = false) => ShowText(type switch
    {
        HitData.DamageModifier.Immune or HitData.DamageModifier.Ignore => TextType.Immune,
        HitData.DamageModifier.Resistant or HitData.DamageModifier.VeryResistant or HitData.DamageModifier.SlightlyResistant => TextType.Resistant,
        HitData.DamageModifier.Weak or HitData.DamageModifier.VeryWeak or HitData.DamageModifier.SlightlyWeak => TextType.Weak,
        _ => TextType.Normal
    }, pos, dmg, player);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowText(TextType type, Vector3 pos, float dmg, bool player = false) => ShowText(type, pos, dmg.ToString("0.#", CultureInfo.InvariantCulture), player);

    /// <summary>
    /// Only adds an entry, which LateUpdate drops after m_textDuration seconds, and nothing is
    /// drawn. The game's DamageText shows the text floating on screen at the hit point.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowText(TextType type, Vector3 pos, string text, bool player = false) =>
        m_worldTexts.Add(new WorldTextInstance { m_type = type, m_worldPos = pos, m_text = text, m_player = player });
}

public class GrapplingPoint : MonoBehaviour
{
    public static Character m_localGrappler;
}

public class SpawnAbility : MonoBehaviour, IProjectile
{
    public GameObject[] m_spawnPrefab = new GameObject[0];
    public int m_maxSpawned = 1;
    public bool m_setMaxInstancesFromWeaponLevel;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        foreach (var prefab in m_spawnPrefab.Where(p => p))
        {
            var spawned = Instantiate(prefab, transform.position, transform.rotation).GetComponent<Character>();
            if (spawned && owner && owner.IsPlayer()) spawned.m_tamed = true;
        }
        Destroy(gameObject);
    }
}
