// Stand-in for the game's status effects and their manager (assembly_valheim.dll); not the real game.
using System.Runtime.CompilerServices;
using UnityEngine;

public class SEMan
{
    public static readonly int s_statusEffectBurning = "Burning".GetStableHashCode(), s_statusEffectSpirit = "Spirit".GetStableHashCode(),
        s_statusEffectPoison = "Poison".GetStableHashCode(), s_statusEffectWet = "Wet".GetStableHashCode(), s_statusEffectFrost = "Frost".GetStableHashCode(),
        s_statusEffectResting = "Resting".GetStableHashCode();

    public Character m_character;
    public ZNetView m_nview;
    public List<StatusEffect> m_statusEffects = new();

    public SEMan(Character character, ZNetView nview) { m_character = character; m_nview = nview; }

    IEnumerable<SE_Stats> Stats => m_statusEffects.OfType<SE_Stats>();

    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(se => se.NameHash() == nameHash);
    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash);

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        var existing = GetStatusEffect(nameHash);
        if (existing) { if (resetTime) existing.ResetTime(); return existing; }
        var template = ObjectDB.instance ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return template ? AddStatusEffect(template, false, itemLevel, skillLevel) : null;
    }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        var existing = GetStatusEffect(statusEffect.NameHash());
        if (existing) { if (resetTime) existing.ResetTime(); return existing; }
        var se = statusEffect.Clone();
        m_statusEffects.Add(se);
        se.Setup(m_character);
        se.SetLevel(itemLevel, skillLevel);
        return se;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        var se = GetStatusEffect(nameHash);
        if (!se) return false;
        se.Stop();
        m_statusEffects.Remove(se);
        return true;
    }

    /// <summary>
    /// The zdo argument is ignored, so the active effects are never written to the network object
    /// as the game's manager does. Only ticking and expiry happen here.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update(ZDO zdo, float dt)
    {
        foreach (var se in m_statusEffects.ToArray())
        {
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) { se.Stop(); m_statusEffects.Remove(se); }
        }
    }

    public void OnDamaged(HitData hit, Character attacker) { foreach (var se in m_statusEffects.ToArray()) se.OnDamaged(hit, attacker); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyHealthRegen(ref float regenMultiplier) { foreach (var s in Stats) regenMultiplier *= s.m_healthRegenMultiplier; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyStaminaRegen(ref float staminaMultiplier) { foreach (var s in Stats) staminaMultiplier *= s.m_staminaRegenMultiplier; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyEitrRegen(ref float eitrMultiplier) { foreach (var s in Stats) eitrMultiplier *= s.m_eitrRegenMultiplier; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyRunStaminaDrain(float baseDrain, ref float drain) { foreach (var s in Stats) drain += baseDrain * s.m_runStaminaDrainModifier; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyJumpStaminaUsage(float baseStaminaUse, ref float staminaUse) { foreach (var s in Stats) staminaUse += baseStaminaUse * s.m_jumpStaminaUseModifier; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse) { foreach (var s in Stats) staminaUse += baseStaminaUse * s.m_attackStaminaUseModifier; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyBlockStaminaUsage(float baseStaminaUse, ref float staminaUse) { foreach (var s in Stats) staminaUse += baseStaminaUse * s.m_blockStaminaUseModifier; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyDodgeStaminaUsage(float baseStaminaUse, ref float staminaUse) { foreach (var s in Stats) staminaUse += baseStaminaUse * s.m_dodgeStaminaUseModifier; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifySwimStaminaUsage(float baseStaminaUse, ref float staminaUse) { foreach (var s in Stats) staminaUse += baseStaminaUse * s.m_swimStaminaUseModifier; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifySneakStaminaUsage(float baseStaminaUse, ref float staminaUse) { foreach (var s in Stats) staminaUse += baseStaminaUse * s.m_sneakStaminaUseModifier; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyFallDamage(float baseDamage, ref float damage)
    {
        foreach (var s in Stats) damage += baseDamage * s.m_fallDamageModifier;
        if (damage < 0f) damage = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyNoise(float baseNoise, ref float noise) { foreach (var s in Stats) noise += baseNoise * s.m_noiseModifier; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyStealth(float baseStealth, ref float stealth) { foreach (var s in Stats) stealth += baseStealth * s.m_stealthModifier; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyTimedBlockBonus(ref float timedBlockBonus) { foreach (var s in Stats) timedBlockBonus += s.m_timedBlockBonus; }

    public void ModifyMaxCarryWeight(float baseLimit, ref float limit) { foreach (var s in Stats) limit += s.m_addMaxCarryWeight; }

    public void ApplyStatusEffectSpeedMods(ref float speed)
    {
        float baseSpeed = speed;
        foreach (var s in Stats) speed += baseSpeed * s.m_speedModifier;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyStatusEffectJumpMods(ref Vector3 jump)
    {
        Vector3 baseJump = jump;
        foreach (var s in Stats) jump += new Vector3(baseJump.x * s.m_jumpModifier.x, baseJump.y * s.m_jumpModifier.y, baseJump.z * s.m_jumpModifier.z);
    }

    public void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        foreach (var s in Stats) if (s.m_damageModifier != 1f && (s.m_modifyAttackSkill == skill || s.m_modifyAttackSkill == Skills.SkillType.None)) hitData.m_damage.Modify(s.m_damageModifier);
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public float m_ttl;
    public Character m_character;
    public float m_time;
    int m_nameHash;

    public int NameHash() => m_nameHash != 0 ? m_nameHash : m_nameHash = name.GetStableHashCode();

    public StatusEffect Clone()
    {
        var se = Instantiate(this);
        se.name = name;
        return se;
    }

    public virtual void Setup(Character character) => m_character = character;
    public virtual void SetAttacker(Character attacker) { }
    public virtual void SetLevel(int itemLevel, float skillLevel) { }
    public virtual void OnDamaged(HitData hit, Character attacker) { }
    public virtual void Stop() { }
    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public void ResetTime() => m_time = 0f;
}

public class SE_Stats : StatusEffect
{
    public float m_healthRegenMultiplier = 1f, m_staminaRegenMultiplier = 1f, m_eitrRegenMultiplier = 1f;
    public float m_runStaminaDrainModifier, m_jumpStaminaUseModifier, m_attackStaminaUseModifier, m_blockStaminaUseModifier, m_dodgeStaminaUseModifier,
        m_swimStaminaUseModifier, m_sneakStaminaUseModifier;
    public float m_fallDamageModifier, m_noiseModifier, m_stealthModifier, m_timedBlockBonus, m_addMaxCarryWeight, m_speedModifier;
    public Vector3 m_jumpModifier;
    public float m_damageModifier = 1f;
    public Skills.SkillType m_modifyAttackSkill;
    public float m_skillLevelModifier, m_skillLevelModifier2, m_addArmor, m_armorMultiplier;
    public List<HitData.DamageModPair> m_mods = new();
}

public class SE_Burning : StatusEffect
{
    public float m_damageInterval = 1f;
    public float m_timer, m_fireDamageLeft, m_fireDamagePerHit, m_spiritDamageLeft, m_spiritDamagePerHit;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (m_fireDamageLeft > 0f && m_character.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet)) { m_fireDamageLeft = 0f; m_fireDamagePerHit = 0f; }
        m_timer -= dt;
        if (m_timer > 0f) return;
        m_timer = m_damageInterval;
        var hit = new HitData { m_point = m_character.GetCenterPoint(), m_hitType = HitData.HitType.Burning };
        hit.m_damage.m_fire = Mathf.Min(m_fireDamagePerHit, m_fireDamageLeft);
        hit.m_damage.m_spirit = Mathf.Min(m_spiritDamagePerHit, m_spiritDamageLeft);
        m_fireDamageLeft -= hit.m_damage.m_fire;
        m_spiritDamageLeft -= hit.m_damage.m_spirit;
        if (hit.GetTotalDamage() > 0f) m_character.ApplyDamage(hit, true, false);
    }

    int Ticks() => Mathf.Max(1, (int)(m_ttl / m_damageInterval));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddFireDamage(float damage)
    {
        if (damage / Ticks() < .2f && m_fireDamageLeft > 0f) return false;
        m_fireDamageLeft += damage;
        m_fireDamagePerHit = m_fireDamageLeft / Ticks();
        ResetTime();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddSpiritDamage(float damage)
    {
        if (damage / Ticks() < .2f && m_spiritDamageLeft > 0f) return false;
        m_spiritDamageLeft += damage;
        m_spiritDamagePerHit = m_spiritDamageLeft / Ticks();
        ResetTime();
        return true;
    }
}

public class SE_Poison : StatusEffect
{
    public float m_damageInterval = 1f, m_baseTTL = 2f, m_TTLPerDamagePlayer = 2f, m_TTLPerDamage = 2f, m_TTLPower = .5f;
    public float m_timer, m_damageLeft, m_damagePerHit;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        m_timer -= dt;
        if (m_timer > 0f || m_damageLeft <= 0f) return;
        m_timer = m_damageInterval;
        var hit = new HitData { m_point = m_character.GetCenterPoint(), m_hitType = HitData.HitType.Poisoned };
        hit.m_damage.m_poison = Mathf.Min(m_damagePerHit, m_damageLeft);
        m_damageLeft -= hit.m_damage.m_poison;
        m_character.ApplyDamage(hit, true, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddDamage(float damage)
    {
        if (damage < m_damageLeft) return;
        m_damageLeft = damage;
        float perDamage = m_character.IsPlayer() ? m_TTLPerDamagePlayer : m_TTLPerDamage;
        m_ttl = m_baseTTL + Mathf.Pow(damage * perDamage, m_TTLPower);
        m_damagePerHit = m_damageLeft / Mathf.Max(1, (int)(m_ttl / m_damageInterval));
        ResetTime();
    }
}

public class SE_Wet : SE_Stats
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (m_character.IsSwimming()) ResetTime();
        m_character.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectBurning, true);
    }
}

public class SE_Rested : SE_Stats
{
    public float m_baseTTL = 300f, m_TTLPerComfortLevel = 60f;

    public override void Setup(Character character)
    {
        base.Setup(character);
        UpdateTTL();
    }

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        UpdateTTL();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTTL()
    {
        int comfort = m_character is Player player ? player.m_comfortLevel : 1;
        float ttl = m_baseTTL + (comfort - 1) * m_TTLPerComfortLevel;
        if (ttl > m_ttl - m_time) { m_ttl = ttl; m_time = 0f; }
    }
}

public class SE_Shield : StatusEffect
{
    public float m_absorbDamage = 100f, m_absorbDamageWorldLevel, m_absorbDamagePerSkillLevel, m_ttlPerItemLevel;
    public float m_totalAbsorbDamage, m_damage;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void SetLevel(int itemLevel, float skillLevel)
    {
        if (m_ttlPerItemLevel > 0f) m_ttl = m_ttl + m_ttlPerItemLevel * Mathf.Max(0, itemLevel - 1);
        m_totalAbsorbDamage = m_absorbDamage + m_absorbDamageWorldLevel * Game.m_worldLevel + m_absorbDamagePerSkillLevel * skillLevel;
    }

    public override void OnDamaged(HitData hit, Character attacker)
    {
        float total = hit.GetTotalDamage();
        float absorbed = Mathf.Min(total, m_totalAbsorbDamage - m_damage);
        m_damage += absorbed;
        if (total > 0f) hit.ApplyModifier((total - absorbed) / total);
    }

    public override bool IsDone() => m_damage >= m_totalAbsorbDamage || base.IsDone();
}

public class SE_Harpooned : StatusEffect
{
    public float m_minForce = 2f, m_maxForce = 10f, m_minDistance = 6f, m_maxDistance = 30f, m_staminaDrain = 10f, m_breakDistance = 40f;
    public Character m_attacker;
    public bool m_broken;

    public override bool IsDone() => m_broken || base.IsDone();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void SetAttacker(Character attacker)
    {
        m_attacker = attacker;
        m_broken = false;
    }

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (!m_attacker || m_attacker.IsDead()) { m_broken = true; return; }
        float distance = Vector3.Distance(m_attacker.transform.position, m_character.transform.position);
        if (distance > m_breakDistance || !m_attacker.HaveStamina()) { m_broken = true; return; }
        m_attacker.UseStamina(m_staminaDrain * dt);
        if (distance < m_minDistance) return;
        float force = Mathf.Lerp(m_minForce, m_maxForce, Mathf.Clamp01((distance - m_minDistance) / (m_maxDistance - m_minDistance)));
        m_character.transform.position += (m_attacker.transform.position - m_character.transform.position).normalized * force * dt;
    }
}
