// Stand-in for the game's network session, peers, routed RPCs, net views and scene (assembly_valheim.dll); not the real game.
using System.Runtime.CompilerServices;
using UnityEngine;

public interface ISocket { string GetHostName(); }

public class ZNetPeer
{
    public ISocket m_socket;
    public long m_uid;
    public ZDOID m_characterID;
    public string m_playerName = "";
    public ZNetPeer(ISocket socket) => m_socket = socket;
    public bool IsReady() => m_uid != 0;
}

public class ZNet : MonoBehaviour
{
    public struct PlayerInfo { public string m_name; public string m_host; public ZDOID m_characterID; }

    public static ZNet instance;
    public static bool m_isServer = true;
    public static bool m_isDedicated;
    public long m_worldUID;
    public double m_netTime = 2040.0;
    public ZDOID m_characterID;
    public List<ZNetPeer> m_peers = new();
    public ZDOMan m_zdoMan;
    public ZRoutedRpc m_routedRpc;

    void Awake()
    {
        instance = this;
        m_zdoMan = new ZDOMan(Utils.GenerateUID());
        m_routedRpc = new ZRoutedRpc { m_id = m_zdoMan.m_sessionID };
    }
    void Update() { if (IsServer()) m_netTime += Time.deltaTime; }
    void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown(bool save = true)
    {
        // The save argument is ignored here and no world is written, while the game's Shutdown
        // saves the world when save is set.
        m_peers.Clear();
        if (ZRoutedRpc.instance == m_routedRpc) ZRoutedRpc.instance = null;
        if (ZDOMan.instance == m_zdoMan) ZDOMan.instance = null;
    }

    public static long GetUID() => ZDOMan.GetSessionID();
    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public long GetWorldUID() => m_worldUID;
    public DateTime GetTime() => new((long)(m_netTime * TimeSpan.TicksPerSecond));
    public void SetCharacterID(ZDOID id) => m_characterID = id;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    public ZNetPeer GetServerPeer() => m_isServer || m_peers.Count == 0 ? null : m_peers[0];
    // The listen server shows no password prompt; only a joining client would.
    public static bool IsPasswordDialogShowing() => false;

    public List<PlayerInfo> GetPlayerList()
    {
        var list = new List<PlayerInfo>();
        if (!m_isDedicated) list.Add(new PlayerInfo { m_name = "", m_host = "", m_characterID = m_characterID });
        foreach (var peer in m_peers)
            if (peer.IsReady()) list.Add(new PlayerInfo { m_name = peer.m_playerName, m_host = peer.m_socket?.GetHostName() ?? "", m_characterID = peer.m_characterID });
        return list;
    }
}

public static class ZRpc
{
    public static void Serialize(object[] parameters, ref ZPackage pkg)
    {
        foreach (var value in parameters)
            switch (value)
            {
                case int v: pkg.Write(v); break;
                case long v: pkg.Write(v); break;
                case float v: pkg.Write(v); break;
                case bool v: pkg.Write(v); break;
                case string v: pkg.Write(v); break;
                case ZPackage v: pkg.Write(v); break;
                case ZDOID v: pkg.Write(v); break;
                case HitData v: var hit = new ZPackage(); v.Serialize(ref hit); pkg.Write(hit); break;
                // Only the types listed are handled, and any other value, including a null
                // argument, throws here. The game's serializer also takes types such as Vector3,
                // Quaternion and byte arrays.
                default: throw new ArgumentException("Unsupported RPC parameter type " + value?.GetType());
            }
    }

    public static T Read<T>(ZPackage pkg) => (T)Read(typeof(T), pkg);
    static object Read(Type type, ZPackage pkg)
    {
        if (type == typeof(int)) return pkg.ReadInt();
        if (type == typeof(long)) return pkg.ReadLong();
        if (type == typeof(float)) return pkg.ReadSingle();
        if (type == typeof(bool)) return pkg.ReadBool();
        if (type == typeof(string)) return pkg.ReadString();
        if (type == typeof(ZPackage)) return pkg.ReadPackage();
        if (type == typeof(ZDOID)) return pkg.ReadZDOID();
        if (type == typeof(HitData)) { var hit = new HitData(); var data = pkg.ReadPackage(); hit.Deserialize(ref data); return hit; }
        throw new ArgumentException("Unsupported RPC parameter type " + type);
    }
}

// Server and local client share this process, so every routed call is handled here, with the sender's id.
public class ZRoutedRpc
{
    public class RoutedRPCData { public long m_senderPeerID, m_targetPeerID; public ZDOID m_targetZDO; public int m_methodHash; public ZPackage m_parameters; }

    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    public long m_id;
    readonly Dictionary<int, Action<long, ZPackage>> m_functions = new();

    public ZRoutedRpc() => instance = this;

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = (s, p) => f(s);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = (s, p) => f(s, ZRpc.Read<T>(p));
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = (s, p) => f(s, ZRpc.Read<T>(p), ZRpc.Read<U>(p));
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = (s, p) => f(s, ZRpc.Read<T>(p), ZRpc.Read<U>(p), ZRpc.Read<V>(p));

    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(ZNet.instance?.GetServerPeer()?.m_uid ?? m_id, methodName, parameters);
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) => InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);
    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        var pkg = new ZPackage();
        ZRpc.Serialize(parameters, ref pkg);
        HandleRoutedRPC(new RoutedRPCData { m_senderPeerID = m_id, m_targetPeerID = targetPeerID, m_targetZDO = targetZDO, m_methodHash = methodName.GetStableHashCode(), m_parameters = new ZPackage(pkg.GetArray()) });
    }

    public void HandleRoutedRPC(RoutedRPCData data)
    {
        // m_targetPeerID is never read, so a call aimed at any peer, Everybody included, runs once
        // in this process. The game sends it to that peer or, for Everybody, to every peer.
        if (data.m_targetZDO.IsNone()) { if (m_functions.TryGetValue(data.m_methodHash, out var f)) f(data.m_senderPeerID, data.m_parameters); return; }
        var view = ZNetScene.instance ? ZNetScene.instance.FindInstance(ZDOMan.instance?.GetZDO(data.m_targetZDO)) : null;
        if (view) view.HandleRoutedRPC(data);
    }
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    public static bool m_forceDisableInit;
    public ZDO m_zdo;
    readonly Dictionary<int, Action<long, ZPackage>> m_functions = new();

    void Awake()
    {
        // Each view here makes a new ZDO owned by this session. In the game, ZNetScene can instead
        // attach a spawned view to an existing ZDO.
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        if (ZNetScene.instance) ZNetScene.instance.AddInstance(m_zdo, this);
    }
    // Stands in for the transform sync: the owner keeps its object's position in the ZDO.
    void LateUpdate() { if (IsOwner()) m_zdo.SetPosition(transform.position); }
    void OnDestroy() { if (m_zdo != null && ZNetScene.instance) ZNetScene.instance.m_instances.Remove(m_zdo); }

    public ZDO GetZDO() => m_zdo;
    public void ResetZDO() => m_zdo = null;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership() { if (IsValid() && !IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = (s, p) => f(s);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = (s, p) => f(s, ZRpc.Read<T>(p));
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = (s, p) => f(s, ZRpc.Read<T>(p), ZRpc.Read<U>(p));
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = (s, p) => f(s, ZRpc.Read<T>(p), ZRpc.Read<U>(p), ZRpc.Read<V>(p));

    /// <summary>
    /// Routing is local, so a registered handler runs before InvokeRPC returns, and a caller such
    /// as WearNTear.Damage sees the new health at once. In the game, a remote owner gets the call
    /// later over the network.
    /// </summary>
    public void InvokeRPC(string method, params object[] parameters) { if (IsValid()) InvokeRPC(m_zdo.GetOwner(), method, parameters); }
    public void InvokeRPC(long targetID, string method, params object[] parameters) { if (IsValid()) ZRoutedRpc.instance?.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters); }
    public void HandleRoutedRPC(ZRoutedRpc.RoutedRPCData data) { if (m_functions.TryGetValue(data.m_methodHash, out var f)) f(data.m_senderPeerID, data.m_parameters); }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();
    public Dictionary<int, GameObject> m_namedPrefabs = new();
    public Dictionary<ZDO, ZNetView> m_instances = new();

    void Awake()
    {
        instance = this;
        foreach (var prefab in m_prefabs) if (prefab) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }
    void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) =>
        m_namedPrefabs.TryGetValue(hash, out var prefab) && prefab ? prefab : m_prefabs.FirstOrDefault(p => p && p.name.GetStableHashCode() == hash);
    public void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out var view) && view ? view : null;
    public GameObject FindInstance(ZDOID id) { var view = FindInstance(ZDOMan.instance?.GetZDO(id)); return view ? view.gameObject : null; }

    public void Destroy(GameObject go)
    {
        var view = go.GetComponent<ZNetView>();
        if (view && view.GetZDO() is { } zdo)
        {
            m_instances.Remove(zdo);
            view.ResetZDO();
            ZDOMan.instance?.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }
}
