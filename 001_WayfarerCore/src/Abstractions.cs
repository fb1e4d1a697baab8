/*
 * Shared enums, setting-key constants for client and server, and the navigation snapshot contract
 * used across the core library.
 */
namespace Wayfarer.Core;

public enum Category { Bed, Stones, Map, Boat, Grave, Player }
public enum SlotKind { Text, Button, Icon, Tab, Switch }
/// <summary>
/// Messages is stored under "ShowMessages", so its key differs from the member name.
/// </summary>
public static class ConfigurationKeys { public const string Enabled = "Enabled"; public const string Language = "Language"; public const string CloseMap = "CloseMap"; public const string Messages = "ShowMessages"; public const string TombstoneHints = "TombstoneHints"; }
public interface IWayfarerNavigation { NavigationSnapshot Snapshot(); }
public static class ServerConfigurationKeys { public const string Section = "Server"; public const string AllowTeleport = "AllowTeleport"; public const string AllowBed = "AllowBed"; }
