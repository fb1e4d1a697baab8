using System;
using System.Collections.Generic;
using System.Linq;

namespace Wayfarer.Core;

/// <summary>
/// Composes a tombstone's death note from its cause, killer and day.
/// Pure formatting: the caller reads and writes the three tombstone fields.
/// </summary>
public static class TombstoneHints
{
    public const bool DefaultEnabled = true;

    /// <summary>
    /// StepsAside matches this id exactly, case included.
    /// </summary>
    public const string SourceGuid = "PelsaNia.BetterTombstoneHints";
    public const string SourceName = "BetterTombstoneHints";
    public const string ModuleId = "tombstone_hints";

    /// <summary>Custom network fields holding the tombstone note.</summary>
    public const string CauseField = "PelsaNia_Cause";
    public const string KillerField = "PelsaNia_Killer";
    public const string DayField = "PelsaNia_Day";
    public const int MaxName = 64;
    public const string Died = "died";
    public const string Slain = "slain";
    public const string SlainBy = "slain_by";
    public const string SlainByCreature = "slain_by_creature";

    /// <summary>
    /// Keys are the game's hit type names, matched case-sensitively. Values are cause ids and must
    /// stay unique, because the reverse map below is built from them.
    /// </summary>
    static readonly Dictionary<string, string> byHitType = new(StringComparer.Ordinal)
    {
        ["Fall"] = "fall",
        ["Drowning"] = "drowning",
        ["Burning"] = "burning",
        ["Freezing"] = "freezing",
        ["Poisoned"] = "poisoned",
        ["Water"] = "water",
        ["Smoke"] = "smoke",
        ["EdgeOfWorld"] = "edge_of_world",
        ["Impact"] = "impact",
        ["Cart"] = "cart",
        ["Tree"] = "tree",
        ["Self"] = "self",
        ["Structural"] = "structural",
        ["Turret"] = "turret",
        ["Boat"] = "boat",
        ["Stalagtite"] = "stalactite",
        ["Catapult"] = "catapult",
        ["CinderFire"] = "cinder_fire",
        ["AshlandsOcean"] = "ashlands_ocean",
        ["AshlandsLava"] = "ashlands_lava",
        ["Incinerator"] = "incinerator",
        ["DrawBridge"] = "drawbridge"
    };

    /// <summary>
    /// The slaying causes and died come first, then every hit-type cause. Render treats any cause
    /// outside this list as died.
    /// </summary>
    public static readonly IReadOnlyList<string> Causes = Array.AsReadOnly(
        new[] { SlainByCreature, SlainBy, Slain, Died }
            .Concat(byHitType.Values)
            .ToArray());

    public static string Key(string cause) => "tomb_" + cause;

    /// <summary>
    /// Throws on type load if two hit types share a cause. For example, Fall gives
    /// $stat_DeathByFall.
    /// </summary>
    static readonly Dictionary<string, string> nativeByCause = byHitType
        .ToDictionary(p => p.Value, p => "$stat_DeathBy" + p.Key, StringComparer.Ordinal);

    /// <summary>
    /// The game's own death-stat key for a cause. Every kind of slaying shares the enemy-hit key;
    /// empty means the cause has no key.
    /// </summary>
    public static string NativeKey(string cause)
    {
        if (cause == SlainByCreature || cause == SlainBy || cause == Slain)
            return "$stat_DeathByEnemyHit";
        // This is checked before the map, so AshlandsLava's own stat key is never returned.
        if (cause == "ashlands_lava")
            return "$stat_DeathByBurning";
        // Died has no map entry, so it returns empty, as null does.
        return cause != null && nativeByCause.TryGetValue(cause, out var key) ? key : "";
    }

    /// <summary>A hit type reads as the death it caused; one without an entry reads "died".</summary>
    public static string ForHitType(string hitType) =>
        hitType != null && byHitType.TryGetValue(hitType, out var cause) ? cause : Died;

    public static TombstoneNote Death(string hitType, object attacker, bool attackerIsPlayer, bool attackerIsBoss,
        string attackerName, int day)
    {
        if (hitType == null)
            return new TombstoneNote(Died, "", day);
        if (hitType == "EnemyHit" || hitType == "PlayerHit")
        {
            if (attacker == null)
                return new TombstoneNote(Slain, "", day);
            // Players and bosses read slain_by, and other attackers slain_by_creature; both keep
            // the cleaned name.
            return new TombstoneNote(attackerIsPlayer || attackerIsBoss ? SlainBy : SlainByCreature,
                Clean(attackerName, MaxName), day);
        }
        return new TombstoneNote(ForHitType(hitType), "", day);
    }

    /// <summary>
    /// Localized through the given delegate. A result wrapped in square brackets is treated as a
    /// missing translation and dropped.
    /// </summary>
    public static string Render(TombstoneNote note, Func<string, string> localize, string dayText)
    {
        var defaultKey = Causes.Contains(note.Cause, StringComparer.Ordinal) ? note.Cause : Died;
        var key = NativeKey(defaultKey);
        // Localize runs only when there is a key, and its text is capped at 256 characters.
        var rendered = key.Length == 0 ? "" : Clean(localize(key), 256);
        if (rendered.StartsWith("[", StringComparison.Ordinal) && rendered.EndsWith("]", StringComparison.Ordinal))
            rendered = "";
        // The killer also goes through localize, cleaned before and after.
        var name = Clean(localize(Clean(note.Killer, MaxName)), MaxName);
        if (name.Length > 0)
            rendered = rendered.Length == 0 ? name : rendered + ": " + name;
        var day = Clean(dayText, MaxName);
        // Cause text Slain, name Troll and day text Day 3 give "Slain: Troll, Day 3". Empty parts
        // drop out with their separators.
        return day.Length == 0 ? rendered : rendered.Length == 0 ? day : rendered + ", " + day;
    }

    public static string Insert(string hoverText, string note)
    {
        // Neither argument may be null.
        if (hoverText.Length == 0 || note.Length == 0)
            return hoverText;
        // The note goes after the first line: "Grave\n[E] Read" becomes "Grave\nnote\n[E] Read".
        var newline = hoverText.IndexOf('\n');
        return newline < 0 ? hoverText + "\n" + note : hoverText.Insert(newline, "\n" + note);
    }

    /// <summary>
    /// An exact, case-sensitive match only.
    /// </summary>
    public static bool StepsAside(IEnumerable<string> installedGuids) =>
        installedGuids.Contains(SourceGuid, StringComparer.Ordinal);

    /// <summary>Drops angle brackets and line breaks, trims, and caps the length.</summary>
    static string Clean(string value, int max = MaxName)
    {
        if (string.IsNullOrEmpty(value))
            return "";
        // Removing line breaks keeps the note on the one line Insert gives it.
        var control = value.Where(c => c is not ('<' or '>' or '\r' or '\n')).ToArray();
        var cleaned = new string(control).Trim();
        return cleaned.Length <= max ? cleaned : cleaned.Substring(0, max);
    }
}
