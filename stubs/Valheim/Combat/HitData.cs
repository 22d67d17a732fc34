// Stand-in for the game's HitData (assembly_valheim.dll); not the real game.
using System.Runtime.CompilerServices;
using UnityEngine;

public class HitData
{
    public enum DamageType { Blunt = 1, Slash = 2, Pierce = 4, Chop = 8, Pickaxe = 16, Fire = 32, Frost = 64, Lightning = 128, Poison = 256, Spirit = 512, Damage = 1024 }
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }
    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Burning = 5, Poisoned = 7 }

    [Serializable]
    public struct DamageModPair { public DamageType m_type; public DamageModifier m_modifier; }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit, m_nonPlayer;

        public float GetTotalPhysicalDamage() => m_blunt + m_slash + m_pierce;
        public float GetTotalElementalDamage() => m_fire + m_frost + m_lightning;
        public float GetTotalBlockableDamage() => m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit + m_nonPlayer;
        public DamageTypes Clone() => this;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier; m_pickaxe *= multiplier;
            m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier; m_nonPlayer *= multiplier;
        }

        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier; m_blunt += other.m_blunt * multiplier; m_slash += other.m_slash * multiplier; m_pierce += other.m_pierce * multiplier;
            m_chop += other.m_chop * multiplier; m_pickaxe += other.m_pickaxe * multiplier; m_fire += other.m_fire * multiplier; m_frost += other.m_frost * multiplier;
            m_lightning += other.m_lightning * multiplier; m_poison += other.m_poison * multiplier; m_spirit += other.m_spirit * multiplier; m_nonPlayer += other.m_nonPlayer * multiplier;
        }

        public void IncreaseEqually(float totalDamageIncrease, bool seperateUtilityDamage = false)
        {
            float utility = m_chop + m_pickaxe;
            float combat = GetTotalDamage() - (seperateUtilityDamage ? utility : 0f);
            float utilityScale = seperateUtilityDamage && utility > 0f ? 1f + totalDamageIncrease / utility : 1f;
            float chop = m_chop * utilityScale, pickaxe = m_pickaxe * utilityScale;
            if (combat > 0f) Modify(1f + totalDamageIncrease / combat);
            if (seperateUtilityDamage) { m_chop = chop; m_pickaxe = pickaxe; }
        }

        public static float ApplyArmor(float dmg, float ac) => ac < dmg / 2f ? dmg - ac : Mathf.Clamp01(dmg / (ac * 4f)) * dmg;

        public void ApplyArmor(float ac)
        {
            if (ac <= 0f) return;
            float total = m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
            if (total <= 0f) return;
            float scale = ApplyArmor(total, ac) / total;
            m_blunt *= scale; m_slash *= scale; m_pierce *= scale; m_fire *= scale; m_frost *= scale; m_lightning *= scale; m_poison *= scale; m_spirit *= scale;
        }
    }

    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public DamageModifiers Clone() => this;

        public void Apply(List<DamageModPair> modifiers)
        {
            foreach (var pair in modifiers)
                if (ShouldOverride(GetModifier(pair.m_type), pair.m_modifier)) SetModifier(pair.m_type, pair.m_modifier);
        }

        static bool ShouldOverride(DamageModifier a, DamageModifier b) =>
            a != DamageModifier.Ignore && (b == DamageModifier.Immune || a == DamageModifier.Normal || Rank(b) < Rank(a));

        static int Rank(DamageModifier m) => m switch
        {
            DamageModifier.Immune => 0, DamageModifier.VeryResistant => 1, DamageModifier.Resistant => 2, DamageModifier.SlightlyResistant => 3,
            DamageModifier.Normal => 4, DamageModifier.SlightlyWeak => 5, DamageModifier.Weak => 6, DamageModifier.VeryWeak => 7, _ => 8
        };

        public DamageModifier GetModifier(DamageType type) => type switch
        {
            DamageType.Blunt => m_blunt, DamageType.Slash => m_slash, DamageType.Pierce => m_pierce, DamageType.Chop => m_chop, DamageType.Pickaxe => m_pickaxe,
            DamageType.Fire => m_fire, DamageType.Frost => m_frost, DamageType.Lightning => m_lightning, DamageType.Poison => m_poison, DamageType.Spirit => m_spirit,
            _ => DamageModifier.Normal
        };

        void SetModifier(DamageType type, DamageModifier mod)
        {
            switch (type)
            {
                case DamageType.Blunt: m_blunt = mod; break;
                case DamageType.Slash: m_slash = mod; break;
                case DamageType.Pierce: m_pierce = mod; break;
                case DamageType.Chop: m_chop = mod; break;
                case DamageType.Pickaxe: m_pickaxe = mod; break;
                case DamageType.Fire: m_fire = mod; break;
                case DamageType.Frost: m_frost = mod; break;
                case DamageType.Lightning: m_lightning = mod; break;
                case DamageType.Poison: m_poison = mod; break;
                case DamageType.Spirit: m_spirit = mod; break;
            }
        }
    }

    public DamageTypes m_damage;
    public bool m_dodgeable, m_blockable, m_ranged, m_ignorePVP;
    public short m_toolTier, m_itemLevel;
    public float m_pushForce, m_backstabBonus = 1f, m_staggerMultiplier = 1f, m_healthReturn;
    public Vector3 m_point = Vector3.zero, m_dir = Vector3.zero;
    public int m_statusEffectHash;
    public HitType m_hitType;
    public Skills.SkillType m_skill;
    public float m_skillRaiseAmount = 1f, m_skillLevel;
    public Collider m_hitCollider;
    public ZDOID m_attacker = ZDOID.None;
    Character m_attackerCharacter;

    public HitData() { }
    public HitData(float damage) { m_damage.m_damage = damage; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public HitData Clone() => (HitData)MemberwiseClone();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Serialize(ref ZPackage pkg)
    {
        var d = m_damage;
        foreach (var v in new[] { d.m_damage, d.m_blunt, d.m_slash, d.m_pierce, d.m_chop, d.m_pickaxe, d.m_fire, d.m_frost, d.m_lightning, d.m_poison, d.m_spirit, d.m_nonPlayer }) pkg.Write(v);
        pkg.Write((int)m_toolTier); pkg.Write(m_pushForce); pkg.Write(m_backstabBonus); pkg.Write(m_staggerMultiplier); pkg.Write(m_healthReturn);
        pkg.Write(m_dodgeable); pkg.Write(m_blockable); pkg.Write(m_ranged); pkg.Write(m_ignorePVP);
        pkg.Write(m_point); pkg.Write(m_dir); pkg.Write(m_statusEffectHash); pkg.Write((int)m_hitType); pkg.Write((int)m_skill); pkg.Write(m_skillRaiseAmount); pkg.Write((int)m_itemLevel); pkg.Write(m_skillLevel);
        pkg.Write(m_attacker);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Deserialize(ref ZPackage pkg)
    {
        m_damage = new DamageTypes
        {
            m_damage = pkg.ReadSingle(), m_blunt = pkg.ReadSingle(), m_slash = pkg.ReadSingle(), m_pierce = pkg.ReadSingle(), m_chop = pkg.ReadSingle(), m_pickaxe = pkg.ReadSingle(),
            m_fire = pkg.ReadSingle(), m_frost = pkg.ReadSingle(), m_lightning = pkg.ReadSingle(), m_poison = pkg.ReadSingle(), m_spirit = pkg.ReadSingle(), m_nonPlayer = pkg.ReadSingle()
        };
        m_toolTier = (short)pkg.ReadInt(); m_pushForce = pkg.ReadSingle(); m_backstabBonus = pkg.ReadSingle(); m_staggerMultiplier = pkg.ReadSingle(); m_healthReturn = pkg.ReadSingle();
        m_dodgeable = pkg.ReadBool(); m_blockable = pkg.ReadBool(); m_ranged = pkg.ReadBool(); m_ignorePVP = pkg.ReadBool();
        m_point = pkg.ReadVector3(); m_dir = pkg.ReadVector3(); m_statusEffectHash = pkg.ReadInt(); m_hitType = (HitType)pkg.ReadInt(); m_skill = (Skills.SkillType)pkg.ReadInt(); m_skillRaiseAmount = pkg.ReadSingle();
        m_itemLevel = (short)pkg.ReadInt(); m_skillLevel = pkg.ReadSingle();
        m_attacker = pkg.ReadZDOID(); m_attackerCharacter = null;
    }

    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public float GetTotalPhysicalDamage() => m_damage.GetTotalPhysicalDamage();
    public float GetTotalElementalDamage() => m_damage.GetTotalElementalDamage();
    public float GetTotalBlockableDamage() => m_damage.GetTotalBlockableDamage();
    public bool HaveAttacker() => !m_attacker.IsNone() || m_attackerCharacter;

    public void SetAttacker(Character attacker)
    {
        m_attackerCharacter = attacker;
        m_attacker = attacker ? attacker.GetZDOID() : ZDOID.None;
    }

    public Character GetAttacker()
    {
        if (m_attackerCharacter) return m_attackerCharacter;
        if (m_attacker.IsNone() || !ZNetScene.instance) return null;
        var go = ZNetScene.instance.FindInstance(m_attacker);
        return m_attackerCharacter = go ? go.GetComponent<Character>() : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyModifier(float multiplier) => m_damage.Modify(multiplier);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyArmor(float ac) => m_damage.ApplyArmor(ac);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier)
    {
        significantModifier = DamageModifier.Normal;
        float before = m_damage.GetTotalDamage();
        m_damage.m_blunt = Scale(m_damage.m_blunt, modifiers.m_blunt, ref significantModifier);
        m_damage.m_slash = Scale(m_damage.m_slash, modifiers.m_slash, ref significantModifier);
        m_damage.m_pierce = Scale(m_damage.m_pierce, modifiers.m_pierce, ref significantModifier);
        m_damage.m_chop = Scale(m_damage.m_chop, modifiers.m_chop, ref significantModifier);
        m_damage.m_pickaxe = Scale(m_damage.m_pickaxe, modifiers.m_pickaxe, ref significantModifier);
        m_damage.m_fire = Scale(m_damage.m_fire, modifiers.m_fire, ref significantModifier);
        m_damage.m_frost = Scale(m_damage.m_frost, modifiers.m_frost, ref significantModifier);
        m_damage.m_lightning = Scale(m_damage.m_lightning, modifiers.m_lightning, ref significantModifier);
        m_damage.m_poison = Scale(m_damage.m_poison, modifiers.m_poison, ref significantModifier);
        m_damage.m_spirit = Scale(m_damage.m_spirit, modifiers.m_spirit, ref significantModifier);
        if (before <= 0f) significantModifier = DamageModifier.Normal;
    }

    static float Scale(float value, DamageModifier mod, ref DamageModifier significant)
    {
        if (value <= 0f) return value;
        float factor = mod switch
        {
            DamageModifier.Resistant => .5f, DamageModifier.VeryResistant => .25f, DamageModifier.SlightlyResistant => .75f,
            DamageModifier.Weak => 1.5f, DamageModifier.VeryWeak => 2f, DamageModifier.SlightlyWeak => 1.25f,
            DamageModifier.Immune or DamageModifier.Ignore => 0f, _ => 1f
        };
        if (mod != DamageModifier.Normal && mod != DamageModifier.Ignore) significant = mod;
        return value * factor;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BlockDamage(float damage)
    {
        float total = GetTotalBlockableDamage();
        float left = Mathf.Max(0f, total - damage);
        if (total <= 0f) return;
        float scale = left / total;
        m_damage.m_blunt *= scale; m_damage.m_slash *= scale; m_damage.m_pierce *= scale; m_damage.m_fire *= scale;
        m_damage.m_frost *= scale; m_damage.m_lightning *= scale; m_damage.m_poison *= scale; m_damage.m_spirit *= scale;
    }
}
