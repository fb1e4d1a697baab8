// Stand-in for the game: the network side (object ids, key-value records, views and their RPCs, the session, peers, the scene).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

public struct ZDOID : IEquatable<ZDOID>
{
    // Owner ids are stored once here and indexed by each id; index 0 is "nobody".
    static readonly List<long> m_userIDs = new List<long> { 0L };
    readonly int m_userKey; readonly uint m_id;
    public static readonly ZDOID None = default;
    public ZDOID(long userID, uint id)
    {
        int key = m_userIDs.IndexOf(userID);
        if (key < 0) { key = m_userIDs.Count; m_userIDs.Add(userID); }
        m_userKey = key; m_id = id;
    }
    public long UserID => m_userIDs[m_userKey];
    public uint ID => m_id;
    public bool IsNone() => m_userKey == 0 && m_id == 0;
    public static bool operator ==(ZDOID a, ZDOID b) => a.m_userKey == b.m_userKey && a.m_id == b.m_id;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
    public bool Equals(ZDOID o) => this == o;
    public override bool Equals(object o) => o is ZDOID z && z == this;
    public override int GetHashCode() => m_userKey * 486187739 ^ (int)m_id;
    public override string ToString() => UserID + ":" + m_id;
}

public static class ZDOVars
{
    static int H(string s) => s.GetStableHashCode();
    public static readonly int s_owner = H("owner"), s_ownerName = H("ownerName"), s_playerID = H("playerID"), s_playerName = H("playerName"),
        s_dead = H("dead"), s_health = H("health"), s_maxHealth = H("max_health"), s_timeOfDeath = H("timeOfDeath"), s_spawnPoint = H("spawnpoint"),
        s_spawnTime = H("spawntime"), s_drops = H("drops"), s_plantTime = H("plantTime"), s_seed = H("seed"), s_content = H("Content"),
        s_startTime = H("StartTime"), s_queued = H("queued"), s_fuel = H("fuel"), s_bakeTimer = H("bakeTimer"), s_level = H("level"),
        s_product = H("product"), s_lastTime = H("lastTime"), s_picked = H("picked"), s_pickedTime = H("picked_time"),
        s_tameTimeLeft = H("TameTimeLeft"), s_tamed = H("tamed"), s_growStart = H("GrowStart");
}

// A network record: typed values under int keys (string keys go through GetStableHashCode).
public class ZDO
{
    public readonly ZDOID m_uid; long m_owner; int m_prefab; Vector3 m_position;
    readonly Dictionary<(Type, int), object> m_values = new Dictionary<(Type, int), object>();
    public ZDO(ZDOID uid, Vector3 position) { m_uid = uid; m_position = position; m_owner = uid.UserID; }
    void Put<T>(int key, T v) => m_values[(typeof(T), key)] = v;
    T Get<T>(int key, T d) => m_values.TryGetValue((typeof(T), key), out var v) ? (T)v : d;
    public void Set(int key, float v) => Put(key, v);
    public void Set(int key, int v) => Put(key, v);
    public void Set(int key, long v) => Put(key, v);
    public void Set(int key, string v) => Put(key, v);
    public void Set(int key, Vector3 v) => Put(key, v);
    public void Set(int key, bool v) => Put(key, v ? 1 : 0);
    public void Set(string name, float v) => Set(name.GetStableHashCode(), v);
    public void Set(string name, int v) => Set(name.GetStableHashCode(), v);
    public void Set(string name, long v) => Set(name.GetStableHashCode(), v);
    public void Set(string name, string v) => Set(name.GetStableHashCode(), v);
    public float GetFloat(int key, float d = 0f) => Get(key, d);
    public float GetFloat(string name, float d = 0f) => Get(name.GetStableHashCode(), d);
    public int GetInt(int key, int d = 0) => Get(key, d);
    public int GetInt(string name, int d = 0) => Get(name.GetStableHashCode(), d);
    public long GetLong(int key, long d = 0L) => Get(key, d);
    public string GetString(int key, string d = "") => Get(key, d);
    public string GetString(string name, string d = "") => Get(name.GetStableHashCode(), d);
    public bool GetBool(int key, bool d = false) => Get(key, d ? 1 : 0) != 0;
    public Vector3 GetVec3(int key, Vector3 d) => Get(key, d);
    public bool GetVec3(int key, out Vector3 v) { bool has = m_values.TryGetValue((typeof(Vector3), key), out var o); v = has ? (Vector3)o : Vector3.zero; return has; }
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 position) => m_position = position;
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public long GetOwner() => m_owner;
    public void SetOwner(long owner) => m_owner = owner;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
}

public class ZDOMan
{
    public static ZDOMan instance;
    readonly long m_sessionID; uint m_nextUid = 1;
    readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    public ZDOMan(long sessionID) { m_sessionID = sessionID; instance = this; }
    public static long GetSessionID() => instance?.m_sessionID ?? 0L;
    public ZDO CreateNewZDO(Vector3 position, int prefabHash) => CreateNewZDO(new ZDOID(m_sessionID, m_nextUid++), position, prefabHash);
    // Records owned by others (a peer's character) are made under their id and belong to that owner.
    public ZDO CreateNewZDO(ZDOID uid, Vector3 position, int prefabHash = 0)
    {
        var zdo = new ZDO(uid, position); zdo.SetPrefab(prefabHash);
        m_objectsByID[uid] = zdo; return zdo;
    }
    public ZDO GetZDO(ZDOID id) => !id.IsNone() && m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;
    public void DestroyZDO(ZDO zdo) { if (zdo != null) m_objectsByID.Remove(zdo.m_uid); }
}

public class ZNetView : MonoBehaviour
{
    ZDO m_zdo;
    readonly Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();
    internal static string PrefabName(string name) => name.Replace("(Clone)", "");
    /// <summary>
    /// Every view makes a fresh record here, while the game's view takes over the record the scene
    /// hands it when the object is spawned from one that already exists.
    /// </summary>
    void Awake() { if (ZDOMan.instance != null) m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, PrefabName(name).GetStableHashCode()); }
    // The owner keeps the record's position current; others follow the record.
    void LateUpdate()
    {
        if (m_zdo == null) return;
        // In this stub the view itself syncs position; in the game a separate transform-sync
        // component copies position to and from the record.
        if (m_zdo.IsOwner()) m_zdo.SetPosition(transform.position); else transform.position = m_zdo.GetPosition();
    }
    public ZDO GetZDO() => m_zdo;
    public void SetZDO(ZDO zdo) => m_zdo = zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public void Register<T1, T2>(string name, Action<long, T1, T2> f) => m_functions[name] = (sender, a) => f(sender, (T1)a[0], (T2)a[1]);
    // There is one process, so every call is delivered here; handlers check ownership as the owner would.
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!IsValid()) return;
        if (m_functions.TryGetValue(method, out var f)) f(ZDOMan.GetSessionID(), parameters);
        else Debug.LogWarning($"RPC {method} has no handler on {name}");
    }
}

public class World { public long m_uid; public string m_name = "World"; }
// A peer's connection, in one process: the server's handlers (Register) serve what the peer's game sends (Send, made by the
// host's part as that game would), and what the server invokes on the connection is handed back to the peer (m_received).
public class ZRpc
{
    static readonly Dictionary<string, Action<ZRpc, object[]>> s_functions = new Dictionary<string, Action<ZRpc, object[]>>();
    public bool m_admin, m_connected = true;
    public readonly List<(string Method, object[] Parameters)> m_received = new List<(string Method, object[] Parameters)>();
    public bool IsConnected() => m_connected;
    public static void Register(string method, Action<ZRpc, object[]> f) => s_functions[method] = f;
    public void Invoke(string method, params object[] parameters) { if (m_connected) m_received.Add((method, parameters)); }
    public void Send(string method, params object[] parameters)
    {
        if (!m_connected) return;
        if (s_functions.TryGetValue(method, out var f)) f(this, parameters); else Debug.LogWarning($"RPC {method} has no handler on the server");
    }
}
public class ZNetPeer
{
    public long m_uid; public string m_playerName; public ZDOID m_characterID; public Vector3 m_refPos; public bool m_publicRefPos = true, m_ready = true;
    public ZRpc m_rpc = new ZRpc();
    public bool IsReady() => m_ready;
}

public class ZNet : MonoBehaviour
{
    public enum ConnectionStatus { None, Connecting, Connected, ErrorVersion, ErrorDisconnected, ErrorConnectFailed }
    public struct PlayerInfo { public string m_name; public ZDOID m_characterID; public bool m_publicPosition; public Vector3 m_position; }
    public static ZNet instance;
    static ConnectionStatus m_connectionStatus;
    public World m_world; public bool m_isServer = true, m_dedicated; public double m_netTime = 2000.0; long m_uid;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public readonly List<PlayerInfo> m_players = new List<PlayerInfo>();
    void Awake() => instance = this;
    void OnDestroy() { if (instance != this) return; instance = null; ZDOMan.instance = null; m_connectionStatus = ConnectionStatus.None; }
    public void StartSession(World world, long uid, bool server)
    {
        m_world = world; m_uid = uid; m_isServer = server; new ZDOMan(uid); m_connectionStatus = ConnectionStatus.Connected;
        Debug.Log($"Session {uid} in world {world.m_name} ({world.m_uid}) as {(server ? "server" : "client")}");
    }
    public static ConnectionStatus GetConnectionStatus() => m_connectionStatus;
    public static void SetConnectionStatus(ConnectionStatus status) => m_connectionStatus = status;
    void Update()
    {
        m_netTime += Time.deltaTime;
        for (int i = 0; i < m_players.Count; i++)
        {
            var info = m_players[i]; var zdo = ZDOMan.instance?.GetZDO(info.m_characterID);
            if (zdo != null) { info.m_position = zdo.GetPosition(); m_players[i] = info; }
        }
        foreach (var peer in m_peers) { var zdo = ZDOMan.instance?.GetZDO(peer.m_characterID); if (zdo != null) peer.m_refPos = zdo.GetPosition(); }
    }
    public long GetWorldUID() => m_world?.m_uid ?? 0L;
    public World GetWorld() => m_world;
    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_dedicated;
    public long GetUID() => m_uid;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(ZRpc rpc) => m_peers.Find(p => p.m_rpc == rpc);
    public List<PlayerInfo> GetPlayerList() => m_players;
    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));
    public double GetTimeSeconds() => m_netTime;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public readonly List<GameObject> m_prefabs = new List<GameObject>();
    /// <summary>
    /// Every point counts as loaded unless a test replaces m_areaReady, whereas the game's scene
    /// reports an area ready only once its zones have loaded.
    /// </summary>
    public Func<Vector3, bool> m_areaReady = _ => true;
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
    public GameObject GetPrefab(int hash) => m_prefabs.FirstOrDefault(p => p && p.name.GetStableHashCode() == hash);
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public bool IsAreaReady(Vector3 point) => m_areaReady(point);
    public GameObject FindInstance(ZDOID id) => id.IsNone() ? null : Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None).FirstOrDefault(v => v.IsValid() && v.GetZDO().m_uid == id)?.gameObject;
}
