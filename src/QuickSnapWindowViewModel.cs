/*
 * Builds the data for the snap window. It captures the last valid window handle and its icon,
 * fills seven layout items with parts bound to F1 to F7, and sets up four text items for monitor
 * moves, maximise and minimise on F9 to F12. It finds the neighbouring screens by their horizontal
 * bounds, and those neighbours decide whether the monitor items are enabled. The constructor must
 * finish setting up the items before UpdateScreens and UpdateMaximise run, because both methods
 * change item state.
 */
using Efk.Common.Wpf;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace ProgramPicker {
    public class QuickSnapWindowViewModel : NotifyPropertyChangedBase {

        /// <summary>
        /// forceEnabled turns on both monitor items even when no neighbouring screen exists.
        /// </summary>
        public QuickSnapWindowViewModel(bool forceEnabled) {
            ActiveWindow = GlobalState.LastValidHWND;
            if (ActiveWindow == IntPtr.Zero) Icon = null;
            else Icon = DWM.GetWindowIconAsBitmap(ActiveWindow);

            // In each layout the first four arguments cover 0 to 100 across and down, like
            // percentages of the screen. Only the first part carries the layout's function key and
            // the window icon.
            item2x1.Add(new QuickSnapItemPart(0, 0, 50, 100, Key.F1, 1, Icon));
            item2x1.Add(new QuickSnapItemPart(50, 0, 50, 100, Key.None, 2, null));

            item1x2.Add(new QuickSnapItemPart(0, 0, 100, 50, Key.F2, 1, Icon));
            item1x2.Add(new QuickSnapItemPart(0, 50, 100, 50, Key.None, 2, null));

            item3x1.Add(new QuickSnapItemPart(0, 0, 100.0 / 3.0, 100, Key.F3, 1, Icon));
            // 100 / 3.0 yields the same double as 100.0 / 3.0, because the 3.0 operand forces
            // floating-point division.
            item3x1.Add(new QuickSnapItemPart(100.0 / 3.0, 0, 100 / 3.0, 100, Key.None, 2, null));
            item3x1.Add(new QuickSnapItemPart(200.0 / 3.0, 0, 100 / 3.0, 100, Key.None, 3, null));

            item1x3.Add(new QuickSnapItemPart(0, 0, 100, 100.0 / 3.0, Key.F4, 1, Icon));
            item1x3.Add(new QuickSnapItemPart(0, 100.0 / 3.0, 100, 100 / 3.0, Key.None, 2, null));
            item1x3.Add(new QuickSnapItemPart(0, 200.0 / 3.0, 100, 100 / 3.0, Key.None, 3, null));

            item2x2.Add(new QuickSnapItemPart(0, 0, 50, 50, Key.F5, 1, Icon));
            item2x2.Add(new QuickSnapItemPart(50, 0, 50, 50, Key.None, 2, null));
            // The part numbers run clockwise around the grid, so the bottom-left cell is 4, not 3.
            item2x2.Add(new QuickSnapItemPart(0, 50, 50, 50, Key.None, 4, null));
            item2x2.Add(new QuickSnapItemPart(50, 50, 50, 50, Key.None, 3, null));

            item3x2.Add(new QuickSnapItemPart(0, 0, 100.0 / 3.0, 50, Key.F6, 1, Icon));
            item3x2.Add(new QuickSnapItemPart(100.0 / 3.0, 0, 100 / 3.0, 50, Key.None, 2, null));
            item3x2.Add(new QuickSnapItemPart(200.0 / 3.0, 0, 100 / 3.0, 50, Key.None, 3, null));
            // The bottom row is numbered right to left, which continues the clockwise order: 4 is
            // under 3 and 6 is under 1.
            item3x2.Add(new QuickSnapItemPart(0, 50, 100.0 / 3.0, 50, Key.None, 6, null));
            item3x2.Add(new QuickSnapItemPart(100.0 / 3.0, 50, 100 / 3.0, 50, Key.None, 5, null));
            item3x2.Add(new QuickSnapItemPart(200.0 / 3.0, 50, 100 / 3.0, 50, Key.None, 4, null));

            item4x2.Add(new QuickSnapItemPart(0, 0, 25, 50, Key.F7, 1, Icon));
            item4x2.Add(new QuickSnapItemPart(25, 0, 25, 50, Key.None, 2, null));
            item4x2.Add(new QuickSnapItemPart(50, 0, 25, 50, Key.None, 3, null));
            item4x2.Add(new QuickSnapItemPart(75, 0, 25, 50, Key.None, 4, null));
            // Here too the bottom row runs from right to left, 5 to 8, so the numbers go
            // clockwise.
            item4x2.Add(new QuickSnapItemPart(75, 50, 25, 50, Key.None, 5, null));
            item4x2.Add(new QuickSnapItemPart(50, 50, 25, 50, Key.None, 6, null));
            item4x2.Add(new QuickSnapItemPart(25, 50, 25, 50, Key.None, 7, null));
            item4x2.Add(new QuickSnapItemPart(0, 50, 25, 50, Key.None, 8, null));

            // The enabled state of the monitor items is set later by UpdateScreens. Maximise and
            // minimise are enabled here once.
            itemLeftMonitor.SetKey(Key.F9);
            itemLeftMonitor.Icon = new BitmapImage(new Uri(@"pack://application:,,,/ProgramPicker;component/Resources/monitorLeft.png"));
            itemLeftMonitor.Title = "Move to left monitor";

            itemRightMonitor.SetKey(Key.F10);
            itemRightMonitor.Icon = new BitmapImage(new Uri(@"pack://application:,,,/ProgramPicker;component/Resources/monitorRight.png"));
            itemRightMonitor.Title = "Move to right monitor";

            itemMaximise.SetKey(Key.F11);
            itemMaximise.Title = "Maximise";
            itemMaximise.IsEnabled = true;

            itemMinimise.SetKey(Key.F12);
            itemMinimise.Title = "Minimise";
            itemMinimise.IsEnabled = true;

            // UpdateMaximise reads GlobalState.LastValidHWND directly. ActiveWindow was copied
            // from that same value at the start of the constructor.
            UpdateScreens(forceEnabled);
            UpdateMaximise();
        }

        /// <summary>
        /// Each item is created where it is declared, so the constructor can add parts to it. The
        /// properties expose the items only through getters.
        /// </summary>
        QuickSnapItem item1x2 = new QuickSnapItem();
        public QuickSnapItem Item1x2 {
            get {
                return item1x2;
            }
        }

        QuickSnapItem item2x1 = new QuickSnapItem();
        public QuickSnapItem Item2x1 {
            get {
                return item2x1;
            }
        }

        QuickSnapItem item3x1 = new QuickSnapItem();
        public QuickSnapItem Item3x1 {
            get {
                return item3x1;
            }
        }

        QuickSnapItem item1x3 = new QuickSnapItem();
        public QuickSnapItem Item1x3 {
            get {
                return item1x3;
            }
        }

        QuickSnapItem item2x2 = new QuickSnapItem();
        public QuickSnapItem Item2x2 {
            get {
                return item2x2;
            }
        }

        QuickSnapItem item3x2 = new QuickSnapItem();
        public QuickSnapItem Item3x2 {
            get {
                return item3x2;
            }
        }

        QuickSnapItem item4x2 = new QuickSnapItem();
        public QuickSnapItem Item4x2 {
            get {
                return item4x2;
            }
        }

        QuickSnapTextItem itemLeftMonitor = new QuickSnapTextItem();
        public QuickSnapTextItem ItemLeftMonitor {
            get {
                return itemLeftMonitor;
            }
        }
        QuickSnapTextItem itemRightMonitor = new QuickSnapTextItem();
        public QuickSnapTextItem ItemRightMonitor {
            get {
                return itemRightMonitor;
            }
        }

        QuickSnapTextItem itemMaximise = new QuickSnapTextItem();
        public QuickSnapTextItem ItemMaximise {
            get {
                return itemMaximise;
            }
        }

        QuickSnapTextItem itemMinimise = new QuickSnapTextItem();
        public QuickSnapTextItem ItemMinimise {
            get {
                return itemMinimise;
            }
        }

        /// <summary>
        /// Icon is null when no window handle was captured.
        /// </summary>
        public BitmapSource Icon { get; private set; }

        /// <summary>
        /// After setting ActiveWindow, call UpdateScreens to recompute the screens and the monitor
        /// items.
        /// </summary>
        public IntPtr ActiveWindow { get; set; }

        /// <summary>
        /// The current screen the window is on
        /// </summary>
        public Screen CurrentScreen { get; private set; }

        /// <summary>
        /// The next screen to the left, can be null
        /// </summary>
        public Screen LeftScreen { get; private set; }

        /// <summary>
        /// The next screen to the right, can be null
        /// </summary>
        public Screen RightScreen { get; private set; }

        /// <summary>
        /// Neighbours are matched on Bounds.X only, and the nearest screen strictly left or right
        /// is chosen. Example: screens at X -3840, -1920, 0 and 1920, with the window on 0, give
        /// Left -1920 and Right 1920. A screen with the same X, such as one stacked vertically, is
        /// neither neighbour. Called with no argument, each monitor item is disabled when no
        /// neighbour exists on its side.
        /// </summary>
        public void UpdateScreens(bool forceEnabled = false) {
            var screens = System.Windows.Forms.Screen.AllScreens;

            CurrentScreen = null;
            LeftScreen = null;
            RightScreen = null;
            // With no window or a single screen, the three screens stay null and no neighbour is
            // looked up.
            if (ActiveWindow != IntPtr.Zero && screens.Length > 1) {
                CurrentScreen = System.Windows.Forms.Screen.FromHandle(ActiveWindow);
                if (CurrentScreen != null) {
                    LeftScreen = screens.Where(s => s.Bounds.X < CurrentScreen.Bounds.X).OrderBy(s => Math.Abs(s.Bounds.X - CurrentScreen.Bounds.X)).FirstOrDefault();
                    RightScreen = screens.Where(s => s.Bounds.X > CurrentScreen.Bounds.X).OrderBy(s => Math.Abs(s.Bounds.X - CurrentScreen.Bounds.X)).FirstOrDefault();
                }
            }

            // The non-short-circuit | on two bools gives the same result as ||.
            itemLeftMonitor.IsEnabled = LeftScreen != null | forceEnabled;
            itemRightMonitor.IsEnabled = RightScreen != null | forceEnabled;

            // A null property name is the INotifyPropertyChanged convention for "all properties
            // changed", so bindings refresh every exposed value.
            OnPropertyChanged(null);
        }

        /// <summary>
        /// Flip the maximize text between maximize and restore
        /// </summary>
        public void UpdateMaximise() {
            // Only the title changes here; this method raises no property change of its own. Call
            // it again after the window's state changes so the title stays in step.
            if (QuickSnapWindow.IsAlreadyMaximised(GlobalState.LastValidHWND)) itemMaximise.Title = "Restore";
            else itemMaximise.Title = "Maximise";
        }
    }
}
