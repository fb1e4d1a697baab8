/*
 * Unit tests for three core state holders: a per-world set of observed destinations keyed by id,
 * the selection state that links arming, the advanced picker, enabling and the current world, and
 * a value cached per frame number. Each test drives one object through a short sequence of calls
 * and checks the state after each step, so the order of calls inside a test is part of what is
 * tested.
 */
using System.Linq;
using Wayfarer.Core;
using Xunit;

namespace Wayfarer.Tests
{
    public class StateTests
    {
        [Fact]
        public void ObservedDestinations_keep_current_world_entries_by_id()
        {
            var observed = new ObservedDestinations();
            observed.ChangeWorld(1);
            observed.Put(new Destination("a", Category.Bed, "bed", 1));
            // The last argument of this entry is 2 while the current world is 1, so it is not
            // among Items.
            observed.Put(new Destination("b", Category.Bed, "bed", 2));
            var replacement = new Destination("a", Category.Stones, "stone", 1);
            observed.Put(replacement);
            // Putting a destination whose id "a" is already present replaces the earlier entry,
            // leaving exactly one item, the replacement object itself.
            Assert.Same(replacement, Assert.Single(observed.Items));

            // Changing to the same world id keeps the entries; only a different id empties them.
            observed.ChangeWorld(1);
            Assert.Single(observed.Items);
            observed.ChangeWorld(2);
            Assert.Empty(observed.Items);
        }

        [Fact]
        public void Arm_toggles_and_closes_the_picker()
        {
            var s = new SelectionState();
            s.SetAdvanced(true);
            s.OpenPicker();
            // Arming while the picker is open closes the picker, and a second Arm toggles back to
            // disarmed.
            s.Arm();
            Assert.True(s.Armed);
            Assert.False(s.PickerOpen);
            s.Arm();
            Assert.False(s.Armed);
        }

        [Fact]
        public void OpenPicker_needs_advanced_and_disarms()
        {
            var s = new SelectionState();
            s.Arm();
            // Without advanced mode, OpenPicker does nothing and the earlier arm stays in place.
            s.OpenPicker();
            Assert.False(s.PickerOpen);
            Assert.True(s.Armed);
            s.SetAdvanced(true);
            // Once advanced is on, opening the picker disarms, and turning advanced off closes the
            // picker again.
            s.OpenPicker();
            Assert.True(s.PickerOpen);
            Assert.False(s.Armed);
            s.SetAdvanced(false);
            Assert.False(s.PickerOpen);
        }

        [Fact]
        public void Disabling_closes_everything()
        {
            var s = new SelectionState();
            s.SetAdvanced(true);
            s.OpenPicker();
            // Enabling leaves an open picker alone; only disabling closes it.
            s.SetEnabled(true);
            Assert.True(s.PickerOpen);
            s.SetEnabled(false);
            Assert.False(s.PickerOpen);
            // Arming while already disabled is still undone by a further SetEnabled(false).
            s.Arm();
            s.SetEnabled(false);
            Assert.False(s.Armed);
        }

        [Fact]
        public void ChangeWorld_closes_only_on_a_new_world()
        {
            var s = new SelectionState();
            s.ChangeWorld(5);
            s.Arm();
            // Repeating world 5 keeps the armed state; switching to 6 disarms and records 6 as
            // WorldId.
            s.ChangeWorld(5);
            Assert.True(s.Armed);
            s.ChangeWorld(6);
            Assert.False(s.Armed);
            Assert.Equal(6, s.WorldId);
        }

        [Fact]
        public void PerFrame_computes_once_per_frame_number()
        {
            int frame = 0, computed = 0;
            // The factory counts its calls and the frame source reads a captured local, so the
            // test advances frames by assigning to it.
            var value = new PerFrame<int>(() => frame, () => ++computed);
            Assert.Equal(1, value.Value);
            Assert.Equal(1, value.Value);
            frame = 1;
            Assert.Equal(2, value.Value);
            Assert.Equal(2, value.Value);
            // Going back to frame 0 after frame 1 recomputes, so the cache compares against the
            // last frame seen only, and computed ends at 3.
            frame = 0;
            Assert.Equal(3, value.Value);
            Assert.Equal(3, computed);
        }
    }
}
