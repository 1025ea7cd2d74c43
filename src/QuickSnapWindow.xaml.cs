/*
 * Lets the user reposition another application's window from a popup of snap tiles and keys. A
 * preset key or a tile click sizes the target window to a percentage region of its monitor's
 * working area. F9 and F10 move it to the left or right monitor, F11 toggles maximise and F12
 * minimises. Launching dispatches each key: preset keys go through the tile's Select and its
 * Selected event into item_Selected, while the F keys run the move helpers. Most actions end in
 * BeginClose, which raises AnimateOpacityStarted, fades the popup out and sets Success before
 * closing. The small tile controls at the end raise Selected on a click, a mouse press or a call
 * to Select.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using Screen = System.Windows.Forms.Screen;
using ShowWindowCommands = Efk.Common.Wpf.Interop.ShowWindowCommands;

namespace ProgramPicker
{
    /// <summary>
    /// Interaction logic for QuickSnapWindow.xaml
    /// </summary>
    public partial class QuickSnapWindow : Window
    {
        /// <summary>
        /// Raised by BeginClose before the fade animation starts, while the popup is still fully
        /// opaque.
        /// </summary>
        public event EventHandler AnimateOpacityStarted;

        /// <summary>
        /// Set by item_Selected to the clicked tile's QuickSnapItem, or to null when the tile's
        /// DataContext is not one.
        /// </summary>
        public QuickSnapItem SelectedItem { get; private set; }
        public IntPtr WindowHandle { get; private set; }
        public Screen Screen { get; private set; }
        /// <summary>
        /// Becomes true only when the fade-out completes, so closing with Escape or the exit button
        /// leaves it false.
        /// </summary>
        public bool Success { get; private set; }
        /// <summary>
        /// When this is not Key.None, the popup hides itself as soon as it has loaded.
        /// </summary>
        public Key LaunchingKey { get; private set; }

        private List<QuickSnapItemView> items = new List<QuickSnapItemView>();

        private QuickSnapWindowViewModel viewModel;

        public QuickSnapWindow(Key key)
        {
            InitializeComponent();

            viewModel = new QuickSnapWindowViewModel(false);
            this.DataContext = viewModel;
            Success = false;
            LaunchingKey = key;

            // The typed foreach casts every child of layoutPanel, so any child that is not a
            // QuickSnapItemView throws InvalidCastException here.
            foreach (QuickSnapItemView item in layoutPanel.Children)
                items.Add(item);

            foreach (var i in items)
            {
                i.Selected += item_Selected;
            }

            // The four monitor controls are not in items, so they share a handler that forwards
            // their Key into Launching instead of resizing to a tile.
            itemLeftMonitor.Selected += itemMonitor_Selected;
            itemRightMonitor.Selected += itemMonitor_Selected;
            itemMaximise.Selected += itemMonitor_Selected;
            itemMinimise.Selected += itemMonitor_Selected;

            this.Loaded += QuickSnapWindow_Loaded;
        }

        private void QuickSnapWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (LaunchingKey != Key.None)
                this.Hide();
        }

        /// <summary>
        /// With Tiles48 this accepts twelve keys, Z through Oem2 plus both Shift keys. Any other
        /// TilePerRow value returns false for every key.
        /// </summary>
        public static bool SupportedKeys(Key key, TilePerRow tpr)
        {
            if (tpr == TilePerRow.Tiles48)
                return key == Key.Z ||
                       key == Key.X ||
                       key == Key.C ||
                       key == Key.V ||
                       key == Key.B ||
                       key == Key.N ||
                       key == Key.M ||
                       key == Key.OemComma ||
                       key == Key.OemPeriod ||
                       key == Key.Oem2 ||
                       key == Key.RightShift ||
                       key == Key.LeftShift;
            return false;
        }

        private void itemMonitor_Selected(object sender, EventArgs e)
        {
            // The sender is cast directly, so attaching this handler to another control type
            // throws. The result of Launching is discarded.
            var si = (QuickSnapItemTextView)sender;
            Launching(si.Key);
        }

        /// <summary>
        /// Accepts exactly the keys that Launching handles, so a caller can test a key before
        /// dispatching it.
        /// </summary>
        public bool CanLaunch(Key key)
        {
            return key == Key.Escape ||
                   items.Any(k => k.Key == key) ||
                   key == Key.F9 || key == Key.F10 ||
                   key == Key.F11 || key == Key.F12;
        }

        /// <summary>
        /// Checks Escape first, then the preset tiles in panel order, so the first tile bound to a
        /// key wins, even over F9 to F12. It returns true once a key is matched, even if the action
        /// then does nothing.
        /// </summary>
        public bool Launching(Key key)
        {
            if (key == Key.Escape)
            {
                // Closes without the fade, so Success stays false.
                this.Close();
                return true;
            }
            else
            {
                // Preset
                foreach (var item in items)
                {
                    if (item.Key == key)
                    {
                        item.Select();
                        return true;
                    }
                }

                // Non-preset
                if (key == Key.F9)
                {
                    MoveToLeftMonitor();
                    return true;
                }
                else if (key == Key.F10)
                {
                    MoveToRightMonitor();
                    return true;
                }
                else if (key == Key.F11)
                {
                    Maximise();
                    return true;
                }
                else if (key == Key.F12)
                {
                    Minimise();
                    return true;
                }
                else
                    return false;
            }
        }

        private void MoveToLeftMonitor()
        {
            // The screens are refreshed before each move. If there is no screen on that side, the
            // method returns without BeginClose and the popup stays open.
            viewModel.UpdateScreens(false);

            if (viewModel.LeftScreen == null || viewModel.CurrentScreen == null)
                return;
            MoveToScreen(viewModel.CurrentScreen, viewModel.LeftScreen);
        }

        private void MoveToRightMonitor()
        {
            viewModel.UpdateScreens(false);

            if (viewModel.RightScreen == null || viewModel.CurrentScreen == null)
                return;
            MoveToScreen(viewModel.CurrentScreen, viewModel.RightScreen);
        }

        /// <summary>
        /// Keeps the window's offset from the top-left of the working area and moves it onto the
        /// new monitor, clamping it to fit. Example: a window at (2100,100), sized 800x600, on a
        /// working area starting at (1920,0) has offsets (180,100). On a target working area of
        /// 1280x600 at (0,0), 100+600 exceeds 600, so offsetTop becomes 0 and the window lands at
        /// (180,0).
        /// </summary>
        private void MoveToScreen(Screen currentScreen, Screen newScreen)
        {
            IntPtr hwnd = GlobalState.LastValidHWND;
            if (hwnd == IntPtr.Zero)
                return;

            var wp = new Efk.Common.Wpf.Interop.WINDOWPLACEMENT();
            // The placement is read before the restore below, so the original minimised or
            // maximised state can be reapplied after the move.
            Efk.Common.Wpf.Interop.GetWindowPlacement(hwnd, ref wp);

            ThumbView.FocusWindow(hwnd);
            // Restoring first means GetWindowRect measures the window's normal bounds, not its
            // maximised or minimised ones.
            Efk.Common.Wpf.Interop.ShowWindow(hwnd, (int)ShowWindowCommands.Restore);

            DWM.Rect rect;
            // If the rectangle can't be read, the method returns without BeginClose, leaving the
            // target window restored.
            if (!DWM.GetWindowRect(hwnd, out rect))
                return;

            var workingArea = newScreen.WorkingArea;

            // A window that starts partly left of or above the working area gets a zero offset.
            double offsetLeft = Math.Max(rect.Left - currentScreen.WorkingArea.Left, 0);
            double offsetTop = Math.Max(rect.Top - currentScreen.WorkingArea.Top, 0);
            double left = workingArea.Left;
            double top = workingArea.Top;
            double width = rect.Right - rect.Left;
            double height = rect.Bottom - rect.Top;

            if (top + offsetTop + height > workingArea.Bottom)
                offsetTop = Math.Max(workingArea.Height - height, 0);
            if (left + offsetLeft + width > workingArea.Right)
                offsetLeft = Math.Max(workingArea.Width - width, 0);

            left += offsetLeft;
            top += offsetTop;
            DWM.SetWindowPos(hwnd, IntPtr.Zero, (int)left, (int)top, (int)width, (int)height, DWM.SetWindowPosFlags.SWP_NOZORDER | DWM.SetWindowPosFlags.SWP_SHOWWINDOW);

            // Reapplies the state captured before the move. Otherwise the window stays restored.
            if (DWM.IsIconic(hwnd) ||
                wp.ShowCmd == ShowWindowCommands.ShowMinimized)
            {
                ShowWindow(hwnd, ShowWindowCommands.ShowMinimized);
            }
            else if (wp.ShowCmd == ShowWindowCommands.Maximize)
            {
                ShowWindow(hwnd, ShowWindowCommands.Maximize);
            }

            BeginClose();
        }

        public static bool IsAlreadyMaximised(IntPtr hwnd)
        {
            DWM.WindowPlacement wp;
            // Returns false both when the window is not maximised and when the placement call
            // fails.
            if (DWM.GetWindowPlacement(hwnd, out wp))
            {
                if (wp.ShowCmd == (int)ShowWindowCommands.Maximize)
                {
                    return true;
                }
            }

            return false;
        }

        private void Maximise()
        {
            // Acts as a toggle: a maximised window is restored, and any other window is maximised.
            if (IsAlreadyMaximised(GlobalState.LastValidHWND))
            {
                ShowWindow(GlobalState.LastValidHWND, ShowWindowCommands.Restore);
            }
            else
                ShowWindow(GlobalState.LastValidHWND, ShowWindowCommands.Maximize);

            BeginClose();
        }

        private void Minimise()
        {
            ShowWindow(GlobalState.LastValidHWND, ShowWindowCommands.ShowMinimized);

            // BeginClose runs even when the handle is zero and nothing was minimised.
            BeginClose();
        }

        private static void ShowWindow(IntPtr window, ShowWindowCommands cmd)
        {
            // A zero handle is ignored. Otherwise the window is focused before the show command is
            // sent.
            if (window == IntPtr.Zero)
                return;
            ThumbView.FocusWindow(window);
            Efk.Common.Wpf.Interop.ShowWindow(window, (int)cmd);
        }

        private void btnExit_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void item_Selected(object sender, EventArgs e)
        {
            var si = (QuickSnapItemView)sender;

            // With a non-QuickSnapItem DataContext, WindowHandle is cleared, nothing is resized
            // and the popup stays open.
            SelectedItem = si.DataContext as QuickSnapItem;
            if (SelectedItem != null)
            {
                WindowHandle = viewModel.ActiveWindow;
                // Only the first part of the item that has a key assigned is used for the resize.
                QuickSnapItemPart pPart = SelectedItem.FirstOrDefault(p => p.Key != Key.None);
                Screen = ResizeWindow(pPart, viewModel.ActiveWindow);

                BeginClose();
            }
            else
                WindowHandle = IntPtr.Zero;
        }

        private void BeginClose()
        {
            OnAnimateOpacityStarted();

            // The fade lasts 0.3 seconds. Success and Close wait for its Completed event.
            DoubleAnimation opacityAnimation = new DoubleAnimation()
            {
                From = 1,
                To = 0,
                Duration = TimeSpan.FromSeconds(0.3),
            };

            opacityAnimation.Completed += opacityAnimation_Completed;
            this.BeginAnimation(Window.OpacityProperty, opacityAnimation);
        }

        /// <summary>
        /// The part's X, Y, Width and Height are percentages of the working area. Example: on a
        /// 1920x1040 working area at (0,0), X=50, Y=0, W=50, H=100 gives left 960, top 0, width
        /// 960, height 1040. The screen defaults to the monitor holding the window. With a zero
        /// handle nothing moves and the passed screen is returned.
        /// </summary>
        public static Screen ResizeWindow(QuickSnapItemPart part, IntPtr activeWindow, Screen screen = null)
        {
            if (activeWindow != IntPtr.Zero)
            {
                if (screen == null) screen = Screen.FromHandle(activeWindow);
                var wa = screen.WorkingArea;

                double left = wa.Left + wa.Width * (part.X / 100d);
                double top = wa.Top + wa.Height * (part.Y / 100d);
                double width = wa.Width * (part.Width / 100d);
                double height = wa.Height * (part.Height / 100d);

                SetWindowPos(activeWindow, left, top, width, height);
            }

            return screen;
        }

        private static void SetWindowPos(IntPtr window, double left, double top, double width, double height)
        {
            ThumbView.FocusWindow(window);
            // Widens the rectangle by the gap from DWM.GetWindowGap so the target rectangle is met
            // after the gap is accounted for. Example: a left and right gap of 7 turns left 960
            // into 953 and width 960 into 974.
            var thick = DWM.GetWindowGap(window);
            left -= thick.Left;
            width += (thick.Left + thick.Right);

            top -= thick.Top;
            height += (thick.Top + thick.Bottom);


            // Restoring first takes the window out of a maximised or minimised state before its
            // new bounds are set.
            Efk.Common.Wpf.Interop.ShowWindow(window, (int)ShowWindowCommands.Restore);
            DWM.SetWindowPos(window, 
                             IntPtr.Zero, 
                             (int)left, 
                             (int)top, 
                             (int)width, 
                             (int)height, 
                             DWM.SetWindowPosFlags.SWP_NOZORDER | DWM.SetWindowPosFlags.SWP_SHOWWINDOW);
        }

        private void opacityAnimation_Completed(object sender, EventArgs e)
        {
            Success = true;
            Close();
        }

        protected virtual void OnAnimateOpacityStarted()
        {
            if (AnimateOpacityStarted != null) AnimateOpacityStarted(this, EventArgs.Empty);
        }
    }



    public partial class QuickSnapItemTextView : UserControl
    {
        public event EventHandler Selected;

        /// <summary>
        /// Casts the DataContext directly, so this throws when the DataContext is null or is not a
        /// QuickSnapItem.
        /// </summary>
        public Key Key => ((QuickSnapItem)this.DataContext).Key;

        public QuickSnapItemTextView()
        {
            InitializeComponent();

            // This control selects on its button's Click. The two controls below select on any
            // mouse press instead.
            myButton.Click += button_Click;
        }

        private void button_Click(object sender, RoutedEventArgs e)
        {
            this.OnSelected();
        }

        protected virtual void OnSelected()
        {
            if (Selected != null) Selected(this, EventArgs.Empty);
        }

        /// <summary>
        /// Lets the keyboard path in Launching raise the same Selected event as a click.
        /// </summary>
        public void Select()
        {
            this.OnSelected();
        }
    }

    public partial class QuickSnapItemTextView2 : UserControl
    {
        public event EventHandler Selected;

        public Key Key => ((QuickSnapItem)this.DataContext).Key;

        public QuickSnapItemTextView2()
        {
            InitializeComponent();
        }

        protected virtual void OnSelected()
        {
            if (Selected != null) Selected(this, EventArgs.Empty);
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            // Fires on any mouse button, after the base handling has run.
            this.OnSelected();
        }

        public void Select()
        {
            this.OnSelected();
        }
    }

    public partial class QuickSnapItemView3 : UserControl
    {
        public event EventHandler Selected;

        public Key Key => ((QuickSnapItem)this.DataContext).Key;

        public QuickSnapItemView3()
        {
            InitializeComponent();
        }

        protected virtual void OnSelected()
        {
            if (Selected != null) Selected(this, EventArgs.Empty);
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            // Behaves like QuickSnapItemTextView2: any mouse press raises Selected.
            this.OnSelected();
        }

        public void Select()
        {
            this.OnSelected();
        }
    }
    
}
