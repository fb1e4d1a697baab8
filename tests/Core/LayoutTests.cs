/*
 * Unit tests for PanelLayout's geometry. They cover the main screen, with four action buttons
 * stacked above Close, and the destination picker, with category tabs, destination rows and
 * navigation controls. They also cover the helpers for tab width, paging, scaling and placement.
 * Screens are inspected through slot names, rows, kinds and rectangles, so the tests pin down
 * stacking order, grid coverage and clamping rules rather than every pixel.
 */
using System;
using System.Linq;
using Wayfarer.Core;
using Xunit;

namespace Wayfarer.Tests
{
    public class LayoutTests
    {
        static readonly ProductPresentation Product = new ProductPresentation("Wayfarer", "Mischief");

        [Fact]
        public void Main_needs_exactly_four_actions()
        {
            // Main needs exactly four actions: null, three and five actions all throw
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => PanelLayout.Main(Product, null));
            Assert.Throws<ArgumentException>(() => PanelLayout.Main(Product, new[] { "Bed", "Stones", "Map" }));
            Assert.Throws<ArgumentException>(() => PanelLayout.Main(Product, new[] { "Bed", "Stones", "Map", "Advanced", "Extra" }));
        }

        [Fact]
        public void Main_stacks_four_full_width_action_rows_above_close()
        {
            var screen = PanelLayout.Main(Product, PanelLayout.MainActions);
            var close = screen["Close"];
            // The action rows are the focusable slots other than Close, sorted by row.
            var actions = screen.Slots.Where(s => s.Focusable && s.Name != "Close").OrderBy(s => s.Row).ToArray();
            Assert.Equal(new[] { 0, 1, 2, 3 }, actions.Select(s => s.Row));
            Assert.Equal(4, close.Row);
            Assert.All(actions.Append(close), s =>
            {
                Assert.Equal(SlotKind.Button, s.Kind);
                // Every button starts at Left, is Inner wide and spans all grid columns.
                Assert.Equal((PanelLayout.Left, PanelLayout.Inner), (s.Rect.X, s.Rect.Width));
                Assert.Equal(screen.Columns, s.Span);
            });
            var stacked = actions.Append(close).ToArray();
            // Each slot's bottom is at or above the next slot's top, so the buttons never overlap.
            // All non-focusable slots sit above the first action, and Close stays within the
            // screen height.
            for (int i = 1; i < stacked.Length; i++)
                Assert.True(stacked[i - 1].Rect.Bottom <= stacked[i].Rect.Y);
            Assert.True(screen.Slots.Where(s => !s.Focusable).All(s => s.Rect.Bottom <= actions[0].Rect.Y));
            Assert.True(close.Rect.Bottom <= screen.Height);
        }

        [Fact]
        public void Empty_picker_shows_the_notice_and_moves_navigation_up()
        {
            // With zero destinations the Empty notice replaces the destination rows, and the
            // navigation buttons move up to row 1, with Cancel on row 2.
            var screen = PanelLayout.Picker(2, 0);
            Assert.True(screen.Has("Empty"));
            Assert.False(PanelLayout.Picker(2, 1).Has("Empty"));
            Assert.DoesNotContain(screen.Slots, s => s.Name.StartsWith("Destination"));
            Assert.Equal(new[] { 1, 1, 1, 2 }, new[] { "Previous", "Next", "Refresh", "Cancel" }.Select(n => screen[n].Row));
        }

        [Fact]
        public void Full_picker_gives_each_destination_a_row_above_navigation()
        {
            var screen = PanelLayout.Picker(2, 6);
            Assert.False(screen.Has("Empty"));
            var destinations = screen.Slots.Where(s => s.Name.StartsWith("Destination")).ToArray();
            // Six destinations take rows 1 to 6. This pushes the navigation buttons to row 7 and
            // Cancel to row 8, below the lowest destination.
            Assert.Equal(Enumerable.Range(1, 6), destinations.Select(s => s.Row));
            Assert.Equal(new[] { 7, 7, 7, 8 }, new[] { "Previous", "Next", "Refresh", "Cancel" }.Select(n => screen[n].Row));
            Assert.True(destinations.Max(s => s.Rect.Bottom) <= screen["Previous"].Rect.Y);
            Assert.True(screen["Cancel"].Rect.Bottom <= screen.Height);
        }

        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        [InlineData(3)]
        public void Picker_rows_cover_the_grid_once(int categories)
        {
            var screen = PanelLayout.Picker(categories, 6);
            var tabs = screen.Slots.Where(s => s.Kind == SlotKind.Tab).ToArray();
            Assert.Equal(categories, tabs.Length);
            foreach (var row in screen.Slots.Where(s => s.Focusable).GroupBy(s => s.Row))
                Assert.Equal(Enumerable.Range(0, PanelLayout.PickerColumns), row.SelectMany(s => s.Cells()).Select(c => c.Column).OrderBy(c => c));
        }

        [Theory]
        [InlineData(0, 0)]
        [InlineData(4, 0)]
        [InlineData(1, -1)]
        [InlineData(1, 7)]
        public void Picker_rejects_bad_counts(int categories, int shown)
            => Assert.Throws<ArgumentOutOfRangeException>(() => PanelLayout.Picker(categories, shown));

        [Fact]
        public void Tabs_share_the_inner_width()
        {
            var tab = PanelLayout.Tab(1, 3);
            // Tabs split Inner evenly with no gaps. The middle of three tabs is Inner / 3 = 111.33
            // wide and starts one tab width past Left. The last tab's right edge lands on Left +
            // Inner.
            Assert.Equal(111.33, tab.Width, 2);
            Assert.Equal(129.33, tab.X, 2);
            Assert.Equal(PanelLayout.Left + PanelLayout.Inner, PanelLayout.Tab(2, 3).Right, 3);
            Assert.Equal(PanelLayout.Inner, PanelLayout.Tab(0, 1).Width);
            Assert.Throws<ArgumentOutOfRangeException>(() => PanelLayout.Tab(3, 3));
            Assert.Throws<ArgumentOutOfRangeException>(() => PanelLayout.Tab(-1, 3));
            Assert.Throws<ArgumentOutOfRangeException>(() => PanelLayout.Tab(0, 0));
        }

        [Theory]
        [InlineData(13, 0, 3, 0, 6)]
        [InlineData(13, 5, 3, 2, 1)]
        [InlineData(12, 9, 2, 1, 6)]
        [InlineData(0, 0, 1, 0, 0)]
        [InlineData(13, -4, 3, 0, 6)]
        public void Page_clamps_into_range(int count, int page, int pages, int current, int shown)
            => Assert.Equal((pages, current, shown), PanelLayout.Page(count, page));

        [Theory]
        [InlineData(800, 400, 510, 0.737)]
        [InlineData(200, 2000, 510, 0.476)]
        [InlineData(4000, 4000, 510, 1)]
        [InlineData(100, 100, 510, 0.3)]
        public void Scale_fits_the_parent_within_bounds(float width, float height, float panelHeight, double expected)
            => Assert.Equal(expected, PanelLayout.Scale(width, height, panelHeight), 3);

        [Theory]
        [InlineData(0.5f, 0.25f, 500f, 200f)]
        [InlineData(0.9f, 0.9f, 800f, 700f)]
        [InlineData(-0.2f, -0.2f, 0f, 0f)]
        public void Position_keeps_the_panel_inside(float rx, float ry, float x, float y)
            => Assert.Equal((x, y), PanelLayout.Position(rx, ry, 1000, 800, 200, 100));

        [Fact]
        public void Position_pins_an_oversized_panel_at_zero()
            => Assert.Equal((0f, 0f), PanelLayout.Position(0.5f, 0.5f, 1000, 800, 1200, 900));

        [Fact]
        public void Cells_span_consecutive_columns_on_the_row()
            => Assert.Equal(new[] { (2, 3), (3, 3) }, new PanelSlot("s", SlotKind.Button, new PanelRect(0, 0, 1, 1), 3, 2, 2).Cells());
    }
}
