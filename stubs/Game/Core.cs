// Stand-in for the game: small shared types (grid position, stable hash, packages, localization, messages, profile, skills, effects, overlays, platform).
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;

public struct Vector2i : System.IEquatable<Vector2i>
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);
    public bool Equals(Vector2i o) => this == o;
    public override bool Equals(object o) => o is Vector2i v && this == v;
    public override int GetHashCode() => x * 7919 + y;
    public override string ToString() => $"({x}, {y})";
}

/// <summary>
/// The game computes its stable hash another way, so numbers from this stub don't match hashes the
/// game stores.
/// </summary>
public static class StringExtensionMethods
{
    // FNV-1a over the UTF-16 units: the same text gives the same number in every run and process.
    public static int GetStableHashCode(this string s) { unchecked { uint h = 2166136261; foreach (char c in s) { h ^= c; h *= 16777619; } return (int)h; } }
}

public class ZPackage
{
    readonly MemoryStream m_stream = new MemoryStream(); readonly BinaryWriter m_writer; readonly BinaryReader m_reader;
    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public ZPackage(byte[] data) : this() { m_stream.Write(data, 0, data.Length); m_stream.Position = 0; }
    public ZPackage(string base64) : this(System.Convert.FromBase64String(base64)) { }
    public void Write(int v) => m_writer.Write(v);
    public void Write(float v) => m_writer.Write(v);
    public void Write(bool v) => m_writer.Write(v);
    public void Write(string v) => m_writer.Write(v ?? "");
    public int ReadInt() => m_reader.ReadInt32();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public byte[] GetArray() => m_stream.ToArray();
    public string GetBase64() => System.Convert.ToBase64String(GetArray());
}

public class Localization
{
    static Localization s_instance;
    public static Localization instance => s_instance ??= new Localization();
    /// <summary>
    /// Only a few English words. SetLanguage stores the name without changing any word, unlike the
    /// game, which loads a table per language.
    /// </summary>
    readonly Dictionary<string, string> m_words = new Dictionary<string, string>
    {
        ["msg_newday"] = "Day $1", ["msg_stackall"] = "Stacked", ["msg_stackall_none"] = "Nothing to stack",
        ["piece_container_open"] = "Open", ["stat_DeathByEnemyHit"] = "Killed", ["stat_DeathByFall"] = "Fell", ["stat_DeathByDrowning"] = "Drowned",
    };
    string m_language = "English";
    public void AddWord(string key, string text) => m_words[key] = text;
    public string GetSelectedLanguage() => m_language;
    public void SetLanguage(string language) => m_language = language;
    // "$key" tokens become their words; a token without a word shows as "[key]".
    public string Localize(string text) => text == null ? null : Regex.Replace(text, @"\$([A-Za-z_][\w\.]*)", m => m_words.TryGetValue(m.Groups[1].Value, out var w) ? w : "[" + m.Groups[1].Value + "]");
    public string Localize(string text, params string[] words)
    {
        string s = Localize(text);
        for (int i = 0; i < words.Length; i++) s = s.Replace("$" + (i + 1), Localize(words[i]));
        return s;
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    // Every message shown, localized, in order; also printed to standard output.
    public static readonly List<string> Lines = new List<string>();
    public static void Show(MessageType type, string text, int amount = 0)
    {
        text = Localization.instance.Localize(text) + (amount > 1 ? " x" + amount : "");
        Lines.Add(text); Debug.Log($"[Message:{type}] {text}");
    }
}

public enum PlayerStatType { Deaths, Stacks }

public class PlayerProfile
{
    public string m_playerName; readonly long m_playerID; Vector3? m_customSpawn, m_deathPoint; byte[] m_playerData;
    public readonly Dictionary<PlayerStatType, float> m_playerStats = new Dictionary<PlayerStatType, float>();
    public PlayerProfile(string name, long playerID) { m_playerName = name; m_playerID = playerID; }
    public long GetPlayerID() => m_playerID;
    public string GetName() => m_playerName;
    public bool HaveCustomSpawnPoint() => m_customSpawn.HasValue;
    public Vector3 GetCustomSpawnPoint() => m_customSpawn ?? Vector3.zero;
    public void SetCustomSpawnPoint(Vector3 point) => m_customSpawn = point;
    public void ClearCustomSpawnPoint() => m_customSpawn = null;
    public bool HaveDeathPoint() => m_deathPoint.HasValue;
    public Vector3 GetDeathPoint() => m_deathPoint ?? Vector3.zero;
    public void SetDeathPoint(Vector3 point) => m_deathPoint = point;
    public void IncrementStat(PlayerStatType stat, float amount = 1f) { m_playerStats.TryGetValue(stat, out float v); m_playerStats[stat] = v + amount; }
    public void SavePlayerData(Player player) { var pkg = new ZPackage(); player.Save(pkg); m_playerData = pkg.GetArray(); }
    public bool LoadPlayerData(Player player) { if (m_playerData == null) return false; player.Load(new ZPackage(m_playerData)); return true; }
}

public class Skills
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, Unarmed, Pickaxes, WoodCutting, Crafting, Cooking, Run, Swim }
    readonly Dictionary<SkillType, float> m_progress = new Dictionary<SkillType, float>();
    public void RaiseSkill(SkillType skill, float factor = 1f) { m_progress[skill] = GetProgress(skill) + factor; Debug.Log($"Skill {skill} raised by {factor:0.##}"); }
    public float GetProgress(SkillType skill) => m_progress.TryGetValue(skill, out float v) ? v : 0f;
}

public class EffectList
{
    public GameObject[] m_effectPrefabs = new GameObject[0];
    /// <summary>
    /// Scale, variant and owner are ignored here, unlike the game's effect list, which applies
    /// scale and variant to its entries.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID owner = default)
    {
        var made = new List<GameObject>();
        foreach (var prefab in m_effectPrefabs)
            if (prefab) { var go = Object.Instantiate(prefab, basePos, baseRot); if (baseParent) go.transform.SetParent(baseParent, true); go.SetActive(true); made.Add(go); }
        return made.ToArray();
    }
}

// Screens that take the keyboard: the host opens one by creating it and setting m_visible.
public abstract class Overlay<T> : MonoBehaviour where T : Overlay<T>
{
    public static T instance; public bool m_visible;
    public static bool IsVisible() => instance && instance.m_visible;
    protected void Awake() => instance = (T)this;
    protected void OnDestroy() { if (instance == this) instance = null; }
}
public class Console : Overlay<Console> { }
public class Menu : Overlay<Menu> { }
public class TextInput : Overlay<TextInput> { }
public class StoreGui : Overlay<StoreGui> { }
public class Chat : Overlay<Chat> { public bool HasFocus() => m_visible; }
public class TextViewer : MonoBehaviour
{
    public static TextViewer instance; public bool m_visible;
    public bool IsVisible() => m_visible;
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
}

public static class ZInput { public static Vector3 pointerPosition => Input.mousePosition; }

public static class MatchmakingManager
{
    public static bool PendingInvite;
    public static bool HasPendingInvite() => PendingInvite;
}

public struct ServerJoinData
{
    public static readonly ServerJoinData None = default;
    public string m_host;
    public ServerJoinData(string host) { m_host = host; }
    public static bool operator ==(ServerJoinData a, ServerJoinData b) => a.m_host == b.m_host;
    public static bool operator !=(ServerJoinData a, ServerJoinData b) => !(a == b);
    public override bool Equals(object o) => o is ServerJoinData d && d == this;
    public override int GetHashCode() => m_host?.GetHashCode() ?? 0;
}

namespace Splatform
{
    public struct PlatformUserID : System.IEquatable<PlatformUserID>
    {
        public string m_userID;
        public PlatformUserID(string userID) { m_userID = userID; }
        public bool IsValid => !string.IsNullOrEmpty(m_userID);
        public static bool operator ==(PlatformUserID a, PlatformUserID b) => a.m_userID == b.m_userID;
        public static bool operator !=(PlatformUserID a, PlatformUserID b) => !(a == b);
        public bool Equals(PlatformUserID o) => this == o;
        public override bool Equals(object o) => o is PlatformUserID p && p == this;
        public override int GetHashCode() => m_userID?.GetHashCode() ?? 0;
        public override string ToString() => m_userID ?? "";
    }
    public class PlatformUser { public PlatformUserID PlatformUserID; public PlatformUser(PlatformUserID id) { PlatformUserID = id; } }
    public class DistributionPlatform { public PlatformUser LocalUser; }
    public static class PlatformManager { public static DistributionPlatform DistributionPlatform; }
}
