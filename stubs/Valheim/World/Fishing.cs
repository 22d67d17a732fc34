// Stand-in for the game's fishing float and fish (assembly_valheim.dll); not the real game.
using System.Runtime.CompilerServices;
using UnityEngine;

public class FishingFloat : MonoBehaviour, IProjectile
{
    static readonly List<FishingFloat> s_allInstances = new();
    public float m_maxDistance = 30f;
    public float m_pullLineSpeed = 1f;
    public float m_pullLineSpeedMaxSkill = 2f;
    public float m_pullStaminaUse = 10f;
    public float m_breakDistance = 4f;
    public float m_range = 10f;
    public float m_catchDistance = 1.5f;
    public Fish m_nibbler;
    public float m_nibbleTime = -100f;
    public float m_lineLength;
    ZNetView m_nview;
    Vector3 m_velocity;
    float m_fixedTime;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_allInstances.Add(this);
        m_nview.Register<ZDOID, bool>("RPC_Nibble", RPC_Nibble);
    }
    void OnDestroy() => s_allInstances.Remove(this);
    // The stand-in engine runs no fixed-step loop, so the float steps its own FixedUpdate at the fixed rate.
    void Update() { for (m_fixedTime += Time.deltaTime; m_fixedTime >= Time.fixedDeltaTime && this; m_fixedTime -= Time.fixedDeltaTime) FixedUpdate(); }

    public static List<FishingFloat> GetAllInstances() => s_allInstances;
    public static FishingFloat FindFloat(Fish fish) => s_allInstances.FirstOrDefault(f => f && f.GetCatch() == fish);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_nview.GetZDO().Set("rodOwner", owner.GetComponent<ZNetView>().GetZDO().m_uid);
        m_nview.GetZDO().Set("bait", ammo?.m_dropPrefab ? ammo.m_dropPrefab.name : "");
        m_velocity = velocity;
    }

    public Character GetOwner() => Find<Character>("rodOwner");
    public Fish GetCatch() => Find<Fish>("catchID");
    public string GetBait() => m_nview.IsValid() ? m_nview.GetZDO().GetString("bait") : "";
    T Find<T>(string key) where T : Component
    {
        var go = m_nview.IsValid() && ZNetScene.instance ? ZNetScene.instance.FindInstance(m_nview.GetZDO().GetZDOID(key)) : null;
        return go ? go.GetComponent<T>() : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsInWater() => transform.position.y <= WaterLevel();
    static float WaterLevel() => ZoneSystem.instance ? ZoneSystem.instance.m_waterLevel : 30f;

    public void Nibble(Fish fish, bool correctBait) => m_nview.InvokeRPC("RPC_Nibble", fish.GetComponent<ZNetView>().GetZDO().m_uid, correctBait);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Nibble(long sender, ZDOID fishID, bool correctBait)
    {
        if (Time.time - m_nibbleTime < 1f || GetCatch() || !correctBait) return;
        var fish = ZNetScene.instance.FindInstance(fishID);
        if (!fish) return;
        m_nibbler = fish.GetComponent<Fish>();
        m_nibbleTime = Time.time;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryToHook()
    {
        if (!m_nibbler || Time.time - m_nibbleTime >= 0.5f || GetCatch()) return;
        m_nview.GetZDO().Set("catchID", m_nibbler.GetComponent<ZNetView>().GetZDO().m_uid);
        m_nibbler.OnHooked(this);
        m_nibbler = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        float dt = Time.fixedDeltaTime;
        var owner = GetOwner();
        if (!owner) { ZNetScene.instance.Destroy(gameObject); return; }
        var fish = GetCatch();
        var rod = owner.transform.position + Vector3.up * 1.5f;
        if (!IsInWater()) { m_velocity += Physics.gravity * dt; transform.position += m_velocity * dt; }
        if (IsInWater()) { m_velocity = Vector3.zero; transform.position = new Vector3(transform.position.x, WaterLevel(), transform.position.z); }
        if (fish && fish.IsEscaping()) transform.position += Horizontal(transform.position - rod).normalized * (fish.m_speed * dt);
        bool pulling = owner.IsBlocking() && owner.HaveStamina();
        if (pulling)
        {
            owner.UseStamina(m_pullStaminaUse * (fish && fish.IsEscaping() ? 2f : 1f) * dt);
            m_lineLength = Mathf.Max(0f, m_lineLength - m_pullLineSpeed * dt);
            transform.position = Vector3.MoveTowards(transform.position, new Vector3(rod.x, transform.position.y, rod.z), m_pullLineSpeed * dt);
            TryToHook();
        }
        float distance = Vector3.Distance(rod, transform.position);
        if (!pulling) m_lineLength = Mathf.Max(m_lineLength, distance);
        if (distance > m_maxDistance || (fish && distance > m_lineLength + m_breakDistance))
        {
            if (fish) fish.OnHooked(null);
            ZNetScene.instance.Destroy(gameObject);
            return;
        }
        if (!fish) return;
        fish.transform.position = transform.position;
        if (Horizontal(rod - transform.position).magnitude <= m_catchDistance) Catch(fish, owner);
    }

    static Vector3 Horizontal(Vector3 v) => new(v.x, 0f, v.z);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Catch(Fish fish, Character owner)
    {
        fish.OnHooked(null);
        if (owner is Humanoid humanoid && fish.GetComponent<ItemDrop>()) humanoid.Pickup(fish.gameObject, false, false);
        else fish.GetComponent<ZNetView>().InvokeRPC("Pickup");
        ZNetScene.instance.Destroy(gameObject);
    }
}

public class Fish : MonoBehaviour
{
    public float m_speed = 1f;
    public float m_escapeTime = 2f;
    public float m_escapeWait = 4f;
    public List<GameObject> m_baits = new();
    public GameObject m_pickupItem;
    public int m_pickupItemStackSize = 1;
    ZNetView m_nview;
    FishingFloat m_fishingFloat;
    float m_hookTime, m_lastNibble = -100f;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_nview.Register("Pickup", RPC_Pickup);
    }

    void Update()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || m_fishingFloat) return;
        foreach (var lure in FishingFloat.GetAllInstances())
        {
            if (!lure || !lure.IsInWater() || lure.GetCatch() || Vector3.Distance(transform.position, lure.transform.position) > lure.m_range) continue;
            transform.position = Vector3.MoveTowards(transform.position, lure.transform.position, m_speed * Time.deltaTime);
            if (Vector3.Distance(transform.position, lure.transform.position) < 0.5f && Time.time - m_lastNibble > 1f)
            {
                m_lastNibble = Time.time;
                string bait = lure.GetBait();
                lure.Nibble(this, m_baits.Count == 0 || m_baits.Exists(b => b && b.name == bait));
            }
            return;
        }
    }

    public void OnHooked(FishingFloat ff) { m_fishingFloat = ff; m_hookTime = Time.time; }
    public bool IsHooked() => m_fishingFloat;
    // A hooked fish waits m_escapeWait seconds, then fights to escape for m_escapeTime, and repeats.
    public bool IsEscaping() => m_fishingFloat && (Time.time - m_hookTime) % (m_escapeWait + m_escapeTime) > m_escapeWait;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Pickup(long uid)
    {
        var drop = m_pickupItem ? m_pickupItem.GetComponent<ItemDrop>() : null;
        var player = Player.m_localPlayer;
        if (!drop || !player) return;
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = m_pickupItem;
        item.m_stack = m_pickupItemStackSize;
        if (player.GetInventory().AddItem(item)) ZNetScene.instance.Destroy(gameObject);
    }
}
