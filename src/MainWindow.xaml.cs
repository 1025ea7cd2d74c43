/*
 * Hosts the full-screen tile picker: a window that stays minimised or in the tray until a keyboard
 * hook sees the configured launch key, then maximises and shows running windows or pinned launcher
 * items as tiles bound to F-keys. Key presses arrive through the hook's HandlesKeyDown, KeyDown
 * and KeyUp events. The handlers first decide whether a key is marked handled, then route it to
 * whichever child-window field is non-null, and otherwise act on the tile grid, where a short
 * F-key press launches a tile and a hold of 0.3 s or more opens its menu. Tiles are rebuilt
 * through RefreshTiles from Settings, and the nested ViewModel exposes the current page's tiles,
 * page text and pin or move state to bindings. Pinning and moving launcher items are two-step
 * flows: a pending item is stored on the view model, and the next tile key picks its slot, while
 * hiding the picker cancels both.
 */
using Efk.Common.Wpf;
using GalaSoft.MvvmLight.Command;
using Hardcodet.Wpf.TaskbarNotification;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Brabevel.Keyboard;

namespace ProgramPicker
{

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Attached double that animations can target in place of ScrollViewer.VerticalOffset,
        /// which is read-only; OnVerticalOffsetChanged forwards each new value to
        /// ScrollToVerticalOffset. Defaults to 0.0.
        /// </summary>
        public static DependencyProperty VerticalOffsetProperty =
            DependencyProperty.RegisterAttached("VerticalOffset",
            typeof(double), typeof(MainWindow),
            new UIPropertyMetadata(0.0, OnVerticalOffsetChanged));

        /// <summary>
        /// Shared tile collection: the view model, the refresh logic and the key handlers all read
        /// and change this one instance, including its current Group (0-based page index).
        /// </summary>
        Thumbs thumbs = new Thumbs(false);

        /// <summary>
        /// Keyboard hook listener; its four events drive all key handling below, including the
        /// launch key that brings the minimised window back.
        /// </summary>
        KeyboardHookListener listener;
        /// <summary>
        /// Five-second timer, started at construction and by ShowTheApp and stopped by HideTheApp,
        /// that refreshes tile titles and the maximise state while the picker is shown.
        /// </summary>
        DispatcherTimer timer = new DispatcherTimer();
        /// <summary>
        /// 20 ms poll started on the first press of a tile key; its tick notices a hold of 0.3 s or
        /// more without waiting for key auto-repeat. It is stopped on every key-up and whenever a
        /// tile launches.
        /// </summary>
        DispatcherTimer longHoldTimer = new DispatcherTimer();
        ViewModel viewModel;

        /// <summary>
        /// UTC time the picker was last shown or an Alt key went down; listener_KeyUp uses it to
        /// ignore a Ctrl release within 1 second of that when the launch key is AltGr. It starts at
        /// MinValue, so the first comparison is always far apart.
        /// </summary>
        private static DateTime lastOpenedAppOrAltKey = DateTime.MinValue;

        /// <summary>
        /// Child windows, each non-null only while open. The key handlers test them in a fixed
        /// order and send a key only to the first open one they find.
        /// </summary>
        ShutdownWindow shutDownWindow = null;
        WinXWindow winXWindow = null;
        SettingsWindow settingsWindow = null;
        QuickSnapWindow quickSnapWindow = null;
        QuickSnapPickerWindow quickSnapPickerWindow = null;

        /// <summary>
        /// True until the next RefreshTiles consumes it; ShowTheApp and a change of tile order set
        /// it, so only the first refresh after either event passes reordering permission to
        /// Thumbs.Refresh.
        /// </summary>
        bool allowToReorder = true;

        SwitcherModeWindow switcherModeWindow = null;

        /// <summary>
        /// Press time of each tile key currently down, keyed by F-key. DateTime.MinValue marks a
        /// key whose long hold has already been acted on, so its key-up won't launch the tile.
        /// Cleared after every key-up.
        /// </summary>
        Dictionary<Key, DateTime> fKeyDownTime = new Dictionary<Key, DateTime>();
        /// <summary>
        /// Views for the 12-tile (Tiles4) layout; desktopThumbViews below holds the 48 used by
        /// every other layout. FindViewFromThumbViewModel picks the list from the current
        /// TilePerRow setting.
        /// </summary>
        List<ThumbView> tabletThumbViews = new List<ThumbView>();
        List<ThumbView> desktopThumbViews = new List<ThumbView>();

        EditTitleWindow editTitleWindow = null;

        /// <summary>
        /// Non-null only while SelectAFileToPin shows its dialog; the key handlers then leave keys
        /// unhandled so typing reaches the dialog.
        /// </summary>
        System.Windows.Forms.OpenFileDialog openDialog = null;
        /// <summary>
        /// Tray icon, made visible only when TaskBarOrSysTray sends the hidden picker to the system
        /// tray.
        /// </summary>
        private TaskbarIcon taskBarIcon = new TaskbarIcon();

        /// <summary>
        /// Builds the tile view lists, wires settings, launcher-item, process and keyboard events,
        /// and starts the title timer. The key handlers read this.viewModel, which is assigned
        /// before the hook listener is enabled.
        /// </summary>
        public MainWindow()
        {
            this.InitializeComponent();

            this.taskBarIcon.IconSource = this.Icon;
            this.taskBarIcon.ToolTipText = "Program Picker";
            this.taskBarIcon.Visibility = Visibility.Collapsed;

            // A left click restores the picker only when it is hidden; the context menu's single
            // item shuts the whole application down.
            this.taskBarIcon.LeftClickCommand = new RelayCommand(LeftClickTaskBar);
            {
                ContextMenu contextMenu = new ContextMenu();
                contextMenu.Items.Add(new MenuItem() { Header = "Close Program Picker", Command = new RelayCommand(CloseProgramPicker) });

                this.taskBarIcon.ContextMenu = contextMenu;
            }
            // The twelve 12-tile views in order; tile lookup searches these lists for the view
            // bound to a given ThumbViewModel.
            this.tabletThumbViews.Add(this.thumbView12_1);
            this.tabletThumbViews.Add(this.thumbView12_2);
            this.tabletThumbViews.Add(this.thumbView12_3);
            this.tabletThumbViews.Add(this.thumbView12_4);
            this.tabletThumbViews.Add(this.thumbView12_5);
            this.tabletThumbViews.Add(this.thumbView12_6);
            this.tabletThumbViews.Add(this.thumbView12_7);
            this.tabletThumbViews.Add(this.thumbView12_8);
            this.tabletThumbViews.Add(this.thumbView12_9);
            this.tabletThumbViews.Add(this.thumbView12_10);
            this.tabletThumbViews.Add(this.thumbView12_11);
            this.tabletThumbViews.Add(this.thumbView12_12);

            // The 48 views used by every layout other than Tiles4, in slot order.
            this.desktopThumbViews.Add(this.thumbView48_1);
            this.desktopThumbViews.Add(this.thumbView48_2);
            this.desktopThumbViews.Add(this.thumbView48_3);
            this.desktopThumbViews.Add(this.thumbView48_4);
            this.desktopThumbViews.Add(this.thumbView48_5);
            this.desktopThumbViews.Add(this.thumbView48_6);
            this.desktopThumbViews.Add(this.thumbView48_7);
            this.desktopThumbViews.Add(this.thumbView48_8);
            this.desktopThumbViews.Add(this.thumbView48_9);
            this.desktopThumbViews.Add(this.thumbView48_10);
            this.desktopThumbViews.Add(this.thumbView48_11);
            this.desktopThumbViews.Add(this.thumbView48_12);
            this.desktopThumbViews.Add(this.thumbView48_13);
            this.desktopThumbViews.Add(this.thumbView48_14);
            this.desktopThumbViews.Add(this.thumbView48_15);
            this.desktopThumbViews.Add(this.thumbView48_16);
            this.desktopThumbViews.Add(this.thumbView48_17);
            this.desktopThumbViews.Add(this.thumbView48_18);
            this.desktopThumbViews.Add(this.thumbView48_19);
            this.desktopThumbViews.Add(this.thumbView48_20);
            this.desktopThumbViews.Add(this.thumbView48_21);
            this.desktopThumbViews.Add(this.thumbView48_22);
            this.desktopThumbViews.Add(this.thumbView48_23);
            this.desktopThumbViews.Add(this.thumbView48_24);
            this.desktopThumbViews.Add(this.thumbView48_25);
            this.desktopThumbViews.Add(this.thumbView48_26);
            this.desktopThumbViews.Add(this.thumbView48_27);
            this.desktopThumbViews.Add(this.thumbView48_28);
            this.desktopThumbViews.Add(this.thumbView48_29);
            this.desktopThumbViews.Add(this.thumbView48_30);
            this.desktopThumbViews.Add(this.thumbView48_31);
            this.desktopThumbViews.Add(this.thumbView48_32);
            this.desktopThumbViews.Add(this.thumbView48_33);
            this.desktopThumbViews.Add(this.thumbView48_34);
            this.desktopThumbViews.Add(this.thumbView48_35);
            this.desktopThumbViews.Add(this.thumbView48_36);
            this.desktopThumbViews.Add(this.thumbView48_37);
            this.desktopThumbViews.Add(this.thumbView48_38);
            this.desktopThumbViews.Add(this.thumbView48_39);
            this.desktopThumbViews.Add(this.thumbView48_40);
            this.desktopThumbViews.Add(this.thumbView48_41);
            this.desktopThumbViews.Add(this.thumbView48_42);
            this.desktopThumbViews.Add(this.thumbView48_43);
            this.desktopThumbViews.Add(this.thumbView48_44);
            this.desktopThumbViews.Add(this.thumbView48_45);
            this.desktopThumbViews.Add(this.thumbView48_46);
            this.desktopThumbViews.Add(this.thumbView48_47);
            this.desktopThumbViews.Add(this.thumbView48_48);

            // Settings changes re-run the layout check in settings_Changed; the ViewModel
            // subscribes on its own to refresh its bindings.
            var settings = Settings.getInstance();
            settings.Changed += this.settings_Changed;
            this.Loaded += this.mainWindow_Loaded;
            this.Unloaded += this.mainWindow_Unloaded;
            this.IsVisibleChanged += new DependencyPropertyChangedEventHandler(isVisibleChanged);
            GlobalEvents.ClosePicker += globalEvents_ClosePicker;

            // ThumbsViewModel raises Launching and LongHold per tile; both are routed into the
            // same launching and LongHoldOnFKey paths that the keyboard uses.
            this.viewModel = new ViewModel(this.thumbs);
            this.viewModel.ThumbsViewModels.Launching += this.preLaunching;
            this.viewModel.ThumbsViewModels.LongHold += this.longHoldThumb;
            this.viewModel.MoveToMonitorEvent += this.viewModel_MoveToMonitorEvent;
            this.DataContext = this.viewModel;


            StateChanged += mainWindow_StateChanged;

            // HandlesKeyDown and HandlesKeyUp decide whether a key is marked handled; KeyDown and
            // KeyUp then act on it. The listener is enabled immediately, so keys are watched from
            // construction on.
            this.listener = new KeyboardHookListener(new GlobalHooker());
            this.listener.HandlesKeyDown += this.listener_HandlesKeyDown;
            this.listener.HandlesKeyUp += this.listener_HandlesKeyUp;
            this.listener.KeyDown += this.listener_KeyDown;
            this.listener.KeyUp += this.listener_KeyUp;
            this.listener.Enabled = true;

            this.timer.Interval = TimeSpan.FromSeconds(5);
            this.timer.Tick += new EventHandler(this.timer_Tick);
            this.timer.Start();

            // Not started here; listener_KeyDown starts it when a tile key first goes down.
            this.longHoldTimer.Interval = TimeSpan.FromSeconds(0.02);
            this.longHoldTimer.Tick += this.longHoldTimer_Tick;
            // Process or window list changes refresh tiles without forcing, through hook_Changed.
            SystemProcessHook.Instance.Changed += this.hook_Changed;

            this.thumbs.GroupChanged += this.thumbs_GroupChanged;

            this.btnSettings.Click += this.btnSettings_Click;
            this.btnShutdown.Click += this.btnShutdown_Click;
            this.btnSwitcherMode.Click += this.btnSwitcherMode_Click;
            this.btnLauncherMode.Click += this.btnLauncherMode_Click;
            this.btnShowPageNumbers.Click += this.btnShowPageNumbers_Click;

            this.btnPageUp.Click += this.btnPageUp_Click;

            List<string> keyboards = new ManagementObjectSearcher("Select * from Win32_Keyboard")
                                        .Get()
                                        .Cast<ManagementBaseObject>()
                                        .SelectMany(keyboard => keyboard.Properties
                                            .Cast<PropertyData>()
                                            .Where(k => k.Name == "Description")
                                            .Select(k => k.Value as string)).ToList();

            LauncherItems.getInstance().Changed += this.launcherItems_Changed;
            ThumbView.MenuKeyPressed += this.thumbView_MenuKeyPressed;

            this.layoutRoot.SizeChanged += this.layoutRoot_SizeChanged;
            this.txtContainer.SizeChanged += this.txtContainer_SizeChanged;

            // Lets TextBox controls bring up the touch keyboard through the WPFTabTip helper.
            WPFTabTip.TabTipAutomation.BindTo<TextBox>();
        }

        /// <summary>
        /// Context-menu command: ends the whole application, not just the picker view.
        /// </summary>
        private void CloseProgramPicker()
        {
            System.Windows.Application.Current.Shutdown();
        }

        /// <summary>
        /// Ignored while the picker is already shown, so a tray click never hides it.
        /// </summary>
        private void LeftClickTaskBar()
        {
            if (IsHidden())
            {
                ShowTheApp();
            }
        }

        /// <summary>
        /// Keeps the view model's text width limit equal to the container's rendered width; the
        /// null check skips the update when no view model is set.
        /// </summary>
        private void txtContainer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (viewModel != null) viewModel.MaxTextWidth = txtContainer.ActualWidth;
        }

        /// <summary>
        /// Scales the advanced item width with the layout width: 55 at 950 px, rising 70 per 600
        /// px, then clamped to 55..85. For example 1100 px gives 55 + 70 × 150/600 = 72.5, while
        /// 800 px gives 37.5 and is raised to 55; the cap of 85 is reached near 1207 px.
        /// </summary>
        private void layoutRoot_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            double newItemWidth = 55 + 70 * ((layoutRoot.ActualWidth - 950) / 600.0);

            if (newItemWidth < 55) newItemWidth = 55;
            else if (newItemWidth > 85) newItemWidth = 85;

            viewModel.AdvancedItemWidth = newItemWidth;
        }


        /// <summary>
        /// Public entry for pinning a file. Missing files are ignored; otherwise the file becomes
        /// the pending launcher item and launcher mode is switched on, so the next tile press
        /// places it through PickPendingLauncherItemKey.
        /// </summary>
        public void PinFileToLauncher(string filename)
        {
            if (!File.Exists(filename)) return;
            viewModel.BeginPinFile(filename);

            //Turn on launcher mode if not already in it
            if (!viewModel.IsLauncherMode)
            {
                ToggleLauncherMode();
            }
        }

        #region Buttons

        private void btnSettings_Click(object sender, RoutedEventArgs e)
        {
            ShowSettings();
        }

        /// <summary>
        /// Pages back one group; on group 0 nothing happens.
        /// </summary>
        private void btnPageUp_Click(object sender, RoutedEventArgs e)
        {
            if (thumbs.Group > 0)
                thumbs.MovePrevious();
        }

        private void btnShutdown_Click(object sender, RoutedEventArgs e)
        {
            ShowShutdownWindow();
        }

        #endregion

        #region Window Shows

        private void btnSwitcherMode_Click(object sender, RoutedEventArgs e)
        {
            ShowSwitcherModeWindow();
        }

        /// <summary>
        /// Opens settings modally; an older instance is first detached through the same Closed
        /// handler. ShowDialog blocks, so the method returns only after the settings window closes.
        /// </summary>
        private void ShowSettings()
        {
            if (this.settingsWindow != null) this.settingsWindow_Closed(null, EventArgs.Empty);

            this.settingsWindow = new SettingsWindow();
            this.settingsWindow.Closed += this.settingsWindow_Closed;
            this.settingsWindow.ShowDialog();
        }

        #endregion

        /// <summary>
        /// Tiles per page: 48 for Tiles48 and 12 for every other setting, including Tiles4, whose
        /// 12 tiles are laid out 4 per row in settings_Changed.
        /// </summary>
        public int CalculateNumberOfKeysInGroup
        {
            get
            {
                int numberOfKeysInGroup = 12;
                TilePerRow tpr = Settings.getInstance().TilePerRow;
                switch (tpr)
                {
                    case TilePerRow.Tiles48:
                        numberOfKeysInGroup = 48;
                        break;
                }
                return numberOfKeysInGroup;
            }
        }

        /// <summary>
        /// Last layout that settings_Changed acted on; -1 makes the first call, from
        /// mainWindow_Loaded, always refresh.
        /// </summary>
        int previousTilesPerRow = -1;
        int previousNumberOfKeysInGroup = -1;

        /// <summary>
        /// Tile order seen at the last refresh from settings_Changed; starting at AltTab means a
        /// stored AltTab order does not count as a change on the first call.
        /// </summary>
        private TileOrder lastTileOrder = TileOrder.AltTab;

        /// <summary>
        /// Rebuilds tiles only when row width, tiles per page or tile order differ from the last
        /// values seen, so unrelated setting changes leave the grid alone.
        /// </summary>
        void settings_Changed(object sender, EventArgs e)
        {
            var settings = Settings.getInstance();
            // Tiles4 maps to 4 tiles per row; every other value maps to 12.
            int tilesPerRow = settings.TilePerRow == TilePerRow.Tiles4 ? 4 : 12;
            int numberOfKeysInGroup = CalculateNumberOfKeysInGroup;

            if (!(tilesPerRow == previousTilesPerRow && numberOfKeysInGroup == previousNumberOfKeysInGroup) ||
                 !(this.lastTileOrder == settings.TileOrder))
            {

                this.previousTilesPerRow = tilesPerRow;
                this.previousNumberOfKeysInGroup = numberOfKeysInGroup;

                // Only an order change grants reordering; a pure layout change refreshes with
                // whatever allowToReorder already holds.
                bool orderChanged = !(this.lastTileOrder == settings.TileOrder);
                if (orderChanged)
                {
                    this.allowToReorder = true;
                }

                this.lastTileOrder = settings.TileOrder;

                this.RefreshTiles(true);
            }
        }

        /// <summary>
        /// Any change to the pinned launcher items forces a full tile rebuild.
        /// </summary>
        void launcherItems_Changed(object sender, EventArgs e)
        {
            this.RefreshTiles(true);
        }

        #region Quick Snap

        /// <summary>
        /// Opens quick snap for the key that invoked it, with Key.None when it comes from the WinX
        /// window. ShowDialog is modal, so the WinX window is closed only after quick snap has
        /// closed.
        /// </summary>
        private void ShowQuickSnap(Key keyPressed)
        {
            // Detaches an older instance through its Closed handler before the field is replaced.
            if (this.quickSnapWindow != null) this.quickSnapWindow_Closed(null, EventArgs.Empty);

            this.quickSnapWindow = new QuickSnapWindow(keyPressed);
            this.quickSnapWindow.Closed += this.quickSnapWindow_Closed;
            this.quickSnapWindow.AnimateOpacityStarted += quickSnapWindow_AnimateOpacityStarted;
            this.quickSnapWindow.ShowDialog();
            if (this.winXWindow != null) this.winXWindow.Close();
        }

        /// <summary>
        /// Cleans up quick snap and, when it reports success, chains into the quick-snap picker.
        /// The field is cleared before the picker opens, so key routing goes to the picker rather
        /// than the closed window.
        /// </summary>
        private void quickSnapWindow_Closed(object sender, EventArgs e)
        {
            if (this.winXWindow != null) this.winXWindow.Close();
            if (this.quickSnapWindow != null)
            {
                this.quickSnapWindow.Closed -= this.quickSnapWindow_Closed;
                this.quickSnapWindow.AnimateOpacityStarted -= quickSnapWindow_AnimateOpacityStarted;
                bool success = this.quickSnapWindow.Success;
                this.quickSnapWindow = null;

                if (success)
                {
                    // Success closes the picker view, then makes this window visible again,
                    // undoing the collapse done when the quick-snap opacity animation started.
                    GlobalEvents.ClosePickerNow();
                    this.Visibility = Visibility.Visible;
                    QuickSnapWindow qsw = (QuickSnapWindow)sender;
                    QuickSnapItem item = qsw.SelectedItem;
                    if (item != null)
                    {
                        // Finds the part of the chosen layout that carries an F-key.
                        QuickSnapItemPart itemPart = item.FirstOrDefault(p => p.HasFKey);


                        // ClockwiseOrder is 1-based, so 1 is subtracted and the result wrapped by
                        // the part count: ClockwiseOrder 3 in a 4-part item gives index 2, and 5
                        // would wrap to 0. Create(index) builds the rotated item, and its part 0
                        // receives the snapped window's handle.
                        int clockwiseOrder = itemPart.ClockwiseOrder - 1;
                        int index = clockwiseOrder % item.Count;
                        QuickSnapItem rotatedItem = item.Create(index);
                        rotatedItem[0].WindowHandle = qsw.WindowHandle;

                        if (this.quickSnapPickerWindow != null) this.quickSnapPickerWindow.Close();

                        // The picker gets the rotated item, its second part, the snapped window's
                        // screen and the launching key, which defaults to T when quick snap was
                        // opened without one (Key.None).
                        this.quickSnapPickerWindow = new QuickSnapPickerWindow(rotatedItem, rotatedItem[1], qsw.Screen, true, 1, qsw.LaunchingKey == Key.None ? Key.T : qsw.LaunchingKey);
                        this.quickSnapPickerWindow.Closed += this.quickSnapPickerWindow_Closed;
                        this.quickSnapPickerWindow.ShowDialog();
                    }
                }
            }
        }

        /// <summary>
        /// Picker windows form a chain: when one closes with DialogResult true, RunNextWindow
        /// supplies the next, which becomes the current picker and gets this same handler; a false
        /// or null result ends the chain.
        /// </summary>
        private void quickSnapPickerWindow_Closed(object sender, EventArgs e)
        {
            if (this.quickSnapPickerWindow != null) this.quickSnapPickerWindow.Closed -= this.quickSnapPickerWindow_Closed;

            var closedWindow = (QuickSnapPickerWindow)sender;
            if (closedWindow.DialogResult.GetValueOrDefault())
                this.quickSnapPickerWindow = closedWindow.RunNextWindow();
            else
                this.quickSnapPickerWindow = null;


            if (this.quickSnapPickerWindow != null) this.quickSnapPickerWindow.Closed += this.quickSnapPickerWindow_Closed;
        }

        #endregion

        /// <summary>
        /// Long hold raised by the view model for a tile; check = false lets the menu toggle even
        /// when another tile's menu is open.
        /// </summary>
        private void longHoldThumb(object sender, EventArgs e)
        {
            ThumbViewModel viewModel = sender as ThumbViewModel;
            if (viewModel == null) return;
            this.LongHoldOnFKey(viewModel.Model, false);
        }

        /// <summary>
        /// Launch request from the view model, forwarded to the shared launching logic.
        /// </summary>
        private void preLaunching(object sender, EventArgs e)
        {
            ThumbViewModel viewModel = sender as ThumbViewModel;
            if (viewModel == null) return;

            this.launching(viewModel);
        }

        /// <summary>
        /// Maps a view model back to its on-screen view in the list for the current layout; returns
        /// null when no view is bound to it.
        /// </summary>
        private ThumbView FindViewFromThumbViewModel(ThumbViewModel viewModel)
        {
            if (Settings.getInstance().TilePerRow == TilePerRow.Tiles4)
            {
                return this.tabletThumbViews.FirstOrDefault(t => t.ViewModel == viewModel);
            }
            else
            {
                return this.desktopThumbViews.FirstOrDefault(t => t.ViewModel == viewModel);
            }
        }

        /// <summary>
        /// Central action for a tile press, chosen in priority order: focus an open window (unless
        /// a pin or move is pending), next page, shutdown, WinX, show desktop, jump to a
        /// page-number tile, place a pending pin, place a pending move, and last the launcher-mode
        /// behaviour for pinned or empty tiles.
        /// </summary>
        private void launching(ThumbViewModel viewModel)
        {
            // Any launch ends a pending long-hold poll so the menu can't open after the tile has
            // already acted.
            longHoldTimer.Stop();
            ThumbView thumbView = this.FindViewFromThumbViewModel(viewModel);

            Thumb thumb = viewModel.Model;
            IntPtr handle = viewModel.Handle;

            bool isPendingLauncherItem = this.viewModel.PendingLauncherItem != null;
            bool isMoveLauncherItem = this.viewModel.MoveLauncherItem != null;

            // A tile with a window handle normally focuses that window, but while a pin or move is
            // pending the press instead selects the target slot further down.
            if (handle != IntPtr.Zero && !isPendingLauncherItem && !isMoveLauncherItem)
            {
                // Switch to the window and hide the Window
                ThumbView.FocusWindow(handle);

                GlobalEvents.ClosePickerNow(thumbView);
            }
            else if (viewModel.IsNextGroup)
            {
                thumbs.MoveNext();
            }
            else if (viewModel.Model.Type == Thumb.ThumbType.ShutdownOptions)
            {
                ShowShutdownWindow();
               
            }
            else if (viewModel.Model.Type == Thumb.ThumbType.WinXCommand)
            {
                // WinX opens modally and can hand off to quick snap through its ShowQuickSnap
                // event.
                if (this.winXWindow != null) this.winXWindow.Close();

                this.winXWindow = new WinXWindow();
                this.winXWindow.Closed += this.winXWindow_Closed;
                this.winXWindow.ShowQuickSnap += this.winXWindow_ShowQuickSnap;
                this.winXWindow.ShowDialog();
            }
            else if (viewModel.Model.Type == Thumb.ThumbType.Desktop)
            {
                // Closes the picker, then asks the Shell.Application COM object to minimise all
                // windows; if that throws and the object was created, ToggleDesktop is tried
                // instead. A second failure is swallowed, so the press just closes the picker.
                GlobalEvents.ClosePickerNow();
                object appShell = null;
                Type shellAppType = null;
                try
                {
                    shellAppType = Type.GetTypeFromProgID("Shell.Application");
                    appShell = Activator.CreateInstance(shellAppType);
                    shellAppType.InvokeMember("MinimizeAll", System.Reflection.BindingFlags.InvokeMethod, null, appShell, null);
                }
                catch
                {
                    try
                    {
                        if (shellAppType != null && appShell != null) shellAppType.InvokeMember("ToggleDesktop", System.Reflection.BindingFlags.InvokeMethod, null, appShell, null);
                    }
                    catch
                    {

                    }
                }
            }
            else if (thumb.PageNumber.HasValue)
            {
                // Page numbers are 1-based and groups 0-based, so page 3 becomes Group 2. The
                // page-number view is switched off and tiles rebuilt before the group is set, so
                // the group applies to the normal tile set.
                this.thumbs.BeforeShowPageNumbersGroup = null;
                this.viewModel.IsShowPageNumbers = false;
                this.RefreshTiles(true);
                this.thumbs.Group = thumb.PageNumber.Value - 1;
            }
            else if (isPendingLauncherItem)
            {
                // The pressed tile's F-key picks the slot for the pending pin.
                this.PickPendingLauncherItemKey(thumb.FKey);
            }
            else if (isMoveLauncherItem)
            {
                LauncherItems launcherItems = LauncherItems.getInstance();
                var tpr = Settings.getInstance().TilePerRow;
                // Target slot is computed from the current group, the layout and the pressed key.
                int index = LauncherItem.CalculateIndex(this.thumbs.Group, tpr, thumb.FKey);

                LauncherItem toInsert = this.viewModel.MoveLauncherItem;
                toInsert.Index = index;

                // Removes every entry for the same executable (case-insensitive) and any entry
                // already at the target index, then re-adds the moved item. Stepping i back after
                // RemoveAt keeps the next element from being skipped. An app moved onto an
                // occupied slot therefore replaces the item that was there.
                for (int i = 0; i < launcherItems.All.Count; i++)
                {
                    if (String.Equals(launcherItems.All[i].ExeFile, toInsert.ExeFile, StringComparison.InvariantCultureIgnoreCase))
                    {
                        launcherItems.All.RemoveAt(i);
                        i--;
                    }
                    else if (launcherItems.All[i].Index == index)
                    {
                        launcherItems.All.RemoveAt(i);
                        i--;
                    }
                }


                // NotifyChanged announces the new list; BeginMoveThumb(null) then ends move mode
                // and refreshes the prompt texts.
                launcherItems.All.Add(toInsert);
                launcherItems.NotifyChanged();
                this.viewModel.BeginMoveThumb(null);

            }
            else if (Settings.getInstance().IsLaunchMode)
            {
                // Launcher mode - open window or show menu.
                if (thumb.LauncherItem != null)
                {
                    // One child thumb: its window is focused, and the picker closes only if
                    // focusing succeeded.
                    if (thumb.ChildThumbs.Count == 1)
                    {
                        Thumb child = thumb.ChildThumbs.First();
                        handle = child.Handle;

                        // Just opened. Switch to it
                        if (handle != IntPtr.Zero)
                        {
                            if (ThumbView.FocusWindow(handle))
                                GlobalEvents.ClosePickerNow(thumbView);
                        }
                    }
                    else if (thumb.ChildThumbs.Count > 1)
                    {
                        // Several children: focus the one already selected on the launcher item,
                        // or, with none selected, expand the item into its children temporarily.
                        // HideTheApp, ShowTheApp and ToggleLauncherMode undo temporary expansions.
                        if (thumb.LauncherItem.SelectedLauncherThumb != null)
                        {
                            Thumb selected = thumb.LauncherItem.SelectedLauncherThumb;
                            if (selected != null)
                            {
                                handle = selected.Handle;
                                if (handle != IntPtr.Zero)
                                {
                                    ThumbView.FocusWindow(handle);
                                    GlobalEvents.ClosePickerNow(thumbView);
                                }
                            }
                        }
                        else
                        {
                            // Expand/contract
                            LauncherItem toExpand = LauncherItems.getInstance().All.FirstOrDefault(li => li.RunLink == thumb.LauncherItem.RunLink);
                            // The stored item is looked up by RunLink so the collection's own
                            // instance changes; tiles rebuild only when ExpandTiles reports a
                            // change.
                            if (toExpand != null && toExpand.ExpandTiles(isTemporary: true))
                            {
                                this.RefreshTiles(true);
                            }
                        }
                    }
                    else
                    {
                        // Run the launch app
                        string toRun = thumb.LauncherItem.RunLink;
                        // No children: start the item's RunLink. The picker hides first and the
                        // start is queued on the dispatcher, so it runs after this handler
                        // returns. An empty RunLink does nothing.
                        if (!String.IsNullOrEmpty(toRun))
                        {
                            this.HideTheApp();
                            this.Dispatcher.InvokeAsync(() =>
                            {
                                bool isAdmin = thumb.LauncherItem.IsAdmin;
                                if (isAdmin)
                                {
                                    Process.Start(toRun)?.Dispose();
                                }
                                else
                                {
                                    using Process p = new Process
                                    {
                                        StartInfo = new ProcessStartInfo
                                        {
                                            FileName = "explorer.exe",
                                            Arguments = "\"" + toRun + "\"",
                                            UseShellExecute = true,
                                            CreateNoWindow = true,
                                            Verb = "runas",
                                            WindowStyle = ProcessWindowStyle.Hidden
                                        }
                                    };
                                    p.Start();
                                }
                            });
                        }


                    }
                }
                else
                {
                    //Not pinned - pin it.
                    PressEmptyTileInLauncherMode(thumb);
                }
            }

        }

        /// <summary>
        /// Empty tile in launcher mode: lets the user pick a file to pin there. Null thumbs and
        /// page-number tiles are ignored.
        /// </summary>
        private void PressEmptyTileInLauncherMode(Thumb model)
        {
            if (model == null || model.PageNumber != null)
                return;

            this.SelectAFileToPin(model);
        }

        /// <summary>
        /// Places the pending launcher item at the slot for fKey on the current group with the same
        /// replace rule as a move: entries with the same executable (case-insensitive) and whatever
        /// sits at the target index are removed before it is added. Clearing the pin afterwards
        /// refreshes the prompt texts.
        /// </summary>
        private void PickPendingLauncherItemKey(Key fKey)
        {
            LauncherItems launcherItems = LauncherItems.getInstance();
            var tpr = Settings.getInstance().TilePerRow;
            int index = LauncherItem.CalculateIndex(this.thumbs.Group, tpr, fKey);

            LauncherItem toInsert = this.viewModel.PendingLauncherItem;
            toInsert.Index = index;

            for (int i = 0; i < launcherItems.All.Count; i++)
            {
                if (String.Equals(launcherItems.All[i].ExeFile, toInsert.ExeFile, StringComparison.InvariantCultureIgnoreCase))
                {
                    launcherItems.All.RemoveAt(i);
                    i--;
                }
                else if (launcherItems.All[i].Index == index)
                {
                    launcherItems.All.RemoveAt(i);
                    i--;
                }
            }

            launcherItems.All.Add(toInsert);
            launcherItems.NotifyChanged();
            this.viewModel.BeginPinThumb(null);
        }

        #region Shutdown

        /// <summary>
        /// Modal shutdown options; an older instance is closed first, and its Closed handler clears
        /// the field.
        /// </summary>
        private void ShowShutdownWindow()
        {
            if (this.shutDownWindow != null) this.shutDownWindow.Close();

            this.shutDownWindow = new ShutdownWindow();
            this.shutDownWindow.Closed += this.shutDownWindow_Closed;
            this.shutDownWindow.ShowDialog();
        }

        /// <summary>
        /// Clears the field so key routing stops sending keys to the closed window.
        /// </summary>
        private void shutDownWindow_Closed(object sender, EventArgs e)
        {
            if (this.shutDownWindow != null)
            {
                this.shutDownWindow = null;
            }
        }

        #endregion

        #region WinX

        /// <summary>
        /// Clears the field so keys are no longer routed to WinX.
        /// </summary>
        private void winXWindow_Closed(object sender, EventArgs e)
        {
            if (this.winXWindow != null)
            {
                this.winXWindow = null;
            }
        }

        #endregion

        #region Settings

        /// <summary>
        /// Detaches and clears the settings window; ShowSettings also calls it directly with a null
        /// sender to drop an older instance.
        /// </summary>
        private void settingsWindow_Closed(object sender, EventArgs e)
        {
            if (this.settingsWindow != null)
            {
                this.settingsWindow.Closed -= this.settingsWindow_Closed;
                this.settingsWindow = null;
            }
        }

        #endregion


        #region Power User

        /// <summary>
        /// Quick snap launched from the WinX window has no triggering key, hence Key.None.
        /// </summary>
        private void winXWindow_ShowQuickSnap(object sender, EventArgs e)
        {
            this.ShowQuickSnap(Key.None);
        }

        #endregion




        #region AnimateScroll

        /// <summary>
        /// No action here; the ViewModel's own GroupChanged subscription refreshes the bindings.
        /// </summary>
        private void thumbs_GroupChanged(object sender, EventArgs<int> e)
        {
        }

        /// <summary>
        /// Depth-first search of the visual tree: each child is checked, then its subtree, before
        /// the next sibling. Returns the first match, or null when there is none or the start is
        /// null.
        /// </summary>
        private static T GetFirstChildOfType<T>(DependencyObject dependencyObject) where T : DependencyObject
        {
            if (dependencyObject == null) return null;

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(dependencyObject); i++)
            {
                var child = VisualTreeHelper.GetChild(dependencyObject, i);

                var result = (child as T) ?? GetFirstChildOfType<T>(child);
                if (result != null) return result;
            }
            return null;
        }
        /// <summary>
        /// Animates a ScrollViewer to ToValue through the attached VerticalOffset property.
        /// Duration is the distance in viewport heights, with the height floored at 200: scrolling
        /// 600 px in a 300 px viewer takes 2 s, and in a 100 px viewer 600/200 = 3 s.
        /// </summary>
        private static void AnimateScroll(ScrollViewer scrollViewer, double ToValue)
        {

            DoubleAnimation verticalAnimation = new DoubleAnimation();

            double actualHeight = scrollViewer.ActualHeight;
            if (actualHeight <= 200) actualHeight = 200;

            TimeSpan duration = TimeSpan.FromSeconds(Math.Abs(scrollViewer.VerticalOffset - ToValue) / actualHeight);

            verticalAnimation.From = scrollViewer.VerticalOffset;
            verticalAnimation.To = ToValue;
            verticalAnimation.Duration = new Duration(duration);

            Storyboard storyboard = new Storyboard();

            storyboard.Children.Add(verticalAnimation);
            Storyboard.SetTarget(verticalAnimation, scrollViewer);
            // Targets the attached property, not VerticalOffset itself; OnVerticalOffsetChanged
            // turns each animated value into a scroll.
            Storyboard.SetTargetProperty(verticalAnimation, new PropertyPath(MainWindow.VerticalOffsetProperty));
            storyboard.Begin();
        }

        public static void SetVerticalOffset(FrameworkElement target, double value)
        {
            target.SetValue(VerticalOffsetProperty, value);
        }

        public static double GetVerticalOffset(FrameworkElement target)
        {
            return (double)target.GetValue(VerticalOffsetProperty);
        }

        /// <summary>
        /// Acts only on ScrollViewer targets; on any other element the value is stored but nothing
        /// scrolls.
        /// </summary>
        private static void OnVerticalOffsetChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
        {
            var scrollViewer = target as ScrollViewer;
            if (scrollViewer != null)
            {
                scrollViewer.ScrollToVerticalOffset((double)e.NewValue);
            }
        }
        #endregion

        #region Listens to Keyboard Keys

        /// <summary>
        /// Only defers to the base class; the picker's own key handling runs through the hook
        /// listener events.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Handled) return;
        }


        /// <summary>
        /// Window or process list changed: refresh without forcing, letting Thumbs.Refresh decide
        /// what to rebuild.
        /// </summary>
        private void hook_Changed(object sender, EventArgs e)
        {
            this.RefreshTiles(false);
        }

        /// <summary>
        /// The picker counts as hidden only when it is not maximised and neither the quick-snap
        /// picker nor the switcher window is open; either window makes it count as shown. Nearly
        /// every key decision below branches on this.
        /// </summary>
        private bool IsHidden()
        {
            return (this.WindowState != WindowState.Maximized && this.quickSnapPickerWindow == null && this.switcherModeWindow == null);
        }

        /// <summary>
        /// Every state change rebuilds tiles and clears the Alt and Tab flags, so AltTabOnly
        /// detection starts fresh. A restore to Normal, e.g. from the taskbar button, goes straight
        /// on to maximised through ShowTheApp.
        /// </summary>
        private void mainWindow_StateChanged(object sender, EventArgs e)
        {
            this.RefreshTiles(true);

            this.isAltPressed = false;
            this.isTabPressed = false;

            if (this.WindowState == WindowState.Normal)
            {
                this.ShowTheApp();
            }

        }
        /// <summary>
        /// Becoming visible, as on a restore from the tray, rebuilds tiles.
        /// </summary>
        private void isVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.IsVisible)
            {
                this.RefreshTiles(true);
            }
        }

        /// <summary>
        /// Rebuilds the tile set from current settings, highlights the first tile if nothing is
        /// highlighted, and updates the maximise state. The reorder flag is consumed here, so
        /// reordering happens at most once per grant.
        /// </summary>
        private void RefreshTiles(bool forceRefresh)
        {
            int numberOfKeysInGroup = this.CalculateNumberOfKeysInGroup;

            Settings settings = Settings.getInstance();

            this.thumbs.Refresh(forceRefresh, this.allowToReorder, numberOfKeysInGroup, settings.TileOrder, settings.IsLaunchMode, this.viewModel.IsShowPageNumbers);
            if (this.viewModel.ThumbsViewModels.HighlightedThumbViewModel == null)
                this.viewModel.ThumbsViewModels.HighlightFirstItem();

            this.allowToReorder = false;

            this.viewModel.UpdateMaximise();
        }

        /// <summary>
        /// settings_Changed runs first to record the layout (its -1 sentinels make it refresh),
        /// then another forced refresh follows; the open time is stamped for the AltGr check in
        /// listener_KeyUp.
        /// </summary>
        private void mainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            this.settings_Changed(null, EventArgs.Empty);

            this.RefreshTiles(true);
            MainWindow.lastOpenedAppOrAltKey = DateTime.UtcNow;
        }

        private void mainWindow_Unloaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// UTC time Ctrl went down during switcher mode while the picker is hidden; null when no
        /// such press is being timed, and MinValue after a switch has fired.
        /// </summary>
        DateTime? ctrlKeyDown = null;


        /// <summary>
        /// Switcher-mode Ctrl hold: once Ctrl has been down at least the configured delay (0.5,
        /// 0.75, 1 or 1.5 s), focuses the next window and marks the key handled. Any other delay
        /// setting leaves the threshold at double.MaxValue, so it never fires. Holds over 60 s are
        /// ignored.
        /// </summary>
        private bool CheckIfCtrlAndSwitcherMode(KeyEventArgsExt e)
        {
            if (e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl)
            {
                if (this.ctrlKeyDown != null && SwitcherModeState.Instance.IsSwitcherMode &&
                    this.IsHidden())
                {
                    double seconds = (DateTime.UtcNow - this.ctrlKeyDown.Value).TotalSeconds;
                    // Sanity Check so don't open if the user has paused for ages on the ctrl key
                    if (seconds >= 0 && seconds <= 60)
                    {
                        SwitcherDelay delay = Settings.getInstance().SwitcherDelay;

                        double fromButtonPress = double.MaxValue;
                        if (delay == SwitcherDelay.HalfSec) fromButtonPress = 0.5;
                        else if (delay == SwitcherDelay.ThreeQuartersSec) fromButtonPress = 0.75;
                        else if (delay == SwitcherDelay.OneSec) fromButtonPress = 1;
                        else if (delay == SwitcherDelay.OneHalfSecs) fromButtonPress = 1.5;

                        if (seconds >= fromButtonPress)
                        {
                            // MinValue makes later repeats of the same hold measure about two
                            // thousand years, failing the 60 s check, so one hold switches only
                            // once.
                            ctrlKeyDown = DateTime.MinValue;
                            e.Handled = true;
                            this.SwitcherModeNextWindow();
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Set by HandlesKeyDown and cleared on key-up or window state change; both true together
        /// is the AltTabOnly launch trigger.
        /// </summary>
        bool isAltPressed = false;
        bool isTabPressed = false;

        /// <summary>
        /// Clears the Alt or Tab flag when released while the picker is shown, then lets a Ctrl
        /// release complete a switcher-mode hold. The finally block resets the Ctrl timer on every
        /// key-up, so each Ctrl press is timed from scratch.
        /// </summary>
        private void listener_HandlesKeyUp(object sender, KeyEventArgsExt e)
        {
            try
            {
                bool isHidden = this.IsHidden();

                if (!isHidden)
                {
                    if (this.isAltPressed && (e.Key == Key.LeftAlt || e.Key == Key.RightAlt))
                    {
                        this.isAltPressed = false;
                    }
                    else if (this.isTabPressed && (e.Key == Key.Tab))
                    {
                        this.isTabPressed = false;
                    }
                }
                if (this.CheckIfCtrlAndSwitcherMode(e))
                {
                    return;
                }
            }
            finally
            {
                ctrlKeyDown = null;
            }
        }

        /// <summary>
        /// Acts on key release while the picker is shown and no child window, file dialog or title
        /// edit is open. Ctrl released without Alt toggles switcher mode, Delete runs a menu's
        /// delete item, and a tile key picks a menu item, launches on a short press or opens the
        /// menu on a long one. The finally block always clears press times and stops the long-hold
        /// poll.
        /// </summary>
        private void listener_KeyUp(object sender, KeyEventArgsExt e)
        {
            try
            {
                if (!this.IsHidden())
                {
                    if (this.switcherModeWindow == null && this.shutDownWindow == null && this.quickSnapWindow == null && this.winXWindow == null &&
                        this.quickSnapPickerWindow == null && this.settingsWindow == null && this.openDialog == null &&
                        !this.viewModel.IsEditingPageTitle)
                    {
                        if (!this.isAltPressed && (e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl))
                        {
                            var settings = Settings.getInstance();
                            // With the AltGr launch key, a Ctrl release within 1 s of showing the
                            // picker or pressing Alt is ignored; on Windows AltGr arrives together
                            // with a Ctrl key, which would otherwise toggle switcher mode.
                            if (settings.LaunchKey == LaunchKey.AltGr && Math.Abs((DateTime.UtcNow - lastOpenedAppOrAltKey).TotalSeconds) < 1)
                            {

                            }
                            else
                            {
                                this.ShowSwitcherModeWindow();
                            }
                        }
                        else
                        {
                            // Tile keys valid for the current layout, as supplied by Thumbs.
                            List<Key> fKeys = this.thumbs.FKeys;

                            if (e.Key == Key.Delete)
                            {

                                // Delete acts only on a tile whose open menu lists Delete; the one
                                // case handled is clearing a page's title, after which tiles are
                                // rebuilt.
                                Thumb thumb = this.thumbs.FirstOrDefault(t => t.IsMenuShowing && t.MenuItems.Any(mi => mi.FKey == e.Key));
                                if (thumb != null)
                                {
                                    MenuItemEx menuItem = thumb.MenuItems.FirstOrDefault(mi => mi.FKey == e.Key);
                                    switch (menuItem.MenuItemType)
                                    {
                                        case MenuItemType.ClearPageTitle:
                                            if (thumb.PageNumber != null)
                                            {
                                                Pages.ClearPageText((int)thumb.PageNumber, true, thumb.LettersPerPageNumber);
                                                this.RefreshTiles(true);
                                            }
                                            break;
                                    }
                                }
                            }
                            else if (fKeys.Contains(e.Key) && this.fKeyDownTime.ContainsKey(e.Key))
                            {
                                // A press time still set means the long hold hasn't fired yet, so
                                // this release decides between menu action, launch and menu.
                                DateTime fKeyDownTimePressed = this.fKeyDownTime[e.Key];
                                if (fKeyDownTimePressed != DateTime.MinValue)
                                {
                                    foreach (ThumbViewModel thumbViewModel in this.viewModel.ThumbsViewModels)
                                    {
                                        Thumb thumb = thumbViewModel.Model;
                                        if (thumb.FKey == e.Key)
                                        {   //Still in time to need to stop

                                            // Hold length decides: a release 0.1 s after the press
                                            // launches the tile, while 0.3 s or more opens its
                                            // menu.
                                            double delayInSeconds = (DateTime.UtcNow - fKeyDownTimePressed).TotalSeconds;

                                            // With any menu open, the key selects from a menu that
                                            // lists it: that menu is closed first, then its item
                                            // runs. A key listed in no open menu does nothing.
                                            if (this.thumbs.Any(t => t.IsMenuShowing))
                                            {
                                                //There is a menu showing
                                                Thumb menuThumb = this.thumbs.FirstOrDefault(t => t.IsMenuShowing && t.MenuItems.Any(mi => mi.FKey == e.Key));
                                                if (menuThumb != null && menuThumb.IsMenuShowing)
                                                {
                                                    menuThumb.ToggleMenu(this.viewModel.IsLauncherMode, true);

                                                    MenuItemEx menuItem = menuThumb.MenuItems.FirstOrDefault(mi => mi.FKey == e.Key);
                                                    if (menuItem != null)
                                                    {
                                                        switch (menuItem.MenuItemType)
                                                        {
                                                            // Starts a pin from the running window behind the
                                                            // pressed tile; when that produced a pending item,
                                                            // launcher mode is switched on so the user can pick
                                                            // its tile.
                                                            case MenuItemType.PinFromNormalMode:
                                                                this.viewModel.BeginPinThumb(thumbViewModel);
                                                                // If a thumb was pinned primed, then flip to Launch mode so can see which thumb has been pinned
                                                                if (this.viewModel.PendingLauncherItem != null)
                                                                    this.ToggleLauncherMode();
                                                                break;
                                                            case MenuItemType.PinFile:
                                                                // Queued on the dispatcher so the file dialog opens
                                                                // after this key-up handler and its finally block
                                                                // have finished.
                                                                this.Dispatcher.BeginInvoke(new Action(() => { this.SelectAFileToPin(menuThumb); }));
                                                                break;
                                                            case MenuItemType.MoveApp:
                                                                // Enters move mode for the menu's thumb; the next
                                                                // tile press places it.
                                                                this.viewModel.BeginMoveThumb(menuThumb);
                                                                break;
                                                            case MenuItemType.RemoveApp:
                                                                this.viewModel.RemoveAppFromLauncher(menuThumb);
                                                                break;
                                                            // Expand and Collapse set a lasting children state
                                                            // on the stored launcher item, found by RunLink, and
                                                            // rebuild tiles.
                                                            case MenuItemType.Expand:
                                                                if (menuThumb.LauncherItem != null)
                                                                {
                                                                    var li = LauncherItems.getInstance().All.FirstOrDefault(l => l.RunLink == menuThumb.LauncherItem.RunLink);
                                                                    if (li != null)
                                                                    {
                                                                        li.ChildrenState = Thumb.ChildThumbState.Expanded;
                                                                        this.RefreshTiles(true);
                                                                    }
                                                                }
                                                                break;
                                                            case MenuItemType.Collapse:
                                                                if (menuThumb.LauncherItem != null)
                                                                {
                                                                    var li = LauncherItems.getInstance().All.FirstOrDefault(l => l.RunLink == menuThumb.LauncherItem.RunLink);
                                                                    if (li != null)
                                                                    {
                                                                        li.ChildrenState = Thumb.ChildThumbState.Collapsed;
                                                                        this.RefreshTiles(true);
                                                                    }
                                                                }
                                                                break;
                                                            // Page tiles can be retitled only in launcher mode;
                                                            // launcher items start from their overridden title
                                                            // or, if that is empty, their name. The edit window
                                                            // opens non-modally while the picker hides, and
                                                            // Return, Escape or closing the window commits the
                                                            // text through FinishEditingPageTitle.
                                                            case MenuItemType.AddEditPageTitle:
                                                                if (menuThumb.PageNumber != null)
                                                                {
                                                                    if (viewModel.IsLauncherMode)
                                                                    {
                                                                        string pageText = Pages.GetPageText(menuThumb.PageNumber, menuThumb.LettersPerPageNumber);
                                                                        this.viewModel.BeginEditPageTitle(menuThumb, pageText);
                                                                        EditTitleWindow editTitleWindow = this.editTitleWindow = new EditTitleWindow() { Title = "Title", Text = pageText };
                                                                        this.HideTheApp();

                                                                        editTitleWindow.Closed += editTitleWindow_Closed;
                                                                        editTitleWindow.Show();
                                                                    }
                                                                }
                                                                else if (menuThumb.LauncherItem != null)
                                                                {
                                                                    string pageText = menuThumb.LauncherItem.OverriddenTitle;
                                                                    if (string.IsNullOrEmpty(pageText))
                                                                        pageText = menuThumb.LauncherItem.Name;

                                                                    this.viewModel.BeginEditPageTitle(menuThumb, pageText);
                                                                    EditTitleWindow editTitleWindow = this.editTitleWindow = new EditTitleWindow() { Title = "Title", Text = pageText };
                                                                    this.HideTheApp();

                                                                    editTitleWindow.Closed += editTitleWindow_Closed;
                                                                    editTitleWindow.Show();
                                                                }
                                                                break;
                                                        }
                                                    }

                                                }
                                            }
                                            else if (delayInSeconds < 0.3)
                                            {
                                                // Short press launches through the view found in the
                                                // current layout's list; a tile with no view does
                                                // nothing.
                                                ThumbView thumbView = this.FindViewFromThumbViewModel(thumbViewModel);
                                                if (thumbView != null)
                                                    thumbView.Launch();
                                            }
                                            else this.LongHoldOnFKey(thumb, true);

                                            // Only the first view model bound to the pressed key
                                            // is handled.
                                            break;
                                        }
                                    }
                                }
                                else
                                {
                                    // The long hold already fired for this key, so releasing it
                                    // only collapses its open menu unless the menu is fully
                                    // expanded.
                                    foreach (ThumbViewModel thumbViewModel in this.viewModel.ThumbsViewModels)
                                    {
                                        Thumb thumb = thumbViewModel.Model;
                                        if (thumb.FKey == e.Key && thumb.IsMenuShowing)
                                        {
                                            ThumbView thumbView = this.FindViewFromThumbViewModel(thumbViewModel);
                                            if (thumbView != null)
                                                thumbView.CollapseIfNotFullyExpanded();
                                        }
                                    }

                                }
                            }
                        }
                    }
                }

                // Alt and Tab flags are cleared on release whether or not the picker is shown.
                if (e.Key == Key.LeftAlt || e.Key == Key.RightAlt) this.isAltPressed = false;
                if (e.Key == Key.Tab) this.isTabPressed = false;
            }
            finally
            {
                // Ends every press-timing cycle; the next tile key-down starts afresh.
                this.fKeyDownTime.Clear();
                this.longHoldTimer.Stop();
            }
        }

        private void editTitleWindow_Closed(object sender, EventArgs e)
        {
            this.FinishEditingPageTitle();
        }

        /// <summary>
        /// Shows a modal file dialog and pins the chosen file straight to the given thumb's key.
        /// openDialog stays set while the dialog is up so key handling leaves keys alone, and
        /// finally clears it even if pinning throws. A cancelled dialog leaves FileName empty and
        /// nothing is pinned.
        /// </summary>
        private void SelectAFileToPin(Thumb thumb)
        {
            try
            {
                this.openDialog = new System.Windows.Forms.OpenFileDialog();
                this.openDialog.CheckFileExists = true;
                this.openDialog.Multiselect = false;
                this.openDialog.ShowReadOnly = true;
                this.openDialog.Title = "Select a file to pin";
                this.openDialog.ShowDialog();
                if (!String.IsNullOrEmpty(this.openDialog.FileName))
                {
                    string fileName = this.openDialog.FileName;
                    this.openDialog = null;

                    this.viewModel.BeginPinFile(fileName);

                    // BeginPinFile stores the file as the pending item; PickPendingLauncherItemKey
                    // then places it at this thumb's slot and clears the pending state.
                    this.PickPendingLauncherItemKey(thumb.FKey);
                }
            }
            finally
            {
                this.openDialog = null;
            }
        }




        /// <summary>
        /// True when this press is the configured launch trigger. AltTabOnly needs both the Alt and
        /// Tab flags, which HandlesKeyDown sets before calling; every other setting maps to one
        /// specific key.
        /// </summary>
        private bool IsTryingToLaunchApp(KeyEventArgsExt e)
        {
            LaunchKey lk = Settings.getInstance().LaunchKey;
            return (
                      (this.isAltPressed && this.isTabPressed && lk == LaunchKey.AltTabOnly) ||
                      (e.Key == Key.RightAlt && lk == LaunchKey.AltGr) ||
                      (e.Key == Key.Oem8 && lk == LaunchKey.Apostrophe) ||
                      (e.Key == Key.Pause && lk == LaunchKey.PauseBreak) ||
                      (e.Key == Key.Oem3 && lk == LaunchKey.Tilda)
                      || (e.Key == Key.PrintScreen && lk == LaunchKey.PrtSc)

                      || (e.Key == Key.Scroll && lk == LaunchKey.ScrollLock)
            );
        }

        /// <summary>
        /// Escape is the only close key.
        /// </summary>
        private bool IsTryingToCloseApp(KeyEventArgsExt e)
        {
            if (e.Key == Key.Escape)
                return true;
            else
                return false;
        }
        /// <summary>
        /// First stage of key handling: updates modifier flags and the switcher-mode Ctrl timer,
        /// then decides whether the key is marked handled. Checks run in the same priority as
        /// listener_KeyDown: launch trigger, close key, open child windows, file dialog, title
        /// edit, then the picker's own keys.
        /// </summary>
        private void listener_HandlesKeyDown(object sender, KeyEventArgsExt e)
        {
            // Alt also stamps the time used by the AltGr check on Ctrl release.
            if (e.Key == Key.LeftAlt || e.Key == Key.RightAlt)
            {
                this.isAltPressed = true;
                lastOpenedAppOrAltKey = DateTime.UtcNow;
            }
            if (e.Key == Key.Tab) this.isTabPressed = true;

            Debug.WriteLine("Key = " + e.Key.ToString());

            // The first Ctrl down starts the timer; repeats while it is held test the elapsed
            // time, so a long enough hold fires during the hold itself. Any other key clears the
            // timer, so Ctrl pressed in a chord such as Ctrl+C doesn't count.
            if ((e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl) && SwitcherModeState.Instance.IsSwitcherMode &&
                    this.IsHidden())
            {
                if (this.ctrlKeyDown != null)
                {

                    Debug.WriteLine("Date Time = " + this.ctrlKeyDown.ToString());

                    if (this.CheckIfCtrlAndSwitcherMode(e))
                    {
                        return;
                    }
                }
                else
                {
                    this.ctrlKeyDown = DateTime.UtcNow;

                    Debug.WriteLine("Date Time (NEW) = " + this.ctrlKeyDown.ToString());

                }
            }
            else { this.ctrlKeyDown = null; }

            // The launch trigger while hidden is claimed as handled; listener_KeyDown then shows
            // the picker.
            if ((this.IsTryingToLaunchApp(e) && this.IsHidden()))
            {
                e.Handled = true;
            }
            else if (this.IsTryingToCloseApp(e) && !this.IsHidden())
            {
                // Escape is left unhandled while the file dialog is open so the dialog can close
                // itself.
                if (this.openDialog != null)
                    e.Handled = false;
                else
                    e.Handled = true;

            }
            else if (this.shutDownWindow != null)
            {
                // Each open child window claims only keys its CanLaunch or SupportedKeys check
                // accepts.
                if (this.shutDownWindow.CanLaunch(e.Key)) e.Handled = true;
            }
            else if (this.quickSnapWindow != null)
            {
                if (this.quickSnapWindow.CanLaunch(e.Key)) e.Handled = true;
            }
            else if (this.winXWindow != null)
            {
                if (this.winXWindow.CanLaunch(e.Key)) e.Handled = true;
            }
            else if (this.quickSnapPickerWindow != null)
            {
                if (this.quickSnapPickerWindow.CanLaunch(e.Key)) e.Handled = true;
            }
            else if (this.settingsWindow != null)
            {
                if (SettingsWindow.SupportedKeys(e.Key)) e.Handled = true;
            }
            else if (this.switcherModeWindow != null)
            {
                if (this.switcherModeWindow.SupportedKeys(e.Key)) e.Handled = true;
            }
            else if (this.openDialog != null)
            {
                // With the file dialog open every key passes through and nothing else is checked.
                e.Handled = false;
                return;
            }
            else if (this.viewModel.IsEditingPageTitle)
            {
                // While a title is being edited only Return and Escape are claimed; other keys
                // reach the edit window.
                if (e.Key == Key.Escape || e.Key == Key.Return)
                    e.Handled = true;
                else
                    e.Handled = false;
            }
            else if (!this.IsHidden())
            {
                // When the picker is shown it claims its control keys, the quick-snap and WinX
                // keys for the layout, and tile keys some tile is bound to. Because && binds
                // tighter than ||, the last clause claims an F-key only when a tile actually has
                // it.
                if (e.Key == Key.Space || e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl || e.Key == Key.Tab ||
                    e.Key == Key.LeftAlt || e.Key == Key.RightAlt || e.Key == Key.Insert || e.Key == Key.Back || e.Key == Key.Delete ||
                    QuickSnapWindow.SupportedKeys(e.Key, Settings.getInstance().TilePerRow) || WinXWindow.SupportedKeys(e.Key, Settings.getInstance().TilePerRow) ||
                    (this.thumbs.FKeys.Contains(e.Key) || e.Key == Key.Delete) && this.viewModel.ThumbsViewModels.Any(t => t.Model.FKey == e.Key))
                {
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Second stage of key handling: shows the picker for the launch trigger, handles Escape,
        /// then sends the key to the first open child window or, when none is open, to the picker's
        /// own actions.
        /// </summary>
        private void listener_KeyDown(object sender, KeyEventArgsExt e)
        {
            Settings settings = Settings.getInstance();
            LaunchKey launchKey = settings.LaunchKey;

            bool isHidden = this.IsHidden();
            // Launch trigger while hidden: show the picker and stop.
            if ((this.IsTryingToLaunchApp(e) && isHidden))
            {
                // Go Full Screen
                if (isHidden) this.ShowTheApp(e);
                return;
            }
            else if (this.IsTryingToCloseApp(e))
            {
                // Escape while hidden only ends a title edit, which runs with the picker hidden.
                if (this.IsHidden())
                {
                    if (this.viewModel.IsEditingPageTitle && e.Key == Key.Escape)
                    {
                        this.FinishEditingPageTitle();
                    }
                    return;
                }

                // Escape closes or cancels the first open child window; quick snap and the
                // switcher window receive it as a launch key instead of being closed directly.
                if (this.shutDownWindow != null)
                {
                    this.shutDownWindow.Close();
                    return;

                }
                else if (this.quickSnapWindow != null)
                {
                    this.quickSnapWindow.Launching(Key.Escape);
                    return;
                }
                else if (this.winXWindow != null)
                {
                    this.winXWindow.Close();
                    return;
                }
                else if (this.settingsWindow != null)
                {
                    // Escape saves settings as it closes them.
                    this.settingsWindow.SaveAndExit();
                    return;
                }
                else if (this.switcherModeWindow != null)
                {
                    this.switcherModeWindow.Launching(Key.Escape);
                    return;
                }
                else if (this.openDialog != null)
                {
                    return;
                }
                else if (this.viewModel.IsEditingPageTitle && e.Key == Key.Escape)
                {
                    // Title edit with the picker shown: Escape commits the edit.
                    this.FinishEditingPageTitle();
                }
                else if (this.thumbs.Any(t => t.IsMenuShowing))
                {
                    // Escape closes every open tile menu before it ever leaves the page.
                    foreach (Thumb thumb in this.thumbs.Where(t => t.IsMenuShowing))
                    {
                        thumb.ToggleMenu(this.viewModel.IsLauncherMode, false);
                    }
                }
                else
                {
                    // With no menu open, Escape steps back one page, or closes the picker from the
                    // first page. The branches here that don't return fall through to the dispatch
                    // below with Escape as the key.
                    if (this.thumbs.Group == 0) GlobalEvents.ClosePickerNow();
                    else this.thumbs.MovePrevious();
                }
            }

            // Routes the key to the first open child window, in the same order as HandlesKeyDown.
            if (this.shutDownWindow != null)
            {
                this.shutDownWindow.Launching(e.Key);
            }
            else if (this.quickSnapWindow != null)
            {
                this.quickSnapWindow.Launching(e.Key);
            }
            else if (this.winXWindow != null)
            {
                this.winXWindow.Launching(e.Key);
            }
            else if (this.quickSnapPickerWindow != null)
            {
                this.quickSnapPickerWindow.Launching(e.Key);
            }
            else if (this.settingsWindow != null)
            {
                this.settingsWindow.Launching(e.Key);
            }
            else if (this.switcherModeWindow != null)
            {
                this.switcherModeWindow.Launching(e.Key);
            }
            else
            {
                if (this.openDialog != null)
                {
                    return;
                }
                else if (this.viewModel.IsEditingPageTitle)
                {
                    // Return commits a title edit.
                    if (e.Key == Key.Return)
                    {
                        this.FinishEditingPageTitle();
                    }
                }
                else if (!this.IsHidden())
                {
                    // Tab moves the highlight and the page follows it: the page is the highlighted
                    // index divided by tiles per page, so index 13 with 12 per page shows Group 1.
                    if (e.Key == Key.Tab)
                    {
                        double numberOfKeysInGroup = this.CalculateNumberOfKeysInGroup;
                        this.viewModel.ThumbsViewModels.HighlightNext(numberOfKeysInGroup);
                        ThumbViewModel viewModel = this.viewModel.ThumbsViewModels.HighlightedThumbViewModel;
                        if (viewModel != null)
                        {
                            int group = (int)(this.viewModel.ThumbsViewModels.IndexOf(viewModel) / numberOfKeysInGroup);
                            thumbs.Group = group;
                        }
                    }
                    else if ((e.Key == Key.LeftAlt || e.Key == Key.RightAlt && launchKey != LaunchKey.AltGr))
                    {
                        // Alt launches the highlighted tile. Since && binds tighter than ||,
                        // LeftAlt always does this but RightAlt only when it isn't the AltGr
                        // launch key.
                        ThumbViewModel viewModel = this.viewModel.ThumbsViewModels.HighlightedThumbViewModel;
                        if (viewModel != null)
                        {
                            ThumbView thumbView = this.FindViewFromThumbViewModel(viewModel);
                            if (thumbView != null)
                                thumbView.Launch();
                        }
                    }
                    else if (e.Key == Key.Insert)
                    {
                        // Insert opens settings and Backspace opens shutdown options.
                        this.ShowSettings();
                    }
                    else if (e.Key == Key.Back)
                    {
                        this.ShowShutdownWindow();
                    }
                    else if (QuickSnapWindow.SupportedKeys(e.Key, Settings.getInstance().TilePerRow))
                    {
                        // Quick-snap key: after ShowQuickSnap returns, the key is translated to
                        // the F-key of the matching option and passed on only if quickSnapWindow
                        // is still set. Both letter rows map to F1 to F7, since
                        // UpdateQuickSnapKeys uses Z to M for Tiles48 and Q to U otherwise; comma,
                        // period, Oem2 and Shift map to F9, F10, F12 and F11, the keys set for
                        // left monitor, right monitor, minimise and maximise. For example C
                        // becomes F3.
                        this.ShowQuickSnap(e.Key);
                        Key quickSnapKey = e.Key;
                        switch (quickSnapKey)
                        {
                            case Key.Q:
                            case Key.Z:
                                quickSnapKey = Key.F1; break;
                            case Key.W:
                            case Key.X:
                                quickSnapKey = Key.F2; break;
                            case Key.E:
                            case Key.C:
                                quickSnapKey = Key.F3; break;
                            case Key.R:
                            case Key.V:
                                quickSnapKey = Key.F4; break;
                            case Key.T:
                            case Key.B:
                                quickSnapKey = Key.F5; break;
                            case Key.Y:
                            case Key.N:
                                quickSnapKey = Key.F6; break;
                            case Key.U:
                            case Key.M:
                                quickSnapKey = Key.F7; break;
                            case Key.OemComma:
                                quickSnapKey = Key.F9; break;
                            case Key.OemPeriod:
                                quickSnapKey = Key.F10; break;
                            case Key.Oem2:
                                quickSnapKey = Key.F12; break;
                            case Key.RightShift:
                            case Key.LeftShift:
                                quickSnapKey = Key.F11; break;
                        }

                        if (this.quickSnapWindow != null)
                        {
                            this.quickSnapWindow.Launching(quickSnapKey);
                        }
                    }

                    else if (WinXWindow.SupportedKeys(e.Key, Settings.getInstance().TilePerRow))
                    {
                        // WinX keys launch their tool directly without opening the WinX window.
                        WinXWindow.LaunchExternally(e.Key);
                    }
                    else if (e.Key == Key.Space)
                    {
                        // Space toggles between normal and launcher mode.
                        this.ToggleLauncherMode();
                    }
                    else if (e.Key == Key.RightAlt && launchKey == LaunchKey.AltGr ||
                        e.Key == Key.Oem8 && (launchKey == LaunchKey.Apostrophe || launchKey == LaunchKey.AltTabOnly) ||
                        e.Key == Key.Pause && launchKey == LaunchKey.PauseBreak ||
                        e.Key == Key.Oem3 && launchKey == LaunchKey.Tilda ||
                        e.Key == Key.PrintScreen && launchKey == LaunchKey.PrtSc ||
                        e.Key == Key.Scroll && launchKey == LaunchKey.ScrollLock)
                    {
                        // Pressing the launch key again while shown toggles page numbers. Oem8
                        // counts here for both Apostrophe and AltTabOnly, whereas
                        // IsTryingToLaunchApp ties it only to Apostrophe.
                        this.TogglePageNumbers();
                    }
                    else
                    {
                        // Tile key down: the first press records its time and starts the 20 ms
                        // poll; auto-repeat presses check the hold and, at 0.3 s or more, mark the
                        // key with MinValue and open the menu, so the key-up that follows won't
                        // launch.
                        List<Key> fKeys = this.thumbs.FKeys;
                        if (fKeys.Contains(e.Key))
                        {
                            foreach (ThumbViewModel thumbViewModel in this.viewModel.ThumbsViewModels)
                            {
                                Thumb thumb = thumbViewModel.Model;
                                if (thumb.FKey == e.Key)
                                {
                                    if (this.fKeyDownTime.ContainsKey(thumb.FKey))
                                    {
                                        DateTime fKeyDownTimeSet = this.fKeyDownTime[thumb.FKey];
                                        if (fKeyDownTimeSet != DateTime.MinValue)
                                        {   //Still in time to need to stop

                                            double delayInSeconds = (DateTime.UtcNow - fKeyDownTimeSet).TotalSeconds;
                                            if (delayInSeconds >= 0.3)
                                            {
                                                this.fKeyDownTime[thumb.FKey] = DateTime.MinValue;
                                                this.LongHoldOnFKey(thumb);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        this.fKeyDownTime[thumb.FKey] = DateTime.UtcNow;
                                        this.longHoldTimer.Start();
                                    }

                                    break;
                                }
                            }
                        }

                    }
                }
            }
        }

        /// <summary>
        /// A menu key from a tile view is replayed as a down and an immediate up through the same
        /// handlers; with no gap between them, a tile key counts as a short press.
        /// </summary>
        private void thumbView_MenuKeyPressed(object sender, EventArgs<Key> e)
        {
            KeyEventArgsExt arg = new KeyEventArgsExt(e.Value);
            listener_KeyDown(null, arg);
            listener_KeyUp(null, arg);

        }

        /// <summary>
        /// Catches a long hold between auto-repeats: with exactly one tile key down and not yet
        /// acted on, 0.3 s or more stops the poll, marks the key with MinValue and opens the menu
        /// of the tile bound to it. With zero or several keys down it does nothing.
        /// </summary>
        private void longHoldTimer_Tick(object sender, EventArgs e)
        {
            if (this.fKeyDownTime == null || this.fKeyDownTime.Count != 1) return;
            var item = this.fKeyDownTime.First();

            DateTime fKeyDownTimeSet = item.Value;
            if (fKeyDownTimeSet != DateTime.MinValue)
            {   //Still in time to need to stop

                double delayInSeconds = (DateTime.UtcNow - fKeyDownTimeSet).TotalSeconds;
                if (delayInSeconds >= 0.3)
                {
                    this.longHoldTimer.Stop();
                    this.fKeyDownTime[item.Key] = DateTime.MinValue;
                    ThumbViewModel vm = this.viewModel.ThumbsViewModels.FirstOrDefault(m => m.Model.FKey == item.Key);
                    if (vm != null)
                    {
                        this.LongHoldOnFKey(vm.Model);
                    }
                }
            }
        }
        /// <summary>
        /// Shows or hides a tile's menu, closing any other open menu first. With check set it does
        /// nothing while any menu is open. In launcher mode an empty tile, one with no launcher
        /// item and no page number, opens the file picker instead.
        /// </summary>
        private void LongHoldOnFKey(Thumb thumb, bool check = true)
        {
            if (check && this.thumbs.Any(t => t.IsMenuShowing)) return;
            if (Settings.getInstance().IsLaunchMode)
            {
                if (thumb.LauncherItem == null && thumb.PageNumber == null)
                {
                    this.PressEmptyTileInLauncherMode(thumb);
                    return;
                }
            }
            // If this thumb's own menu is open it is simply toggled closed; otherwise the other
            // open menus are closed and this one is toggled open.
            var thumbs = this.thumbs.Where(t => t.IsMenuShowing).ToList();
            if (thumbs.Contains(thumb))
            {
                thumb.ToggleMenu(this.viewModel.IsLauncherMode, false);
            }
            else
            {
                foreach (Thumb t in thumbs)
                    t.ToggleMenu(this.viewModel.IsLauncherMode, false);
                thumb.ToggleMenu(this.viewModel.IsLauncherMode, false);
            }
        }


        /// <summary>
        /// Right-clicking a tile opens its menu even when another tile's menu is open, and the
        /// click is marked handled.
        /// </summary>
        protected override void OnMouseRightButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseRightButtonDown(e);
            if (e.Source is ThumbView)
            {
                ThumbView thumbView = (ThumbView)e.Source;
                if (thumbView != null && thumbView.ViewModel != null && thumbView.ViewModel.Model != null)
                {
                    this.LongHoldOnFKey(thumbView.ViewModel.Model, false);
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Any request to close the picker hides the window.
        /// </summary>
        private void globalEvents_ClosePicker(object sender, EventArgs<ThumbView> e)
        {
            this.HideTheApp();
        }

        /// <summary>
        /// Second animation stage: fades the window from 1 to 0.5 over 0.2 s. FillBehavior.Stop
        /// returns opacity to its base value when done, and step2Animation_Completed then hides the
        /// app.
        /// </summary>
        private void step1Animation_Completed(object sender, EventArgs e)
        {
            DoubleAnimation fadeOut = new DoubleAnimation()
            {
                From = 1,
                To = 0.5,
                Duration = TimeSpan.FromSeconds(0.2),
                FillBehavior = FillBehavior.Stop
            };

            fadeOut.Completed += this.step2Animation_Completed;
            this.BeginAnimation(MainWindow.OpacityProperty, fadeOut);
        }

        /// <summary>
        /// Final stage: hides the window, resets window and tile opacities to 1, and clears and
        /// collapses the animateOut image.
        /// </summary>
        private void step2Animation_Completed(object sender, EventArgs e)
        {
            this.HideTheApp();

            this.Opacity = 1;
            foreach (ThumbView t in this.tabletThumbViews) t.Opacity = 1;
            foreach (ThumbView t in this.desktopThumbViews) t.Opacity = 1;

            this.animateOut.Source = IntPtr.Zero;
            this.animateOut.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Minimises the picker, sends it to the taskbar or tray, stops title refresh, cancels any
        /// pending pin or move, and collapses launcher items that were expanded only temporarily.
        /// </summary>
        public void HideTheApp()
        {
            this.WindowState = WindowState.Minimized;

            TaskBarOrSysTray();

            this.timer.Stop();
            this.viewModel.BeginPinThumb(null);
            this.viewModel.BeginMoveThumb(null);
            foreach (LauncherItem item in LauncherItems.getInstance().All)
            {
                if (item.ChildrenState == Thumb.ChildThumbState.TempExpanded)
                    item.ChildrenState = Thumb.ChildThumbState.Collapsed;
            }
        }

        /// <summary>
        /// Follows the MinimiseOption setting: the tray option removes the taskbar button, shows
        /// the tray icon and collapses the window; any other value keeps a taskbar button and hides
        /// the icon.
        /// </summary>
        public void TaskBarOrSysTray()
        {
            Settings settings = Settings.getInstance();
            if (settings.MinimiseOption == MinimiseOption.SystemTray)
            {
                ShowInTaskbar = false;
                this.taskBarIcon.Visibility = Visibility.Visible;
                this.Visibility = Visibility.Collapsed;
            }
            else
            {
                ShowInTaskbar = true;
                this.taskBarIcon.Visibility = Visibility.Collapsed;
                this.Visibility = Visibility.Visible;
            }

        }

        private void ShowTheApp(KeyEventArgsExt e)
        {
            ShowTheApp();
        }

        /// <summary>
        /// Maximises the picker after collapsing temporary expansions, allows reordering for the
        /// next refresh, restarts the title timer and stamps the open time for the AltGr Ctrl
        /// check. Visibility is set back because tray mode collapses the window.
        /// </summary>
        public void ShowTheApp()
        {
            foreach (LauncherItem item in LauncherItems.getInstance().All)
            {
                if (item.ChildrenState == Thumb.ChildThumbState.TempExpanded)
                    item.ChildrenState = Thumb.ChildThumbState.Collapsed;
            }

            this.allowToReorder = true;
            this.WindowState = WindowState.Maximized;
            this.timer.Start();
            lastOpenedAppOrAltKey = DateTime.UtcNow;
            this.Visibility = Visibility.Visible;

        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
        }
        #endregion

        /// <summary>
        /// Every five seconds while shown: refresh tile titles and the maximise option's state.
        /// </summary>
        private void timer_Tick(object sender, EventArgs e)
        {
            this.thumbs.RefreshTitles();
            this.viewModel.UpdateMaximise();
        }

        /// <summary>
        /// Quick-snap or monitor command from the view model: opens quick snap, then translates the
        /// key to its F-key with the same table as listener_KeyDown and passes it on only if the
        /// window is still set afterwards.
        /// </summary>
        private void viewModel_MoveToMonitorEvent(object sender, EventArgs<Key> e)
        {
            Key key = e.Value;
            if (QuickSnapWindow.SupportedKeys(key, Settings.getInstance().TilePerRow))
            {
                this.ShowQuickSnap(key);
                switch (key)
                {
                    case Key.Q:
                    case Key.Z:
                        key = Key.F1; break;
                    case Key.W:
                    case Key.X:
                        key = Key.F2; break;
                    case Key.E:
                    case Key.C:
                        key = Key.F3; break;
                    case Key.R:
                    case Key.V:
                        key = Key.F4; break;
                    case Key.T:
                    case Key.B:
                        key = Key.F5; break;
                    case Key.Y:
                    case Key.N:
                        key = Key.F6; break;
                    case Key.U:
                    case Key.M:
                        key = Key.F7; break;
                    case Key.OemComma:
                        key = Key.F9; break;
                    case Key.OemPeriod:
                        key = Key.F10; break;
                    case Key.Oem2:
                        key = Key.F12; break;
                    case Key.RightShift:
                    case Key.LeftShift:
                        key = Key.F11; break;
                }

                if (this.quickSnapWindow != null)
                {
                    this.quickSnapWindow.Launching(key);
                }
            }
        }

        #region The View Model

        /// <summary>
        /// Binding source for the window: exposes the current page's 48 tile slots, page number and
        /// title text, launcher and switcher mode flags, prompt texts for pin and move, and the
        /// quick-snap and power-user items.
        /// </summary>
        class ViewModel : NotifyPropertyChangedBase
        {
            /// <summary>
            /// Same Thumbs instance as the window's; its Group decides which slice the
            /// ThumbViewModelN properties show.
            /// </summary>
            Thumbs thumbs;

            private double advancedItemWidth = 55;

            public double AdvancedItemWidth
            {
                get => advancedItemWidth;
                set
                {
                    if (advancedItemWidth != value)
                    {
                        advancedItemWidth = value;
                        OnPropertyChanged(nameof(AdvancedItemWidth));
                    }
                }
            }

            private double maxTextWidth = 300;
            /// <summary>
            /// Width limit for tile text, kept equal to the text container's width by the window.
            /// </summary>
            public double MaxTextWidth { get => maxTextWidth; set { if (maxTextWidth != value) { maxTextWidth = value; OnPropertyChanged(nameof(MaxTextWidth)); } } }

            public ThumbsViewModel ThumbsViewModels { get; private set; }

            public QuickSnapWindowViewModel QuickSnapWindowViewModel { get; private set; }
            public RelayCommand<QuickSnapTextItem> MoveToMonitorCommand { get; private set; }

            public RelayCommand<QuickSnapItem> QuickSnapCommand { get; private set; }
            public RelayCommand<QuickSnapTextItem> PowerUserCommand { get; private set; }

            /// <summary>
            /// Item waiting for a tile key to pin it; non-null turns on the pin prompt.
            /// </summary>
            public LauncherItem PendingLauncherItem { get; private set; }

            /// <summary>
            /// Existing launcher item being moved; non-null turns on the move prompt.
            /// </summary>
            public LauncherItem MoveLauncherItem { get; private set; }

            /// <summary>
            /// Slot properties for the current page: slot n maps to ThumbsViewModels[Group × tiles
            /// per page + n − 1], or null past the end of the list.
            /// </summary>
            public ThumbViewModel ThumbViewModel1 => GetThumbViewModel(0);
            public ThumbViewModel ThumbViewModel2 => GetThumbViewModel(1);
            public ThumbViewModel ThumbViewModel3 => GetThumbViewModel(2);
            public ThumbViewModel ThumbViewModel4 => GetThumbViewModel(3);
            public ThumbViewModel ThumbViewModel5 => GetThumbViewModel(4);
            public ThumbViewModel ThumbViewModel6 => GetThumbViewModel(5);
            public ThumbViewModel ThumbViewModel7 => GetThumbViewModel(6);
            public ThumbViewModel ThumbViewModel8 => GetThumbViewModel(7);
            public ThumbViewModel ThumbViewModel9 => GetThumbViewModel(8);
            public ThumbViewModel ThumbViewModel10 => GetThumbViewModel(9);
            public ThumbViewModel ThumbViewModel11 => GetThumbViewModel(10);
            public ThumbViewModel ThumbViewModel12 => GetThumbViewModel(11);

            public ThumbViewModel ThumbViewModel13 => GetThumbViewModel(12);
            public ThumbViewModel ThumbViewModel14 => GetThumbViewModel(13);
            public ThumbViewModel ThumbViewModel15 => GetThumbViewModel(14);
            public ThumbViewModel ThumbViewModel16 => GetThumbViewModel(15);
            public ThumbViewModel ThumbViewModel17 => GetThumbViewModel(16);
            public ThumbViewModel ThumbViewModel18 => GetThumbViewModel(17);
            public ThumbViewModel ThumbViewModel19 => GetThumbViewModel(18);
            public ThumbViewModel ThumbViewModel20 => GetThumbViewModel(19);
            public ThumbViewModel ThumbViewModel21 => GetThumbViewModel(20);
            public ThumbViewModel ThumbViewModel22 => GetThumbViewModel(21);
            public ThumbViewModel ThumbViewModel23 => GetThumbViewModel(22);
            public ThumbViewModel ThumbViewModel24 => GetThumbViewModel(23);
            public ThumbViewModel ThumbViewModel25 => GetThumbViewModel(24);
            public ThumbViewModel ThumbViewModel26 => GetThumbViewModel(25);
            public ThumbViewModel ThumbViewModel27 => GetThumbViewModel(26);
            public ThumbViewModel ThumbViewModel28 => GetThumbViewModel(27);
            public ThumbViewModel ThumbViewModel29 => GetThumbViewModel(28);
            public ThumbViewModel ThumbViewModel30 => GetThumbViewModel(29);
            public ThumbViewModel ThumbViewModel31 => GetThumbViewModel(30);
            public ThumbViewModel ThumbViewModel32 => GetThumbViewModel(31);
            public ThumbViewModel ThumbViewModel33 => GetThumbViewModel(32);
            public ThumbViewModel ThumbViewModel34 => GetThumbViewModel(33);
            public ThumbViewModel ThumbViewModel35 => GetThumbViewModel(34);
            public ThumbViewModel ThumbViewModel36 => GetThumbViewModel(35);
            public ThumbViewModel ThumbViewModel37 => GetThumbViewModel(36);
            public ThumbViewModel ThumbViewModel38 => GetThumbViewModel(37);
            public ThumbViewModel ThumbViewModel39 => GetThumbViewModel(38);
            public ThumbViewModel ThumbViewModel40 => GetThumbViewModel(39);
            public ThumbViewModel ThumbViewModel41 => GetThumbViewModel(40);
            public ThumbViewModel ThumbViewModel42 => GetThumbViewModel(41);
            public ThumbViewModel ThumbViewModel43 => GetThumbViewModel(42);
            public ThumbViewModel ThumbViewModel44 => GetThumbViewModel(43);
            public ThumbViewModel ThumbViewModel45 => GetThumbViewModel(44);
            public ThumbViewModel ThumbViewModel46 => GetThumbViewModel(45);
            public ThumbViewModel ThumbViewModel47 => GetThumbViewModel(46);
            public ThumbViewModel ThumbViewModel48 => GetThumbViewModel(47);

            /// <summary>
            /// Raised with a quick-snap key by the move-to-monitor and quick-snap commands; the
            /// window handles it in viewModel_MoveToMonitorEvent.
            /// </summary>
            public event EventHandlerT<Key> MoveToMonitorEvent;

            public QuickSnapTextItem PowerUserTaskManager { get; private set; }
            public QuickSnapTextItem PowerUserPowerOptions { get; private set; }
            public QuickSnapTextItem PowerUserEventViewer { get; private set; }
            public QuickSnapTextItem PowerUserSystem { get; private set; }
            public QuickSnapTextItem PowerUserDeviceManager { get; private set; }
            public QuickSnapTextItem PowerUserNetworkConnections { get; private set; }
            public QuickSnapTextItem PowerUserDiskManagement { get; private set; }
            public QuickSnapTextItem PowerUserComputerManagement { get; private set; }
            public QuickSnapTextItem PowerUserCommandPrompt { get; private set; }
            public QuickSnapTextItem PowerUserControlPanel { get; private set; }
            public QuickSnapTextItem PowerUserProgramsAndFeatures { get; private set; }
            public QuickSnapTextItem PowerUserCommandPromptAdmin { get; private set; }
            public QuickSnapTextItem PowerUserSearch { get; private set; }
            public QuickSnapTextItem PowerUserRun { get; private set; }
            public QuickSnapTextItem PowerUserFileExplorer { get; private set; }

            /// <summary>
            /// Page label: in the 48-tile layout just the 1-based page, so Group 2 gives "3".
            /// Otherwise pages come in sets of four lettered a to d: Group 0 gives "1a", Group 2
            /// gives "1c", Group 3 gives "1d" and Group 4 gives "2a".
            /// </summary>
            public string PageNumberText
            {
                get
                {
                    int Pagenumber = this.thumbs.Group + 1;
                    if (IsDesktopMode)
                    {

                        return String.Format("{0}", Pagenumber);
                    }
                    else
                    {
                        int pageInGroup = Pagenumber % 4;
                        string pageLetter = "a";
                        if (pageInGroup == 1)
                            pageLetter = "a";
                        else if (pageInGroup == 2)
                            pageLetter = "b";
                        else if (pageInGroup == 3)
                            pageLetter = "c";
                        else
                            pageLetter = "d";

                        Pagenumber = (int)Math.Floor((this.thumbs.Group) / 4d) + 1;
                        return String.Format("{0}{1}", Pagenumber, pageLetter); 
                    }
                }
            }
            /// <summary>
            /// Stored title for the current page, read with one letter per page in the 48-tile
            /// layout and four otherwise; empty outside launcher mode.
            /// </summary>
            public string PageTitleText
            {
                get
                {
                    int Pagenumber = this.thumbs.Group + 1;
                    int numberOfLetters = 1;
                    if (!IsDesktopMode)
                    {
                        numberOfLetters = 4;
                    }
                    if (IsLauncherMode)
                        return Pages.GetPageText(Pagenumber, numberOfLetters);
                    else return "";
                }
            }

            string pageTitle;
            /// <summary>
            /// Index into the flat list: Group 1, slot 0 in the 48-tile layout is item 48.
            /// Out-of-range indexes and any exception give null.
            /// </summary>
            public ThumbViewModel GetThumbViewModel(int index)
            {
                try
                {
                    // Agrees with CalculateNumberOfKeysInGroup: 12 for Tiles4, 48 otherwise.
                    int noOfThumbsInAGroup = Settings.getInstance().TilePerRow == TilePerRow.Tiles4 ? 12 : 48;
                    if (this.thumbs.Group * noOfThumbsInAGroup + index < this.ThumbsViewModels.Count)
                        return this.ThumbsViewModels[this.thumbs.Group * noOfThumbsInAGroup + index];
                    else return null;
                }
                catch (Exception)
                {
                    return null;
                }
            }

            /// <summary>
            /// Creates the tile view models, sets the fixed monitor and maximise/minimise keys and
            /// the layout-dependent snap keys, builds the power-user items with their letter keys,
            /// and subscribes to settings, switcher-mode, group, collection and global-state
            /// changes.
            /// </summary>
            public ViewModel(Thumbs thumbs)
            {
                this.thumbs = thumbs;

                this.IsShowPageNumbers = false;

                this.ThumbsViewModels = new ThumbsViewModel(thumbs);

                this.QuickSnapWindowViewModel = new QuickSnapWindowViewModel(true);
                // Monitor moves and maximise/minimise keep the same keys in every layout.
                this.QuickSnapWindowViewModel.ItemLeftMonitor.Title = "Left Monitor";
                this.QuickSnapWindowViewModel.ItemLeftMonitor.SetKey(Key.OemComma);
                this.QuickSnapWindowViewModel.ItemRightMonitor.SetKey(Key.OemPeriod);
                this.QuickSnapWindowViewModel.ItemRightMonitor.Title = "Right Monitor";
                this.QuickSnapWindowViewModel.ItemMaximise.SetKey(Key.RightShift);
                this.QuickSnapWindowViewModel.ItemMinimise.SetKey(Key.Oem2);

                this.UpdateQuickSnapKeys();

                Settings settings = Settings.getInstance();
                settings.Changed += new EventHandler(this.settings_Changed);


                this.MoveToMonitorCommand = new RelayCommand<QuickSnapTextItem>(item => this.MoveToMonitor(item));
                this.QuickSnapCommand = new RelayCommand<QuickSnapItem>(item => this.QuickSnap(item));
                this.PowerUserCommand = new RelayCommand<QuickSnapTextItem>(item => this.PowerUser(item));
                // Power-user items use A to L on the home row and Z to N on the bottom row;
                // PowerUser launches an item only when WinXWindow.SupportedKeys accepts its
                // letter.
                this.PowerUserProgramsAndFeatures = new QuickSnapTextItem("Programs\r\nand Features", Key.A);
                this.PowerUserPowerOptions = new QuickSnapTextItem("Power\r\nOptions", Key.S);
                this.PowerUserEventViewer = new QuickSnapTextItem("Event\r\nViewer", Key.D);
                this.PowerUserSystem = new QuickSnapTextItem("System", Key.F);
                this.PowerUserDeviceManager = new QuickSnapTextItem("Device\r\nManager", Key.G);
                this.PowerUserNetworkConnections = new QuickSnapTextItem("Network\r\nConnections", Key.H);
                this.PowerUserDiskManagement = new QuickSnapTextItem("Disk\r\nManager", Key.J);
                this.PowerUserComputerManagement = new QuickSnapTextItem("Computer\r\nManager", Key.K);
                this.PowerUserCommandPrompt = new QuickSnapTextItem("Command\r\nPrompt", Key.L);

                this.PowerUserCommandPromptAdmin = new QuickSnapTextItem("Command\r\nPrompt\r\n(admin)", Key.Z);
                this.PowerUserTaskManager = new QuickSnapTextItem("Task\r\nManager", Key.X);
                this.PowerUserControlPanel = new QuickSnapTextItem("Control\r\nPanel", Key.C);
                this.PowerUserFileExplorer = new QuickSnapTextItem("File\r\nExplorer", Key.V);
                this.PowerUserSearch = new QuickSnapTextItem("Search", Key.B);
                this.PowerUserRun = new QuickSnapTextItem("Run", Key.N);



                SwitcherModeState.Instance.Changed += this.instance_Changed;

                this.thumbs.GroupChanged += this.thumbs_GroupChanged;
                this.thumbs.CollectionChanged += this.thumbs_CollectionChanged;
                GlobalState.Changed += this.globalState_Changed;
                // Syncs the maximise state once at construction.
                this.globalState_Changed(this, EventArgs.Empty);
            }

            /// <summary>
            /// Snap layout keys follow the tile layout: Z to M in the 48-tile layout, Q to U
            /// otherwise. Rerun on every settings change.
            /// </summary>
            private void UpdateQuickSnapKeys()
            {
                TilePerRow tpr = Settings.getInstance().TilePerRow;
                if (tpr == TilePerRow.Tiles48)
                {
                    this.QuickSnapWindowViewModel.Item2x1.SetKey(Key.Z);
                    this.QuickSnapWindowViewModel.Item1x2.SetKey(Key.X);
                    this.QuickSnapWindowViewModel.Item3x1.SetKey(Key.C);
                    this.QuickSnapWindowViewModel.Item1x3.SetKey(Key.V);
                    this.QuickSnapWindowViewModel.Item2x2.SetKey(Key.B);
                    this.QuickSnapWindowViewModel.Item3x2.SetKey(Key.N);
                    this.QuickSnapWindowViewModel.Item4x2.SetKey(Key.M);
                }
                else
                {
                    this.QuickSnapWindowViewModel.Item2x1.SetKey(Key.Q);
                    this.QuickSnapWindowViewModel.Item1x2.SetKey(Key.W);
                    this.QuickSnapWindowViewModel.Item3x1.SetKey(Key.E);
                    this.QuickSnapWindowViewModel.Item1x3.SetKey(Key.R);
                    this.QuickSnapWindowViewModel.Item2x2.SetKey(Key.T);
                    this.QuickSnapWindowViewModel.Item3x2.SetKey(Key.Y);
                    this.QuickSnapWindowViewModel.Item4x2.SetKey(Key.U);
                }
            }

            public void BeginEditPageTitle(Thumb thumb, string pageTitle)
            {
                this.ThumbEditPageTitle = thumb;

                this.PageTitle = pageTitle;
            }

            /// <summary>
            /// A page change alters every slot property, so change notification is raised with a
            /// null name, which WPF bindings treat as every property changed.
            /// </summary>
            private void thumbs_GroupChanged(object sender, EventArgs<int> e)
            {
                this.OnPropertyChanged(null);
            }

            /// <summary>
            /// Switcher-mode changes refresh the mode flags and page-text visibility.
            /// </summary>
            void instance_Changed(object sender, EventArgs e)
            {
                this.OnPropertyChanged(nameof(IsSwitcherMode));
                this.OnPropertyChanged(nameof(IsNotSwitcherMode));
                this.OnPropertyChanged(nameof(ShowPageText));
            }
            /// <summary>
            /// Raises the move event only for enabled items.
            /// </summary>
            private void MoveToMonitor(QuickSnapTextItem item)
            {
                if (item != null && item.IsEnabled)
                {
                    this.OnMoveToMonitorEvent(item.Key);
                }
            }

            /// <summary>
            /// Power-user items launch their tool directly when WinX recognises the key; null is
            /// passed as the tile layout.
            /// </summary>
            private void PowerUser(QuickSnapTextItem item)
            {
                if (item != null)
                {
                    if (WinXWindow.SupportedKeys(item.Key,null))
                    {
                        WinXWindow.LaunchExternally(item.Key);
                    }
                }
            }

            private void QuickSnap(QuickSnapItem item)
            {
                if (item != null) this.OnMoveToMonitorEvent(item.Key);
            }

            public bool IsDesktopMode
            {
                get
                {
                    return Settings.getInstance().TilePerRow == TilePerRow.Tiles48;
                }
            }
            public bool IsNotDesktopMode
            {
                get
                {
                    return !this.IsDesktopMode;
                }
            }

            /// <summary>
            /// Leaving launcher mode cancels pin and move; the snap keys and every mode-dependent
            /// text are then refreshed.
            /// </summary>
            void settings_Changed(object sender, EventArgs e)
            {
                if (!this.IsLauncherMode)
                {
                    this.BeginPinThumb(null);
                    this.BeginMoveThumb(null);
                }
                this.UpdateQuickSnapKeys();
                this.OnPropertyChanged(nameof(IsLauncherMode));
                this.OnPropertyChanged(nameof(IsNotLauncherMode));
                this.OnPropertyChanged(nameof(IsDesktopMode));
                this.OnPropertyChanged(nameof(IsNotDesktopMode));
                this.OnPropertyChanged(nameof(MainAppText));
                this.OnPropertyChanged(nameof(FlashingText));
                this.OnPropertyChanged(nameof(FlashingTextVisible));
                this.OnPropertyChanged(nameof(ShowPageText));
            }

            /// <summary>
            /// Null cancels a pending pin; otherwise the running app behind the tile becomes the
            /// pending launcher item. Prompt texts are refreshed either way.
            /// </summary>
            public void BeginPinThumb(ThumbViewModel thumbViewModel)
            {
                if (thumbViewModel == null)
                {
                    this.PendingLauncherItem = null;
                }
                else
                {
                    this.PendingLauncherItem = LauncherItem.CreateFromRunningApp(thumbViewModel.Model);
                }

                this.OnPropertyChanged(nameof(MainAppText));
                this.OnPropertyChanged(nameof(FlashingText));
                this.OnPropertyChanged(nameof(FlashingTextVisible));
            }

            /// <summary>
            /// Null or empty cancels; otherwise a new non-admin file item is created, named after
            /// the file without its extension, so notes.txt becomes "notes".
            /// </summary>
            public void BeginPinFile(string filename)
            {
                if (String.IsNullOrEmpty(filename))
                {
                    this.PendingLauncherItem = null;
                }
                else
                {
                    this.PendingLauncherItem = new LauncherItem
                    {
                        ExeFile = filename,
                        Name = Path.GetFileNameWithoutExtension(filename),
                        ShortcutLink = null,
                        SelectedLauncherThumb = null,
                        IsFile = true,
                        OverriddenTitle = null,
                        IsAdmin = false
                    };
                }

                this.OnPropertyChanged(nameof(MainAppText));
                this.OnPropertyChanged(nameof(FlashingText));
                this.OnPropertyChanged(nameof(FlashingTextVisible));
            }

            /// <summary>
            /// Null or an unpinned thumb cancels a move; otherwise the stored launcher item with
            /// the same RunLink becomes the one to move, so changes apply to the collection's own
            /// instance. No match also cancels.
            /// </summary>
            public void BeginMoveThumb(Thumb thumb)
            {
                if (thumb == null || thumb.LauncherItem == null)
                {
                    this.MoveLauncherItem = null;
                }
                else
                {
                    var li = LauncherItems.getInstance().All.FirstOrDefault(l => l.RunLink == thumb.LauncherItem.RunLink);
                    if (li != null)
                    {
                        this.MoveLauncherItem = li;
                    }
                    else
                    {
                        this.MoveLauncherItem = null;
                    }
                }
                this.OnPropertyChanged(nameof(MainAppText));
                this.OnPropertyChanged(nameof(FlashingText));
                this.OnPropertyChanged(nameof(FlashingTextVisible));
            }

            /// <summary>
            /// Removes the stored item matching the thumb's executable, name and shortcut link; a
            /// thumb with no launcher item or no match changes nothing, and NotifyChanged is raised
            /// only after a real removal.
            /// </summary>
            public void RemoveAppFromLauncher(Thumb thumb)
            {
                if (thumb == null) return;

                LauncherItems launcherItems = LauncherItems.getInstance();
                LauncherItem launcherItemToRemove = thumb.LauncherItem;

                LauncherItem actualLauncherItem = launcherItems.All.FirstOrDefault(i =>
                         launcherItemToRemove != null && i.ExeFile == launcherItemToRemove.ExeFile
                              && i.Name == launcherItemToRemove.Name
                              && i.ShortcutLink == launcherItemToRemove.ShortcutLink);
                if (actualLauncherItem != null)
                {
                    bool removed = launcherItems.All.Remove(actualLauncherItem);
                    if (removed)
                    {
                        launcherItems.NotifyChanged();
                    }
                }
            }

            bool isShowPageNumbers = false;

            /// <summary>
            /// Adding or removing tiles can change whether more than one page exists.
            /// </summary>
            private void thumbs_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
            {
                this.OnPropertyChanged(nameof(ShowPageText));
            }

            protected virtual void OnMoveToMonitorEvent(Key key)
            {
                if (this.MoveToMonitorEvent != null) this.MoveToMonitorEvent.Invoke(this, new EventArgs<Key>(key));
            }
            /// <summary>
            /// Help text; empty while a pin or move prompt is active in launcher mode.
            /// </summary>
            public string MainAppText
            {
                get
                {
                    if (this.IsLauncherMode)
                    {
                        if (this.PendingLauncherItem != null) return "";
                        else if (this.MoveLauncherItem != null) return "";
                        else return "To add apps to tiles, switch to Normal mode and hold down a tile, then select 'Pin to Launcher'";
                    }
                    else
                    {
                        return "To add apps to Launcher Mode, hold down a tile, then select 'Pin to Launcher'";
                    }
                }
            }
            /// <summary>
            /// Prompt shown during pin or move, only in launcher mode; FlashingTextVisible just
            /// tests it for content.
            /// </summary>
            public string FlashingText
            {
                get
                {
                    if (this.IsLauncherMode)
                    {
                        if (this.PendingLauncherItem != null) return "Press the button of the tile you want to pin the app to";
                        else if (this.MoveLauncherItem != null) return "Press the button of the tile you want to move the app to";
                        else return "";
                    }
                    else
                    {
                        return "";
                    }
                }
            }
            public bool FlashingTextVisible
            {
                get
                {
                    return !String.IsNullOrEmpty(this.FlashingText);
                }
            }

            private void globalState_Changed(object sender, EventArgs e)
            {
                this.UpdateMaximise();
            }

            public void UpdateMaximise()
            {
                this.QuickSnapWindowViewModel.UpdateMaximise();
            }
            public bool IsSwitcherMode => SwitcherModeState.Instance.IsSwitcherMode;
            public bool IsNotSwitcherMode => !this.IsSwitcherMode;

            public bool IsLauncherMode => Settings.getInstance().IsLaunchMode;
            public bool IsNotLauncherMode => !this.IsLauncherMode;

            /// <summary>
            /// Launcher mode always shows the page label; normal mode shows it only when tiles
            /// exceed one page, e.g. 13 tiles with 12 per page.
            /// </summary>
            public bool ShowPageText
            {
                get
                {
                    if (this.IsLauncherMode) return true;
                    else
                    {
                        // Tiles per page from Thumbs' own count: 48 stays 48, anything else counts
                        // as 12.
                        int noThumbsInPage = this.thumbs.NumberOfKeysPerGroup == 48 ? 48 : 12;
                        return this.thumbs.Count > noThumbsInPage;
                    }
                }
            }
            public bool IsPreviousPageEnabled => this.thumbs.Group > 0;

            /// <summary>
            /// Also notifies its inverse and PageOpacity, which is 0 while page numbers show and 1
            /// otherwise.
            /// </summary>
            public bool IsShowPageNumbers
            {
                get => this.isShowPageNumbers;
                set
                {
                    if (this.isShowPageNumbers != value)
                    {
                        this.isShowPageNumbers = value;
                        this.OnPropertyChanged(nameof(this.IsShowPageNumbers));
                        this.OnPropertyChanged(nameof(this.IsNotShowPageNumbers));
                        this.OnPropertyChanged(nameof(this.PageOpacity));
                    }
                }
            }
            public bool IsNotShowPageNumbers => !this.IsShowPageNumbers;

            public double PageOpacity => this.IsShowPageNumbers ? 0 : 1;

            /// <summary>
            /// Pack URI of the image for the configured launch key; Apostrophe and AltTabOnly share
            /// one image, and any other value gives an empty string.
            /// </summary>
            public string LaunchKeyImage
            {
                get
                {
                    Settings settings = Settings.getInstance();
                    switch (settings.LaunchKey)
                    {
                        case LaunchKey.AltGr: return @"/ProgramPicker;component/Resources/AltGr.png";
                        case LaunchKey.Apostrophe: return @"/ProgramPicker;component/Resources/squiggle.png";
                        case LaunchKey.AltTabOnly: return @"/ProgramPicker;component/Resources/squiggle.png";
                        case LaunchKey.PauseBreak: return @"/ProgramPicker;component/Resources/PauseBreak.png";
                        case LaunchKey.Tilda: return @"/ProgramPicker;component/Resources/tilda.png";
                        case LaunchKey.PrtSc: return @"/ProgramPicker;component/Resources/PrtSc.png";
                        case LaunchKey.ScrollLock: return @"/ProgramPicker;component/Resources/ScrollLock.png";
                        default: return "";
                    }
                }
            }
            /// <summary>
            /// Thumb whose title is being edited; non-null means an edit is running, which the key
            /// handlers check through IsEditingPageTitle.
            /// </summary>
            public Thumb ThumbEditPageTitle
            {
                get
                {
                    return this.thumbEditPageTitle;
                }
                set
                {

                    if (this.thumbEditPageTitle != value)
                    {
                        this.thumbEditPageTitle = value;
                        this.OnPropertyChanged(nameof(this.ThumbEditPageTitle));
                        this.OnPropertyChanged(nameof(this.IsEditingPageTitle));
                    }
                }
            }
            public string PageTitle { get => pageTitle; set { if (pageTitle != value) { pageTitle = value; OnPropertyChanged(nameof(PageTitle)); } } }
            public bool IsEditingPageTitle => this.ThumbEditPageTitle != null;
            private Thumb thumbEditPageTitle = null;
        }

        #endregion

        /// <summary>
        /// Commits a title edit: copies the edit window's text, writes it as the page title or as
        /// the launcher item's overridden title (found by RunLink and saved), rebuilds tiles,
        /// clears edit state, closes the edit window and shows the picker. Does nothing if no edit
        /// is running.
        /// </summary>
        public void FinishEditingPageTitle()
        {
            if (!this.viewModel.IsEditingPageTitle)
                return;
            if (this.editTitleWindow != null)
            {
                this.viewModel.PageTitle = this.editTitleWindow.Text;
            }
            string editJustText = this.viewModel.PageTitle;

            Thumb thumb = this.viewModel.ThumbEditPageTitle;
            // Page tiles store the title by page number and letters per page; launcher tiles store
            // it on the stored item.
            if (thumb.PageNumber != null)
                Pages.SetPageText(thumb.PageNumber.Value, editJustText, save: true, lettersPerPage: this.viewModel.ThumbEditPageTitle.LettersPerPageNumber);
            else if (thumb.LauncherItem != null)
            {
                LauncherItem li = LauncherItems.getInstance().All.FirstOrDefault(l => l.RunLink == thumb.LauncherItem.RunLink);
                if (li != null)
                {
                    li.OverriddenTitle = editJustText;
                    LauncherItems.Save();
                }
            }

            this.RefreshTiles(true);
            // Clearing ThumbEditPageTitle ends IsEditingPageTitle, so key handling returns to the
            // normal picker paths.
            viewModel.ThumbEditPageTitle = null;
            viewModel.PageTitle = null;

            // The Closed handler is removed before Close, so closing the window doesn't call back
            // into this method.
            if (this.editTitleWindow != null)
            {
                this.editTitleWindow.Closed -= this.editTitleWindow_Closed;
                this.editTitleWindow.Close();
                this.editTitleWindow = null;
            }

            ShowTheApp();
        }

        /// <summary>
        /// Toggles switcher mode: turning it on closes the picker and opens the switcher window
        /// modally; turning it off only clears the mode flag.
        /// </summary>
        private void ShowSwitcherModeWindow()
        {
            if (!SwitcherModeState.Instance.IsSwitcherMode)
            {
                GlobalEvents.ClosePickerNow();
                if (this.switcherModeWindow != null) this.switcherModeWindow_Closed(null, EventArgs.Empty);
                this.switcherModeWindow = new SwitcherModeWindow();
                this.switcherModeWindow.Closed += this.switcherModeWindow_Closed;
                // Set before ShowDialog because the dialog blocks until the switcher window
                // closes.
                SwitcherModeState.Instance.IsSwitcherMode = true;
                this.switcherModeWindow.ShowDialog();
            }
            else
            {
                SwitcherModeState.Instance.IsSwitcherMode = false;
            }
        }

        /// <summary>
        /// Focuses the window after the foreground one in the switcher list, wrapping at the end:
        /// with three entries and the foreground at index 2, the next is index 0. If the foreground
        /// window isn't in the list the first entry is used; an empty list does nothing.
        /// </summary>
        private void SwitcherModeNextWindow()
        {
            IntPtr foregroundHandle = Interop.GetForegroundWindow();
            SwitcherModeState.Instance.CheckWindowsStillOpen();
            ObservableCollection<ThumbViewModel> col = SwitcherModeState.Instance.Thumbs;
            if (col.Count == 0) return;

            IntPtr nextHandle = col[0].Handle;

            ThumbViewModel foundViewModel = col.FirstOrDefault(item => object.Equals(item.Handle, foregroundHandle));
            if (foundViewModel != null)
            {
                int index = col.IndexOf(foundViewModel) + 1;
                if (index >= col.Count) index = 0;

                nextHandle = col[index].Handle;
            }

            if (ThumbView.FocusWindow(nextHandle))
            {
                Debug.WriteLine("Focus Window = " + nextHandle.ToString());
            }
        }

        /// <summary>
        /// When quick snap starts its fade the picker is collapsed; a successful quick snap makes
        /// it visible again.
        /// </summary>
        private void quickSnapWindow_AnimateOpacityStarted(object sender, EventArgs e)
        {
            this.Visibility = Visibility.Collapsed;
        }

        private void switcherModeWindow_Closed(object sender, EventArgs e)
        {
            if (this.switcherModeWindow != null)
            {
                this.switcherModeWindow.Closed -= this.switcherModeWindow_Closed;
                this.switcherModeWindow = null;
            }
        }

        private void btnLauncherMode_Click(object sender, RoutedEventArgs e)
        {
            this.ToggleLauncherMode();
        }
        /// <summary>
        /// Flips launcher mode in settings, collapsing temporary expansions first, then rebuilds
        /// tiles.
        /// </summary>
        private void ToggleLauncherMode()
        {
            foreach (LauncherItem item in LauncherItems.getInstance().All)
            {
                if (item.ChildrenState == Thumb.ChildThumbState.TempExpanded)
                    item.ChildrenState = Thumb.ChildThumbState.Collapsed;
            }

            Settings.getInstance().UpdateLaunchMode(!this.viewModel.IsLauncherMode);
            // Page numbers exist only in launcher mode, so switching to normal mode turns them off
            // before the rebuild.
            if (this.viewModel.IsNotLauncherMode) this.viewModel.IsShowPageNumbers = false;
            this.RefreshTiles(true);
        }

        private void btnShowPageNumbers_Click(object sender, RoutedEventArgs e)
        {
            this.TogglePageNumbers();
        }
        /// <summary>
        /// Page numbers can be shown only in launcher mode; in normal mode this forces them off.
        /// Tiles are rebuilt either way.
        /// </summary>
        private void TogglePageNumbers()
        {
            if (this.viewModel.IsNotLauncherMode) this.viewModel.IsShowPageNumbers = false;
            else this.viewModel.IsShowPageNumbers = !this.viewModel.IsShowPageNumbers;
            this.RefreshTiles(true);
        }
    }
}
