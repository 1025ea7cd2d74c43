/*
 * Keeps an observable list of switcher tiles: one per qualifying top-level window, plus command,
 * blank and page-number tiles, laid out in pages of 12, 24 or 48 slots, with a key on each slot of
 * the current page. Refresh is the main path. It enumerates desktop windows through
 * EnumWindowsProc, which filters each one with ShowTheWindow and collects handles under myLock. It
 * then orders, pads and rearranges the tiles into pages and merges them into the collection. In
 * launcher mode the tiles instead come from saved launcher items placed at fixed slots, with
 * running windows attached as children. The Group property selects the page; UpdateGroup, called
 * by Refresh, by the Group setter and on collection changes, gives that page its keys from FKeys
 * and raises GroupChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Input;
using System.Windows.Interop;
using System.Collections.Specialized;
using Efk.Common.Wpf;
using System.Windows;

namespace ProgramPicker
{
    /// <summary>
    /// Pages are FKeys.Count items long: item i is on page i / FKeys.Count at slot i % FKeys.Count,
    /// and while that page is current it carries key FKeys[slot].
    /// </summary>
    public class Thumbs : ObservableCollectionEx<Thumb>
    {
        /// <summary>
        /// Indexes for GetWindowLong that select the Win32 window style and the extended style.
        /// </summary>
        private const int GWL_STYLE = -16;
        private const int GWL_EXSTYLE = -20;
        /// <summary>
        /// Win32 style bits tested by ShowTheWindow: WS_VISIBLE in the normal style; tool window,
        /// app window and control parent in the extended style.
        /// </summary>
        private const int WS_VISIBLE = 0x10000000;
        private const int WS_EX_TOOLWINDOW = 0x00000080;
        private const int WS_EX_APPWINDOW = 0x00040000;
        private const int WS_EX_CONTROLPARENT = 0x00010000;

        /// <summary>
        /// Zero-based index of the current page; UpdateGroup wraps it back into range.
        /// </summary>
        private int group = 0;
        /// <summary>
        /// Key tables for each page size; a key's position in its list is the slot it labels on the
        /// current page.
        /// </summary>
        private List<Key> fkeys_12 = new List<Key>();
        private List<Key> fkeys_24 = new List<Key>();
        private List<Key> fkeys_48 = new List<Key>();

        /// <summary>
        /// Handles gathered by EnumWindowsProc during one Refresh; cleared before and after each
        /// use.
        /// </summary>
        private List<IntPtr> windowHandles = new List<IntPtr>();
        /// <summary>
        /// Guards windowHandles. Refresh holds it while the enumeration callback takes it again,
        /// which works because EnumDesktopWindows calls back on the same thread and C# locks are
        /// reentrant.
        /// </summary>
        private Object myLock = new object();
        /// <summary>
        /// When true, pages outside launcher mode keep only a NextGroup tile in their last slot: no
        /// WinX or Desktop tiles and no 48-slot blanks.
        /// </summary>
        private bool simplified = false;

        /// <summary>
        /// Sequence number per window handle, which keeps tiles in a stable order across refreshes;
        /// orderIndex is only ever incremented, so a newly seen handle always sorts after the
        /// others.
        /// </summary>
        private Dictionary<IntPtr, long> order = new Dictionary<IntPtr, long>();
        private long orderIndex = 0;

        /// <summary>
        /// Page size last passed to Refresh; FKeys uses it to pick a table.
        /// </summary>
        private int noOfKeysPerGroup = 12;

        /// <summary>
        /// Fills the three key tables once; only simplified comes from the caller.
        /// </summary>
        public Thumbs(bool simplified)
        {
            this.simplified = simplified;

            fkeys_12.Add(Key.F1);
            fkeys_12.Add(Key.F2);
            fkeys_12.Add(Key.F3);
            fkeys_12.Add(Key.F4);
            fkeys_12.Add(Key.F5);
            fkeys_12.Add(Key.F6);
            fkeys_12.Add(Key.F7);
            fkeys_12.Add(Key.F8);
            fkeys_12.Add(Key.F9);
            fkeys_12.Add(Key.F10);
            fkeys_12.Add(Key.F11);
            fkeys_12.Add(Key.F12);

            // The 24-slot table appends the digit row, minus and plus after F1 to F12.
            fkeys_24.Add(Key.F1);
            fkeys_24.Add(Key.F2);
            fkeys_24.Add(Key.F3);
            fkeys_24.Add(Key.F4);
            fkeys_24.Add(Key.F5);
            fkeys_24.Add(Key.F6);
            fkeys_24.Add(Key.F7);
            fkeys_24.Add(Key.F8);
            fkeys_24.Add(Key.F9);
            fkeys_24.Add(Key.F10);
            fkeys_24.Add(Key.F11);
            fkeys_24.Add(Key.F12);
            fkeys_24.Add(Key.D1);
            fkeys_24.Add(Key.D2);
            fkeys_24.Add(Key.D3);
            fkeys_24.Add(Key.D4);
            fkeys_24.Add(Key.D5);
            fkeys_24.Add(Key.D6);
            fkeys_24.Add(Key.D7);
            fkeys_24.Add(Key.D8);
            fkeys_24.Add(Key.D9);
            fkeys_24.Add(Key.D0);
            fkeys_24.Add(Key.OemMinus);
            fkeys_24.Add(Key.OemPlus);

            fkeys_48.Add(Key.F1);
            fkeys_48.Add(Key.F2);
            fkeys_48.Add(Key.F3);
            fkeys_48.Add(Key.F4);
            fkeys_48.Add(Key.F5);
            fkeys_48.Add(Key.F6);
            fkeys_48.Add(Key.F7);
            fkeys_48.Add(Key.F8);
            fkeys_48.Add(Key.F9);
            fkeys_48.Add(Key.F10);
            fkeys_48.Add(Key.F11);
            fkeys_48.Add(Key.F12);
            fkeys_48.Add(Key.D1);
            fkeys_48.Add(Key.D2);
            fkeys_48.Add(Key.D3);
            fkeys_48.Add(Key.D4);
            fkeys_48.Add(Key.D5);
            fkeys_48.Add(Key.D6);
            fkeys_48.Add(Key.D7);
            fkeys_48.Add(Key.D8);
            fkeys_48.Add(Key.D9);
            fkeys_48.Add(Key.D0);
            fkeys_48.Add(Key.OemMinus);
            fkeys_48.Add(Key.OemPlus);

            // The 48-slot table appends two letter rows of nine keys, each padded to twelve.
            fkeys_48.Add(Key.Q);
            fkeys_48.Add(Key.W);
            fkeys_48.Add(Key.E);
            fkeys_48.Add(Key.R);
            fkeys_48.Add(Key.T);
            fkeys_48.Add(Key.Y);
            fkeys_48.Add(Key.U);
            fkeys_48.Add(Key.I);
            fkeys_48.Add(Key.O);
            // BrowserBack fills slots 33 to 35 and 45 to 47, where Refresh places blank tiles.
            // GetNextKey skips it, and UpdateGroup never clears it from a tile.
            fkeys_48.Add(Key.BrowserBack);
            fkeys_48.Add(Key.BrowserBack);
            fkeys_48.Add(Key.BrowserBack);
            fkeys_48.Add(Key.A);
            fkeys_48.Add(Key.S);
            fkeys_48.Add(Key.D);
            fkeys_48.Add(Key.F);
            fkeys_48.Add(Key.G);
            fkeys_48.Add(Key.H);
            fkeys_48.Add(Key.J);
            fkeys_48.Add(Key.K);
            fkeys_48.Add(Key.L);
            fkeys_48.Add(Key.BrowserBack);
            fkeys_48.Add(Key.BrowserBack);
            fkeys_48.Add(Key.BrowserBack);
        }

        /// <summary>
        /// Carries the difference passed to UpdateGroup: new minus old value from the Group setter,
        /// or 0 after a refresh or a collection change.
        /// </summary>
        public event EventHandlerT<int> GroupChanged;

        /// <summary>
        /// The page size last given to Refresh, 12 until the first call.
        /// </summary>
        public int NumberOfKeysPerGroup
        {
            get
            {
                return noOfKeysPerGroup;
            }
        }


        public int Group
        {
            get
            {
                return group;
            }
            set
            {
                // Only a real change runs UpdateGroup. The increment is taken before UpdateGroup
                // wraps the page, so GroupChanged reports the requested step, not the actual one.
                if (group != value)
                {
                    int increment = value - group;
                    group = value;
                    UpdateGroup(increment);
                }
            }
        }

        public List<Key> FKeys
        {
            get
            {
                // Up to 12 uses fkeys_12, up to 24 uses fkeys_24, and anything larger uses
                // fkeys_48, so each supported size gets exactly one key per slot.
                if (noOfKeysPerGroup <= 12)
                    return fkeys_12;
                else if (noOfKeysPerGroup <= 24)
                    return fkeys_24;
                else
                    return fkeys_48;
            }
        }

        /// <summary>
        /// Going past the last page wraps to page 0 in UpdateGroup: with 30 tiles and 12 keys, page
        /// 3 starts at index 36, which is at or past Count, so the group resets to 0.
        /// </summary>
        public void MoveNext()
        {
            Group = Group + 1;
        }

        /// <summary>
        /// Going below page 0 wraps to the last page in UpdateGroup: with 30 tiles and 12 keys, -1
        /// becomes floor(29 / 12) = 2.
        /// </summary>
        public void MovePrevious()
        {
            Group = Group - 1;
        }

        /// <summary>
        /// Decides whether a top-level window gets a tile. It needs the visible style, an
        /// acceptable owner chain, a non-empty title and actual visibility. It rejects this
        /// application's main window, windows with certain fixed titles and hidden UWP background
        /// windows. It returns false for every window while the application has no main window.
        /// </summary>
        public static bool ShowTheWindow(IntPtr hWnd)
        {
            int style = DWM.GetWindowLong(hWnd, GWL_STYLE);

            bool isVisibleStyle = (WS_VISIBLE == (WS_VISIBLE & style));

            if (!isVisibleStyle)
                return false;

            IntPtr rootOwner = hWnd;
            IntPtr currentOwner = rootOwner;

            // Follows the owner chain until GetWindow returns no owner; rootOwner ends as the
            // topmost owner, or hWnd itself when it has none.
            do
            {
                rootOwner = currentOwner;
                currentOwner = DWM.GetWindow(currentOwner, DWM.GetWindowCmd.Owner);
            }
            while (currentOwner != IntPtr.Zero);

            int rootOwnerExStyle = DWM.GetWindowLong(rootOwner, GWL_EXSTYLE);
            // When hWnd is its own root owner, the extended style already read is reused.
            int hWndExStyle = hWnd == rootOwner ? rootOwnerExStyle : DWM.GetWindowLong(hWnd, GWL_EXSTYLE);

            // The root owner is rejected when it is a tool window and hWnd lacks the app-window
            // bit.
            bool isInvalidRootOwner = (WS_EX_TOOLWINDOW == (WS_EX_TOOLWINDOW & rootOwnerExStyle)) &&
                            !(WS_EX_APPWINDOW == (WS_EX_APPWINDOW & hWndExStyle));

            // hWnd can still pass such an owner if it is not a tool window and has the
            // control-parent bit; the window is skipped only when both checks fail.
            bool isValidHWND = (WS_EX_TOOLWINDOW != (WS_EX_TOOLWINDOW & hWndExStyle)) &&
                            (WS_EX_CONTROLPARENT == (WS_EX_CONTROLPARENT & hWndExStyle));

            if (isInvalidRootOwner && !isValidHWND)
                return false;

            // Titles are read into a 200-character buffer, so longer ones are cut short; a window
            // with no title is skipped.
            StringBuilder sb = new StringBuilder(200);
            DWM.GetWindowText(hWnd, sb, sb.Capacity);
            string windowTitle = sb.ToString();
            if (string.IsNullOrEmpty(windowTitle))
                return false;

            if (!DWM.IsWindowVisible(hWnd))
                return false;

            // The main window's handle is needed for the comparison below, so without a main
            // window every window is rejected.
            if (System.Windows.Application.Current.MainWindow == null)
                return false;

            IntPtr mainHWND = new WindowInteropHelper(System.Windows.Application.Current.MainWindow).Handle;

            //Skip windows that aren't important to switch to
            if (hWnd == mainHWND || windowTitle.Equals("Quick Snap Picker") || windowTitle.Equals("Shutdown"))
                return false;

            if (windowTitle.StartsWith("Switcher Mode"))
                return false;

            //Skip invisible UWP background windows
            if (DWM.IsInvisibleWin10BackgroundAppWindow(hWnd))
                return false;

            return true;
        }

        /// <summary>
        /// Callback for EnumDesktopWindows, run once per top-level window. Returning true keeps the
        /// enumeration going to the end. Accepted handles are appended in enumeration order.
        /// </summary>
        private bool EnumWindowsProc(IntPtr hWnd, int lParam)
        {
            if (ShowTheWindow(hWnd))
            {
                IntPtr mainHWND = new WindowInteropHelper(System.Windows.Application.Current.MainWindow).Handle;
                if (hWnd != mainHWND)
                {
                    lock (myLock)
                    {
                        windowHandles.Add(hWnd);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Asks each existing tile to reread its title without rebuilding the list.
        /// </summary>
        public void RefreshTitles()
        {
            foreach (var thumb in this)
                thumb.RefreshTitle();
        }

        /// <summary>
        /// Returns the key after fKey in the current table, wrapping to the start and skipping F11,
        /// F12 and BrowserBack, the keys of the command and blank slots. With 12 keys, F10 passes
        /// F11 and F12 and wraps to F1; with 24 keys, F10 leads to D1. A key not in the table is
        /// returned unchanged.
        /// </summary>
        private Key GetNextKey(Key fKey)
        {
            int index = FKeys.IndexOf(fKey);
            if (index >= 0)
            {
                Key returnKey;
                do
                {
                    index += 1;
                    if (index >= FKeys.Count)
                        index = 0;

                    returnKey = FKeys[index];
                } while (returnKey == Key.F11 || returnKey == Key.F12 || returnKey == Key.BrowserBack);
                return returnKey;
            }
            return fKey;
        }

        /// <summary>
        /// Rebuilds the tile list. The new list is built in newThumbs and laid out into whole
        /// pages. Launcher mode then swaps it in as one batch; other modes merge it with moves,
        /// inserts and removals so reused tiles survive. With isShowPageNumbers the result is then
        /// replaced by page-number tiles. Every path ends by reassigning keys through UpdateGroup.
        /// </summary>
        public void Refresh(bool forceRefresh, bool allowToReorder, int noOfKeysPerGroup, TileOrder tileOrder, bool isLauncherMode, bool isShowPageNumbers)
        {
            // Set when this call suspends notifications, so the finally block resumes them even if
            // a step throws.
            bool suspendCollectionChange = false;
            // Saved so that leaving page-number mode can return to this page.
            int previousGroup = Group;

            try
            {
                // Set first because FKeys and UpdateGroup read it.
                this.noOfKeysPerGroup = noOfKeysPerGroup;

                lock (myLock)
                {
                    // Reordering drops every saved number and forces a clear, so all windows are
                    // renumbered in enumeration order, with the active window last.
                    if (allowToReorder)
                    {
                        order.Clear();
                        forceRefresh = true;
                    }

                    // With the collection empty, no Thumb is reused below and every window gets a
                    // fresh tile; Resume runs in the finally block.
                    if (forceRefresh)
                    {
                        suspendCollectionChange = true;
                        Suspend();
                        Clear();
                    }

                    windowHandles.Clear();

                    // Update the list of running processes

                    // Pass the handle to the callback.
                    DWM.EnumDelegate enumProc = new DWM.EnumDelegate(EnumWindowsProc);
                    // A zero desktop handle makes EnumDesktopWindows walk the current desktop,
                    // calling EnumWindowsProc for each window before it returns.
                    bool enumResult = DWM.EnumDesktopWindows(IntPtr.Zero, enumProc, IntPtr.Zero);

                    // The active window from GlobalState gets special handling below. If
                    // enumeration failed, the partial list is discarded and no window tiles are
                    // built.
                    IntPtr lastHWND = GlobalState.getActiveHWND();

                    //If we have a valid last HWND, bring that handle to the top
                    if (enumResult)
                    {
                        // If the active window still qualifies, it is recorded and moved to the
                        // end of windowHandles, so if it has no order number yet it receives the
                        // newest one.
                        if (lastHWND != IntPtr.Zero && ShowTheWindow(lastHWND))
                        {
                            GlobalState.LastValidHWND = lastHWND;
                            windowHandles.Remove(lastHWND);
                            windowHandles.Add(lastHWND);
                        }
                    }
                    else
                        windowHandles.Clear();

                    // Lets an existing Thumb object be reused for the same window. Tiles with a
                    // zero handle, such as blanks and commands, are left out.
                    Dictionary<IntPtr, Thumb> existingThumbDict = new Dictionary<IntPtr, Thumb>();
                    foreach (var thumb in this)
                    {
                        if (thumb.Handle != IntPtr.Zero)
                            existingThumbDict[thumb.Handle] = thumb;
                    }

                    List<Thumb> newThumbs = new List<Thumb>();

                    Thumb windowThumb = null;
                    foreach (var hWnd in windowHandles)
                    {
                        if (!existingThumbDict.TryGetValue(hWnd, out windowThumb))
                        {
                            windowThumb = new Thumb(hWnd);
                        }

                        // Only unseen handles get a number, so a known window keeps its place:
                        // with order {A:0, B:1} and orderIndex 2, a new window C gets 2 and sorts
                        // after both.
                        if (!order.TryGetValue(hWnd, out _))
                        {
                            order[hWnd] = orderIndex++;
                        }

                        newThumbs.Add(windowThumb);
                    }
                    windowHandles.Clear();

                    if (tileOrder == TileOrder.LaunchOrder)
                    {
                        // Launch order sorts by start time, then by title, with a null title
                        // first. The order map is then rebuilt from this sequence so its numbers
                        // match it.
                        newThumbs.Sort((a, b) =>
                        {
                            int result = a.StartTimeUtc.CompareTo(b.StartTimeUtc);
                            if (result == 0)
                            {
                                if (a.Title == null)
                                    return -1;
                                if (b.Title == null)
                                    return 1;

                                result = a.Title.CompareTo(b.Title);
                            }
                            return result;
                        });

                        order.Clear();
                        foreach (var thumb in newThumbs)
                        {
                            order[thumb.Handle] = orderIndex++;
                        }
                    }
                    else
                    {
                        // Reorder
                        newThumbs.Sort((a, b) =>
                        {
                            // Every handle in newThumbs received an entry in the loop above, so
                            // these lookups find a value.
                            long orderA = order[a.Handle];
                            long orderB = order[b.Handle];
                            return orderA.CompareTo(orderB);
                        });
                    }

                    //If we dont have the last HWND, lets use the first thumb handle
                    if (lastHWND == IntPtr.Zero && newThumbs.Count > 0)
                    {
                        // With no active window, the first tile in the final order becomes the
                        // last valid one.
                        GlobalState.LastValidHWND = newThumbs[0].Handle;
                    }

                    // Window tiles only, before any padding; launcher mode matches these against
                    // its items.
                    List<Thumb> allthumbs = new List<Thumb>(newThumbs);
                    // Launch Mode, Add the blank and extra thumbs later
                    if (!isLauncherMode)
                    {

                        // Existing command tiles are collected so the same objects are reused,
                        // which lets the merge below keep them in place.
                        List<Thumb> currentGroupNavigations = this.Where(item => item.Type == Thumb.ThumbType.NextGroup).ToList();
                        List<Thumb> currentWinX = this.Where(item => item.Type == Thumb.ThumbType.WinXCommand).ToList();

                        if (isLauncherMode)
                        {
                            currentGroupNavigations.Clear();
                            currentWinX.Clear();
                        }

                        // Index of the first sticky slot on page 0: the last two slots, or only
                        // the last one when simplified. With 12 keys this is 10 or 11.
                        int firstSetToShortcut = noOfKeysPerGroup - 2;
                        

                        if (simplified)
                        {
                            firstSetToShortcut = noOfKeysPerGroup - 1;
                        }

                        if (!simplified && !isLauncherMode && noOfKeysPerGroup == 48)
                        {
                            // Each page holds noOfKeysPerGroup - 2 tiles here, since its two
                            // command tiles are inserted below.
                            for (int i = 0; i < newThumbs.Count; i += noOfKeysPerGroup - 2)
                            {
                                // With 48 keys each page of 46 entries becomes 40 windows and 6
                                // blanks. Blanks go in only where the page reaches that far; a
                                // shorter last page gets none here and is filled by the padding
                                // below.
                                if (i + 31 < newThumbs.Count)
                                {
                                    // Three empty tiles go in at 31..33 and three at 43..45
                                    // because the later swap shifts each slot from 10 on by two.
                                    // On each page they end at 33..35 and 45..47, the slots
                                    // that fkeys_48 fills with BrowserBack.
                                    newThumbs.Insert(i + 31, new Thumb(IntPtr.Zero));
                                    newThumbs.Insert(i + 31, new Thumb(IntPtr.Zero));
                                    newThumbs.Insert(i + 31, new Thumb(IntPtr.Zero));
                                }

                                if (i + 43 < newThumbs.Count)
                                {
                                    newThumbs.Insert(i + 43, new Thumb(IntPtr.Zero));
                                    newThumbs.Insert(i + 43, new Thumb(IntPtr.Zero));
                                    newThumbs.Insert(i + 43, new Thumb(IntPtr.Zero));
                                }
                            }
                        }


                        /**Add Sticky Commands */
                        for (int i = firstSetToShortcut; i < newThumbs.Count; i += noOfKeysPerGroup)
                        {
                            // The loop bound is reread after each insertion, so commands go in
                            // only on pages that already reach slot i. With 12 keys and 11
                            // windows, WinX lands at 10 and NextGroup at 11, pushing the eleventh
                            // window to 12; with 10 windows nothing is inserted here.
                            int insertIndex = i;
                            if (!simplified)
                            {
                                Thumb miniCommandWinThumb = null;
                                if (currentWinX.Count > 0)
                                {
                                    miniCommandWinThumb = currentWinX[0];
                                    currentWinX.RemoveAt(0);
                                }
                                else
                                    miniCommandWinThumb = new Thumb(IntPtr.Zero) { Type = Thumb.ThumbType.WinXCommand };

                                newThumbs.Insert(insertIndex, miniCommandWinThumb);
                                insertIndex++;
                            }

                            Thumb newGroupThumb = null;
                            if (currentGroupNavigations.Count > 0)
                            {
                                newGroupThumb = currentGroupNavigations[0];
                                currentGroupNavigations.RemoveAt(0);
                            }
                            else
                                newGroupThumb = new Thumb(IntPtr.Zero) { Type = Thumb.ThumbType.NextGroup };

                            newThumbs.Insert(insertIndex, newGroupThumb);
                        }

                        /**Add Blank Thumbs */
                        int numberOfBlanks = noOfKeysPerGroup - (newThumbs.Count % noOfKeysPerGroup);
                        // numberOfBlanks is from 1 to noOfKeysPerGroup, and a full page when Count
                        // is already a multiple. Outside simplified mode two slots are kept for
                        // the closing WinX and Desktop: 12 keys and Count 13 give 11, less 2 is 9
                        // blanks, so WinX and Desktop land at 22 and 23.
                        if (!simplified)
                        {
                            if (numberOfBlanks == 0)
                            {
                                numberOfBlanks = noOfKeysPerGroup - 2;
                            }
                            else if (numberOfBlanks == 1)
                            {
                                // With exactly one free slot, a NextGroup tile fills it, and the
                                // closing tiles go on a new page after noOfKeysPerGroup - 2
                                // blanks.
                                newThumbs.Add(new Thumb(IntPtr.Zero) { Type = Thumb.ThumbType.NextGroup});
                                numberOfBlanks = noOfKeysPerGroup - 2;
                            }
                            else
                            {
                                numberOfBlanks -= 2;
                            }
                        }

                        // Blank tiles from the current collection are reused in order before new
                        // ones are made.
                        List<Thumb> previousBlankThumbs = this.Where(item => item.IsEmpty).ToList();
                        while (numberOfBlanks > 0)
                        {
                            Thumb blankThumb = null;
                            if (previousBlankThumbs.Count > 0)
                            {
                                blankThumb = previousBlankThumbs[0];
                                previousBlankThumbs.RemoveAt(0);
                            }
                            else
                                blankThumb = new Thumb(IntPtr.Zero);

                            newThumbs.Add(blankThumb);
                            numberOfBlanks -= 1;
                        }

                        if (!simplified)
                        {
                            // The closing WinX reuses the first leftover WinX tile if there is
                            // one, and the Desktop tile reuses the existing one.
                            Thumb winXThumb = currentWinX.Count > 0 ? currentWinX[0] : new Thumb(IntPtr.Zero) { Type = Thumb.ThumbType.WinXCommand };
                            newThumbs.Add(winXThumb);

                            Thumb desktopThumb = this.FirstOrDefault(item => item.Type == Thumb.ThumbType.Desktop);
                            if (desktopThumb == null)
                                desktopThumb = new Thumb(IntPtr.Zero) { Type = Thumb.ThumbType.Desktop };

                            newThumbs.Add(desktopThumb);
                        }

                        // Count is a whole number of pages here, so i + 23 is in range. This moves
                        // the commands from slots 22 and 23 to 10 and 11: a page a0..a21, W, N
                        // becomes a0..a10, N, a11..a21, W after the first step and a0..a9, W, N,
                        // a10..a21 after the second. Slots 10 and 11 carry F11 and F12.
                        if (noOfKeysPerGroup == 24)
                        {
                            for (int i = 0; i < newThumbs.Count; i += noOfKeysPerGroup)
                            {
                                Thumb thumb = newThumbs[i + 11];
                                newThumbs[i + 11] = newThumbs[i + 23];
                                newThumbs.RemoveAt(i + 23);
                                newThumbs.Insert(i + 12, thumb);

                                thumb = newThumbs[i + 10];
                                newThumbs[i + 10] = newThumbs[i + 23];
                                newThumbs.RemoveAt(i + 23);
                                newThumbs.Insert(i + 12, thumb);
                            }
                        }
                        else if (noOfKeysPerGroup == 48)
                        {
                            // The same rotation for 48 slots, taking the commands from slots 46
                            // and 47.
                            for (int i = 0; i < newThumbs.Count; i += noOfKeysPerGroup)
                            {
                                Thumb thumb = newThumbs[i + 11];
                                newThumbs[i + 11] = newThumbs[i + 47];
                                newThumbs.RemoveAt(i + 47);
                                newThumbs.Insert(i + 12, thumb);

                                thumb = newThumbs[i + 10];
                                newThumbs[i + 10] = newThumbs[i + 47];
                                newThumbs.RemoveAt(i + 47);
                                newThumbs.Insert(i + 12, thumb);
                            }
                        }
                    }

                    if (isLauncherMode)
                    {
                        // The window list is discarded. allthumbs is only used to attach running
                        // windows to launcher items.
                        newThumbs.Clear();

                        // Running window tiles grouped by RunLink; a window with no launcher item
                        // or an empty RunLink is not attached to any item.
                        Dictionary<string, List<Thumb>> runningThumbsByRunLink = new Dictionary<string, List<Thumb>>();

                        foreach (var runningThumb in allthumbs)
                        {
                            //Do not save state on UWP hwnd's
                            LauncherItem item = LauncherItem.CreateFromRunningApp(runningThumb);
                            if (item == null)
                                continue;

                            //Filter by matching launcher items
                            string key = item.RunLink;
                            if (string.IsNullOrEmpty(key))
                                continue;

                            if (!runningThumbsByRunLink.TryGetValue(key, out var list))
                            {
                                list = new List<Thumb>();
                                runningThumbsByRunLink[key] = list;
                            }
                            list.Add(runningThumb);
                        }

                        // 8000 empty slots form a grid where launcher items sit at their saved
                        // positions. Command and reserved slots are inserted into it only
                        // afterwards, below.
                        for (int i = 0; i < 8000; ++i)
                        {
                            newThumbs.Add(new Thumb(IntPtr.Zero));
                        }

                        var tilePerRow = Settings.getInstance().TilePerRow;
                        var launcherItems = LauncherItems.getInstance();
                        // Items are handled in slot order. Copies made while splitting are
                        // inserted right after the current item, so this loop visits them too.
                        var definedLauncherItems = launcherItems.All.OrderBy(p => p.GetActualIndex(tilePerRow)).ToList();
                        // Overflow step: 40 grid slots when tilePerRow is Tiles48, 10 otherwise.
                        // The insertion below likewise turns every 40 or 10 grid slots into one
                        // 48- or 12-slot page.
                        int numberOfThumbsToGoLeftOnOverflow = tilePerRow == TilePerRow.Tiles48 ? 40 : 10;

                        List<KeyValuePair<Thumb, int>> itemsToPutOnOverflow = new List<KeyValuePair<Thumb, int>>();
                        for (int j = 0; j < definedLauncherItems.Count; j++)
                        {
                            LauncherItem launcherItem = definedLauncherItems[j];
                            int launcherItemActualIndex = launcherItem.GetActualIndex(tilePerRow);
                            // An item whose slot is past the grid gets no tile.
                            if (launcherItemActualIndex < newThumbs.Count)
                            {
                                // The tile gets its own copy of the launcher item, so setting
                                // SelectedLauncherThumb below leaves the saved item unchanged.
                                Thumb thumbFromLauncherItem = new Thumb(IntPtr.Zero)
                                {
                                    IsMenuShowing = false,
                                    LauncherItem = new LauncherItem()
                                    {
                                        ExeFile = launcherItem.ExeFile,
                                        Name = launcherItem.Name,
                                        Index = launcherItem.Index,
                                        ShortcutLink = launcherItem.ShortcutLink,
                                        ChildrenState = launcherItem.ChildrenState,
                                        SelectedLauncherThumb = launcherItem.SelectedLauncherThumb,
                                        IsFile = launcherItem.IsFile,
                                        OverriddenTitle = launcherItem.OverriddenTitle,
                                        IsAdmin = launcherItem.IsAdmin
                                    }
                                };

                                thumbFromLauncherItem.RefreshTitle();
                                thumbFromLauncherItem.UpdateIcon();
                                // Running windows with the same RunLink become the tile's
                                // children, replacing any it had.
                                if (runningThumbsByRunLink.TryGetValue(thumbFromLauncherItem.LauncherItem.RunLink, out var childThumbs))
                                {
                                    thumbFromLauncherItem.ChildThumbs.Suspend();
                                    thumbFromLauncherItem.ChildThumbs.Clear();
                                    thumbFromLauncherItem.ChildThumbs.AddRange(childThumbs);
                                    thumbFromLauncherItem.ChildThumbs.Resume();
                                }

                                // An expanded item with no chosen window and several running
                                // windows is split. The first window goes to the item's own slot,
                                // and each further window gets a copy of the item at Index + n.
                                if (launcherItem.ChildrenState != Thumb.ChildThumbState.Collapsed && launcherItem.SelectedLauncherThumb == null && thumbFromLauncherItem.ChildThumbs.Count > 1)
                                {
                                    for (int n = 0; n < thumbFromLauncherItem.ChildThumbs.Count; ++n)
                                    {
                                        if (n == 0)
                                        {
                                            thumbFromLauncherItem.LauncherItem.SelectedLauncherThumb = thumbFromLauncherItem.ChildThumbs[n];
                                            thumbFromLauncherItem.RefreshTitle();
                                            // A tile already in the item's own slot, such as an
                                            // earlier item's copy, goes to the overflow list.
                                            Thumb ownSlotThumb = newThumbs[launcherItemActualIndex];
                                            if (ownSlotThumb.Handle != IntPtr.Zero || ownSlotThumb.LauncherItem != null)
                                                itemsToPutOnOverflow.Add(new KeyValuePair<Thumb, int>(ownSlotThumb, launcherItemActualIndex));
                                            newThumbs[launcherItemActualIndex] = thumbFromLauncherItem;
                                        }
                                        else if (launcherItem.Index + n < newThumbs.Count)
                                        {
                                            // Each further window gets a copy of the saved item
                                            // with Index moved by n. Because the copy is inserted
                                            // at j + 1, it is handled as an item of its own on a
                                            // later pass, and with SelectedLauncherThumb set it
                                            // takes the plain placement branch.
                                            LauncherItem childLauncher = new LauncherItem();
                                            childLauncher.CopyFrom(launcherItem);
                                            childLauncher.SelectedLauncherThumb = thumbFromLauncherItem.ChildThumbs[n];
                                            childLauncher.Index = launcherItem.Index + n;
                                            definedLauncherItems.Insert(j + 1, childLauncher);
                                            int currentIndex = childLauncher.GetActualIndex(tilePerRow);
                                            Thumb currentThumb = newThumbs[currentIndex];
                                            // A slot counts as free only if it has no window
                                            // handle and no launcher item. A tile already there
                                            // goes to the overflow list and leaves the slot to the
                                            // copy.
                                            if (currentThumb.Handle == IntPtr.Zero && currentThumb.LauncherItem == null)
                                            {
                                                // The slot is free, so nothing moves now; the copy
                                                // claims it when the loop reaches it.
                                                continue;
                                            }
                                            else
                                            {
                                                itemsToPutOnOverflow.Add(new KeyValuePair<Thumb, int>(currentThumb, currentIndex));
                                                newThumbs[currentIndex] = new Thumb(IntPtr.Zero);
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Plain placement. Unlike the split case, here the new tile
                                    // itself overflows when its slot is taken, and the tile
                                    // already there stays.
                                    Thumb currentThumb = newThumbs[launcherItemActualIndex];
                                    if (currentThumb.Handle == IntPtr.Zero && currentThumb.LauncherItem == null)
                                    {
                                        newThumbs[launcherItemActualIndex] = thumbFromLauncherItem;
                                    }
                                    else
                                    {
                                        itemsToPutOnOverflow.Add(new KeyValuePair<Thumb, int>(thumbFromLauncherItem, launcherItemActualIndex));
                                    }
                                }
                            }


                        }

                        // Each overflow tile searches forward one step at a time from its slot,
                        // then again from the start of the grid at the same offset. With step 10,
                        // a tile from slot 25 tries 35, 45 and so on to 7995; then 8005 % 10 = 5
                        // starts a second pass at 5, 15 and onward. A tile with no free slot in
                        // either pass is left out.
                        foreach (KeyValuePair<Thumb, int> kvp in itemsToPutOnOverflow)
                        {
                            Thumb overflowThumb = kvp.Key;
                            int index = kvp.Value;
                            index += numberOfThumbsToGoLeftOnOverflow;

                            bool isPlaced = false;
                            while (!isPlaced && index < newThumbs.Count)
                            {
                                Thumb currentThumb = newThumbs[index];
                                if (currentThumb.Handle == IntPtr.Zero && currentThumb.LauncherItem == null)
                                {
                                    newThumbs[index] = overflowThumb;
                                    isPlaced = true;
                                }
                                index += numberOfThumbsToGoLeftOnOverflow;
                            }

                            if (!isPlaced)
                            {
                                // index differs from the starting slot by whole steps, so the
                                // remainder is that slot's offset within a step.
                                index %= numberOfThumbsToGoLeftOnOverflow;
                                while (!isPlaced && index < newThumbs.Count)
                                {
                                    Thumb currentThumb = newThumbs[index];
                                    if (currentThumb.Handle == IntPtr.Zero && currentThumb.LauncherItem == null)
                                    {
                                        newThumbs[index] = overflowThumb;
                                        isPlaced = true;
                                    }
                                    index += numberOfThumbsToGoLeftOnOverflow;
                                }
                            }
                        }


                        // Turns every 40 grid slots into a 48-slot page: WinX at 10, NextGroup at
                        // 11 (Desktop on the last page), and WinXCommand tiles at 33 to 35 and 45
                        // to 47. 8000 / 40 gives 200 pages and 9600 tiles.
                        if (noOfKeysPerGroup == 48)
                        {


                            for (int i = 0; i < newThumbs.Count; i += 48)
                            {
                                newThumbs.Insert(i + 10, new Thumb(IntPtr.Zero) { Type = Thumb.ThumbType.WinXCommand });
                                newThumbs.Insert(i + 11, new Thumb(IntPtr.Zero) { Type = (i <= newThumbs.Count - 48 ? Thumb.ThumbType.NextGroup : Thumb.ThumbType.Desktop) });

                                newThumbs.Insert(i + 33, new Thumb(IntPtr.Zero) { Type = Thumb.ThumbType.WinXCommand });
                                newThumbs.Insert(i + 34, new Thumb(IntPtr.Zero) { Type = Thumb.ThumbType.WinXCommand });
                                newThumbs.Insert(i + 35, new Thumb(IntPtr.Zero) { Type = Thumb.ThumbType.WinXCommand });

                                // On the last page the grid runs out at slot 45, so the three
                                // tiles are appended, which still puts them at 45 to 47.
                                if (i + 45 < newThumbs.Count)
                                {
                                    newThumbs.Insert(i + 45, new Thumb(IntPtr.Zero) { Type = Thumb.ThumbType.WinXCommand });
                                    newThumbs.Insert(i + 46, new Thumb(IntPtr.Zero) { Type = Thumb.ThumbType.WinXCommand });
                                    newThumbs.Insert(i + 47, new Thumb(IntPtr.Zero) { Type = Thumb.ThumbType.WinXCommand });
                                }
                                else
                                {
                                    newThumbs.Add(new Thumb(IntPtr.Zero) { Type = Thumb.ThumbType.WinXCommand });
                                    newThumbs.Add(new Thumb(IntPtr.Zero) { Type = Thumb.ThumbType.WinXCommand });
                                    newThumbs.Add(new Thumb(IntPtr.Zero) { Type = Thumb.ThumbType.WinXCommand });
                                }
                            }
                        }
                        else
                        {
                            // Every 10 grid slots become a 12-slot block with WinX at 10 and
                            // NextGroup at 11, or Desktop in the final block; 8000 slots give 800
                            // blocks and 9600 tiles.
                            for (int i = 0; i < newThumbs.Count; i += 12)
                            {
                                newThumbs.Insert(i + 10, new Thumb(IntPtr.Zero) { Type = Thumb.ThumbType.WinXCommand });
                                newThumbs.Insert(i + 11, new Thumb(IntPtr.Zero) { Type = (i <= newThumbs.Count - 12 ? Thumb.ThumbType.NextGroup : Thumb.ThumbType.Desktop) });
                            }
                        }
                    }

                    if (isLauncherMode)
                    {
                        // Launcher mode replaces the contents as one batch, suspending and
                        // clearing here if forceRefresh did not.
                        if (!suspendCollectionChange)
                        {
                            Suspend();
                            Clear();
                            suspendCollectionChange = true;
                        }
                        AddRange(newThumbs);
                        UpdateGroup(0);
                    }
                    else // Instead of using clear and add, try to only move, or add and remove
                    {
                        // Other modes merge the new list in, so reused Thumb objects move instead
                        // of being removed and added again; membership follows Thumb's own
                        // equality and hashing.
                        HashSet<Thumb> newSet = new HashSet<Thumb>();

                        foreach (var newThumb in newThumbs)
                            newSet.Add(newThumb);

                        // Remove objects in current dictionary that are not predicted to be in new dictionary
                        foreach (var thumb in new List<Thumb>(this))
                        {
                            if (thumb != null)
                            {
                                if (!newSet.Contains(thumb))
                                {
                                    Remove(thumb);

                                    // A removed window also loses its order number, so it gets a
                                    // fresh one if it reappears.
                                    order.Remove(thumb.Handle);
                                }
                            }
                        }

                        // Makes position i match the new list: a match is skipped, a slot past the
                        // end is appended, and otherwise the tile moves from its old index or is
                        // inserted.
                        for (int i = 0; i < newThumbs.Count; ++i)
                        {
                            Thumb newThumb = newThumbs[i];
                            Thumb currentThumb = null;
                            if (i < Count)
                                currentThumb = this[i];

                            if (Thumb.IsEqual(newThumb, currentThumb))
                            {
                                continue;
                            }
                            else if (currentThumb == null)
                            {
                                Add(newThumb);
                            }
                            else
                            {
                                int oldIndex = this.IndexOf(newThumb);

                                if (oldIndex >= 0)
                                    Move(oldIndex, i);
                                else
                                    Insert(i, newThumb);
                            }
                        }

                        UpdateGroup(0);
                    }

                    // Replaces the built tiles with a page picker: one Page tile per full page of
                    // the list, in blocks of noOfKeysPerGroup that keep the same command slots as
                    // ordinary pages.
                    if (isShowPageNumbers)
                    {
                        // Counts whole pages only: 9600 launcher tiles in pages of 48 give 200
                        // numbers, which need 5 blocks at 40 per block.
                        int numberOfPageNumbers = (int)Math.Floor((double)Count / (double)noOfKeysPerGroup);
                        int numberOfTilesPerRowForPageNumberInsert = noOfKeysPerGroup == 48 ? 40 : 10;
                        int lettersPerPageNumber = noOfKeysPerGroup == 48 ? 1 : 4;
                        int numberOfPageNumberRows = (int)Math.Ceiling((double)numberOfPageNumbers / (double)numberOfTilesPerRowForPageNumberInsert);

                        HashSet<int> pageNumbersWithData = new HashSet<int>();

                        for (int i = 0; i < Count; i++)
                        {
                            var thumb = this[i];
                            // A page counts as having data if any tile on it has a window or a
                            // launcher item; page numbers are 1-based.
                            if (thumb.Handle != IntPtr.Zero || thumb.LauncherItem != null)
                            {
                                int pageNumber = (int)Math.Floor((double)i / (double)noOfKeysPerGroup) + 1;
                                pageNumbersWithData.Add(pageNumber);
                            }
                        }

                        // The collection is emptied only after the pass above has read it.
                        Clear();

                        int pageNumberIndex = 0;
                        for (int row = 0; row < numberOfPageNumberRows; row++)
                        {
                            for (int i = 0; i < noOfKeysPerGroup; i++)
                            {
                                // Slots 10 and 11 hold WinX and NextGroup, with Desktop in the
                                // last block, and for 48 keys the reserved slots stay blank. Every
                                // other slot takes the next page number until all are used, then a
                                // blank.
                                if (i == 10)
                                    Add(new Thumb(IntPtr.Zero) { Type = Thumb.ThumbType.WinXCommand });
                                else if (i == 11)
                                {
                                    // Deal with next arrow and back button thumbs
                                    if (row + 1 == numberOfPageNumberRows)
                                        Add(new Thumb(IntPtr.Zero) { Type = Thumb.ThumbType.Desktop });
                                    else
                                        Add(new Thumb(IntPtr.Zero) { Type = Thumb.ThumbType.NextGroup });
                                }
                                else if (noOfKeysPerGroup == 48 && ((i >= 33 && i <= 35) || (i >= 45 && i <= 47))) // blank
                                {
                                    Add(new Thumb(IntPtr.Zero));
                                }
                                else
                                {
                                    if (pageNumberIndex >= numberOfPageNumbers)
                                        Add(new Thumb(IntPtr.Zero));
                                    else
                                    {
                                        pageNumberIndex++;
                                        Add(new Thumb(IntPtr.Zero) { 
                                            Type = Thumb.ThumbType.Page, 
                                            PageNumber = pageNumberIndex, 
                                            LettersPerPageNumber = lettersPerPageNumber,
                                            HasPageData = pageNumbersWithData.Contains(pageNumberIndex)
                                        });
                                    }
                                }
                            }
                        }

                        UpdateGroup(0);
                    }

                }
            }
            finally
            {
                // Resumes notifications only if this call suspended them.
                if (suspendCollectionChange)
                    Resume();


                // Set Back to 1st Group for page numbers only if toggled
                if (isShowPageNumbers != previouslyPageMode)
                {
                    // Entering page-number mode saves the page shown before the refresh and jumps
                    // to the first page. Leaving restores the saved page once, then forgets it.
                    if (isShowPageNumbers)
                    {
                        BeforeShowPageNumbersGroup = previousGroup;
                        Group = 0;
                    }
                    else
                    {
                        if (BeforeShowPageNumbersGroup != null)
                        {
                            Group = BeforeShowPageNumbersGroup.Value;
                            BeforeShowPageNumbersGroup = null;
                        }
                    }
                    previouslyPageMode = isShowPageNumbers;
                }
            }

        }

        /// <summary>
        /// Page shown before page-number mode began; null when there is nothing to restore.
        /// </summary>
        public int? BeforeShowPageNumbersGroup { get; set; } = null;

        /// <summary>
        /// Page-number setting from the previous Refresh, used to detect a toggle.
        /// </summary>
        private bool previouslyPageMode = false;

        /// <summary>
        /// Keeps keys in step with changes made outside Refresh. It is skipped while the base
        /// class's suspended flag is set; Refresh ends with its own UpdateGroup call in every
        /// branch.
        /// </summary>
        protected override void OnCollectionChanged(System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            base.OnCollectionChanged(e);

            if (!suspended)
                UpdateGroup(0);
        }

        /// <summary>
        /// Wraps group into range and assigns keys. A page starting at or past Count wraps to 0,
        /// and a negative page goes to the last one. Then each tile's key is cleared except
        /// BrowserBack, and the current page's tiles get FKeys in slot order, so a short last page
        /// leaves its later keys unused.
        /// </summary>
        private void UpdateGroup(int increment)
        {
            int index = group * FKeys.Count;
            if (Count <= index)
            {
                group = 0;
                index = 0;
            }
            else if (group < 0)
            {
                // Last page: with 30 tiles and 12 keys, floor(29 / 12) = 2, starting at item 24.
                group = (int)Math.Floor((double)(Count - 1) / (double)FKeys.Count);
                index = group * FKeys.Count;
            }

            foreach (var thumb in this)
            {
                // Tiles carrying BrowserBack keep it across page changes; all others lose their
                // key before the current page is labelled.
                if (thumb.FKey != Key.BrowserBack)
                    thumb.FKey = Key.None;
            }

            for (int i = index; i < Count && i < index + FKeys.Count; i++)
            {
                this[i].FKey = FKeys[i - index];
            }

            OnGroupChanged(increment);
        }

        /// <summary>
        /// Raises GroupChanged with the increment given to UpdateGroup.
        /// </summary>
        protected virtual void OnGroupChanged(int increment)
        {
            if (GroupChanged != null)
                GroupChanged(this, new Efk.Common.Wpf.EventArgs<int>(increment));
        }
    }

}
