/*
 * Unit tests for the tombstone helpers: classifying a death from hit type and attacker, mapping
 * the resulting cause to a game stat key, rendering a localized note, inserting it into hover
 * text, detecting another plug-in by id, and locating the single map pin that matches a death.
 * Data rows feed each branch of the classification and the pin matching its own input, and a small
 * local dictionary stands in for the game's localization.
 */
using System;
using System.Collections.Generic;
using Wayfarer.Core;
using Xunit;

namespace Wayfarer.Tests
{
    public class TombstoneTests
    {
        /// <summary>
        /// Hit-type matching is case-sensitive, so "fall" falls back to died just as an unknown
        /// type or a null hit type does; EnemyHit with a creature attacker gives slain_by_creature,
        /// with a boss gives slain_by, and with no attacker gives slain.
        /// </summary>
        [Theory]
        [InlineData(null, "creature", "died", "")]
        [InlineData("EnemyHit", null, "slain", "")]
        [InlineData("PlayerHit", null, "slain", "")]
        [InlineData("PlayerHit", "player", "slain_by", "Bob")]
        [InlineData("EnemyHit", "boss", "slain_by", "Bob")]
        [InlineData("EnemyHit", "creature", "slain_by_creature", "Bob")]
        [InlineData("Fall", "creature", "fall", "")]
        [InlineData("AshlandsLava", null, "ashlands_lava", "")]
        [InlineData("fall", null, "died", "")]
        [InlineData("Sneeze", null, "died", "")]
        public void Death_classifies_the_hit(string hitType, string attacker, string cause, string killer)
        {
            // The killer text is passed padded, wrapped in angle brackets and followed by a line
            // break, yet the expected killer is plain "Bob", so Death strips those; the killer
            // stays empty except for the slain_by causes, and the day passes through unchanged.
            var note = TombstoneHints.Death(hitType, attacker, attacker == "player", attacker == "boss", " <Bob>\r\n", 4);
            Assert.Equal((cause, killer, 4), (note.Cause, note.Killer, note.Day));
        }

        /// <summary>
        /// A 100-character killer name is cut to its first 64 characters.
        /// </summary>
        [Fact]
        public void Death_caps_the_killer_name()
            => Assert.Equal(new string('x', 64), TombstoneHints.Death("EnemyHit", "troll", false, false, new string('x', 100), 1).Killer);

        /// <summary>
        /// All three slain variants share one stat key; died, null and the differently cased "Fall"
        /// map to an empty string.
        /// </summary>
        [Theory]
        [InlineData("slain_by_creature", "$stat_DeathByEnemyHit")]
        [InlineData("slain_by", "$stat_DeathByEnemyHit")]
        [InlineData("slain", "$stat_DeathByEnemyHit")]
        [InlineData("ashlands_lava", "$stat_DeathByBurning")]
        [InlineData("stalactite", "$stat_DeathByStalagtite")]
        [InlineData("died", "")]
        [InlineData(null, "")]
        [InlineData("Fall", "")]
        public void NativeKey_maps_causes_to_game_stats(string cause, string expected)
            => Assert.Equal(expected, TombstoneHints.NativeKey(cause));

        /// <summary>
        /// The burning text carries a tag and a line break so the render tests can show that both
        /// are stripped from localized parts.
        /// </summary>
        static readonly Dictionary<string, string> Texts = new Dictionary<string, string>
        {
            ["$stat_DeathByEnemyHit"] = "Slain",
            ["$stat_DeathByBurning"] = "Burned <b>\n",
            ["$enemy_troll"] = "Troll",
        };

        /// <summary>
        /// Keys starting with $ resolve from Texts or come back in brackets; anything else is
        /// returned unchanged.
        /// </summary>
        static string Localize(string key)
            => key.StartsWith("$") ? (Texts.TryGetValue(key, out var text) ? text : "[" + key + "]") : key;

        /// <summary>
        /// Parts join as cause, then ": killer", then ", day", skipping empty ones; died, fall and
        /// an unknown cause add no cause text, and in the lava row " Day\n3 " becomes "Day3" while
        /// "Burned &lt;b&gt;\n" becomes "Burned b".
        /// </summary>
        [Theory]
        [InlineData("slain", "$enemy_troll", "Day 3", "Slain: Troll, Day 3")]
        [InlineData("slain", "", "Day 3", "Slain, Day 3")]
        [InlineData("slain", "$enemy_troll", "", "Slain: Troll")]
        [InlineData("died", "$enemy_troll", "Day 3", "Troll, Day 3")]
        [InlineData("ashlands_lava", "", " Day\n3 ", "Burned b, Day3")]
        [InlineData("fall", "", "Day 3", "Day 3")]
        [InlineData("bogus", "", "Day 3", "Day 3")]
        [InlineData("died", "", "", "")]
        public void Render_joins_the_parts_that_have_text(string cause, string killer, string day, string expected)
            => Assert.Equal(expected, TombstoneHints.Render(new TombstoneNote(cause, killer, 3), Localize, day));

        /// <summary>
        /// The note goes on its own line after the first line of hover; an empty note leaves hover
        /// unchanged and an empty hover stays empty.
        /// </summary>
        [Theory]
        [InlineData("Grave\n[E] Read\nmore", "note", "Grave\nnote\n[E] Read\nmore")]
        [InlineData("Grave", "note", "Grave\nnote")]
        [InlineData("Grave\n[E] Read", "", "Grave\n[E] Read")]
        [InlineData("", "note", "")]
        public void Insert_puts_the_note_after_the_first_line(string hover, string note, string expected)
            => Assert.Equal(expected, TombstoneHints.Insert(hover, note));

        [Fact]
        public void StepsAside_only_for_the_exact_guid()
        {
            // The id must match exactly, including case; the lower-cased spelling does not count.
            Assert.True(TombstoneHints.StepsAside(new[] { "other.mod", "PelsaNia.BetterTombstoneHints" }));
            Assert.False(TombstoneHints.StepsAside(new[] { "pelsania.bettertombstonehints" }));
            Assert.False(TombstoneHints.StepsAside(Array.Empty<string>()));
        }

        const long Local = 42;

        /// <summary>
        /// The defaults describe a pin that matches Find's target: near x 10 and z 20, named for
        /// day 3, saved, a death pin, owned by the local id and not foreign.
        /// </summary>
        static DeathPinCandidate Pin(float x = 10.5f, float z = 20, string name = "$hud_mapday 3", bool saved = true, bool death = true, long owner = Local, bool foreign = false)
            => new DeathPinCandidate(x, z, name, saved, death, owner, foreign);

        /// <summary>
        /// Looks for the death at (10, 20) on day 3 for local id 42 and returns the index of the
        /// match, or -1.
        /// </summary>
        static int Find(params DeathPinCandidate[] pins) => DeathPinCleanup.FindUnique(pins, 10, 20, 3, Local);

        [Fact]
        public void FindUnique_returns_the_single_match()
        {
            // A far pin at index 0 is skipped so the answer is 1; no pins gives -1, two close
            // matches also give -1 because the match must be unique, and a foreign pin is passed
            // over.
            Assert.Equal(1, Find(Pin(x: 500), Pin()));
            Assert.Equal(-1, Find());
            Assert.Equal(-1, Find(Pin(), Pin(x: 10.2f)));
            Assert.Equal(1, Find(Pin(foreign: true), Pin()));
        }

        /// <summary>
        /// Each row changes one field of a matching pin. x 10.99 matches but 11 does not, and 0.8
        /// off on both axes (about 1.13 away) fails, so a pin must lie strictly less than one unit
        /// away in distance; owner 0 is accepted, while owner 7, a foreign pin or a NaN coordinate
        /// are not.
        /// </summary>
        [Theory]
        [InlineData(10.99f, 20f, "$hud_mapday 3", true, true, 0L, false, 0)]
        [InlineData(11f, 20f, "$hud_mapday 3", true, true, Local, false, -1)]
        [InlineData(10.8f, 20.8f, "$hud_mapday 3", true, true, Local, false, -1)]
        [InlineData(10f, 20f, "$hud_mapday 4", true, true, Local, false, -1)]
        [InlineData(10f, 20f, "$hud_mapday 3", false, true, Local, false, -1)]
        [InlineData(10f, 20f, "$hud_mapday 3", true, false, Local, false, -1)]
        [InlineData(10f, 20f, "$hud_mapday 3", true, true, 7L, false, -1)]
        [InlineData(10f, 20f, "$hud_mapday 3", true, true, Local, true, -1)]
        [InlineData(float.NaN, 20f, "$hud_mapday 3", true, true, Local, false, -1)]
        public void FindUnique_matches_only_local_saved_death_pins_of_the_day_within_one_unit(float x, float z, string name, bool saved, bool death, long owner, bool foreign, int expected)
            => Assert.Equal(expected, Find(Pin(x, z, name, saved, death, owner, foreign)));

        [Fact]
        public void FindUnique_rejects_unusable_input()
        {
            var pins = new[] { Pin() };
            // A local id of 0, a NaN target coordinate or a null pin list each give -1 instead of
            // throwing.
            Assert.Equal(-1, DeathPinCleanup.FindUnique(pins, 10, 20, 3, 0));
            Assert.Equal(-1, DeathPinCleanup.FindUnique(pins, float.NaN, 20, 3, Local));
            Assert.Equal(-1, DeathPinCleanup.FindUnique(null, 10, 20, 3, Local));
        }
    }
}
