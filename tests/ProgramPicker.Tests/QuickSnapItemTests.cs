using System.Linq;
using System.Windows.Input;
using Xunit;

namespace ProgramPicker.Tests
{
    public class QuickSnapItemTests : ProgramPickerTestBase
    {
        /// <summary>
        /// The 2x2 layout as the Quick Snap window lists it: top-left (keyed), top-right,
        /// bottom-left, bottom-right.
        /// </summary>
        private static QuickSnapItem Item2x2()
        {
            var item = new QuickSnapItem();
            item.Add(new QuickSnapItemPart(0, 0, 50, 50, Key.F5, 1, null));
            item.Add(new QuickSnapItemPart(50, 0, 50, 50, Key.None, 2, null));
            item.Add(new QuickSnapItemPart(0, 50, 50, 50, Key.None, 4, null));
            item.Add(new QuickSnapItemPart(50, 50, 50, 50, Key.None, 3, null));
            return item;
        }

        [Fact]
        public void CreateStartsAtTheSnappedSlotAndGoesClockwise()
        {
            Assert.Equal(new[] { 1, 2, 3, 4 }, Item2x2().Create(0).Select(p => p.ClockwiseOrder));
            Assert.Equal(new[] { 3, 4, 1, 2 }, Item2x2().Create(2).Select(p => p.ClockwiseOrder));
        }
    }
}
