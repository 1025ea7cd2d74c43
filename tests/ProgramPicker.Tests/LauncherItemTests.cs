using System.Windows.Input;
using Efk.Common.Wpf;
using Xunit;

namespace ProgramPicker.Tests
{
    public class LauncherItemTests : ProgramPickerTestBase
    {
        [Theory]
        [InlineData(Key.F1, 0)]
        [InlineData(Key.F10, 9)]
        [InlineData(Key.D1, 10)]
        [InlineData(Key.D0, 19)]
        [InlineData(Key.OemMinus, 20)]
        [InlineData(Key.OemPlus, 21)]
        [InlineData(Key.Q, 22)]
        [InlineData(Key.O, 30)]
        [InlineData(Key.A, 31)]
        [InlineData(Key.L, 39)]
        public void The48TileKeyRowsGiveSlotsOfTheirGroup(Key key, int slot)
        {
            Assert.Equal(slot, LauncherItem.CalculateIndex(0, TilePerRow.Tiles48, key));
            Assert.Equal(80 + slot, LauncherItem.CalculateIndex(2, TilePerRow.Tiles48, key));
        }

        [Fact]
        public void AKeyOutsideTheLayoutGivesNoSlot()
        {
            Assert.Equal(-1, LauncherItem.CalculateIndex(0, TilePerRow.Tiles48, Key.Z));
            Assert.Equal(-1, LauncherItem.CalculateIndex(0, TilePerRow.Tiles4, Key.F11));
        }

        /// <summary>
        /// Groups 2 and 3 of each 40-slot page are offset by 2 and 1, and their F10 takes the
        /// page's slots 20 and 21; GetActualIndex shows each on its group's display slots.
        /// </summary>
        [Theory]
        [InlineData(0, Key.F1, 0)]
        [InlineData(1, Key.F10, 19)]
        [InlineData(2, Key.F1, 20)]
        [InlineData(3, Key.F1, 30)]
        [InlineData(2, Key.F10, 29)]
        [InlineData(3, Key.F10, 39)]
        [InlineData(6, Key.F1, 60)]
        [InlineData(6, Key.F10, 69)]
        [InlineData(7, Key.F10, 79)]
        public void The12TileGroupsLandOnTheirDisplaySlots(int group, Key key, int displaySlot)
        {
            var item = new LauncherItem { Index = LauncherItem.CalculateIndex(group, TilePerRow.Tiles4, key) };

            Assert.Equal(displaySlot, item.GetActualIndex(TilePerRow.Tiles4));
        }

        /// <summary>
        /// Pinning as MainWindow does it: an item added to All and announced is in the option
        /// file; the first load turns a TempExpanded item into a Collapsed one. The instance is
        /// cached for the process, so this is the only test that loads it.
        /// </summary>
        [Fact]
        public void PinnedItemsAreSavedAndATempExpandedItemLoadsCollapsed()
        {
            var file = OptionFile<LauncherItems>.Load("LauncherItems2");
            file.Value.All.Add(new LauncherItem { Name = "Notes", ExeFile = "notes.exe", Index = 1, ChildrenState = Thumb.ChildThumbState.TempExpanded });
            file.Value.All.Add(new LauncherItem { Name = "Editor", ExeFile = "editor.exe", Index = 2, ChildrenState = Thumb.ChildThumbState.Expanded });
            file.Save();

            var launcherItems = LauncherItems.getInstance();
            Assert.Equal(Thumb.ChildThumbState.Collapsed, launcherItems.All[0].ChildrenState);
            Assert.Equal(Thumb.ChildThumbState.Expanded, launcherItems.All[1].ChildrenState);

            launcherItems.All.Add(new LauncherItem { Name = "todo.txt", ExeFile = @"C:\Notes\todo.txt", Index = 45, IsFile = true });
            launcherItems.NotifyChanged();

            var stored = OptionFile<LauncherItems>.Load("LauncherItems2").Value.All;
            Assert.Equal(3, stored.Count);
            Assert.Equal("todo.txt", stored[2].Name);
            Assert.Equal(@"C:\Notes\todo.txt", stored[2].ExeFile);
            Assert.Equal(45, stored[2].Index);
            Assert.True(stored[2].IsFile);
        }
    }
}
