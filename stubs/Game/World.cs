// Stand-in for the game: the world's managers (game, environment, grass, zones, start screen) and its objects (ships, graves, ore rocks).
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance; public static float m_durabilityRate = 1f;
    public PlayerProfile m_playerProfile;
    private string m_StartLocation = "StartTemple";
    float m_introLeft; GameObject m_valkyrie;
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
    public PlayerProfile GetPlayerProfile() => m_playerProfile;
    public void IncrementPlayerStat(PlayerStatType stat, float amount = 1f) => m_playerProfile?.IncrementStat(stat, amount);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { if (m_introLeft > 0f && (m_introLeft -= Time.deltaTime) <= 0f) EndIntro("ended"); }
    // A new character's first arrival: the intro plays for twenty seconds, and a Valkyrie may carry the player in.
    internal void StartIntro() { m_introLeft = 20f; Debug.Log("Intro playing"); }
    internal void SpawnValkyrie() { m_valkyrie = new GameObject("Valkyrie"); Debug.Log("A Valkyrie carries the player in"); }
    public bool InIntro(bool includeValkyrie) => m_introLeft > 0f || includeValkyrie && m_valkyrie;
    public void SkipIntro() { if (InIntro(true)) EndIntro("skipped"); }
    void EndIntro(string how) { m_introLeft = 0f; if (m_valkyrie) Destroy(m_valkyrie); Debug.Log("Intro " + how); }
}

public class EnvSetup { public string m_name = "Clear"; public float m_fogDensity = 0.01f; public GameObject[] m_psystems = new GameObject[0]; }

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1800; public EnvSetup m_currentEnv = new EnvSetup(); public Heightmap.Biome m_currentBiome = Heightmap.Biome.Meadows;
    private GameObject[] m_currentPSystems;
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
    void Update() => SetEnv(m_currentEnv, GetDayFraction(), Time.deltaTime);
    // Applies the environment every frame: its particle systems are the live ones, and its fog goes to the renderer.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetEnv(EnvSetup env, float dayInt, float dt)
    {
        if (m_currentPSystems != env.m_psystems)
        {
            if (m_currentPSystems != null) foreach (var g in m_currentPSystems) if (g) g.SetActive(false);
            m_currentPSystems = env.m_psystems;
            foreach (var g in m_currentPSystems) if (g) g.SetActive(true);
            Debug.Log($"Environment {env.m_name}");
        }
        // This stub never uses dayInt or dt, so fog stays at the setup's fixed density; the game's
        // environment manager blends lighting and fog across the day with them.
        RenderSettings.fog = env.m_fogDensity > 0f; RenderSettings.fogDensity = env.m_fogDensity;
    }
    public int GetDay(double time) => (int)(time / m_dayLengthSec);
    private int GetCurrentDay() => GetDay(ZNet.instance ? ZNet.instance.GetTimeSeconds() : 0.0);
    public float GetDayFraction() => ZNet.instance ? (float)(ZNet.instance.GetTimeSeconds() % m_dayLengthSec / m_dayLengthSec) : 0.5f;
    public Heightmap.Biome GetCurrentBiome() => m_currentBiome;
}

public class Heightmap : MonoBehaviour
{
    [System.Flags] public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
}

// Grass: patches under m_grassRoot, rebuilt (m_amountScale x 20 of them) whenever the root is empty.
public class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance; public float m_amountScale = 1f;
    private GameObject m_grassRoot;
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { instance = this; m_grassRoot = new GameObject("grassroot"); m_grassRoot.transform.SetParent(transform, false); }
    void OnDestroy() { if (instance == this) instance = null; }
    void Update() => UpdateGrass(Time.deltaTime);
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateGrass(float dt)
    {
        if (!m_grassRoot.activeSelf || m_grassRoot.transform.childCount > 0) return;
        // This stub ignores dt, and each patch is an empty object with no mesh, unlike the game's
        // clutter system, which builds grass meshes around the camera.
        int patches = Mathf.RoundToInt(m_amountScale * 20f);
        for (int i = 0; i < patches; i++) new GameObject("grass").transform.SetParent(m_grassRoot.transform, false);
        Debug.Log($"Grass built: {patches} patches");
    }
    public void ClearAll() { foreach (Transform patch in m_grassRoot.transform) Destroy(patch.gameObject); }
}

public class MenuScene : MonoBehaviour
{
    public float m_fogDensity = 0.02f;
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { RenderSettings.fog = true; RenderSettings.fogDensity = m_fogDensity; }
}

public class MistEmitter : MonoBehaviour { }

// The start screen: the intro cinematic plays, then the main menu fades in (unless a join is pending).
public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance; public float m_introDuration = 10f;
    private GameObject m_mainMenu; private ServerJoinData m_queuedJoinServer = ServerJoinData.None; private Animator m_menuAnimator;
    void Awake()
    {
        instance = this; m_mainMenu = new GameObject("Menu"); m_mainMenu.transform.SetParent(transform, false);
        m_menuAnimator = m_mainMenu.AddComponent<Animator>(); m_mainMenu.SetActive(false);
    }
    void OnDestroy() { if (instance == this) instance = null; }
    void Start() => StartCoroutine(PlayIntroCinematic());
    public void QueueJoinServer(string host) => m_queuedJoinServer = new ServerJoinData(host);
    public GameObject GetMainMenu() => m_mainMenu;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator PlayIntroCinematic()
    {
        m_mainMenu.SetActive(false); Debug.Log("Intro cinematic playing");
        yield return new WaitForSeconds(m_introDuration);
        Debug.Log("Intro cinematic finished");
        if (m_queuedJoinServer != ServerJoinData.None || MatchmakingManager.HasPendingInvite()) yield break;
        m_mainMenu.SetActive(true); m_menuAnimator.SetTrigger("FadeIn");
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public readonly Dictionary<string, Vector3> m_locationIcons = new Dictionary<string, Vector3>();
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
    public bool GetLocationIcon(string name, out Vector3 pos) => m_locationIcons.TryGetValue(name, out pos);
}

public class Ship : MonoBehaviour
{
    public static readonly List<Ship> Instances = new List<Ship>();
    void Awake() => Instances.Add(this);
    void OnDestroy() => Instances.Remove(this);
}

// A grave: a container with the dead player's items; its record names the owner, the time and place of death.
public class TombStone : Hoverable
{
    public TMP_Text m_worldText;
    private ZNetView m_nview; private Container m_container; int m_emptyFrames;
    void Awake()
    {
        m_nview = GetComponent<ZNetView>(); m_container = GetComponent<Container>();
        if (!m_worldText) { var t = new GameObject("WorldText"); t.transform.SetParent(transform, false); t.transform.localPosition = Vector3.up * 2f; m_worldText = t.AddComponent<TextMeshPro>(); }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() => m_worldText.text = GetOwnerName();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(string ownerName, long ownerUID)
    {
        var zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_ownerName, ownerName); zdo.Set(ZDOVars.s_owner, ownerUID); zdo.Set(ZDOVars.s_spawnPoint, transform.position);
        zdo.Set(ZDOVars.s_timeOfDeath, ZNet.instance ? ZNet.instance.GetTime().Ticks : 0L);
        m_worldText.text = ownerName; Debug.Log($"Grave of {ownerName} at {transform.position}");
    }
    private long GetOwner() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_owner) : 0L;
    public string GetOwnerName() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_ownerName) : "";
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override string GetHoverText() => Localization.instance.Localize(GetOwnerName() + "\n[E] $piece_container_open");
    // The owner takes everything back; anyone else opens it.
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        if (character is Player p && GetOwner() == p.GetPlayerID() && m_container.TakeAll(character)) { OnTakeAllSuccess(); return true; }
        if (InventoryGui.instance) InventoryGui.instance.Show(m_container);
        return true;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTakeAllSuccess() { if (Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.Center, "You took back your items"); }
    // An emptied grave the owner holds crumbles away on the next frame.
    void Update()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || !m_container || m_container.GetInventory().NrOfItems() > 0) { m_emptyFrames = 0; return; }
        if (++m_emptyFrames < 2) return;
        Debug.Log($"Grave of {GetOwnerName()} is empty and crumbles"); ZDOMan.instance?.DestroyZDO(m_nview.GetZDO()); Destroy(gameObject);
    }
    internal static TombStone Spawn(Vector3 position, int width, int height)
    {
        var go = new GameObject("Player_tombstone"); go.transform.position = position; go.AddComponent<ZNetView>();
        var c = go.AddComponent<Container>(); c.m_name = "Grave"; c.m_width = width; c.m_height = height;
        return go.AddComponent<TombStone>();
    }
}

// Ore: each child collider is a piece with its own health in the record ("Health" + index); hits travel by the "Hit" RPC.
public class MineRock : MonoBehaviour
{
    public float m_health = 50f; public int m_minToolTier;
    private ZNetView m_nview; private Collider[] m_hitAreas;
    void Awake() { m_nview = GetComponent<ZNetView>(); if (m_nview && m_nview.IsValid()) m_nview.Register<HitData, int>("Hit", RPC_Hit); }
    void Start() => m_hitAreas ??= GetComponentsInChildren<Collider>();
    private int GetAreaIndex(Collider area) => System.Array.IndexOf(m_hitAreas, area);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        m_hitAreas ??= GetComponentsInChildren<Collider>();
        if (!m_nview || !m_nview.IsValid() || !hit.m_hitCollider) return;
        int area = GetAreaIndex(hit.m_hitCollider);
        if (area >= 0) m_nview.InvokeRPC("Hit", hit, area);
    }
    void RPC_Hit(long sender, HitData hit, int index)
    {
        if (!m_nview.IsOwner() || index < 0 || index >= m_hitAreas.Length || !m_hitAreas[index]) return;
        var zdo = m_nview.GetZDO(); float health = zdo.GetFloat("Health" + index, m_health);
        if (health <= 0f || hit.m_toolTier < m_minToolTier) return;
        health -= hit.GetTotalDamage(); zdo.Set("Health" + index, health);
        Debug.Log($"{name} piece {index} hit for {hit.GetTotalDamage():0.#}, health {Mathf.Max(0f, health):0.#}");
        if (health <= 0f) m_hitAreas[index].gameObject.SetActive(false);
    }
}

// A vein: like ore, but all piece healths sit in one record string (base64 of [count][floats]) and hits travel by "RPC_Damage".
public class MineRock5 : MonoBehaviour
{
    private class HitArea { public Collider m_collider; public float m_health; }
    public float m_health = 50f; public int m_minToolTier;
    private ZNetView m_nview; private List<HitArea> m_hitAreas;
    void Awake() { m_nview = GetComponent<ZNetView>(); if (m_nview && m_nview.IsValid()) m_nview.Register<HitData, int>("RPC_Damage", RPC_Damage); }
    void Start() => Areas();
    void Areas()
    {
        if (m_hitAreas != null) return;
        m_hitAreas = new List<HitArea>();
        foreach (var c in GetComponentsInChildren<Collider>()) m_hitAreas.Add(new HitArea { m_collider = c, m_health = m_health });
        string data = m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_health) : "";
        if (data.Length == 0) return;
        var pkg = new ZPackage(data);
        for (int i = 0, n = pkg.ReadInt(); i < n; i++) { float h = pkg.ReadSingle(); if (i < m_hitAreas.Count) m_hitAreas[i].m_health = h; }
    }
    private int GetAreaIndex(Collider area) => m_hitAreas.FindIndex(a => a.m_collider == area);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        Areas();
        if (!m_nview || !m_nview.IsValid() || !hit.m_hitCollider) return;
        int area = GetAreaIndex(hit.m_hitCollider);
        if (area >= 0) m_nview.InvokeRPC("RPC_Damage", hit, area);
    }
    void RPC_Damage(long sender, HitData hit, int index)
    {
        Areas();
        if (!m_nview.IsOwner() || index < 0 || index >= m_hitAreas.Count) return;
        var area = m_hitAreas[index];
        if (area.m_health <= 0f || hit.m_toolTier < m_minToolTier) return;
        area.m_health -= hit.GetTotalDamage();
        var pkg = new ZPackage(); pkg.Write(m_hitAreas.Count); foreach (var a in m_hitAreas) pkg.Write(a.m_health);
        m_nview.GetZDO().Set(ZDOVars.s_health, pkg.GetBase64());
        Debug.Log($"{name} piece {index} hit for {hit.GetTotalDamage():0.#}, health {Mathf.Max(0f, area.m_health):0.#}");
        if (area.m_health <= 0f && area.m_collider) area.m_collider.gameObject.SetActive(false);
    }
}
