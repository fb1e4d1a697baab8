// Replacement for the maker's framework ZalraRia.Cyribex.Crucible: config binding with scopes, cheat settings and cheat decisions.
using System.Runtime.CompilerServices;
using BepInEx.Configuration;

namespace ZalraRia.Cyribex.Crucible
{
    public enum ConfigScope { Client, Server }

    public enum MischiefCategory { Cheats, PeerMobility }

    public sealed class MischiefDecision
    {
        internal MischiefDecision(bool allowed, string reason) { Allowed = allowed; Reason = reason; }
        public bool Allowed { get; }
        public string Reason { get; }
    }

    public static class CyribexConfig
    {
        internal static readonly ConditionalWeakTable<ConfigEntry<bool>, ConfigEntry<bool>> PlayersMay =
            new ConditionalWeakTable<ConfigEntry<bool>, ConfigEntry<bool>>();

        public static ConfigEntry<T> Bind<T>(ConfigFile config, string section, string key, T defaultValue,
            ConfigDescription description) => config.Bind(section, key, defaultValue, description);

        // The scope travels as a tag on the description.
        public static ConfigEntry<T> Bind<T>(ConfigFile config, string section, string key, T defaultValue,
            string description, ConfigScope scope) =>
            config.Bind(section, key, defaultValue, new ConfigDescription(description, null, scope));

        // A cheat is a server setting; beside it sits "<key>PlayersMay", the admin's leave for ordinary players.
        public static ConfigEntry<bool> BindCheat(ConfigFile config, string section, string key, bool defaultValue,
            string description, MischiefCategory category)
        {
            var cheat = config.Bind(section, key, defaultValue, new ConfigDescription(description, null, ConfigScope.Server, category));
            var players = config.Bind(section, key + "PlayersMay", false,
                new ConfigDescription($"Let non-admin players use {key}.", null, ConfigScope.Server, category));
            PlayersMay.Remove(cheat);
            PlayersMay.Add(cheat, players);
            return cheat;
        }
    }

    public static class CyribexMischief
    {
        // The host or single player is the admin of its own world.
        public static MischiefDecision Decide(string productId, MischiefCategory category)
        {
            ZNet net = ZNet.instance;
            if (net == null) return new MischiefDecision(false, "offline");
            return net.IsServer() ? new MischiefDecision(true, "admin") : new MischiefDecision(false, "not-admin");
        }

        // A null rpc is the authority's own side.
        public static MischiefDecision DecideForPeer(ZRpc rpc, MischiefCategory category)
        {
            if (rpc == null) return Decide(null, category);
            return rpc.m_admin ? new MischiefDecision(true, "admin") : new MischiefDecision(false, "not-admin");
        }

        public static bool PlayersMay(ConfigEntry<bool> cheat) =>
            cheat != null && CyribexConfig.PlayersMay.TryGetValue(cheat, out var players) && players.Value;
    }
}
