/*
 * A modal picker for one part of a QuickSnapItem. It lists window thumbnails in groups so the user
 * can choose which window fills that part. Keys reach it through CanLaunch and Launching from
 * outside and through OnKeyDown. Launching a thumb that has a window handle sizes that window into
 * the current part's area of the screen and closes the dialog with true. RunNextWindow then
 * records that choice on the part and schedules a picker for the following part, passing a count
 * that ends the chain. The rotate key instead shifts the already assigned windows one part forward
 * and lays them out again.
 */
namespace ProgramPicker {
    using Efk.Common.Wpf;
    using System;
    using System.CodeDom.Compiler;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media.Animation;
    using System.Windows.Media.Effects;
    
    
    /// <summary>
    /// QuickSnapPickerWindow
    /// </summary>
    public partial class QuickSnapPickerWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector {
        
        
        private QuickSnapPickerWindow.ViewModel viewModel;
        
        /// <summary>
        /// Thumbnail source wrapped by the view model's ThumbsView. Its Group index drives paging
        /// for Escape, Tab and ScrollIntoView.
        /// </summary>
        private Thumbs thumbs = new Thumbs(true);
        
        /// <summary>
        /// The item whose parts are being filled. The constructor marks only currentPart as
        /// Current.
        /// </summary>
        private QuickSnapItem currentItem = null;
        
        private QuickSnapItemPart currentPart = null;
        
        /// <summary>
        /// Screen passed to QuickSnapWindow.ResizeWindow for every placement.
        /// </summary>
        private System.Windows.Forms.Screen screen = null;
        
        /// <summary>
        /// Position of this window in the chain, one higher for each following window.
        /// RunNextWindow stops once it reaches Count - 1.
        /// </summary>
        private int count = 0;
        
        /// <summary>
        /// Set only when a thumb with a window handle is launched. RunNextWindow reads its Handle,
        /// so it must run after such a launch.
        /// </summary>
        public ThumbViewModel ThumbViewModel {
            get;
            private set;
        }
        
        public QuickSnapPickerWindow(QuickSnapItem item, QuickSnapItemPart part, System.Windows.Forms.Screen screen, bool firstTime, int count, Key rotateKey) {
            this.InitializeComponent();
            this.currentItem = item;
            this.currentPart = part;
            this.screen = screen;
            this.count = count;
            this.btnExit.Click += new RoutedEventHandler(this.btnExit_Click);
            // Leaves the given part as the only one with Current true, provided it belongs to the
            // item.
            foreach (QuickSnapItemPart p in this.currentItem) {
                if ((p == this.currentPart)) {
                    p.Current = true;
                }
                else {
                    p.Current = false;
                }
            }
            this.viewModel = new ViewModel(this.thumbs, this.currentItem, rotateKey);
            this.DataContext = this.viewModel;
            // Thumb launches end the pick, system process changes refresh the tiles, load sets up
            // the list, and group changes scroll it.
            this.viewModel.ThumbViews.Launching += new EventHandlerT<ThumbView>(this.thumbViews_Launching);
            SystemProcessHook.Instance.Changed += new EventHandler(this.hook_Changed);
            this.Loaded += new RoutedEventHandler(this.QuickSnapPickerWindow_Loaded);
            this.thumbs.GroupChanged += new EventHandlerT<int>(this.thumbs_GroupChanged);
        }
        
        /// <summary>
        /// Reports whether Launching would handle the key, without acting. Escape and the rotate
        /// key always qualify; an F-key qualifies only if some thumb in ThumbViews carries it.
        /// </summary>
        public bool CanLaunch(Key key) {
            if (key == Key.Escape || key == this.viewModel.RotateKey) {
                return true;
            }
            if (this.thumbs.FKeys.Contains(key)) {
                return this.viewModel.ThumbViews.Any(t => t.ViewModel.Model.FKey == key);
            }
            return false;
        }
        
        /// <summary>
        /// Performs what CanLaunch predicts and returns true when it handled the key. Escape backs
        /// out one group and closes the window only from group 0.
        /// </summary>
        public bool Launching(Key key) {
            if (key == Key.Escape) {
                if (thumbs.Group == 0)
                    this.Close(); //exit
                else
                    this.thumbs.MovePrevious();  //이전 그룹
                return true;
            }
            if (key == this.viewModel.RotateKey) {
                this.Rotate();
                return true;
            }
            if (this.thumbs.FKeys.Contains(key)) {
                // The first thumb with a matching F-key is launched.
                foreach (ThumbView view in this.viewModel.ThumbViews) {
                    if (view.ViewModel.Model.FKey == key) {
                        view.Launch();
                        return true;
                    }
                }
            }
            return false;
        }
        
        /// <summary>
        /// Moves each assigned window and Current flag one part forward, wrapping at the end, and
        /// moves currentPart with them. With three parts and currentPart at 0: part 1 gets part 0's
        /// handle and flag, part 2 gets part 1's, part 0 gets part 2's, and currentPart becomes
        /// part 1. Count must be non-zero, since it is the modulus.
        /// </summary>
        private void Rotate() {
            int curIndex = this.currentItem.IndexOf(this.currentPart);
            // Adding Count keeps the index in range; if IndexOf returns -1 the result is 0.
            int nextIndex = (((curIndex + 1) 
                        + this.currentItem.Count) 
                        % this.currentItem.Count);
            this.currentPart = this.currentItem[nextIndex];
            // Handles and flags are copied first because the next loop overwrites parts in place.
            // Reading the parts directly would spread a single value around the ring.
            List<IntPtr> handles = new List<IntPtr>();
            List<bool> currentFlags = new List<bool>();
            for (int i = 0; (i < this.currentItem.Count); i++) {
                QuickSnapItemPart part = this.currentItem[i];
                handles.Add(part.WindowHandle);
                currentFlags.Add(part.Current);
            }
            for (int i = 0; (i < this.currentItem.Count); i++) {
                QuickSnapItemPart part = this.currentItem[i];
                nextIndex = (((i - 1) 
                            + this.currentItem.Count) 
                            % this.currentItem.Count);
                part.WindowHandle = handles[nextIndex];
                part.Current = currentFlags[nextIndex];
            }
            // Clears the item and re-adds the same parts in the same order.
            QuickSnapItemPart[] parts = this.currentItem.ToArray();
            this.currentItem.Clear();
            foreach (QuickSnapItemPart n in parts) {
                this.currentItem.Add(n);
            }
            // Lays out again every part that holds a window, so each window moves to its new slot.
            foreach (QuickSnapItemPart n in this.currentItem) {
                if (n.HasWindow) {
                    QuickSnapWindow.ResizeWindow(n, n.WindowHandle, this.screen);
                }
            }
        }
        
        /// <summary>
        /// A thumb with a window handle completes the pick: the window is sized into the current
        /// part and the dialog ends with true. A thumb without a handle only advances the group,
        /// and only when it is the next-group tile.
        /// </summary>
        private void thumbViews_Launching(object sender, EventArgs<ThumbView> e) {
            ThumbView view = e.Value;
            ThumbViewModel vm = view.ViewModel;
            IntPtr handle = vm.Handle;
            if ((handle != IntPtr.Zero)) {
                this.ThumbViewModel = vm;
                QuickSnapWindow.ResizeWindow(this.currentPart, handle, this.screen);
                DialogResult = new Nullable<bool>(true);
                this.Close();
            }
            else if (vm.IsNextGroup) {
                this.thumbs.MoveNext();
            }
        }
        
        /// <summary>
        /// Commits this window's choice and returns the picker for the following part, or returns
        /// null once count reaches Count - 1. With three parts starting at count 0, windows with
        /// counts 1 and 2 follow, and the one with count 2 returns null.
        /// </summary>
        public QuickSnapPickerWindow RunNextWindow() {
            if ((this.count >= (this.currentItem.Count - 1))) {
                return null;
            }

            // Removes the chosen window from any part already holding it, so one window never
            // fills two parts.
            foreach (QuickSnapItemPart i in this.currentItem.Where(i => (i.WindowHandle == this.ThumbViewModel.Handle))) {
                i.WindowHandle = IntPtr.Zero;
            }

            this.currentPart.WindowHandle = this.ThumbViewModel.Handle;
            int nextIndex = this.currentItem.IndexOf(this.currentPart);
            // After the last part this wraps to index 0.
            nextIndex = ((nextIndex + 1) 
                        % this.currentItem.Count);
            QuickSnapItemPart nextPart = this.currentItem[nextIndex];
            QuickSnapPickerWindow nextWindow = new QuickSnapPickerWindow(this.currentItem, nextPart, this.screen, false, (this.count + 1), this.viewModel.RotateKey);
            // ShowDialog is posted to the current synchronization context with a 500 ms delay, so
            // this method returns the window before it is shown.
            Action nextAction = delegate {
                nextWindow.ShowDialog();
            };
            var sc = SynchronizationContext.Current;
            sc.Post(TimeSpan.FromMilliseconds(500), nextAction);
            return nextWindow;
        }
        
        protected override void OnKeyDown(KeyEventArgs e) {
            // Tab pages forward through thumbnail groups and Shift+Tab pages back. Marking the key
            // handled makes the rest of this method return early.
            if ((e.Key == Key.Tab)) {
                if (((Keyboard.Modifiers & ModifierKeys.Shift) 
                            == ModifierKeys.Shift)) {
                    this.thumbs.MovePrevious();
                }
                else {
                    this.thumbs.MoveNext();
                }
                e.Handled = true;
            }
            base.OnKeyDown(e);
            if (e.Handled) {
                return;
            }
            // With no selection yet, the first arrow key focuses the list, passes the key to
            // FocusExtension.Send and selects the first thumb.
            if (((this.viewModel.SelectedItem == null) 
                        && (this.viewModel.ThumbViews.Count > 0))) {
                if (((e.Key == Key.Left) 
                            || ((e.Key == Key.Right) 
                                || ((e.Key == Key.Up) 
                                || (e.Key == Key.Down))))) {
                    this.listBox.Focus();
                    Keyboard.Focus(this.listBox);
                    FocusExtension.Send(e.Key);
                    this.viewModel.SelectedItem = this.viewModel.ThumbViews[0];
                }
            }
            // Space or Enter launches the selected thumb only while a list item has keyboard
            // focus.
            if (((this.viewModel.SelectedItem != null) 
                        && ((Keyboard.FocusedElement is ListBoxItem) 
                        && ((e.Key == Key.Space) 
                        || (e.Key == Key.Return))))) {
                this.viewModel.SelectedItem.Launch();
            }
        }
        
        private void thumbs_GroupChanged(object sender, EventArgs<int> e) {
            this.ScrollIntoView(e.Value);
        }
        
        /// <summary>
        /// Scrolls item 1 into view, then brings an edge of the current group into view: its last
        /// tile for a zero or positive increment, or its first tile otherwise. The index math uses
        /// 12 tiles per group, matching RefreshTiles. Scrolls are queued on the Dispatcher, and
        /// each re-checks its index because the item count may change before it runs.
        /// </summary>
        private void ScrollIntoView(int increment) {
            if ((this.listBox.Items.Count > 1)) {
                this.Dispatcher.BeginInvoke(new Action(() => this.listBox.ScrollIntoView(this.listBox.Items[1])));
            }
            if ((increment >= 0)) {
                int group = this.thumbs.Group;
                // Group 2 with 40 items gives min(35, 39) = 35. Group 0 uses index 1 instead.
                int lastIndex = Math.Min(((group * 12) + 11), (this.listBox.Items.Count - 1));
                if ((group == 0)) {
                    lastIndex = 1;
                }
                if (((this.listBox.Items.Count > 1) 
                            && (lastIndex >= 0))) {
                    this.Dispatcher.BeginInvoke(new Action(() => {
                        if (lastIndex < this.listBox.Items.Count)
                            this.listBox.ScrollIntoView(this.listBox.Items[lastIndex]);
                    }));
                }
            }
            else {
                int group = this.thumbs.Group;
                // Group 1 gives index 12, the first tile of that group, clamped to the last item.
                int firstIndex = Math.Min((group * 12), (this.listBox.Items.Count - 1));
                if ((group == 0)) {
                    firstIndex = 1;
                }
                if (((this.listBox.Items.Count > 1) 
                            && (firstIndex >= 0))) {
                    this.Dispatcher.BeginInvoke(new Action(() => {
                        if (firstIndex < this.listBox.Items.Count)
                            this.listBox.ScrollIntoView(this.listBox.Items[firstIndex]);
                    }));
                }
            }
        }
        
        /// <summary>
        /// Passes 4 and 1 to the wrap panel, forces a full tile refresh in the configured order,
        /// then scrolls for the current group.
        /// </summary>
        private void QuickSnapPickerWindow_Loaded(object sender, RoutedEventArgs e) {
            FluidWrapPanel wrapPanel = (Helpers.GetItemsPanel(this.listBox) as FluidWrapPanel);
            if ((wrapPanel != null)) {
                wrapPanel.SetTilesPerRow(4, 1);
            }
            Settings s = Settings.getInstance();
            this.RefreshTiles(true, false, s.TileOrder);
            this.ScrollIntoView(0);
        }
        private void btnExit_Click(object sender, RoutedEventArgs e) {
            // Exit ends the dialog with false, which callers can tell apart from a completed pick.
            DialogResult = false;
            Close();
        }
        /// <summary>
        /// Each change reported by the system process hook reloads the tiles without forcing, in
        /// the configured order.
        /// </summary>
        private void hook_Changed(object sender, EventArgs e) {
            Settings s = Settings.getInstance();
            this.RefreshTiles(false, false, s.TileOrder);
        }
        
        private void RefreshTiles(bool forceRefresh, bool allowToReorder, TileOrder tileOrder) {
            // 12 is the same per-group count that ScrollIntoView uses. Invalidating the list
            // redraws it after the refresh.
            this.thumbs.Refresh(forceRefresh, allowToReorder, 12, tileOrder, false, false);
            this.listBox.InvalidateVisual();
        }
        
        /// <summary>
        /// Binding source for the window: the thumbnails, the selected thumb, and the rotate key
        /// with its display name.
        /// </summary>
        private class ViewModel : NotifyPropertyChangedBase {
            private ThumbView selectedItem = null;
            
            public QuickSnapItem QuickSnapItem {
                get;
                private set;
            }
            
            public ThumbsView ThumbViews {
                get;
                private set;
            }
            
            public ThumbView SelectedItem {
                get {
                    return this.selectedItem;
                }
                set {
                    // PropertyChanged fires only on a real change, so assigning the same thumb
                    // again notifies nothing.
                    if ((this.selectedItem != value)) {
                        this.selectedItem = value;
                        this.OnPropertyChanged("SelectedItem");
                    }
                }
            }
            
            public Key RotateKey {
                get;
                private set;
            }
            
            public string RotateKeyName {
                get {
                    // The enum member name, for example "F12" for Key.F12.
                    return this.RotateKey.ToString();
                }
            }
            
            public ViewModel(Thumbs thumbs, QuickSnapItem quickSnapItem, Key rotateKey) {
                this.ThumbViews = new ThumbsView(thumbs);
                this.QuickSnapItem = quickSnapItem;
                this.SelectedItem = null;
                this.RotateKey = rotateKey;
            }
        }
    }
}
