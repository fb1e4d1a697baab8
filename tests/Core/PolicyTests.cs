/*
 * Unit tests for the rule functions. They cover TeleportPolicy's category and cheat checks, the
 * ordered checks in TeleportAuthorization.Evaluate, LandingPolicy's landing and coordinate checks,
 * and WayfarerLanguages' name handling. Most cases are data-driven rows that flip one input and
 * name the expected refusal code. Where several checks would fail at once, the expected code fixes
 * which check runs first.
 */
using System;
using System.Linq;
using Wayfarer.Core;
using Xunit;

namespace Wayfarer.Tests
{
    public class PolicyTests
    {
        /// <summary>
        /// Disabled teleporting wins over everything. A disabled category wins even when it is
        /// listed and cheats are on. Without cheats, Stones is refused even with a listed Map,
        /// while a listed Player and an unlisted Bed both pass.
        /// </summary>
        [Theory]
        [InlineData(false, true, Category.Bed, true, null, "teleportdisabled")]
        [InlineData(true, false, Category.Stones, true, Category.Stones, "destinationdisabled")]
        [InlineData(true, false, Category.Bed, true, null, "destinationdisabled")]
        [InlineData(true, true, Category.Stones, false, null, "travelrestricted")]
        [InlineData(true, true, Category.Stones, false, Category.Map, "travelrestricted")]
        [InlineData(true, true, Category.Stones, true, null, null)]
        [InlineData(true, true, Category.Player, false, Category.Player, null)]
        [InlineData(true, true, Category.Bed, false, null, null)]
        public void Refusal_runs_teleport_then_category_then_cheat_checks(bool teleport, bool categoriesOn, Category category, bool cheats, Category? listed, string expected)
        {
            // All six category flags are set to the same value, and the optional listed category
            // is passed as a single-entry array or as null.
            var policy = new TeleportPolicy(teleport, categoriesOn, categoriesOn, categoriesOn, categoriesOn, categoriesOn, categoriesOn, listed == null ? null : new[] { listed.Value });
            Assert.Equal(expected, policy.Refusal(category, cheats));
            // AllowsCategory must agree with Refusal returning null.
            Assert.Equal(expected == null, policy.AllowsCategory(category, cheats));
        }

        [Fact]
        public void Each_allow_flag_enables_only_its_own_category()
        {
            var all = Enum.GetValues(typeof(Category)).Cast<Category>().ToArray();
            // For each category only its own flag is switched on, and with cheats enabled that
            // category alone passes.
            foreach (var on in all)
            {
                bool F(Category c) => c == on;
                var policy = new TeleportPolicy(true, F(Category.Bed), F(Category.Stones), F(Category.Map), F(Category.Boat), F(Category.Grave), F(Category.Player));
                Assert.Equal(new[] { on }, all.Where(c => policy.Refusal(c, true) == null));
            }
        }

        [Fact]
        public void Advanced_categories_are_boat_grave_and_player()
        {
            var advanced = Enum.GetValues(typeof(Category)).Cast<Category>().Where(TeleportAuthorization.Advanced);
            // The advanced categories are Boat, Grave and Player, in enum order.
            Assert.Equal(new[] { Category.Boat, Category.Grave, Category.Player }, advanced);
        }

        [Theory]
        [InlineData(false, true, 7L, false, false, true, 0f, true, 0f, "teleportdisabled")]
        [InlineData(true, false, 7L, false, false, true, 0f, true, 0f, "unavailable")]
        [InlineData(true, true, 0L, true, false, true, 0f, true, 0f, "unavailable")]
        [InlineData(true, true, 7L, false, true, false, 0f, true, 0f, "dead")]
        [InlineData(true, true, 7L, true, true, true, float.NaN, true, 0f, "busy")]
        [InlineData(true, true, 7L, true, false, false, 0f, true, 0f, "busy")]
        [InlineData(true, true, 7L, true, false, true, 12000f, true, 0f, "unavailable")]
        [InlineData(true, true, 7L, true, false, true, 0f, false, 0f, "unavailable")]
        [InlineData(true, true, 7L, true, false, true, 0f, true, float.NaN, "unavailable")]
        [InlineData(true, true, 7L, true, false, true, 0f, true, 0f, "success")]
        public void Evaluate_reports_the_first_failing_check(bool teleport, bool present, long world, bool alive, bool teleporting, bool cooldown, float requestX, bool targetValid, float targetX, string expected)
        {
            var actor = new TeleportActorFacts("a1", world, "s1", false, present, alive, teleporting, cooldown);
            var request = new TeleportRequest("r1", Category.Bed, "bed:1", requestX, 5, 0);
            var target = new TeleportTargetFacts(targetValid, targetX, 5, 0);
            var decision = TeleportAuthorization.Evaluate(new TeleportPolicy(allowTeleport: teleport), actor, request, target);
            Assert.Equal(expected, decision.Code);
            Assert.Equal(expected == "success", decision.Allowed);
            // The decision carries the very target instance that was passed in.
            Assert.Same(target, decision.Target);
        }

        [Theory]
        [InlineData(true, 0.1f, true, true, true)]
        [InlineData(true, 0.65f, true, false, true)]
        [InlineData(true, 0.64f, true, false, false)]
        [InlineData(false, 1f, true, true, false)]
        [InlineData(true, 1f, false, true, false)]
        public void Clear_needs_ready_clear_area_and_slope_unless_water(bool ready, float normalY, bool clear, bool water, bool expected)
            => Assert.Equal(expected, LandingPolicy.Clear(ready, normalY, clear, water));

        [Fact]
        public void CorrectHeight_lands_above_the_higher_of_floor_and_water()
        {
            // The result is the higher of the two last arguments plus 0.6: max(10, 5) gives 10.6
            // and max(10, 20) gives 20.6. The first argument does not change either result.
            Assert.Equal(10.6, LandingPolicy.CorrectHeight(999, 10, 5), 4);
            Assert.Equal(20.6, LandingPolicy.CorrectHeight(-50, 10, 20), 4);
        }

        [Theory]
        [InlineData(0f, 0f, 0f, true)]
        [InlineData(-11999.9f, 1e7f, 11999.9f, true)]
        [InlineData(12000f, 0f, 0f, false)]
        [InlineData(0f, 0f, -12000f, false)]
        [InlineData(float.NaN, 0f, 0f, false)]
        [InlineData(0f, float.NaN, 0f, false)]
        [InlineData(0f, float.PositiveInfinity, 0f, false)]
        public void IsValid_rejects_non_finite_and_out_of_world_points(float x, float y, float z, bool expected)
            => Assert.Equal(expected, LandingPolicy.IsValid(x, y, z));

        [Theory]
        [InlineData("ChineseSimplified", "Chinese")]
        [InlineData("chinese_traditional", "Chinese")]
        [InlineData("gERMAN", "German")]
        [InlineData("Klingon", "English")]
        public void Normalize_maps_to_a_supported_language(string input, string expected)
            => Assert.Equal(expected, WayfarerLanguages.Normalize(input));

        [Theory]
        [InlineData("Auto", "language_auto")]
        [InlineData("french", "language_french")]
        [InlineData("ChineseTraditional", "language_chinese")]
        [InlineData("Klingon", "language_english")]
        public void NameKey_is_the_lower_case_normalized_setting(string setting, string expected)
            => Assert.Equal(expected, WayfarerLanguages.NameKey(setting));

        [Fact]
        public void Settings_are_auto_then_every_language()
            => Assert.Equal(new[] { "Auto" }.Concat(WayfarerLanguages.Languages), WayfarerLanguages.Settings);
    }
}
