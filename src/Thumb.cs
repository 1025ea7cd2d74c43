/*
 * Models one tile in the picker: a live window identified by Handle, a pinned launcher item, a
 * command tile chosen by Type, or a page marker, together with its title, icon, process start
 * time, function key, child tiles and context menu. Property setters raise Changed only when the
 * value really changes, while CopyFrom, Clear and UpdateIcon write state directly and raise it at
 * the end. The constructor fills title, start time and icon from the window handle. ToggleMenu
 * rebuilds MenuItems from the tile's type, launcher mode and FKey, reading page titles through
 * Pages. Collapse state and the selected child tile live on the linked LauncherItem, not on the
 * tile.
 */
using Efk.Common.Wpf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;

namespace ProgramPicker
{
    public class Thumb
    {
        #region Public_Types
        /// <summary>
        /// LauncherItems resets TempExpanded to Collapsed when it loads, so only Expanded survives
        /// a restart.
        /// </summary>
        public enum ChildThumbState
        {
            Collapsed,
            TempExpanded,
            Expanded
        }
        /// <summary>
        /// None marks an ordinary tile, backed by a window or a launcher item; the other values are
        /// command tiles, and Page marks a page marker whose title is kept in Pages.
        /// </summary>
        public enum ThumbType
        {
            None,
            NextGroup,
            Desktop,
            ShutdownOptions,
            WinXCommand,
            QuickSnap,
            Shutdown,
            SwitchUser,
            LogOff,
            Lock,
            Restart,
            Sleep,
            Hibernate,
            TaskManager,
            PowerOptions,
            EventViewer,
            System,
            DeviceManager,
            NetworkConnections,
            DiskManagement,
            ComputerManagenent,
            CommandPrompt,
            ControlPanel,
            ProgramsAndFeatures,
            CommandPromptAdmin,
            FileExplorer,
            Search,
            Run,
            Page
        }
        #endregion region
        #region Public_Events
        public event EventHandler Changed;
        #endregion
        #region Public_Properties
        //-------------------------------------------------------------------
        private Key key = Key.None;
        /// <summary>
        /// The setter is internal and raises Changed only on a real change; ToggleMenu numbers the
        /// menu keys around this key.
        /// </summary>
        public Key FKey 
        {
            get
            {
                return key;
            }
            internal set
            {
                if (key != value)
                {
                    key = value;
                    OnChanged();
                }
            }
        }
        //-------------------------------------------------------------------
        public string Title { get; private set; }
        //-------------------------------------------------------------------
        public IntPtr Handle { get; private set; }
        //-------------------------------------------------------------------
        public System.Windows.Media.Imaging.BitmapSource Icon { get; private set; }
        //-------------------------------------------------------------------
        public DateTime StartTimeUtc { get; private set; }
        //-------------------------------------------------------------------
        public bool IsEmpty
        {
            get
            {
                // True only for a blank slot with no window, no command type and no launcher item;
                // in launcher mode such a slot offers only Pin File.
                return Handle == IntPtr.Zero && Type == ThumbType.None && LauncherItem == null;
            }
        }
        //-------------------------------------------------------------------

        private ThumbType thumbType = ThumbType.None;
        public ThumbType Type
        {
            get
            {
                return thumbType;
            }
            set
            {
                if (thumbType != value)
                {
                    thumbType = value;
                    OnChanged();
                }
            }
        }
        //-------------------------------------------------------------------
        private bool isMenuShowing = false;
        /// <summary>
        /// Opening the menu forces HideMenuWhenCollapse to false before Changed is raised; closing
        /// leaves that flag as ToggleMenu set it.
        /// </summary>
        public bool IsMenuShowing
        {
            get { return isMenuShowing; }
            set
            {
                if (isMenuShowing != value)
                {
                    isMenuShowing = value;
                    if (isMenuShowing)
                        HideMenuWhenCollapse = false;
                    OnChanged();
                }
            }
        }
        //-------------------------------------------------------------------
        private bool hideMenuWhenCollapse = true;
        /// <summary>
        /// Starts true and is set by ToggleMenu when the menu closes.
        /// </summary>
        public bool HideMenuWhenCollapse
        {
            get
            {
                return hideMenuWhenCollapse;
            }
            set
            {
                if (hideMenuWhenCollapse != value)
                {
                    hideMenuWhenCollapse = value;
                    OnChanged();
                }
            }
        }
        //-------------------------------------------------------------------
        private LauncherItem launcherItem = null;
        /// <summary>
        /// Setting a launcher item does not refresh Title or Icon; RefreshTitle and UpdateIcon must
        /// be called for those to follow.
        /// </summary>
        public LauncherItem LauncherItem
        {
            get
            {
                return launcherItem;
            }
            set
            {
                if (launcherItem != value)
                {
                    launcherItem = value;
                    OnChanged();
                }
            }
        }

        //-------------------------------------------------------------------
        private int? pageNumber = null;
        /// <summary>
        /// Together with LettersPerPageNumber this is passed to Pages.GetPageText, so with four
        /// letters per page, pages 1 to 4 read the same title.
        /// </summary>
        public int? PageNumber
        {
            get
            {
                return pageNumber;
            }
            set
            {
                if (pageNumber != value)
                {
                    pageNumber = value;
                    OnChanged();
                }
            }
        }
        //-------------------------------------------------------------------
        private int lettersPerPageNumber = 1;
        /// <summary>
        /// Defaults to 1, which makes Pages use the page number without grouping.
        /// </summary>
        public int LettersPerPageNumber
        {
            get
            {
                return lettersPerPageNumber;
            }
            set
            {
                if (lettersPerPageNumber != value)
                {
                    lettersPerPageNumber = value;
                    OnChanged();
                }
            }
        }
        //-------------------------------------------------------------------
        private bool hasPageData = false;
        public bool HasPageData
        {
            get
            {
                return hasPageData;
            }
            set
            {
                if (hasPageData != value)
                {
                    hasPageData = value;
                    OnChanged();
                }
            }
        }
        //-------------------------------------------------------------------
        public ObservableCollectionEx<Thumb> ChildThumbs { get; private set; }
        //-------------------------------------------------------------------
        public string NumberOfChildrenText
        {
            get
            {
                // With three children and no selected launcher thumb this gives "(3)"; a tile
                // without a launcher item, or with a selected child, shows an empty string.
                if (ChildThumbs.Count > 0 && this.LauncherItem != null && this.LauncherItem.SelectedLauncherThumb == null)
                    return string.Format("({0})", ChildThumbs.Count);
                else return "";
            }
        }
        //-------------------------------------------------------------------
        public bool HasChildren
        {
            get
            {
                // Counts the children currently in ChildThumbs, whatever the launcher item's
                // collapse state.
                return ChildThumbs.Count > 0;
            }
        }
        //-------------------------------------------------------------------
        public void CopyFrom(Thumb thumb)
        {
            // Backing fields are written directly so that no per-property Changed events fire; a
            // single OnChanged call at the end reports the whole copy. MenuItems is cleared rather
            // than copied, so ToggleMenu rebuilds the menu next time it opens, and
            // hideMenuWhenCollapse keeps this tile's own value. The child list is refilled between
            // Suspend and Resume.
            key = thumb.key;
            thumbType = thumb.thumbType;
            isMenuShowing = thumb.isMenuShowing;
            launcherItem = thumb.launcherItem;
            pageNumber = thumb.PageNumber;
            hasPageData = thumb.HasPageData;
            lettersPerPageNumber = thumb.lettersPerPageNumber;


            Title = thumb.Title;
            Handle = thumb.Handle;
            Icon = thumb.Icon;
            StartTimeUtc = thumb.StartTimeUtc;
            MenuItems.Clear();
            ChildThumbs.Suspend();
            ChildThumbs.Clear();
            ChildThumbs.AddRange(thumb.ChildThumbs);
            ChildThumbs.Resume();
            OnChanged();
        }
        //-------------------------------------------------------------------
        public bool IsStandard
        {
            get
            {
                // An ordinary tile with something behind it, either a window or a launcher item; a
                // blank slot is neither standard nor text-only.
                return Type == ThumbType.None && ( Handle != IntPtr.Zero || LauncherItem != null);
            }
        }

        public bool IsTextOnly
        {
            get 
            { 
                // A command tile with no window, such as a shutdown or Page tile.
                return Type != ThumbType.None && Handle == IntPtr.Zero; 
            }
        }
        //-------------------------------------------------------------------
        public ObservableCollectionEx<MenuItemEx> MenuItems { get; private set; }
        //-------------------------------------------------------------------

        public bool CollapseTiles()
        {
            // Returns true only when the state was really changed from TempExpanded or Expanded to
            // Collapsed; no launcher item or an already collapsed one gives false. The state is
            // written on the launcher item, so this tile raises no Changed here.
            if (LauncherItem == null)
                return false;

            if (LauncherItem.ChildrenState != ChildThumbState.Collapsed)
            {
                LauncherItem.ChildrenState = ChildThumbState.Collapsed;
                return true;
            }

            return false;
        }
        #endregion
        #region Constructor
        /// <summary>Initializes default values.</summary>
        public Thumb(IntPtr handle)
        {
            // The collections must exist before the refresh calls, and Handle must be set before
            // them because all three read it. LauncherItem is still null at this point, so the
            // title is the window text or empty, the icon is the window icon or null, and a zero
            // handle gets DateTime.MaxValue as start time. Setting FKey to None raises no event,
            // since key already starts at None.
            MenuItems = new ObservableCollectionEx<MenuItemEx>();
            FKey = Key.None;
            Handle = handle;
            ChildThumbs = new ObservableCollectionEx<Thumb>();


            RefreshTitle();
            RefreshStartTime();
            UpdateIcon();
        }
        #endregion
        #region Public_Methods
        //-------------------------------------------------------------------
        public void ToggleMenu(bool isLauncherMode, bool hideMenuWhenCollapse)
        {
            // When closing, HideMenuWhenCollapse is set first, so its value is in place when
            // IsMenuShowing turns false and raises Changed.
            if (IsMenuShowing)
            {
                HideMenuWhenCollapse = hideMenuWhenCollapse;
                IsMenuShowing = false;
            }
            else
            {
                // The menu is rebuilt from scratch on every opening; the finally block makes sure
                // Resume runs even if building the items throws.
                MenuItems.Suspend();
                try
                {
                    MenuItems.Clear();
                    // Page tiles get a menu only in launcher mode: Add Title when Pages holds no
                    // text for the page, otherwise Change Title plus a Delete-key entry for
                    // clearing it. Command tiles other than Page get an empty menu.
                    if (Type == ThumbType.Page)
                    {
                        if (isLauncherMode)
                        {
                            var pageText = Pages.GetPageText(this.PageNumber, this.LettersPerPageNumber);
                            if (string.IsNullOrEmpty(pageText))
                            {
                                MenuItems.Add(new MenuItemEx(FKey, "Add Title", MenuItemType.AddEditPageTitle));
                            }
                            else
                            {
                                MenuItems.Add(new MenuItemEx(FKey, "Change Title", MenuItemType.AddEditPageTitle));
                                MenuItems.Add(new MenuItemEx(Key.Delete, "  Delete Title", MenuItemType.ClearPageTitle));
                            }
                        }
                    }
                    else if (Type == ThumbType.None)
                    {
                        // Outside launcher mode a tile with a window or launcher item can only be
                        // pinned; a blank slot gets an empty menu.
                        if (!isLauncherMode)
                        {
                            if (!this.IsEmpty)
                                MenuItems.Add(new MenuItemEx(FKey, "Pin to Launcher", MenuItemType.PinFromNormalMode));
                        }
                        else
                        {
                            if (this.IsEmpty)
                            {
                                MenuItems.Add(new MenuItemEx(FKey, "Pin File", MenuItemType.PinFile));
                            }
                            else
                            {
                                // While a child tile is selected, the only action is collapsing
                                // the children, on F1.
                                if (this.LauncherItem != null && this.LauncherItem.SelectedLauncherThumb != null)
                                {
                                    MenuItems.Add(new MenuItemEx(Key.F1, "Collapse tiles", MenuItemType.Collapse));
                                }
                                else
                                {
                                    // The tile's own key is kept for Edit Title and the four
                                    // actions take the other keys in order. For FKey F2: Move F1,
                                    // Unpin F3, Pin File F4, Expand F5. For any FKey outside F1 to
                                    // F4, the defaults F1 to F4 are used.
                                    var moveKey = Key.F1;
                                    var removeKey = Key.F2;
                                    var fileKey = Key.F3;
                                    var expandKey = Key.F4;

                                    if (FKey == Key.F1)
                                    {
                                        moveKey = Key.F2;
                                        removeKey = Key.F3;
                                        fileKey = Key.F4;
                                        expandKey = Key.F5;
                                    }
                                    else if (FKey == Key.F2)
                                    {
                                        moveKey = Key.F1;
                                        removeKey = Key.F3;
                                        fileKey = Key.F4;
                                        expandKey = Key.F5;
                                    }
                                    else if (FKey == Key.F3)
                                    {
                                        moveKey = Key.F1;
                                        removeKey = Key.F2;
                                        fileKey = Key.F4;
                                        expandKey = Key.F5;
                                    }
                                    else if (FKey == Key.F4)
                                    {
                                        moveKey = Key.F1;
                                        removeKey = Key.F2;
                                        fileKey = Key.F3;
                                        expandKey = Key.F5;
                                    }

                                    MenuItems.Add(new MenuItemEx(moveKey, "Move App", MenuItemType.MoveApp));
                                    MenuItems.Add(new MenuItemEx(removeKey, "Unpin from tile", MenuItemType.RemoveApp));
                                    MenuItems.Add(new MenuItemEx(fileKey, "Pin File", MenuItemType.PinFile));
                                    // Expand is offered only for launcher items that are not
                                    // files, so the list holds three or four actions before Edit
                                    // Title.
                                    if (this.LauncherItem != null && !this.LauncherItem.IsFile)
                                        MenuItems.Add(new MenuItemEx(expandKey, "Expand tiles", MenuItemType.Expand));


                                    // Edit Title is inserted at the index that keeps the list in
                                    // key order. FKey F2 puts it at index 1, giving F1 Move, F2
                                    // Edit Title, F3 Unpin, F4 Pin File, F5 Expand. With FKey F4
                                    // and no Expand item the count is 3, so Edit Title is appended
                                    // and still lands at index 3. Any other FKey appends it last.
                                    var editTitle = new MenuItemEx(FKey, "Edit Title", MenuItemType.AddEditPageTitle);

                                    if (FKey == Key.F1)
                                        MenuItems.Insert(0, editTitle);
                                    else if (FKey == Key.F2)
                                        MenuItems.Insert(1, editTitle);
                                    else if (FKey == Key.F3)
                                    {
                                        if (MenuItems.Count >= 3)
                                            MenuItems.Insert(2, editTitle);
                                        else
                                            MenuItems.Add(editTitle);
                                    }
                                    else if (FKey == Key.F4)
                                    {
                                        if (MenuItems.Count >= 4)
                                            MenuItems.Insert(3, editTitle);
                                        else
                                            MenuItems.Add(editTitle);
                                    }

                                    else
                                        MenuItems.Add(editTitle);
                                }
                            }
                        }
                    }
                }
                finally
                {
                    MenuItems.Resume();
                }
                // Set only after Resume, so Changed is raised once the new items are in place;
                // this also sets HideMenuWhenCollapse to false.
                IsMenuShowing = true;
            }
        }
        //-------------------------------------------------------------------
        public virtual void OnChanged()
        {
            // Public, so code holding a Thumb can force listeners to refresh after changing linked
            // state, such as the launcher item's children.
            if (Changed != null)
                Changed(this, EventArgs.Empty);
        }
        //-------------------------------------------------------------------
        public void RefreshTitle()
        {
            // The title is picked in this order: the selected child tile's title, refreshed first;
            // the window text read into a 200-character buffer; then the launcher item's
            // overridden title, or its Name when that is empty. Changed fires only when the text
            // differs. Any exception is swallowed and leaves the previous Title in place.
            try
            {
                string title = "";
                if (this.LauncherItem != null && this.LauncherItem.SelectedLauncherThumb != null)
                {
                    this.LauncherItem.SelectedLauncherThumb.RefreshTitle();
                    title = this.LauncherItem.SelectedLauncherThumb.Title;
                }
                else
                {
                    if (this.Handle != IntPtr.Zero)
                    {
                        var sb = new StringBuilder(200);
                        DWM.GetWindowText(this.Handle, sb, sb.Capacity);
                        title = sb.ToString();

                    }
                    else if (this.LauncherItem != null)
                    {
                        if (string.IsNullOrEmpty(LauncherItem.OverriddenTitle))
                            title = LauncherItem.Name;
                        else
                            title = LauncherItem.OverriddenTitle;
                    }
                }

                if (this.Title != title)
                {
                    Title = title;
                    OnChanged();
                }
            }
            catch { }
        }
        //-------------------------------------------------------------------
        public void RefreshStartTime()
        {
            // DateTime.MaxValue marks a tile with no window or no readable process, and is later
            // than any real start time. The process id comes from the window's owning thread;
            // Process.GetProcessById throws when no such process runs, and the catch covers that
            // as well as denied access.
            if (Handle == IntPtr.Zero)
            {
                StartTimeUtc = DateTime.MaxValue;
            }
            else
            {
                try
                {
                    uint processId = 0;
                    Interop.GetWindowThreadProcessId(Handle, out processId);

                    using System.Diagnostics.Process proc = System.Diagnostics.Process.GetProcessById((int)processId);
                    if (proc != null)
                    {
                        StartTimeUtc = proc.StartTime.ToUniversalTime();
                    }
                    else
                        StartTimeUtc = DateTime.MaxValue;

                }
                catch (Exception)
                {
                    // we have no right to read process start time
                    StartTimeUtc = DateTime.MaxValue;
                }
            }
        }
        //-------------------------------------------------------------------
        public void Clear()
        {
            // Drops the window identity, key, title, icon and menu, but keeps Type, LauncherItem,
            // page fields and ChildThumbs. If FKey was not None its setter raises Changed first,
            // so listeners can be told twice.
            MenuItems.Clear();
            FKey = System.Windows.Input.Key.None;
            Title = string.Empty;
            Handle = IntPtr.Zero;
            Icon = null;
            OnChanged();
        }
        //-------------------------------------------------------------------
        public void UpdateIcon()
        {
            // A launcher item's image takes precedence over the window's own icon. Changed is
            // raised even when the icon has not changed.
            if (this.LauncherItem != null)
            {
                Icon = this.LauncherItem.Image;
            }

            else if (Handle == IntPtr.Zero)
                Icon = null;
            else
                Icon = DWM.GetWindowIconAsBitmap(Handle);

            OnChanged();
        }
        //-------------------------------------------------------------------
        public static bool IsEqual(Thumb thumb1, Thumb thumb2)
        {
            // Equal when both are the same reference, including both null, or both are non-null
            // and share a non-zero window handle. Two tiles without windows are equal only if they
            // are the same object.
            return (thumb1 == thumb2 ||
                (thumb1 != null && thumb2 != null
                && thumb1.Handle != IntPtr.Zero
                && thumb1.Handle == thumb2.Handle));
        }
        #endregion
    }
}
