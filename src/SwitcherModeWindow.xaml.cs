using Efk.Common.Wpf;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace ProgramPicker
{
    /// <summary>
    /// Shows the open windows as keyed tiles; a tile's key or a click adds its window to the ones
    /// a Ctrl hold cycles through (SwitcherModeState), or takes it out. Marked tiles are
    /// highlighted. Closing the window leaves switcher mode on.
    /// </summary>
    public partial class SwitcherModeWindow : Window
    {
        private const int TilesPerGroup = 12;

        private Thumbs thumbs = new Thumbs(true);
        private ThumbsView thumbViews;

        public SwitcherModeWindow()
        {
            InitializeComponent();

            thumbViews = new ThumbsView(thumbs);
            listBox.ItemsSource = thumbViews;

            thumbViews.Launching += thumbViews_Launching;
            thumbs.GroupChanged += thumbs_GroupChanged;
            btnExit.Click += btnExit_Click;
            SystemProcessHook.Instance.Changed += hook_Changed;
            Loaded += switcherModeWindow_Loaded;
            Closed += switcherModeWindow_Closed;
        }

        /// <summary>
        /// Escape, or a key that a tile of the current group carries.
        /// </summary>
        public bool SupportedKeys(Key key)
        {
            return key == Key.Escape || FindThumbView(key) != null;
        }

        public bool Launching(Key key)
        {
            if (key == Key.Escape)
            {
                Close();
                return true;
            }

            ThumbView view = FindThumbView(key);
            if (view != null)
            {
                Launch(view);
                return true;
            }
            return false;
        }

        private ThumbView FindThumbView(Key key)
        {
            if (!thumbs.FKeys.Contains(key))
                return null;
            return thumbViews.FirstOrDefault(t => t.ViewModel.Model.FKey == key);
        }

        /// <summary>
        /// A window tile goes into switcher mode, or out when it is there already; the page-down
        /// tile shows the next group.
        /// </summary>
        private void Launch(ThumbView view)
        {
            ThumbViewModel viewModel = view.ViewModel;
            IntPtr handle = viewModel.Handle;
            if (handle != IntPtr.Zero)
            {
                SwitcherModeState state = SwitcherModeState.Instance;
                ThumbViewModel existing = state.Thumbs.FirstOrDefault(t => t.Handle == handle);
                if (existing != null)
                    state.Thumbs.Remove(existing);
                else
                    state.Thumbs.Add(new ThumbViewModel(new Thumb(handle)));
                MarkTiles();
            }
            else if (viewModel.IsNextGroup)
            {
                thumbs.MoveNext();
            }
        }

        private void MarkTiles()
        {
            foreach (ThumbView view in thumbViews)
            {
                ThumbViewModel viewModel = view.ViewModel;
                viewModel.IsHighlighted = viewModel.Handle != IntPtr.Zero &&
                    SwitcherModeState.Instance.Thumbs.Any(t => t.Handle == viewModel.Handle);
            }
        }

        private void RefreshTiles(bool forceRefresh)
        {
            thumbs.Refresh(forceRefresh, false, TilesPerGroup, Settings.getInstance().TileOrder, false, false);
            MarkTiles();
        }

        private void thumbViews_Launching(object sender, EventArgs<ThumbView> e)
        {
            Launch(e.Value);
        }

        private void thumbs_GroupChanged(object sender, EventArgs<int> e)
        {
            // Posted so the scroll runs after the list has taken in the refreshed tiles.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                int index = thumbs.Group * thumbs.FKeys.Count;
                if (index < listBox.Items.Count)
                    listBox.ScrollIntoView(listBox.Items[index]);
            }));
        }

        private void switcherModeWindow_Loaded(object sender, RoutedEventArgs e)
        {
            RefreshTiles(true);
        }

        private void hook_Changed(object sender, EventArgs e)
        {
            RefreshTiles(false);
        }

        private void btnExit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void switcherModeWindow_Closed(object sender, EventArgs e)
        {
            SystemProcessHook.Instance.Changed -= hook_Changed;
        }
    }
}
