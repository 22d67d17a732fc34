// Stand-in for the game's character classes (assembly_valheim.dll); not the real game.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour, IDestructible
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Boss = 8 }

    public static readonly List<Character> s_characters = new();
    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_boss, m_tamed;
    public float m_health = 10f;
    public HitData.DamageModifiers m_damageModifiers;
    public float m_crouchSpeed = 2f, m_walkSpeed = 5f, m_speed = 10f, m_runSpeed = 20f, m_jumpForce = 10f;
    public float m_staggerDamageFactor = .5f;
    public EffectList m_hitEffects = new();
    public Transform m_eye;
    public ZNetView m_nview;
    public SEMan m_seman;
    public BaseAI m_baseAI;
    public Vector3 m_moveDir, m_currentVel, m_pushForce;
    public bool m_run, m_walk, m_crouchToggled, m_running, m_groundContact = true, m_swimming, m_attached, m_teleporting, m_debugFly, m_intro;
    public float m_staggerDamage, m_staggerTimer, m_backstabTime = -99999f, m_pushForceTimer, m_noiseRange, m_maxAirAltitude, m_lastGroundY, m_jumpStaminaUsage = 10f;
    /// <summary>
    /// Current and max health live only in these private fields in this stub, while the game keeps
    /// a character's health in its ZDO so that every peer sees the same value.
    /// </summary>
    float? m_curHealth, m_maxHealth;

    public virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan(this, m_nview);
        if (!m_eye) m_eye = transform;
        if (m_nview) m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    public virtual void OnDestroy() => s_characters.Remove(this);

    /// <summary>
    /// This stub moves characters by writing the transform once per rendered frame, while the
    /// game's Character drives movement through a Rigidbody in a fixed-step physics update.
    /// </summary>
    public virtual void Update()
    {
        if (!IsOwner() || IsDead()) return;
        float dt = Time.deltaTime;
        m_noiseRange = Mathf.Max(0f, m_noiseRange - dt * 4f);
        UpdateGroundContact(dt);
        UpdateStagger(dt);
        UpdateWalking(dt);
        m_seman.Update(m_nview ? m_nview.GetZDO() : null, dt);
    }

    public static List<Character> GetAllCharacters() => s_characters;
    public virtual bool IsPlayer() => false;
    public bool IsOwner() => !m_nview || !m_nview.IsValid() || m_nview.IsOwner();
    public long GetOwner() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetOwner() : 0L;
    public ZDOID GetZDOID() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public ZDO GetZDO() => m_nview ? m_nview.GetZDO() : null;
    public SEMan GetSEMan() => m_seman;
    public BaseAI GetBaseAI() => m_baseAI;
    public virtual Skills GetSkills() => null;
    public virtual float GetRandomSkillFactor(Skills.SkillType skill) => UnityEngine.Random.Range(.75f, 1f);
    public float GetSkillFactor(Skills.SkillType skill) => GetSkills() ? GetSkills().GetSkillFactor(skill) : 0f;
    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f) { }
    public Faction GetFaction() => m_faction;
    public bool IsBoss() => m_boss;
    public bool IsTamed() => m_tamed;
    /// <summary>
    /// This stub uses a fixed point one unit above the transform, while the game takes the center
    /// of the character's collider bounds.
    /// </summary>
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;
    public Vector3 GetVelocity() => m_currentVel;
    public bool IsOnGround() => m_groundContact;
    public bool IsSwimming() => m_swimming;
    public bool IsAttached() => m_attached;
    public bool IsTeleporting() => m_teleporting;
    public bool IsDebugFlying() => m_debugFly;
    public bool InIntro() => m_intro;
    public bool IsRunning() => m_running;
    public bool IsCrouching() => m_crouchToggled;
    public bool IsSneaking() => m_crouchToggled && m_currentVel.magnitude > .1f;
    public bool IsStaggering() => m_staggerTimer > 0f;
    public bool IsKnockedBack() => m_pushForceTimer > 0f;
    public virtual bool IsEncumbered() => false;
    public virtual bool InAttack() => false;
    public virtual bool InDodge() => false;
    public virtual bool IsBlocking() => false;
    public virtual bool BlockAttack(HitData hit, Character attacker) => false;
    public virtual float GetAttackSpeedFactorMovement() => 1f;
    public virtual float GetEquipmentMovementModifier() => 0f;
    public virtual float GetEquipmentJumpStaminaModifier() => 0f;
    public virtual float GetBodyArmor() => 0f;
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }

    public float GetHealth() => m_curHealth ?? GetMaxHealth();
    public float GetMaxHealth() => m_maxHealth ?? m_health;
    public void SetMaxHealth(float health) { m_maxHealth = health; if (GetHealth() > health) SetHealth(health); }
    public float GetHealthPercentage() => GetHealth() / GetMaxHealth();
    public bool IsDead() => GetHealth() <= 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetHealth(float health) => m_curHealth = Mathf.Clamp(health, 0f, GetMaxHealth());

    public void Heal(float hp, bool showText = true)
    {
        if (hp <= 0f || IsDead()) return;
        SetHealth(GetHealth() + hp);
        if (showText && DamageText.instance) DamageText.instance.ShowText(DamageText.TextType.Heal, GetCenterPoint(), hp, IsPlayer());
    }

    public virtual bool HaveStamina(float amount = 0f) => true;
    public virtual void UseStamina(float stamina) { }
    public virtual float GetStamina() => 0f;
    public virtual float GetMaxStamina() => 0f;
    public virtual void AddStamina(float v) { }
    public virtual bool HaveEitr(float amount = 0f) => true;
    public virtual void UseEitr(float eitr) { }
    public virtual float GetEitr() => 0f;
    public virtual float GetMaxEitr() => 0f;
    public virtual void AddEitr(float v) { }
    public bool HaveHealth(float amount) => GetHealth() > amount;
    public void UseHealth(float hp) { if (hp > 0f) SetHealth(GetHealth() - hp); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddNoise(float range)
    {
        float noise = range;
        m_seman.ModifyNoise(range, ref noise);
        m_noiseRange = Mathf.Max(m_noiseRange, noise);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
        else RPC_Damage(0L, hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (!IsOwner() || IsDead() || IsTeleporting() || IsDebugFlying()) return;
        if (hit.m_dodgeable && InDodge()) return;
        Character attacker = hit.GetAttacker();
        if (hit.HaveAttacker() && !attacker) return;
        if (IsPlayer() && attacker && attacker.IsPlayer() && !hit.m_ignorePVP) return;
        if (m_baseAI && !m_baseAI.IsAlerted() && hit.m_backstabBonus > 1f && Time.time - m_backstabTime > 300f)
        {
            m_backstabTime = Time.time;
            hit.ApplyModifier(hit.m_backstabBonus);
        }
        if (IsStaggering() && !IsPlayer()) hit.ApplyModifier(2f);
        if (hit.m_blockable && IsBlocking()) BlockAttack(hit, attacker);
        ApplyPushback(hit.m_dir, hit.m_pushForce);
        m_seman.OnDamaged(hit, attacker);
        if (m_baseAI) m_baseAI.SetAlerted(true);
        hit.ApplyResistance(m_damageModifiers, out var mod);
        if (IsPlayer()) { hit.ApplyArmor(GetBodyArmor()); hit.m_damage.m_nonPlayer = 0f; }
        float fire = hit.m_damage.m_fire, spirit = hit.m_damage.m_spirit, poison = hit.m_damage.m_poison;
        hit.m_damage.m_fire = 0f; hit.m_damage.m_spirit = 0f; hit.m_damage.m_poison = 0f;
        ApplyDamage(hit, true, true, mod);
        AddFireDamage(fire);
        AddSpiritDamage(spirit);
        AddPoisonDamage(poison);
        if (hit.m_statusEffectHash != 0 && !IsDead())
        {
            var se = m_seman.AddStatusEffect(hit.m_statusEffectHash, true, hit.m_itemLevel, hit.m_skillLevel);
            if (se && attacker) se.SetAttacker(attacker);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (IsDead() || IsTeleporting() || IsDebugFlying()) return;
        hit.ApplyModifier(IsPlayer() ? Game.m_localDamgeTakenRate : 1f);
        float total = hit.GetTotalDamage();
        SetHealth(GetHealth() - total);
        AddStaggerDamage(hit.m_damage.GetTotalPhysicalDamage() * hit.m_staggerMultiplier, hit.m_dir);
        if (showDamageText && DamageText.instance && (total > 0f || !IsPlayer()))
            DamageText.instance.ShowText(mod, hit.m_point, total, IsPlayer() || IsTamed());
        if (total > 0f && triggerEffects) m_hitEffects.Create(hit.m_point, Quaternion.identity, transform);
        if (IsDead()) OnDeath();
    }

    public virtual void OnDeath() { }

    public void AddFireDamage(float damage)
    {
        if (damage > 0f && m_seman.AddStatusEffect(SEMan.s_statusEffectBurning, true) is SE_Burning burning) burning.AddFireDamage(damage);
    }

    public void AddSpiritDamage(float damage)
    {
        if (damage > 0f && m_seman.AddStatusEffect(SEMan.s_statusEffectSpirit, true) is SE_Burning burning) burning.AddSpiritDamage(damage);
    }

    public void AddPoisonDamage(float damage)
    {
        if (damage > 0f && m_seman.AddStatusEffect(SEMan.s_statusEffectPoison, true) is SE_Poison poison) poison.AddDamage(damage);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddStaggerDamage(float damage, Vector3 forceDirection)
    {
        if (m_staggerDamageFactor <= 0f || damage <= 0f) return;
        m_staggerDamage += damage;
        if (m_staggerDamage >= GetMaxHealth() * m_staggerDamageFactor) { m_staggerDamage = 0f; Stagger(forceDirection); }
    }

    /// <summary>
    /// This stub ignores forceDirection and only starts a one-second timer that IsStaggering reads.
    /// In the game a stagger is sent to the owner, turns the character away from the force and
    /// plays a stagger animation, and IsStaggering follows that animation state.
    /// </summary>
    public void Stagger(Vector3 forceDirection) => m_staggerTimer = 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateStagger(float dt)
    {
        m_staggerTimer = Mathf.Max(0f, m_staggerTimer - dt);
        m_staggerDamage = Mathf.Max(0f, m_staggerDamage - GetMaxHealth() * m_staggerDamageFactor * .2f * dt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyPushback(Vector3 dir, float pushForce)
    {
        if (pushForce <= 0f || dir == Vector3.zero) return;
        m_pushForce = new Vector3(dir.x, 0f, dir.z).normalized * pushForce / 10f;
        m_pushForceTimer = .5f;
    }

    // The stand-in has no physics step: an airborne character falls (at the game's heavier character gravity) onto the first collider below it, or back to where it left the ground.
    void UpdateGroundContact(float dt)
    {
        Vector3 pos = transform.position;
        if (m_groundContact) { m_maxAirAltitude = m_lastGroundY = pos.y; return; }
        m_maxAirAltitude = Mathf.Max(m_maxAirAltitude, pos.y);
        m_currentVel.y -= 30f * dt;
        pos.y += m_currentVel.y * dt;
        float ground = m_lastGroundY;
        foreach (var below in Physics.RaycastAll(new Vector3(pos.x, m_maxAirAltitude + 2f, pos.z), Vector3.down, 1000f).OrderBy(h => h.distance))
            if (below.collider.GetComponentInParent<Character>() != this) { ground = below.point.y; break; }
        if (pos.y > ground) { transform.position = pos; return; }
        pos.y = ground;
        transform.position = pos;
        m_groundContact = true;
        m_currentVel.y = 0f;
        float fall = m_maxAirAltitude - ground;
        m_maxAirAltitude = m_lastGroundY = ground;
        if (fall <= 4f) return;
        float damage = Mathf.Clamp01((fall - 4f) / 16f) * 100f;
        m_seman.ModifyFallDamage(damage, ref damage);
        if (damage <= 0f) return;
        var hit = new HitData { m_point = transform.position, m_dir = Vector3.down, m_hitType = HitData.HitType.Fall };
        hit.m_damage.m_damage = damage;
        Damage(hit);
    }

    public virtual bool CheckRun(Vector3 moveDir, float dt) => m_run && moveDir.magnitude >= .1f && !IsCrouching() && !IsEncumbered() && !InDodge();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWalking(float dt)
    {
        m_pushForceTimer = Mathf.Max(0f, m_pushForceTimer - dt);
        m_running = false;
        float speed;
        if (IsCrouching()) speed = m_crouchSpeed;
        else if (CheckRun(m_moveDir, dt)) { speed = m_runSpeed; m_running = true; }
        else if (m_walk) speed = m_walkSpeed;
        else speed = m_speed;
        speed *= 1f + GetEquipmentMovementModifier();
        speed *= GetAttackSpeedFactorMovement();
        m_seman.ApplyStatusEffectSpeedMods(ref speed);
        var velocity = Vector3.ClampMagnitude(m_moveDir, 1f) * speed;
        velocity.y = m_currentVel.y;
        m_currentVel = velocity;
        if (m_pushForceTimer <= 0f) m_pushForce = Vector3.zero;
        transform.position += new Vector3(velocity.x, 0f, velocity.z) * dt + m_pushForce * dt;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Jump(bool force = false)
    {
        if (!force && (!IsOnGround() || IsEncumbered() || InDodge() || IsKnockedBack() || IsStaggering())) return;
        float stamina = m_jumpStaminaUsage * (1f - GetEquipmentMovementModifier() + GetEquipmentJumpStaminaModifier());
        m_seman.ModifyJumpStaminaUsage(stamina, ref stamina);
        stamina *= Game.m_moveStaminaRate;
        if (!HaveStamina(stamina)) return;
        UseStamina(stamina);
        Vector3 velocity = GetVelocity();
        velocity.y = m_jumpForce * (1f + GetSkillFactor(Skills.SkillType.Jump) * .4f);
        m_seman.ApplyStatusEffectJumpMods(ref velocity);
        ForceJump(velocity);
    }

    /// <summary>
    /// This stub ignores effects and only clears ground contact and sets the velocity, while the
    /// game also plays the jump animation and, when effects is true, the character's jump effects.
    /// </summary>
    public void ForceJump(Vector3 vel, bool effects = true)
    {
        m_groundContact = false;
        m_currentVel = vel;
    }
}

public class Humanoid : Character
{
    public Inventory m_inventory;
    public ItemDrop.ItemData m_rightItem, m_leftItem, m_hiddenRightItem, m_hiddenLeftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem, m_ammoItem;
    public ItemDrop m_unarmedWeapon;
    public VisEquipment m_visEquipment;
    public CharacterAnimEvent m_animEvent;
    public Attack m_currentAttack, m_previousAttack;
    public bool m_blocking;
    public float m_blockTimer = -1f, m_timeSinceLastAttack = 999f, m_attackDrawTime, m_blockStaminaDrain = 10f;
    public readonly List<StatusEffect> m_equipmentStatusEffects = new();

    public ItemDrop.ItemData RightItem => m_rightItem;

    public override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
    }

    public override void Update()
    {
        base.Update();
        if (!IsOwner() || IsDead()) return;
        float dt = Time.deltaTime;
        UpdateBlock(dt);
        m_timeSinceLastAttack += dt;
        if (m_currentAttack != null)
        {
            m_currentAttack.Update(dt);
            if (m_currentAttack != null && m_currentAttack.IsDone()) { m_previousAttack = m_currentAttack; m_currentAttack = null; }
        }
    }

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetRightItem() => m_rightItem;
    public override bool InAttack() => m_currentAttack != null;
    public override bool IsBlocking() => m_blocking && m_blockTimer >= 0f;

    public void UpdateBlock(float dt) => m_blockTimer = m_blocking && !InAttack() ? (m_blockTimer < 0f ? 0f : m_blockTimer + dt) : -1f;

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon()) return m_rightItem;
        if (m_leftItem != null && m_leftItem.IsWeapon() && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Torch) return m_leftItem;
        return m_unarmedWeapon ? m_unarmedWeapon.m_itemData : null;
    }

    public ItemDrop.ItemData GetCurrentBlocker() => m_leftItem ?? GetCurrentWeapon();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackDrawPercentage()
    {
        var weapon = GetCurrentWeapon();
        if (weapon == null || !weapon.m_shared.m_attack.m_bowDraw || m_attackDrawTime <= 0f) return 0f;
        float duration = Mathf.Lerp(weapon.m_shared.m_attack.m_drawDurationMin, weapon.m_shared.m_attack.m_drawDurationMin * .2f, GetSkillFactor(weapon.m_shared.m_skillType));
        return duration <= 0f ? 1f : Mathf.Clamp01(m_attackDrawTime / duration);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override float GetAttackSpeedFactorMovement() => InAttack() && IsOnGround() ? m_currentAttack.m_speedFactor : 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackSpeedFactorRotation() => InAttack() && IsOnGround() ? m_currentAttack.m_speedFactorRotation : 1f;

    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || InDodge() || IsKnockedBack() || IsStaggering()) return false;
        var weapon = GetCurrentWeapon();
        if (weapon == null) return false;
        var template = secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (template == null || template.m_attackType == Attack.AttackType.None && secondaryAttack) return false;
        var attack = template.Clone();
        if (!m_animEvent) m_animEvent = GetComponentInChildren<CharacterAnimEvent>();
        if (!attack.Start(this, m_animEvent, weapon, m_previousAttack, m_timeSinceLastAttack, GetAttackDrawPercentage())) return false;
        m_currentAttack = attack;
        m_timeSinceLastAttack = 0f;
        m_attackDrawTime = 0f;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool BlockAttack(HitData hit, Character attacker)
    {
        if (Vector3.Dot(hit.m_dir, transform.forward) > 0f) return false;
        var blocker = GetCurrentBlocker();
        if (blocker == null) return false;
        bool parry = blocker.m_shared.m_timedBlockBonus > 1f && m_blockTimer >= 0f && m_blockTimer < .25f;
        float blockPower = blocker.GetBlockPower(GetSkillFactor(Skills.SkillType.Blocking));
        if (parry)
        {
            float bonus = blocker.m_shared.m_timedBlockBonus;
            m_seman.ModifyTimedBlockBonus(ref bonus);
            blockPower *= bonus;
        }
        if (blocker.m_shared.m_damageModifiers.Count > 0)
        {
            var mods = new HitData.DamageModifiers();
            mods.Apply(blocker.m_shared.m_damageModifiers);
            hit.ApplyResistance(mods, out _);
        }
        var left = hit.m_damage.Clone();
        left.ApplyArmor(blockPower);
        float before = hit.GetTotalBlockableDamage();
        float blocked = before - left.GetTotalBlockableDamage();
        float stamina = parry ? m_blockStaminaDrain : m_blockStaminaDrain * Mathf.Clamp01(blocked / Mathf.Max(blockPower, .01f));
        m_seman.ModifyBlockStaminaUsage(stamina, ref stamina);
        UseStamina(stamina);
        bool held = HaveStamina() && !IsStaggering();
        // What gets through the guard still builds up the blocker's stagger.
        AddStaggerDamage(left.GetTotalPhysicalDamage() * hit.m_staggerMultiplier, hit.m_dir);
        if (held)
        {
            hit.BlockDamage(blocked);
            if (DamageText.instance) DamageText.instance.ShowText(DamageText.TextType.Blocked, hit.m_point + Vector3.up * .5f, blocked);
        }
        else Stagger(hit.m_dir);
        if (blocker.m_shared.m_useDurability) blocker.m_durability -= before / Mathf.Max(blockPower, .01f);
        RaiseSkill(Skills.SkillType.Blocking, parry ? 2f : 1f);
        if (attacker && parry) attacker.Stagger(-hit.m_dir);
        if (held)
        {
            // A held block keeps part of the push; a parry deflects the attacker with the shield's force, as a hit without damage.
            float kept = Mathf.Clamp01(Mathf.Clamp01(blocked / Mathf.Max(blockPower, .01f)) * .5f);
            hit.m_pushForce *= kept;
            if (attacker && parry)
            {
                var deflect = new HitData { m_pushForce = blocker.GetDeflectionForce() * (1f - kept), m_dir = (attacker.transform.position - transform.position).normalized };
                deflect.m_dir.y = 0f;
                attacker.Damage(deflect);
            }
        }
        return true;
    }

    public bool IsItemEquiped(ItemDrop.ItemData item) =>
        item != null && (m_rightItem == item || m_leftItem == item || m_chestItem == item || m_legItem == item || m_helmetItem == item ||
        m_shoulderItem == item || m_utilityItem == item || m_trinketItem == item || m_ammoItem == item);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || IsItemEquiped(item) || !m_inventory.ContainsItem(item) || InAttack() || InDodge()) return false;
        if (item.m_shared.m_useDurability && item.m_durability <= 0f) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon or ItemDrop.ItemData.ItemType.Tool or ItemDrop.ItemData.ItemType.Torch:
                UnequipItem(m_rightItem, false);
                if (m_leftItem != null && m_leftItem.IsTwoHanded()) UnequipItem(m_leftItem, false);
                m_rightItem = item; break;
            case ItemDrop.ItemData.ItemType.Shield:
                UnequipItem(m_leftItem, false);
                if (m_rightItem != null && m_rightItem.IsTwoHanded()) UnequipItem(m_rightItem, false);
                m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.Bow or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                UnequipItem(m_leftItem, false); UnequipItem(m_rightItem, false);
                m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                UnequipItem(m_leftItem, false); UnequipItem(m_rightItem, false);
                m_rightItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest: UnequipItem(m_chestItem, false); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: UnequipItem(m_legItem, false); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Helmet: UnequipItem(m_helmetItem, false); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: UnequipItem(m_shoulderItem, false); m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: UnequipItem(m_utilityItem, false); m_utilityItem = item; break;
            case ItemDrop.ItemData.ItemType.Trinket: UnequipItem(m_trinketItem, false); m_trinketItem = item; break;
            case ItemDrop.ItemData.ItemType.Ammo: UnequipItem(m_ammoItem, false); m_ammoItem = item; break;
            default: return false;
        }
        if (m_rightItem == item || m_leftItem == item) { m_hiddenRightItem = null; m_hiddenLeftItem = null; }
        item.m_equipped = true;
        SetupEquipment();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_hiddenLeftItem == item) m_hiddenLeftItem = null;
        if (m_hiddenRightItem == item) m_hiddenRightItem = null;
        if (!IsItemEquiped(item)) { SetupEquipment(); return; }
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        item.m_equipped = false;
        SetupEquipment();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupEquipment()
    {
        if (!m_visEquipment) m_visEquipment = GetComponent<VisEquipment>();
        if (m_visEquipment) SetupVisEquipment(m_visEquipment, false);
        SetPlaceMode(m_rightItem?.m_shared.m_buildPieces);
        UpdateEquipmentStatusEffects();
    }

    public virtual void SetPlaceMode(PieceTable buildPieces) { }

    void UpdateEquipmentStatusEffects()
    {
        var wanted = new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem }
            .Where(i => i != null && i.m_shared.m_equipStatusEffect).Select(i => i.m_shared.m_equipStatusEffect.NameHash()).ToHashSet();
        foreach (var se in m_equipmentStatusEffects.ToArray())
            if (!wanted.Contains(se.NameHash())) { m_seman.RemoveStatusEffect(se.NameHash(), true); m_equipmentStatusEffects.Remove(se); }
        foreach (var item in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem })
            if (item != null && item.m_shared.m_equipStatusEffect && !m_seman.HaveStatusEffect(item.m_shared.m_equipStatusEffect.NameHash()))
                m_equipmentStatusEffects.Add(m_seman.AddStatusEffect(item.m_shared.m_equipStatusEffect));
    }

    static string PrefabName(ItemDrop.ItemData item) => item != null && item.m_dropPrefab ? item.m_dropPrefab.name : "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupVisEquipment(VisEquipment visEq, bool isRagdoll)
    {
        if (!isRagdoll)
        {
            visEq.SetLeftItem(PrefabName(m_leftItem), m_leftItem?.m_variant ?? 0, m_leftItem?.m_quality ?? 1);
            visEq.SetRightItem(PrefabName(m_rightItem), m_rightItem?.m_quality ?? 1);
            visEq.SetLeftBackItem(PrefabName(m_hiddenLeftItem), m_hiddenLeftItem?.m_variant ?? 0, m_hiddenLeftItem?.m_quality ?? 1);
            visEq.SetRightBackItem(PrefabName(m_hiddenRightItem), m_hiddenRightItem?.m_quality ?? 1);
        }
        visEq.SetChestItem(PrefabName(m_chestItem));
        visEq.SetLegItem(PrefabName(m_legItem));
        visEq.SetHelmetItem(PrefabName(m_helmetItem));
        visEq.SetShoulderItem(PrefabName(m_shoulderItem), m_shoulderItem?.m_variant ?? 0);
        visEq.SetUtilityItem(PrefabName(m_utilityItem));
        visEq.SetTrinketItem(PrefabName(m_trinketItem));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        if (IsTeleporting() || !go) return false;
        var drop = go.GetComponent<ItemDrop>();
        if (!drop) return false;
        drop.Load();
        if (!drop.CanPickup(autoPickupDelay) || m_inventory.ContainsItem(drop.m_itemData)) return false;
        var item = drop.m_itemData;
        if (!m_inventory.AddItem(item)) { Message(MessageHud.MessageType.Center, "$msg_noroom"); return false; }
        if (ZNetScene.instance && drop.GetComponent<ZNetView>()) ZNetScene.instance.Destroy(go); else Destroy(go);
        if (autoequip && IsPlayer() && item.IsWeapon() && m_rightItem == null && m_hiddenRightItem == null && (m_leftItem == null || !m_leftItem.IsTwoHanded()))
            EquipItem(item);
        Message(MessageHud.MessageType.TopLeft, "$msg_added " + item.m_shared.m_name, item.m_stack, item.GetIcon());
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (amount == 0 || item == null) return false;
        if (IsItemEquiped(item)) UnequipItem(item, false);
        if (m_hiddenLeftItem == item || m_hiddenRightItem == item) UnequipItem(item, false);
        var drop = ItemDrop.DropItem(item, amount, transform.position + transform.forward + transform.up, transform.rotation);
        if (amount >= item.m_stack) inventory.RemoveItem(item); else inventory.RemoveItem(item, amount);
        return drop;
    }
}

public class Player : Humanoid
{
    public enum PlacementStatus { Valid, Invalid, BlockedbyPlayer, NoBuildZone, PrivateZone, MoreSpace, NoTeleportArea, ExtensionMissingStation, WrongBiome, NeedCultivated, NeedDirt, NotInDungeon, NeedsStation }

    public class MinorActionData
    {
        public enum ActionType { Equip, Unequip, Reload }
        public ActionType m_type;
        public ItemDrop.ItemData m_item;
        public string m_progressText = "";
        public float m_time, m_duration, m_staminaDrain, m_eitrDrain;
    }

    public class Food
    {
        public string m_name = "";
        public ItemDrop.ItemData m_item;
        public float m_time, m_health, m_stamina, m_eitr;
    }

    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new();
    public Dictionary<string, string> m_customData = new();
    public Skills m_skills;
    public float m_maxCarryWeight = 300f, m_baseHP = 25f, m_baseStamina = 50f;
    public float m_stamina = 50f, m_maxStamina = 50f, m_staminaRegen = 6f, m_staminaRegenDelay = 1f, m_staminaRegenTimer;
    public float m_eitr, m_maxEitr, m_eitrRegen = 2f, m_eitrRegenDelay = 1f, m_eitrRegenTimer;
    public float m_runStaminaDrain = 10f, m_dodgeStaminaUsage = 10f, m_sneakStaminaDrain = 5f, m_swimStaminaDrainMinSkill = 5f, m_swimStaminaDrainMaxSkill = 2f;
    public List<Food> m_foods = new();
    public float m_foodUpdateTimer;
    public bool m_enableAutoPickup = true;
    public float m_autoPickupRange = 2f;
    public int m_autoPickupMask, m_placeRayMask, m_removeRayMask, m_terrainMask;
    public PieceTable m_buildPieces;
    public int m_selectedPiece;
    public GameObject m_placementGhost;
    public PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    public float m_maxPlaceDistance = 5f, m_placeDelay = .25f, m_removeDelay = .25f, m_lastToolUseTime, m_placePressedTime = -1000f, m_removePressedTime = -1000f;
    public bool m_noPlacementCost;
    public List<MinorActionData> m_actionQueue = new();
    public float m_queuedDodgeTimer, m_dodgeTimer;
    public Vector3 m_queuedDodgeDir;
    public bool m_inDodge, m_weaponLoaded;
    public float m_stealthFactor = 1f;
    public int m_comfortLevel = 1;
    public HashSet<string> m_knownRecipes = new();
    public CraftingStation m_currentStation;
    long m_playerID;
    string m_playerName = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_faction = Faction.Players;
        m_skills = GetComponent<Skills>();
        m_autoPickupMask = LayerMask.GetMask("item");
        m_placeRayMask = m_removeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
        m_terrainMask = LayerMask.GetMask("terrain");
        UpdateFood(0f, true);
        if (m_nview)
        {
            m_nview.Register<float>("UseStamina", RPC_UseStamina);
            m_nview.Register<float>("UseEitr", RPC_UseEitr);
        }
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public void SetLocalPlayer()
    {
        m_localPlayer = this;
        if (ZNet.instance) ZNet.instance.SetCharacterID(GetZDOID());
    }

    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID; m_playerName = name;
        if (m_nview && m_nview.IsValid()) { m_nview.GetZDO().Set(ZDOVars.s_playerID, playerID); m_nview.GetZDO().Set("playerName", name); }
    }

    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public static List<Player> GetAllPlayers() => s_players;
    public override bool IsPlayer() => true;
    public override Skills GetSkills() => m_skills;
    public override float GetRandomSkillFactor(Skills.SkillType skill) => m_skills ? m_skills.GetRandomSkillFactor(skill) : base.GetRandomSkillFactor(skill);
    public override void RaiseSkill(Skills.SkillType skill, float value = 1f) { if (m_skills) m_skills.RaiseSkill(skill, value); }
    public bool NoCostCheat() => m_noPlacementCost;
    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public void SetCraftingStation(CraftingStation station) => m_currentStation = station;

    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1) =>
        discover ? recipe.m_resources.Any(r => r.m_resItem && m_knownRecipes.Contains(r.m_resItem.m_itemData.m_shared.m_name) || r.m_resItem && m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) > 0)
            : recipe.m_resources.Where(r => r.m_resItem).All(r => m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.GetAmount(qualityLevel) * amount);
    public override bool InDodge() => m_inDodge;
    public override bool IsEncumbered() => m_inventory.GetTotalWeight() > GetMaxCarryWeight();
    /// <summary>
    /// This stub checks only death, teleporting, the inventory and the menu, while the game also
    /// refuses input while chat, the console, the map and other text or store panels are open.
    /// </summary>
    public bool TakeInput() => !IsDead() && !IsTeleporting() && !InventoryGui.IsVisible() && !Menu.IsVisible();
    public override float GetBodyArmor() => new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem }.Where(i => i != null).Sum(i => i.GetArmor());

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Update()
    {
        base.Update();
        if (!IsOwner() || IsDead()) return;
        float dt = Time.deltaTime;
        bool takeInput = TakeInput();
        UpdateActionQueue(dt);
        UpdatePlacement(takeInput, dt);
        UpdateDodge(dt);
        UpdateFood(dt, false);
        UpdateStats(dt);
        UpdateStealth(dt);
        AutoPickup(dt);
    }

    public override bool HaveStamina(float amount = 0f) => m_stamina > amount;
    public override float GetStamina() => m_stamina;
    public override float GetMaxStamina() => m_maxStamina;
    public float GetStaminaPercentage() => m_maxStamina <= 0f ? 0f : m_stamina / m_maxStamina;
    public override void AddStamina(float v) => m_stamina = Mathf.Clamp(m_stamina + v, 0f, m_maxStamina);
    public override bool HaveEitr(float amount = 0f) => m_eitr > amount;
    public override float GetEitr() => m_eitr;
    public override float GetMaxEitr() => m_maxEitr;
    public override void AddEitr(float v) => m_eitr = Mathf.Clamp(m_eitr + v, 0f, m_maxEitr);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UseStamina(float v)
    {
        v *= Game.m_staminaRate;
        if (v == 0f) return;
        if (m_nview && m_nview.IsValid() && !m_nview.IsOwner()) m_nview.InvokeRPC("UseStamina", v);
        else RPC_UseStamina(0L, v);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_UseStamina(long sender, float v)
    {
        if (v == 0f) return;
        m_stamina = Mathf.Max(0f, m_stamina - v);
        m_staminaRegenTimer = m_staminaRegenDelay;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UseEitr(float v)
    {
        if (v == 0f) return;
        if (m_nview && m_nview.IsValid() && !m_nview.IsOwner()) m_nview.InvokeRPC("UseEitr", v);
        else RPC_UseEitr(0L, v);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_UseEitr(long sender, float v)
    {
        if (v == 0f) return;
        m_eitr = Mathf.Max(0f, m_eitr - v);
        m_eitrRegenTimer = m_eitrRegenDelay;
    }

    public override bool CheckRun(Vector3 moveDir, float dt)
    {
        if (!base.CheckRun(moveDir, dt)) return false;
        float drain = m_runStaminaDrain * dt * (1f - GetEquipmentMovementModifier());
        m_seman.ModifyRunStaminaDrain(drain, ref drain);
        UseStamina(drain * Game.m_moveStaminaRate);
        return HaveStamina();
    }

    void UpdateStats(float dt)
    {
        m_staminaRegenTimer -= dt;
        m_eitrRegenTimer -= dt;
        if (IsSneaking())
        {
            float drain = m_sneakStaminaDrain * dt;
            m_seman.ModifySneakStaminaUsage(drain, ref drain);
            UseStamina(drain);
        }
        if (IsSwimming() && !IsOnGround() && m_currentVel.magnitude > .1f)
        {
            float drain = Mathf.Lerp(m_swimStaminaDrainMinSkill, m_swimStaminaDrainMaxSkill, GetSkillFactor(Skills.SkillType.Swim)) * dt;
            m_seman.ModifySwimStaminaUsage(drain, ref drain);
            UseStamina(drain);
        }
        float factor = InAttack() || InDodge() || IsEncumbered() || IsSwimming() && !IsOnGround() ? 0f : IsBlocking() ? .8f : 1f;
        float multiplier = 1f;
        m_seman.ModifyStaminaRegen(ref multiplier);
        if (m_stamina < m_maxStamina && m_staminaRegenTimer <= 0f)
            m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * factor * multiplier * dt);
        float eitrMultiplier = 1f;
        m_seman.ModifyEitrRegen(ref eitrMultiplier);
        if (m_eitr < m_maxEitr && m_eitrRegenTimer <= 0f)
            m_eitr = Mathf.Min(m_maxEitr, m_eitr + m_eitrRegen * eitrMultiplier * dt);
    }

    void UpdateStealth(float dt)
    {
        if (!IsSneaking()) { m_stealthFactor = 1f; return; }
        float stealth = Mathf.Lerp(.5f, .2f, GetSkillFactor(Skills.SkillType.Sneak));
        m_seman.ModifyStealth(stealth, ref stealth);
        m_stealthFactor = Mathf.Clamp01(stealth);
    }


    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateFood(float dt, bool forceUpdate)
    {
        m_foodUpdateTimer += dt * Game.m_foodRate;
        if (m_foodUpdateTimer < 1f && !forceUpdate) return;
        if (m_foodUpdateTimer >= 1f)
        {
            m_foodUpdateTimer -= 1f;
            foreach (var food in m_foods) food.m_time -= 1f;
            foreach (var food in m_foods.Where(f => f.m_time <= 0f).ToArray()) { Message(MessageHud.MessageType.Center, "$msg_food_done"); m_foods.Remove(food); }
        }
        GetTotalFoodValue(out float hp, out float stamina, out float eitr);
        SetMaxHealth(hp);
        m_maxStamina = stamina; m_stamina = Mathf.Min(m_stamina, m_maxStamina);
        m_maxEitr = eitr; m_eitr = Mathf.Min(m_eitr, m_maxEitr);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = m_baseHP; stamina = m_baseStamina; eitr = 0f;
        foreach (var food in m_foods) { hp += food.m_health; stamina += food.m_stamina; eitr += food.m_eitr; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMaxCarryWeight()
    {
        float weight = m_maxCarryWeight;
        m_seman.ModifyMaxCarryWeight(m_maxCarryWeight, ref weight);
        return weight;
    }

    IEnumerable<ItemDrop.ItemData> Equipped() =>
        new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem }.Where(i => i != null);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override float GetEquipmentMovementModifier() => Equipped().Sum(i => i.m_shared.m_movementModifier);

    public override float GetEquipmentJumpStaminaModifier() => Equipped().Sum(i => i.m_shared.m_jumpStaminaModifier);

    public void Dodge(Vector3 dodgeDir) { m_queuedDodgeTimer = .5f; m_queuedDodgeDir = dodgeDir; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateDodge(float dt)
    {
        m_queuedDodgeTimer -= dt;
        if (m_inDodge && (m_dodgeTimer -= dt) <= 0f) m_inDodge = false;
        if (m_queuedDodgeTimer <= 0f || !IsOnGround() || InAttack() || IsEncumbered() || m_inDodge || IsStaggering()) return;
        float stamina = m_dodgeStaminaUsage * (1f - GetEquipmentMovementModifier());
        m_seman.ModifyDodgeStaminaUsage(stamina, ref stamina);
        if (!HaveStamina(stamina)) return;
        m_actionQueue.Clear();
        m_queuedDodgeTimer = 0f;
        if (m_queuedDodgeDir != Vector3.zero) transform.rotation = Quaternion.LookRotation(m_queuedDodgeDir);
        m_inDodge = true;
        m_dodgeTimer = .7f;
        AddNoise(5f);
        UseStamina(stamina);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AutoPickup(float dt)
    {
        if (IsTeleporting() || !m_enableAutoPickup) return;
        Vector3 center = transform.position + Vector3.up;
        foreach (var collider in Physics.OverlapSphere(center, m_autoPickupRange, m_autoPickupMask))
        {
            if (!collider.attachedRigidbody) continue;
            var drop = collider.attachedRigidbody.GetComponent<ItemDrop>();
            if (!drop || !drop.m_autoPickup) continue;
            if (!drop.CanPickup()) { drop.RequestOwn(); continue; }
            if (drop.InTar()) continue;
            drop.Load();
            if (!m_inventory.CanAddItem(drop.m_itemData) || drop.m_itemData.GetWeight() + m_inventory.GetTotalWeight() > GetMaxCarryWeight()) continue;
            float distance = Vector3.Distance(drop.transform.position, center);
            if (distance > m_autoPickupRange) continue;
            if (distance < .3f) { Pickup(drop.gameObject); continue; }
            drop.transform.position += (center - drop.transform.position).normalized * 15f * dt;
        }
    }

    public bool IsEquipActionQueued(ItemDrop.ItemData item) => item != null && m_actionQueue.Any(a => a.m_item == item && a.m_type != MinorActionData.ActionType.Reload);

    public void RemoveEquipAction(ItemDrop.ItemData item) => m_actionQueue.RemoveAll(a => a.m_item == item && a.m_type != MinorActionData.ActionType.Reload);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void QueueEquipAction(ItemDrop.ItemData item)
    {
        if (item == null) return;
        if (IsEquipActionQueued(item)) { RemoveEquipAction(item); return; }
        m_actionQueue.Add(new MinorActionData { m_item = item, m_type = MinorActionData.ActionType.Equip, m_duration = item.m_shared.m_equipDuration, m_progressText = "$hud_equipping " + item.m_shared.m_name });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void QueueUnequipAction(ItemDrop.ItemData item)
    {
        if (item == null) return;
        if (IsEquipActionQueued(item)) { RemoveEquipAction(item); return; }
        m_actionQueue.Add(new MinorActionData { m_item = item, m_type = MinorActionData.ActionType.Unequip, m_duration = item.m_shared.m_equipDuration, m_progressText = "$hud_unequipping " + item.m_shared.m_name });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void QueueReloadAction()
    {
        if (m_actionQueue.Any(a => a.m_type == MinorActionData.ActionType.Reload)) return;
        var weapon = GetCurrentWeapon();
        if (weapon == null || !weapon.m_shared.m_attack.m_requiresReload) return;
        m_actionQueue.Add(new MinorActionData
        {
            m_item = weapon, m_type = MinorActionData.ActionType.Reload, m_duration = weapon.GetWeaponLoadingTime(), m_progressText = "$hud_reloading " + weapon.m_shared.m_name,
            m_staminaDrain = weapon.m_shared.m_attack.m_reloadStaminaDrain, m_eitrDrain = weapon.m_shared.m_attack.m_reloadEitrDrain
        });
    }

    public bool ToggleEquipped(ItemDrop.ItemData item)
    {
        if (!item.IsEquipable() || InAttack()) return false;
        if (item.m_shared.m_equipDuration <= 0f) { if (IsItemEquiped(item)) UnequipItem(item); else EquipItem(item); }
        else if (IsItemEquiped(item)) QueueUnequipAction(item);
        else QueueEquipAction(item);
        return true;
    }

    void UpdateActionQueue(float dt)
    {
        var weapon = GetCurrentWeapon();
        if (weapon != null && weapon.m_shared.m_attack.m_requiresReload && !m_weaponLoaded && !InAttack()) QueueReloadAction();
        if (m_actionQueue.Count == 0) return;
        var action = m_actionQueue[0];
        action.m_time += dt;
        if (action.m_staminaDrain > 0f) UseStamina(action.m_staminaDrain * dt);
        if (action.m_eitrDrain > 0f) UseEitr(action.m_eitrDrain * dt);
        if (action.m_time < action.m_duration) return;
        m_actionQueue.RemoveAt(0);
        switch (action.m_type)
        {
            case MinorActionData.ActionType.Equip: EquipItem(action.m_item); break;
            case MinorActionData.ActionType.Unequip: UnequipItem(action.m_item); break;
            case MinorActionData.ActionType.Reload: m_weaponLoaded = true; break;
        }
    }

    public bool InPlaceMode() => m_buildPieces;
    public bool InRepairMode() => InPlaceMode() && GetSelectedPiece() is { } piece && piece.m_repairPiece;

    public override void SetPlaceMode(PieceTable buildPieces)
    {
        if (m_buildPieces == buildPieces) return;
        m_buildPieces = buildPieces;
        m_selectedPiece = 0;
        if (m_placementGhost) { Destroy(m_placementGhost); m_placementGhost = null; }
    }

    public Piece GetSelectedPiece()
    {
        if (!m_buildPieces || m_selectedPiece < 0 || m_selectedPiece >= m_buildPieces.m_pieces.Count || !m_buildPieces.m_pieces[m_selectedPiece]) return null;
        return m_buildPieces.m_pieces[m_selectedPiece].GetComponent<Piece>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetBuildStamina()
    {
        var tool = GetRightItem();
        return tool == null ? 0f : tool.m_shared.m_attack.m_attackStamina;
    }

    // The two HaveStamina checks on the tool's raw attack stamina (remove, then place) are the shape the game has.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacement(bool takeInput, float dt)
    {
        if (!InPlaceMode()) { if (m_placementGhost) m_placementGhost.SetActive(false); return; }
        if (!takeInput) return;
        UpdatePlacementGhost(false);
        ItemDrop.ItemData rightItem = GetRightItem();
        if (rightItem == null) return;
        if (ZInput.GetButtonDown("Remove")) m_removePressedTime = Time.time;
        if (Time.time - m_removePressedTime < .2f && m_buildPieces.m_canRemovePieces && Time.time - m_lastToolUseTime > m_removeDelay)
        {
            m_removePressedTime = -9999f;
            if (HaveStamina(rightItem.m_shared.m_attack.m_attackStamina))
            {
                if (RemovePiece())
                {
                    m_lastToolUseTime = Time.time;
                    AddNoise(50f);
                    UseStamina(GetBuildStamina());
                    if (rightItem.m_shared.m_useDurability) rightItem.m_durability -= 1f;
                }
            }
        }
        Piece selectedPiece = GetSelectedPiece();
        if (ZInput.GetButtonDown("Attack")) m_placePressedTime = Time.time;
        if (!selectedPiece || Time.time - m_placePressedTime >= .2f || Time.time - m_lastToolUseTime <= m_placeDelay) return;
        m_placePressedTime = -9999f;
        if (selectedPiece.m_repairPiece) { Repair(rightItem, selectedPiece); return; }
        if (HaveStamina(rightItem.m_shared.m_attack.m_attackStamina))
        {
            if (TryPlacePiece(selectedPiece))
            {
                m_lastToolUseTime = Time.time;
                UseStamina(GetBuildStamina());
                if (rightItem.m_shared.m_useDurability) rightItem.m_durability -= 1f;
            }
        }
    }

    /// <summary>
    /// This stub ignores flashGuardStone and sets only Valid or Invalid, from whether the ray hit
    /// something. The game also checks the other PlacementStatus cases, such as no-build zones,
    /// private areas, biome, cultivated ground and a needed crafting station, and can flash a
    /// blocking guard stone.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        var piece = GetSelectedPiece();
        if (!piece || piece.m_repairPiece) { if (m_placementGhost) m_placementGhost.SetActive(false); m_placementStatus = PlacementStatus.Invalid; return; }
        if (!m_placementGhost || m_placementGhost.name != piece.gameObject.name)
        {
            if (m_placementGhost) Destroy(m_placementGhost);
            ZNetView.m_forceDisableInit = true;
            try { m_placementGhost = Instantiate(piece.gameObject); } finally { ZNetView.m_forceDisableInit = false; }
            m_placementGhost.name = piece.gameObject.name;
            int ghostLayer = LayerMask.NameToLayer("ghost");
            foreach (var part in m_placementGhost.GetComponentsInChildren<Transform>(true)) part.gameObject.layer = ghostLayer;
        }
        if (PieceRayTest(out var point, out var normal, out _, out _, out _, false))
        {
            m_placementGhost.SetActive(true);
            m_placementGhost.transform.position = point;
            m_placementGhost.transform.rotation = Quaternion.Euler(0f, transform.rotation.eulerAngles.y, 0f);
            m_placementStatus = PlacementStatus.Valid;
        }
        else
        {
            m_placementGhost.SetActive(false);
            m_placementStatus = PlacementStatus.Invalid;
        }
    }

    /// <summary>
    /// This stub ignores water and always returns a null waterSurface, while the game also casts
    /// against the water layer when water is true and reports the surface it hit.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider waterSurface, bool water)
    {
        if (Physics.Raycast(m_eye.position, m_eye.forward, out var hit, 50f, m_placeRayMask) && hit.collider && !hit.collider.attachedRigidbody
            && Vector3.Distance(m_eye.position, hit.point) < m_maxPlaceDistance)
        {
            point = hit.point; normal = hit.normal;
            piece = hit.collider.GetComponentInParent<Piece>();
            heightmap = hit.collider.GetComponent<Heightmap>();
            waterSurface = null;
            return true;
        }
        point = Vector3.zero; normal = Vector3.zero; piece = null; heightmap = null; waterSurface = null;
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        UpdatePlacementGhost(true);
        if (m_placementStatus != PlacementStatus.Valid || !m_placementGhost) { Message(MessageHud.MessageType.Center, "$msg_invalidplacement"); return false; }
        bool free = NoCostCheat() || ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey());
        if (!free && !HaveRequirements(piece)) { Message(MessageHud.MessageType.Center, "$msg_missingrequirement"); return false; }
        if (!PlacePiece(piece, m_placementGhost.transform.position, m_placementGhost.transform.rotation, true, NoCostCheat())) return false;
        if (!free) foreach (var requirement in piece.m_resources.Where(r => r.m_resItem)) m_inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.GetAmount(0));
        return true;
    }

    public bool HaveRequirements(Piece piece) =>
        piece.m_resources.Where(r => r.m_resItem).All(r => m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.GetAmount(0));

    /// <summary>
    /// This stub ignores doAttack and noCost and only spawns the piece and tags its creator. The
    /// game also plays the piece's place effects and can start the tool's swing when doAttack is
    /// true.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack, bool noCost = false)
    {
        var placed = Instantiate(piece.gameObject, pos, rot);
        placed.name = piece.gameObject.name;
        var wear = placed.GetComponent<WearNTear>();
        if (wear) wear.OnPlaced();
        var view = placed.GetComponent<ZNetView>();
        if (view && view.IsValid()) view.GetZDO().Set("creator", GetPlayerID());
        AddNoise(50f);
        return true;
    }

    Piece GetHoveringPiece()
    {
        if (!Physics.Raycast(m_eye.position, m_eye.forward, out var hit, 50f, m_removeRayMask) || Vector3.Distance(hit.point, m_eye.position) >= m_maxPlaceDistance) return null;
        return hit.collider.GetComponentInParent<Piece>();
    }

    /// <summary>
    /// This stub destroys any piece the ray hits and gives nothing back. The game first checks that
    /// the piece can be removed and that the player has access to the area, and it drops the
    /// piece's resources.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemovePiece()
    {
        var piece = GetHoveringPiece();
        if (!piece) return false;
        var view = piece.GetComponent<ZNetView>();
        if (view && ZNetScene.instance) ZNetScene.instance.Destroy(piece.gameObject); else Destroy(piece.gameObject);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Repair(ItemDrop.ItemData toolItem, Piece repairPiece)
    {
        if (!InPlaceMode()) return;
        var piece = GetHoveringPiece();
        var wear = piece ? piece.GetComponent<WearNTear>() : null;
        if (!wear || !wear.Repair()) { if (piece) Message(MessageHud.MessageType.TopLeft, piece.m_name + " $msg_doesnotneedrepair"); return; }
        m_lastToolUseTime = Time.time;
        Message(MessageHud.MessageType.TopLeft, piece.m_name + " $msg_repaired");
        UseStamina(GetBuildStamina());
        if (toolItem.m_shared.m_useDurability) toolItem.m_durability -= 1f;
    }
}
