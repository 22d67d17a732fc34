// Stand-in for the game's Attack, Projectile and Aoe (assembly_valheim.dll); not the real game.
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }

    public static readonly int s_attackMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle");
    // The stand-in has no animation clips: the hit lands at this point of the swing and the swing ends at the second.
    const float TriggerTime = .3f, Duration = .6f;

    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public int m_attackChainLevels;
    public float m_attackStamina = 20f, m_attackEitr, m_attackHealth, m_attackHealthPercentage;
    public float m_speedFactor = .2f, m_speedFactorRotation = .2f;
    public float m_attackStartNoise = 10f, m_attackHitNoise = 30f;
    public float m_damageMultiplier = 1f, m_forceMultiplier = 1f, m_staggerMultiplier = 1f, m_raiseSkillAmount = 1f;
    public bool m_lowerDamagePerHit = true, m_multiHit = true, m_consumeItem;
    public float m_attackRange = 1.5f, m_attackHeight = .6f, m_attackOffset, m_attackAngle = 90f, m_attackRayWidth, m_maxYAngle;
    public EffectList m_hitEffect = new(), m_hitTerrainEffect = new(), m_triggerEffect = new();
    public GameObject m_spawnOnTrigger, m_spawnOnHit, m_attackProjectile;
    public float m_projectileVel = 10f, m_projectileVelMin = 2f, m_projectileAccuracy = 10f, m_projectileAccuracyMin = 20f;
    public int m_projectiles = 1, m_projectileBursts = 1;
    public bool m_bowDraw, m_requiresReload;
    public float m_drawDurationMin, m_drawStaminaDrain, m_drawEitrDrain, m_reloadTime = 2f, m_reloadStaminaDrain, m_reloadEitrDrain;
    public bool m_pickaxeSpecial;
    public float m_attackHealthReturnHit, m_attackEitrAdd, m_damageMultiplierPerMissingHP, m_damageMultiplierByTotalHealthMissing;

    public Humanoid m_character;
    public CharacterAnimEvent m_animEvent;
    public ItemDrop.ItemData m_weapon, m_lastUsedAmmo;
    public int m_currentAttackCainLevel, m_nextAttackChainLevel;
    public float m_attackDrawPercentage, m_time;
    public bool m_wasInAttack, m_triggered, m_attackDone;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Attack Clone() => (Attack)MemberwiseClone();

    public ItemDrop.ItemData GetWeapon() => m_weapon;
    public bool IsDone() => m_attackDone;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Start(Humanoid character, CharacterAnimEvent animEvent, ItemDrop.ItemData weapon, Attack previousAttack, float timeSinceLastAttack, float attackDrawPercentage)
    {
        m_character = character; m_animEvent = animEvent; m_weapon = weapon; m_attackDrawPercentage = attackDrawPercentage;
        if (m_requiresReload && character is Player shooter && !shooter.m_weaponLoaded) return false;
        float stamina = GetAttackStamina();
        if (stamina > 0f && !character.HaveStamina(stamina + .1f)) { character.Message(MessageHud.MessageType.Center, "$msg_nostamina"); return false; }
        float eitr = GetAttackEitr(character, weapon);
        if (eitr > 0f && !character.HaveEitr(eitr + .1f)) { character.Message(MessageHud.MessageType.Center, "$msg_noeitr"); return false; }
        float health = GetAttackHealth();
        if (health > 0f && !character.HaveHealth(health + .1f)) return false;
        m_currentAttackCainLevel = m_attackChainLevels > 1 && previousAttack != null && previousAttack.m_attackAnimation == m_attackAnimation && timeSinceLastAttack < 1.2f
            ? previousAttack.m_nextAttackChainLevel : 0;
        m_nextAttackChainLevel = m_attackChainLevels > 1 ? (m_currentAttackCainLevel + 1) % m_attackChainLevels : 0;
        // Unlike the game's Attack.Start, which fires the swing animation named by
        // m_attackAnimation, this stub plays no animation and only resets the speed.
        if (animEvent) animEvent.Speed(1f);
        m_time = 0f; m_wasInAttack = m_triggered = m_attackDone = false;
        return true;
    }

    float SkillCostFactor(Character character, ItemDrop.ItemData weapon) => 1f - .33f * character.GetSkillFactor(weapon.m_shared.m_skillType);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackStamina()
    {
        if (m_attackStamina <= 0f) return 0f;
        float cost = m_attackStamina * SkillCostFactor(m_character, m_weapon);
        m_character.GetSEMan().ModifyAttackStaminaUsage(cost, ref cost);
        return cost;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackEitr(Character character, ItemDrop.ItemData weapon) => m_attackEitr <= 0f ? 0f : m_attackEitr * SkillCostFactor(character, weapon);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackHealth()
    {
        if (m_attackHealth <= 0f && m_attackHealthPercentage <= 0f) return 0f;
        return (m_attackHealth + m_character.GetHealth() * m_attackHealthPercentage / 100f) * SkillCostFactor(m_character, m_weapon);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update(float dt)
    {
        if (m_attackDone) return;
        if (!m_wasInAttack)
        {
            m_wasInAttack = true;
            m_character.UseStamina(GetAttackStamina());
            m_character.UseEitr(GetAttackEitr(m_character, m_weapon));
            m_character.UseHealth(GetAttackHealth());
            m_character.AddNoise(m_attackStartNoise);
        }
        m_time += dt * (m_animEvent ? m_animEvent.m_speed : 1f);
        if (!m_triggered && m_time >= TriggerTime) { m_triggered = true; OnAttackTrigger(); }
        if (m_time >= Duration) m_attackDone = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAttackTrigger()
    {
        if (!UseAmmo(out m_lastUsedAmmo)) return;
        m_triggerEffect.Create(m_character.transform.position, m_character.transform.rotation, m_character.transform);
        if (m_spawnOnTrigger)
        {
            var spawned = UnityEngine.Object.Instantiate(m_spawnOnTrigger, m_character.transform.position, m_character.transform.rotation);
            spawned.GetComponent<IProjectile>()?.Setup(m_character, m_character.transform.forward, m_attackHitNoise, NewHit(m_character.transform.position, m_character.transform.forward), m_weapon, m_lastUsedAmmo);
        }
        switch (m_attackType)
        {
            case AttackType.Horizontal or AttackType.Vertical: DoMeleeAttack(); break;
            case AttackType.Area: DoAreaAttack(); break;
            case AttackType.Projectile or AttackType.TriggerProjectile: ProjectileAttackTriggered(); break;
            case AttackType.None: DoNonAttack(); break;
        }
        if (m_consumeItem && m_character.GetInventory().RemoveItem(m_weapon, 1) && m_weapon.m_stack <= 0) m_character.UnequipItem(m_weapon, false);
    }

    bool UseAmmo(out ItemDrop.ItemData ammoItem)
    {
        ammoItem = null;
        var ammo = m_character.m_ammoItem;
        if (ammo == null || m_attackType != AttackType.Projectile || !m_bowDraw && !m_requiresReload) return true;
        if (!m_character.GetInventory().ContainsItem(ammo)) return false;
        ammoItem = ammo.Clone();
        m_character.GetInventory().RemoveItem(ammo, 1);
        return true;
    }

    HitData NewHit(Vector3 point, Vector3 dir)
    {
        var shared = m_weapon.m_shared;
        var hit = new HitData
        {
            m_damage = m_weapon.GetDamage(), m_toolTier = (short)shared.m_toolTier, m_pushForce = shared.m_attackForce * m_forceMultiplier,
            m_backstabBonus = shared.m_backstabBonus, m_staggerMultiplier = m_staggerMultiplier, m_dodgeable = true, m_blockable = true,
            m_skill = shared.m_skillType, m_skillRaiseAmount = m_raiseSkillAmount, m_itemLevel = (short)m_weapon.m_quality,
            m_skillLevel = m_character.GetSkills() ? m_character.GetSkills().GetSkillLevel(shared.m_skillType) : 0f,
            m_statusEffectHash = shared.m_attackStatusEffect ? shared.m_attackStatusEffect.NameHash() : 0,
            m_point = point, m_dir = dir, m_hitType = m_character.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit
        };
        if (m_lastUsedAmmo != null) hit.m_damage.Add(m_lastUsedAmmo.GetDamage());
        hit.SetAttacker(m_character);
        return hit;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyDamage(HitData hitData, float damageFactor = 1f)
    {
        if (m_damageMultiplier != 1f) hitData.m_damage.Modify(m_damageMultiplier);
        if (damageFactor != 1f) hitData.m_damage.Modify(damageFactor);
        if (m_damageMultiplierPerMissingHP > 0f) hitData.m_damage.Modify(1f + (m_character.GetMaxHealth() - m_character.GetHealth()) * m_damageMultiplierPerMissingHP);
        if (m_damageMultiplierByTotalHealthMissing > 0f) hitData.m_damage.Modify(1f + (1f - m_character.GetHealthPercentage()) * m_damageMultiplierByTotalHealthMissing);
        m_character.GetSEMan().ModifyAttack(m_weapon.m_shared.m_skillType, ref hitData);
    }

    List<(IDestructible target, Collider collider, Vector3 point)> FindTargets(Vector3 origin, float radius, float angle)
    {
        var found = new List<(IDestructible, Collider, Vector3)>();
        var seen = new HashSet<GameObject>();
        Vector3 forward = m_character.transform.forward;
        foreach (var collider in Physics.OverlapSphere(origin, radius, s_attackMask).OrderBy(c => c.bounds.SqrDistance(origin)))
        {
            var go = Projectile.FindHitObject(collider);
            if (!go || go == m_character.gameObject || !seen.Add(go)) continue;
            Vector3 point = collider.ClosestPoint(origin), dir = point - origin, flat = new Vector3(dir.x, 0f, dir.z);
            if (angle < 360f && flat.sqrMagnitude > .0001f && Vector3.Angle(forward, flat) > angle / 2f) continue;
            if (m_maxYAngle > 0f && flat.sqrMagnitude > .0001f && Vector3.Angle(flat, dir) > m_maxYAngle) continue;
            var target = go.GetComponent<IDestructible>();
            if (target == null || target is Character c && !BaseAI.IsEnemy(m_character, c)) continue;
            found.Add((target, collider, point));
        }
        return found;
    }

    void AfterHits(int hits, bool hitCharacter)
    {
        if (hits == 0) return;
        if (m_weapon.m_shared.m_useDurability && m_character.IsPlayer()) m_weapon.m_durability -= 1f;
        m_character.AddNoise(m_attackHitNoise);
        if (!hitCharacter) return;
        m_character.RaiseSkill(m_weapon.m_shared.m_skillType, m_raiseSkillAmount);
        if (m_attackHealthReturnHit > 0f) m_character.Heal(m_attackHealthReturnHit);
        if (m_attackEitrAdd > 0f) m_character.AddEitr(m_attackEitrAdd);
    }

    // The damage split among several targets is "skill factor / (targets * 0.75)", the shape the game has.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoMeleeAttack()
    {
        Transform t = m_character.transform;
        Vector3 origin = t.position + Vector3.up * m_attackHeight + t.right * m_attackOffset;
        var targets = FindTargets(origin, m_attackRange + m_attackRayWidth, m_attackAngle);
        if (!m_multiHit && targets.Count > 1) targets.RemoveRange(1, targets.Count - 1);
        float skillFactor = m_character.GetRandomSkillFactor(m_weapon.m_shared.m_skillType);
        if (m_lowerDamagePerHit && targets.Count > 1) skillFactor /= targets.Count * 0.75f;
        bool hitCharacter = false;
        foreach (var (target, collider, point) in targets)
        {
            var hit = NewHit(point, (point - origin).normalized);
            hit.m_hitCollider = collider;
            ModifyDamage(hit, skillFactor);
            target.Damage(hit);
            m_hitEffect.Create(point, Quaternion.identity);
            hitCharacter |= target is Character;
        }
        AfterHits(targets.Count, hitCharacter);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoAreaAttack()
    {
        Transform t = m_character.transform;
        Vector3 center = t.position + Vector3.up * m_attackHeight + t.forward * m_attackRange + t.right * m_attackOffset;
        var targets = FindTargets(center, m_attackRayWidth, 360f);
        float skillFactor = m_character.GetRandomSkillFactor(m_weapon.m_shared.m_skillType);
        bool hitCharacter = false;
        foreach (var (target, collider, point) in targets)
        {
            var hit = NewHit(point, (point - center).normalized);
            hit.m_hitCollider = collider;
            ModifyDamage(hit, skillFactor);
            target.Damage(hit);
            hitCharacter |= target is Character;
        }
        AfterHits(targets.Count, hitCharacter);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoNonAttack()
    {
        if (m_weapon.m_shared.m_attackStatusEffect) m_character.GetSEMan().AddStatusEffect(m_weapon.m_shared.m_attackStatusEffect, true, m_weapon.m_quality);
        if (m_weapon.m_shared.m_useDurability && m_character.IsPlayer()) m_weapon.m_durability -= 1f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ProjectileAttackTriggered()
    {
        for (int i = 0; i < Mathf.Max(1, m_projectileBursts); i++) FireProjectileBurst();
        if (m_weapon.m_shared.m_useDurability && m_character.IsPlayer()) m_weapon.m_durability -= 1f;
        if (m_requiresReload && m_character is Player shooter) shooter.m_weaponLoaded = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FireProjectileBurst()
    {
        GameObject prefab = m_attackProjectile;
        float vel = m_projectileVel, velMin = m_projectileVelMin, accuracy = m_projectileAccuracy, accuracyMin = m_projectileAccuracyMin, hitNoise = m_attackHitNoise;
        var ammoAttack = m_lastUsedAmmo?.m_shared.m_attack;
        if (ammoAttack != null && ammoAttack.m_attackProjectile)
        {
            prefab = ammoAttack.m_attackProjectile;
            vel += ammoAttack.m_projectileVel; velMin += ammoAttack.m_projectileVelMin;
            accuracy += ammoAttack.m_projectileAccuracy; accuracyMin += ammoAttack.m_projectileAccuracyMin; hitNoise += ammoAttack.m_attackHitNoise;
        }
        if (!prefab) return;
        float skillFactor = m_character.GetRandomSkillFactor(m_weapon.m_shared.m_skillType);
        if (m_bowDraw)
        {
            accuracy = Mathf.Lerp(accuracyMin, accuracy, Mathf.Pow(m_attackDrawPercentage, .5f));
            skillFactor *= m_attackDrawPercentage;
            vel = Mathf.Lerp(velMin, vel, m_attackDrawPercentage);
        }
        Transform t = m_character.transform;
        Vector3 spawn = t.position + Vector3.up * m_attackHeight + t.forward * m_attackRange + t.right * m_attackOffset;
        Vector3 aim = m_character.m_eye.forward;
        for (int i = 0; i < m_projectiles; i++)
        {
            Vector3 axis = Vector3.Cross(aim, Vector3.up);
            Vector3 dir = Quaternion.AngleAxis(UnityEngine.Random.Range(-accuracy, accuracy), Vector3.up) * (Quaternion.AngleAxis(UnityEngine.Random.Range(-accuracy, accuracy), axis) * aim);
            var go = UnityEngine.Object.Instantiate(prefab, spawn, Quaternion.LookRotation(dir));
            var hit = NewHit(spawn, dir);
            hit.m_ranged = true;
            ModifyDamage(hit, skillFactor);
            go.GetComponent<IProjectile>()?.Setup(m_character, dir * vel, hitNoise, hit, m_weapon, m_lastUsedAmmo);
        }
    }
}

public class Projectile : MonoBehaviour, IProjectile
{
    public static readonly int s_rayMaskSolids = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle");
    public HitData.DamageTypes m_damage;
    public float m_aoe, m_gravity, m_ttl = 4f, m_rayRadius, m_hitNoise = 50f, m_attackForce, m_backstabBonus = 4f, m_raiseSkillAmount = 1f;
    public bool m_dodgeable = true, m_blockable = true, m_onlySpawnedProjectilesDealDamage, m_didHit;
    public GameObject m_spawnOnHit;
    public List<GameObject> m_randomSpawnOnHit = new();
    public EffectList m_hitEffects = new();
    public Character m_owner;
    public ItemDrop.ItemData m_weapon, m_ammo;
    public HitData m_originalHitData;
    public Vector3 m_vel;
    public Skills.SkillType m_skill;
    public int m_statusEffectHash;
    public ZNetView m_nview;

    public void Awake() => m_nview = GetComponent<ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner; m_vel = velocity; m_weapon = item; m_ammo = ammo;
        if (hitNoise >= 0f) m_hitNoise = hitNoise;
        if (hitData != null)
        {
            m_originalHitData = hitData;
            m_damage = hitData.m_damage; m_blockable = hitData.m_blockable; m_dodgeable = hitData.m_dodgeable; m_attackForce = hitData.m_pushForce;
            m_backstabBonus = hitData.m_backstabBonus; m_statusEffectHash = hitData.m_statusEffectHash; m_skill = hitData.m_skill; m_raiseSkillAmount = hitData.m_skillRaiseAmount;
        }
        if (velocity != Vector3.zero) transform.rotation = Quaternion.LookRotation(velocity);
    }

    public void Update()
    {
        if (m_didHit || m_nview && !m_nview.IsOwner()) return;
        float dt = Time.deltaTime;
        m_vel += Vector3.down * (m_gravity * dt);
        Vector3 pos = transform.position, step = m_vel * dt;
        if (step.sqrMagnitude > 0f)
            foreach (var hit in Physics.SphereCastAll(pos, m_rayRadius, step.normalized, step.magnitude, s_rayMaskSolids).OrderBy(h => h.distance))
            {
                var go = FindHitObject(hit.collider);
                if (go == gameObject || m_owner && go == m_owner.gameObject) continue;
                OnHit(hit.collider, hit.point, false, hit.normal);
                return;
            }
        // A step that goes under the sea level lands on the water.
        float sea = ZoneSystem.instance ? ZoneSystem.instance.m_waterLevel : float.MinValue;
        if (pos.y > sea && pos.y + step.y <= sea) { OnHit(null, pos + step * ((pos.y - sea) / -step.y), true, Vector3.up); return; }
        transform.position = pos + step;
        if ((m_ttl -= dt) <= 0f) Despawn();
    }

    void Despawn()
    {
        if (m_nview && ZNetScene.instance) ZNetScene.instance.Destroy(gameObject); else Destroy(gameObject);
    }

    public static GameObject FindHitObject(Collider collider)
    {
        if (collider.GetComponentInParent<IDestructible>() is Component target) return target.gameObject;
        return collider.attachedRigidbody ? collider.attachedRigidbody.gameObject : collider.gameObject;
    }

    bool IsValidTarget(IDestructible target) => target is not Character c || c != m_owner && (!m_owner || BaseAI.IsEnemy(m_owner, c));

    HitData NewHit(Vector3 point, Collider collider)
    {
        var hit = new HitData
        {
            m_damage = m_damage, m_pushForce = m_attackForce, m_backstabBonus = m_backstabBonus, m_ranged = true, m_point = point, m_dir = m_vel.normalized,
            m_hitCollider = collider, m_dodgeable = m_dodgeable, m_blockable = m_blockable, m_statusEffectHash = m_statusEffectHash, m_skill = m_skill,
            m_skillRaiseAmount = m_raiseSkillAmount, m_hitType = m_owner && m_owner.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit
        };
        if (m_originalHitData != null) { hit.m_toolTier = m_originalHitData.m_toolTier; hit.m_staggerMultiplier = m_originalHitData.m_staggerMultiplier; hit.m_itemLevel = m_originalHitData.m_itemLevel; hit.m_skillLevel = m_originalHitData.m_skillLevel; }
        hit.SetAttacker(m_owner);
        return hit;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        var go = collider ? FindHitObject(collider) : null;
        var target = go ? go.GetComponent<IDestructible>() : null;
        if (target != null && !IsValidTarget(target)) return;
        bool hitCharacter = false, didDamage = false;
        m_didHit = true;
        transform.position = hitPoint;
        if (m_aoe > 0f) DoAOE(hitPoint, ref hitCharacter, ref didDamage);
        else if (target != null && !m_onlySpawnedProjectilesDealDamage)
        {
            target.Damage(NewHit(hitPoint, collider));
            hitCharacter = target is Character;
            didDamage = true;
        }
        m_hitEffects.Create(hitPoint, Quaternion.identity);
        var spawn = m_spawnOnHit ? m_spawnOnHit : m_randomSpawnOnHit.Count > 0 ? m_randomSpawnOnHit[UnityEngine.Random.Range(0, m_randomSpawnOnHit.Count)] : null;
        if (spawn)
        {
            var spawned = Instantiate(spawn, hitPoint, Quaternion.LookRotation(normal == Vector3.zero ? Vector3.up : normal));
            spawned.GetComponent<IProjectile>()?.Setup(m_owner, m_vel, m_hitNoise, m_originalHitData, m_weapon, m_ammo);
        }
        if (m_owner)
        {
            m_owner.AddNoise(m_hitNoise);
            if (didDamage && hitCharacter) m_owner.RaiseSkill(m_skill, m_raiseSkillAmount);
        }
        Despawn();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoAOE(Vector3 hitPoint, ref bool hitCharacter, ref bool didDamage)
    {
        var seen = new HashSet<GameObject>();
        foreach (var collider in Physics.OverlapSphere(hitPoint, m_aoe, s_rayMaskSolids))
        {
            var go = FindHitObject(collider);
            var target = go ? go.GetComponent<IDestructible>() : null;
            if (target == null || !seen.Add(go) || !IsValidTarget(target)) continue;
            Vector3 point = collider.ClosestPoint(hitPoint);
            var hit = NewHit(point, collider);
            hit.m_dir = (point - hitPoint).normalized;
            target.Damage(hit);
            hitCharacter |= target is Character;
            didDamage = true;
        }
    }
}

public class Aoe : MonoBehaviour, IProjectile
{
    public HitData.DamageTypes m_damage, m_damagePerLevel;
    public float m_radius = 4f, m_attackForce, m_backstabBonus = 4f, m_ttl = 4f, m_hitInterval = -1f;
    public bool m_useAttackSettings = true, m_hitCharacters = true, m_hitOwner, m_hitFriendly, m_hitEnemy = true, m_dodgeable, m_blockable, m_useTriggers;
    public BoxCollider m_useCollider;
    public string m_statusEffect = "", m_statusEffectIfPlayer = "";
    public GameObject m_chainObj;
    public EffectList m_hitEffects = new();
    public Character m_owner;
    public HitData m_hitData;
    public ItemDrop.ItemData m_itemData, m_ammo;
    public int m_level;
    public ZNetView m_nview;
    public float m_hitTimer;
    public bool m_initRun;
    public List<GameObject> m_hitList = new();

    public void Awake() => m_nview = GetComponent<ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner; m_hitData = hitData; m_itemData = item; m_ammo = ammo;
        if (item != null) m_level = item.m_quality;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public HitData.DamageTypes GetDamage(int itemQuality)
    {
        var damage = m_damage;
        if (itemQuality > 1) damage.Add(m_damagePerLevel, itemQuality - 1);
        return damage;
    }

    public void Update()
    {
        if (m_nview && !m_nview.IsOwner()) return;
        float dt = Time.deltaTime;
        if (!m_initRun) { m_initRun = true; m_hitTimer = m_hitInterval; if (!m_useTriggers) CheckHits(); }
        else if (m_hitInterval > 0f && (m_hitTimer -= dt) <= 0f) { m_hitTimer = m_hitInterval; CheckHits(); }
        if (m_ttl > 0f && (m_ttl -= dt) <= 0f) { if (m_nview && ZNetScene.instance) ZNetScene.instance.Destroy(gameObject); else Destroy(gameObject); }
    }

    void CheckHits()
    {
        m_hitList.Clear();
        var area = m_useCollider ? m_useCollider.bounds : new Bounds(transform.position, Vector3.one * m_radius * 2f);
        foreach (var collider in Physics.OverlapSphere(area.center, area.extents.magnitude, Projectile.s_rayMaskSolids))
        {
            if (m_useCollider ? !area.Intersects(collider.bounds) : collider.bounds.SqrDistance(transform.position) > m_radius * m_radius) continue;
            OnHit(collider, collider.ClosestPoint(transform.position));
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnHit(Collider collider, Vector3 hitPoint)
    {
        var go = Projectile.FindHitObject(collider);
        if (!go || go == gameObject || m_hitList.Contains(go)) return false;
        m_hitList.Add(go);
        var target = go.GetComponent<IDestructible>();
        if (target == null) return false;
        var character = target as Character;
        bool friendly = false;
        if (character)
        {
            if (!m_hitCharacters || character == m_owner && !m_hitOwner) return false;
            friendly = character == m_owner || m_owner && !BaseAI.IsEnemy(m_owner, character);
            if (friendly ? !m_hitFriendly && character != m_owner : !m_hitEnemy) return false;
        }
        var hit = new HitData
        {
            m_hitCollider = collider, m_point = hitPoint, m_dir = (hitPoint - transform.position).normalized, m_dodgeable = m_dodgeable, m_blockable = m_blockable,
            m_ranged = true, m_ignorePVP = friendly, m_hitType = m_owner && m_owner.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit
        };
        if (m_useAttackSettings && m_hitData != null)
        {
            hit.m_damage = m_hitData.m_damage; hit.m_pushForce = m_hitData.m_pushForce; hit.m_backstabBonus = m_hitData.m_backstabBonus; hit.m_skill = m_hitData.m_skill;
            hit.m_staggerMultiplier = m_hitData.m_staggerMultiplier; hit.m_statusEffectHash = m_hitData.m_statusEffectHash; hit.m_itemLevel = m_hitData.m_itemLevel; hit.m_skillLevel = m_hitData.m_skillLevel;
        }
        else { hit.m_damage = GetDamage(m_level); hit.m_pushForce = m_attackForce; hit.m_backstabBonus = m_backstabBonus; hit.m_itemLevel = (short)m_level; }
        string effect = character && character.IsPlayer() && !string.IsNullOrEmpty(m_statusEffectIfPlayer) ? m_statusEffectIfPlayer : m_statusEffect;
        if (!string.IsNullOrEmpty(effect)) hit.m_statusEffectHash = effect.GetStableHashCode();
        hit.SetAttacker(m_owner);
        target.Damage(hit);
        m_hitEffects.Create(hitPoint, Quaternion.identity);
        return true;
    }
}
