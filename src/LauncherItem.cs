/*
 * Builds launcher tiles from running windows and maps keyboard keys onto tile positions. For a
 * window, CreateFromRunningApp resolves the owning process and its executable, checks whether the
 * process token is in the Administrators group, and looks the executable up in a cache of shortcut
 * targets gathered from the Desktop and Start Menu folders. That lookup supplies a friendlier name
 * and a shortcut path, which RunLink prefers over the raw executable. CalculateIndex turns a group
 * number and a key into a stored index, and GetActualIndex turns that stored index into the
 * displayed slot. The two must change together, because in the 10-per-group layout some stored
 * values are placeholders that only GetActualIndex resolves.
 */
using System;

namespace ProgramPicker
{
    public class LauncherItem
    {
        /// <summary>
        /// New items start as non-admin with collapsed children; object initializers and
        /// deserialization can overwrite both.
        /// </summary>
        public LauncherItem()
        {
            IsAdmin = false;
            ChildrenState = Thumb.ChildThumbState.Collapsed;
        }
        public string Name { get; set; }
        public string OverriddenTitle { get; set; }

        /// <summary>
        /// The live Thumb reference is kept out of XML serialization, so it is always null after an
        /// item is read back.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public Thumb SelectedLauncherThumb { get; set; }

        public string ShortcutLink { get; set; }
        public bool IsAdmin { get; set; }

        public Thumb.ChildThumbState ChildrenState { get; set; }

        /// <summary>
        /// Get-only, so XmlSerializer skips it; it is recomputed on every read and yields the
        /// shortcut when one is set, otherwise ExeFile, which may itself be null or empty.
        /// </summary>
        public string RunLink { get { return RunLinkCalc(ShortcutLink, ExeFile); } }
        private static string RunLinkCalc(string shortcut, string exe)
        {
            var returnValue = shortcut;
            if (string.IsNullOrEmpty(returnValue))
                returnValue = exe;

            return returnValue;
        }

        private string exeFileName = null;
        public string ExeFile
        {
            get { return exeFileName; }
            // Clearing the cached icon only on a real change makes the next Image read fetch the
            // icon of the new executable, while setting the same path again keeps the cache.
            set
            {
                if (exeFileName != value)
                {
                    exeFileName = value;
                    image = null;
                }
            }
        }

        public int Index { get; set; }
        public bool IsFile { get; set; }

        private System.Windows.Media.Imaging.BitmapSource image = null;
        /// <summary>
        /// Loaded lazily from ExeFile on first read and cached until ExeFile changes; if the helper
        /// returns null, each read calls it again.
        /// </summary>
        public System.Windows.Media.Imaging.BitmapSource Image
        {
            get
            {
                if (image == null)
                    image = ProgramPicker.IconHelper.GetIconAssociatedWithExe(this.ExeFile);

                return image;
            }
        }

        /// <summary>
        /// In the 48-tile layout the stored index is already the slot; otherwise each page of 40
        /// keeps offsets 0–19 as they are and rearranges 20–39 so the two placeholder values
        /// written by CalculateIndex for F10 land on slots 29 and 39.
        /// </summary>
        public int GetActualIndex(TilePerRow tilePerRow)
        {
            if(tilePerRow == TilePerRow.Tiles48)
                return this.Index;

            // Example: Index 62 gives page 1 and remainder 22; it falls in the 22–30 range, so the
            // slot is 40 + 20 = 60.
            var remainder = Index % (40);
            var page = (int)Math.Floor((double)Index / (40));

            if(remainder >= 0 && remainder <= 19)
            {
                return (page * 40) + remainder;
            }
            else if(remainder == 20)
            {
                // Remainder 20 is the F10 placeholder of a third group, e.g. Index 60 becomes 40 +
                // 29 = 69.
                return (page * 40) + 29;
            }
            else if (remainder == 21)
            {
                return (page * 40) + 39;
            }
            else if (remainder >= 22 && remainder <= 30)
            {
                // Remainders 22–30 are F1–F9 of a third group; shifting down by 2 packs them into
                // 20–28, ahead of the F10 slot 29.
                return (page * 40) + (remainder - 2);
            }
            else if (remainder >= 31 && remainder <= 39)
            {
                // Remainders 31–39 are F1–F9 of a fourth group; shifting down by 1 packs them into
                // 30–38, ahead of the F10 slot 39.
                return (page * 40) + (remainder - 1);
            }
            // Reached only for a negative Index, because C# gives a negative remainder there, e.g.
            // Index -1 returns -1.
            return -1;
        }

        /// <summary>
        /// Returns a stored index, not a slot; callers pass it through GetActualIndex. Keys not
        /// listed for the current layout return -1.
        /// </summary>
        public static int CalculateIndex(int group, TilePerRow tilePerRow, System.Windows.Input.Key key)
        {
            if (tilePerRow == TilePerRow.Tiles48)
            {
                // Each group spans 40 indexes: F1–F10 give 0–9, D1–D0 give 10–19, minus and plus
                // give 20–21, Q–O give 22–30 and A–L give 31–39. For example, group 1 with S gives
                // 72.
                if (key == System.Windows.Input.Key.F1)
                    return (group * 40) + 0;
                else if (key == System.Windows.Input.Key.F2)
                    return (group * 40) + 1;
                else if (key == System.Windows.Input.Key.F3)
                    return (group * 40) + 2;
                else if (key == System.Windows.Input.Key.F4)
                    return (group * 40) + 3;
                else if (key == System.Windows.Input.Key.F5)
                    return (group * 40) + 4;
                else if (key == System.Windows.Input.Key.F6)
                    return (group * 40) + 5;
                else if (key == System.Windows.Input.Key.F7)
                    return (group * 40) + 6;
                else if (key == System.Windows.Input.Key.F8)
                    return (group * 40) + 7;
                else if (key == System.Windows.Input.Key.F9)
                    return (group * 40) + 8;
                else if (key == System.Windows.Input.Key.F10)
                    return (group * 40) + 9;
                else if (key == System.Windows.Input.Key.D1)
                    return (group * 40) + 10;
                else if (key == System.Windows.Input.Key.D2)
                    return (group * 40) + 11;
                else if (key == System.Windows.Input.Key.D3)
                    return (group * 40) + 12;
                else if (key == System.Windows.Input.Key.D4)
                    return (group * 40) + 13;
                else if (key == System.Windows.Input.Key.D5)
                    return (group * 40) + 14;
                else if (key == System.Windows.Input.Key.D6)
                    return (group * 40) + 15;
                else if (key == System.Windows.Input.Key.D7)
                    return (group * 40) + 16;
                else if (key == System.Windows.Input.Key.D8)
                    return (group * 40) + 17;
                else if (key == System.Windows.Input.Key.D9)
                    return (group * 40) + 18;
                else if (key == System.Windows.Input.Key.D0)
                    return (group * 40) + 19;
                else if (key == System.Windows.Input.Key.OemMinus)
                    return (group * 40) + 20;
                else if (key == System.Windows.Input.Key.OemPlus)
                    return (group * 40) + 21;
                else if (key == System.Windows.Input.Key.Q)
                    return (group * 40) + 22;
                else if (key == System.Windows.Input.Key.W)
                    return (group * 40) + 23;
                else if (key == System.Windows.Input.Key.E)
                    return (group * 40) + 24;
                else if (key == System.Windows.Input.Key.R)
                    return (group * 40) + 25;
                else if (key == System.Windows.Input.Key.T)
                    return (group * 40) + 26;
                else if (key == System.Windows.Input.Key.Y)
                    return (group * 40) + 27;
                else if (key == System.Windows.Input.Key.U)
                    return (group * 40) + 28;
                else if (key == System.Windows.Input.Key.I)
                    return (group * 40) + 29;
                else if (key == System.Windows.Input.Key.O)
                    return (group * 40) + 30;
                else if (key == System.Windows.Input.Key.A)
                    return (group * 40) + 31;
                else if (key == System.Windows.Input.Key.S)
                    return (group * 40) + 32;
                else if (key == System.Windows.Input.Key.D)
                    return (group * 40) + 33;
                else if (key == System.Windows.Input.Key.F)
                    return (group * 40) + 34;
                else if (key == System.Windows.Input.Key.G)
                    return (group * 40) + 35;
                else if (key == System.Windows.Input.Key.H)
                    return (group * 40) + 36;
                else if (key == System.Windows.Input.Key.J)
                    return (group * 40) + 37;
                else if (key == System.Windows.Input.Key.K)
                    return (group * 40) + 38;
                else if (key == System.Windows.Input.Key.L)
                    return (group * 40) + 39;
            }
            else
            {
                // Groups come four to a page of 40 here. Groups 2 and 3 of each page get an offset
                // so that F1–F9 skip the two placeholder values. Example: group 2 with F1 gives 20
                // + 2 = 22, which GetActualIndex shows as slot 20; group 3 with F1 gives 31, shown
                // as 30.
                var subGroup = group % 4;
                var extra = (subGroup == 2) ? 2 : ((subGroup == 3) ? 1 : 0);

                if (key == System.Windows.Input.Key.F1)
                    return (group * 10) + (0 + extra);
                else if (key == System.Windows.Input.Key.F2)
                    return (group * 10) + (1 + extra);
                else if (key == System.Windows.Input.Key.F3)
                    return (group * 10) + (2 + extra);
                else if (key == System.Windows.Input.Key.F4)
                    return (group * 10) + (3 + extra);
                else if (key == System.Windows.Input.Key.F5)
                    return (group * 10) + (4 + extra);
                else if (key == System.Windows.Input.Key.F6)
                    return (group * 10) + (5 + extra);
                else if (key == System.Windows.Input.Key.F7)
                    return (group * 10) + (6 + extra);
                else if (key == System.Windows.Input.Key.F8)
                    return (group * 10) + (7 + extra);
                else if (key == System.Windows.Input.Key.F9)
                    return (group * 10) + (8 + extra);
                else if (key == System.Windows.Input.Key.F10)
                {
                    // F10 of groups 2 and 3 gives 20 and 21 past the page's offset. GetActualIndex
                    // turns these into slots 29 and 39, the last tile of groups 2 and 3 on that
                    // page.
                    if (subGroup == 2)
                    {
                        // Example: group 6 has subGroup 2, so F10 gives (6 - 2) * 10 + 20 = 60,
                        // which GetActualIndex shows as 69.
                        return ((group - subGroup) * 10) + 20;
                    }
                    else if (subGroup == 3)
                    {
                        return ((group - subGroup) * 10) + 21;
                    }
                    else
                    {
                        return (group * 10) + 9;
                    }
                }
            }
            // Any key without a branch in the chosen layout falls through to -1.
            return -1;
        }

        #region Query Program Path Out Of Running Exe.

        /// <summary>
        /// Access-right flags for process tokens; TOKEN_ALL_ACCESS is the mask requested from
        /// OpenProcessToken below.
        /// </summary>
        private const int STANDARD_RIGHTS_REQUIRED = 0x000F0000;
        private const int TOKEN_ASSIGN_PRIMARY = 0x00000001;
        private const int TOKEN_DUPLICATE = 0x00000002;
        private const int TOKEN_IMPERSONATE = 0x00000004;
        private const int TOKEN_QUERY = 0x00000008;
        private const int TOKEN_QUERY_SOURCE = 0x00000010;
        private const int TOKEN_ADJUST_GROUPS = 0x00000040;
        private const int TOKEN_ADJUST_PRIVILEGES = 0x00000020;
        private const int TOKEN_ADJUST_SESSIONID = 0x00000100;
        private const int TOKEN_ADJUST_DEFAULT = 0x00000080;
        private const int TOKEN_ALL_ACCESS = 0x000F01FF;

        [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(nint ProcessHandle, uint DesiredAccess, out nint TokenHandle);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(nint hObject);

        /// <summary>
        /// Opens the token of the given process, wraps it in a WindowsIdentity and asks whether
        /// that principal is in the built-in Administrators role. Any exception, including one from
        /// reading process.Handle, yields false.
        /// </summary>
        private static bool IsUserAdministrator(System.Diagnostics.Process process)
        {
            System.Security.Principal.WindowsIdentity identity = null;
            try
            {
                nint tokenHandle = IntPtr.Zero;
                try
                {
                    // The Boolean result is not checked; if opening fails, tokenHandle stays zero
                    // and the WindowsIdentity constructor is left to throw, which the catches turn
                    // into false.
                    OpenProcessToken(process.Handle, TOKEN_ALL_ACCESS, out tokenHandle);
                    identity = new System.Security.Principal.WindowsIdentity(tokenHandle);
                    System.Security.Principal.WindowsPrincipal principal =
                            new System.Security.Principal.WindowsPrincipal(identity);
                    return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
                }
                finally
                {
                    // The inner finally closes the token handle as soon as the role check returns;
                    // the identity is disposed afterwards by the outer finally.
                    CloseHandle(tokenHandle);
                }
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            catch (System.Exception)
            {
                return false;
            }
            finally
            {
                if (identity != null) identity.Dispose();
            }
        }

        /// <summary>
        /// Returns null for a missing thumb or window handle, for a process whose module path
        /// cannot be read, and for the application frame host. Otherwise it builds an item whose
        /// name and shortcut come from the shortcut cache when the executable matches a cached
        /// target.
        /// </summary>
        public static LauncherItem CreateFromRunningApp(Thumb thumb)
        {
            if (thumb == null || thumb.Handle == IntPtr.Zero)
            {
                return null;
            }
            else
            {
                uint processId;
                // The window handle gives only the owning process id; the process object and
                // module path are then looked up from that id.
                Efk.Common.Wpf.Interop.GetWindowThreadProcessId(thumb.Handle, out processId);

                using var process = System.Diagnostics.Process.GetProcessById((int)processId);
                var isAdmin = IsUserAdministrator(process);
                var processFileName = ProgramPicker.IconHelper.GetMainModuleFilepath((int)processId, process);
                // The null test and the empty test both send an unreadable path to the null
                // return.
                if (processFileName == null || string.IsNullOrEmpty(processFileName)) return null;
                // The comparison lowercases the path first, so the substring test ignores case.
                if (processFileName != null && processFileName.ToLower().Contains("applicationframehost"))
                {
                    // This process is the base windows apps, which doesn't provide
                    // much assistance.
                    return null;
                }

                // The window title is the fallback name when no shortcut or special name matches.
                var name = thumb.Title;
                var shortcutLink = "";
                string programName = "";
                string link = "";
                // The first call pays for scanning every shortcut folder; later calls are
                // dictionary lookups.
                GetAppLinkFromExe(processFileName, ref programName, ref link);
                if (!string.IsNullOrEmpty(programName))
                    name = programName;

                if (!string.IsNullOrEmpty(link))
                {
                    shortcutLink = link;
                }
                else
                {
                }

                // Items made here start at Index 0 with no title override; the caller is expected
                // to set the index.
                return new LauncherItem()
                {
                    ExeFile = processFileName,
                    ShortcutLink = shortcutLink,
                    Name = name,
                    Index = 0,
                    IsFile = false,
                    OverriddenTitle = null,
                    IsAdmin = isAdmin
                };
            }
        }
        #endregion

        /// <summary>
        /// Expand this thumb to reveal the childrens.
        /// </summary>
        /// <param name="isTemporary"></param>
        /// <returns>Returns true if children are revealed, otherwise returns false.</returns>
        public bool ExpandTiles(bool isTemporary)
        {
            if (isTemporary)
            {
                // Only expanded if childends are currently collapsed
                if (ChildrenState == Thumb.ChildThumbState.Collapsed)
                {
                    // Temp expanded
                    ChildrenState = Thumb.ChildThumbState.TempExpanded;
                    return true;
                }
            }
            // Non-temporary requests, or children that are not collapsed, leave ChildrenState
            // unchanged and return false.
            return false;
        }

        public void CopyFrom(LauncherItem item)
        {
            // The backing fields are copied first so that the ExeFile assignment below sees an
            // equal value and keeps the copied icon rather than clearing it.
            this.exeFileName = item.exeFileName;
            this.image = item.image;
            Name = item.Name;
            ShortcutLink = item.ShortcutLink;
            ChildrenState = item.ChildrenState;
            ExeFile = item.ExeFile;
            Index = item.Index;
            SelectedLauncherThumb = item.SelectedLauncherThumb;
            IsFile = item.IsFile;
            OverriddenTitle = item.OverriddenTitle;
            IsAdmin = item.IsAdmin;
        }
        /// <summary>
        /// Static caches shared by every item and keyed by the lowercased target path of each
        /// shortcut: one holds the link's own target data, the other the shortcut file's display
        /// name and path. Both are filled together by LoadAllApps.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, ShellLinkObjectWrapper> lookupLink = null;
        private static System.Collections.Generic.Dictionary<string, FolderItemWrapper> lookupLinkFileName = null;

        private static void GetAppLinkFromExe(string exePath, ref string programName, ref string linkPath)
        {
            // Both dictionaries are created and filled on first use only. Nothing reloads them, so
            // shortcuts added later are not seen during the process's lifetime.
            if(lookupLink == null)
            {
                lookupLink = new System.Collections.Generic.Dictionary<string, ShellLinkObjectWrapper>();
                lookupLinkFileName = new System.Collections.Generic.Dictionary<string, FolderItemWrapper>();

                LoadAllApps(Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
                LoadAllApps(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu));
                // Folders are scanned in this order, and later entries overwrite earlier ones for
                // the same target, so a Common Start Menu shortcut wins over a Desktop one.
                LoadAllApps(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu));
            }

            // The null check comes after the cache build, so even a null path triggers the first
            // scan.
            if (exePath == null) return;
            var targetExePath = exePath.ToLower();
            // Explorer and cmd get fixed names and leave linkPath as the caller passed it, so
            // RunLink falls back to the executable for them.
            if (targetExePath.EndsWith("\\windows\\explorer.exe"))
            {
                // The explorer isn't started from link, so this would 
                // mean that we know it's Windows Explorer, but the user
                // can pick another folder. So we update it's name here.
                programName = "Windows Explorer";
            }
            else if (targetExePath.EndsWith("\\windows\\system32\\cmd.exe"))
            {
                // Command Prompt.
                programName = "Command Prompt";
            }
            else
            {
                // Clearing programName signals no match to the caller, which then keeps the window
                // title.
                programName = null;

                if ((lookupLink.TryGetValue(targetExePath, out _)))
                {
                    FolderItemWrapper folderItemWrapper;
                    // Both dictionaries share the same keys, so a hit in the first normally means
                    // a hit in the second; the shortcut's display name and file path are what get
                    // returned.
                    if ((lookupLinkFileName.TryGetValue(targetExePath, out folderItemWrapper)))
                    {
                        programName = folderItemWrapper.Name;
                        linkPath = folderItemWrapper.Path;
                    }
                }
            }
        }

        /// <summary>
        /// Collects shortcut targets under searchPath into the two caches. Directory.GetFiles with
        /// AllDirectories already walks the whole tree, so the queue holds only the starting
        /// folder.
        /// </summary>
        private static void LoadAllApps(string searchPath)
        {
            System.Collections.Generic.Queue<string> DirQueue = new System.Collections.Generic.Queue<string>();

            DirQueue.Enqueue(searchPath);

            while (DirQueue.Count > 0)
            {
                // Errors from listing the folder tree occur outside the per-file try below, so
                // they are not absorbed here.
                string currPath = DirQueue.Dequeue();

                // Process files in current dir
                string[] searchFiles = System.IO.Directory.GetFiles(currPath, "*.lnk", System.IO.SearchOption.AllDirectories);

                if(searchFiles != null)
                {
                    foreach (var currFile in searchFiles)
                    {
                        // Each shortcut is parsed in its own try, so one unreadable or broken link
                        // is skipped without stopping the scan.
                        try
                        {
                            var folderPath = System.IO.Path.GetDirectoryName(currFile);
                            var fileName = System.IO.Path.GetFileName(currFile);


                            // The Shell.Application COM object is used through dynamic binding to
                            // resolve the .lnk file into its target, arguments and description.
                            var shellObjectType = System.Type.GetTypeFromProgID("Shell.Application");
                            dynamic _shellObject = Activator.CreateInstance(shellObjectType);
                            dynamic _folderItemsToExtract = _shellObject.NameSpace(folderPath);
                            dynamic _folderItemToExtract = _folderItemsToExtract.ParseName(fileName);
                            if (_folderItemToExtract != null)
                            {
                                // Only shortcuts that are links to file-system items are kept;
                                // targets without a path are skipped below.
                                if (_folderItemToExtract.IsLink && _folderItemToExtract.IsFileSystem)
                                {
                                    var _folderItemLink = _folderItemToExtract.GetLink;

                                    string targetPath = _folderItemLink.Path;

                                    if (!string.IsNullOrEmpty(targetPath))
                                    {
                                        // Keys are lowercased to match the lowercased executable
                                        // path used for lookups, while the stored Path keeps its
                                        // original case.
                                        var path = targetPath.ToLower();

                                        // store shell properties into dictionary
                                        string lnkArguments = _folderItemLink.Arguments;
                                        string lnkDescription = _folderItemLink.Description;
                                        string lnkPath = _folderItemLink.Path;
                                        // Assigning through the indexer replaces any earlier
                                        // shortcut to the same target instead of throwing on a
                                        // duplicate key.
                                        lookupLink[path] = new ShellLinkObjectWrapper
                                        {
                                            Arguments = lnkArguments,
                                            Description = lnkDescription,
                                            Path = lnkPath
                                        };

                                        string linkFileName = _folderItemToExtract.Name;
                                        string linkFilePath = _folderItemToExtract.Path;
                                        lookupLinkFileName[path] = new FolderItemWrapper()
                                        {
                                            Name = linkFileName,
                                            Path = linkFilePath
                                        };
                                    }
                                }
                            }
                        }
                        catch(System.Exception)
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads a process's full command line through WMI by querying Win32_Process for its id.
        /// The result is an empty string when the query returns no rows.
        /// </summary>
        private static string GetCommandLine(System.Diagnostics.Process process)
        {
            // Goo: http://stackoverflow.com/questions/2633628/can-i-get-command-line-arguments-of-other-processes-from-net-c

            System.Text.StringBuilder commandLine = new System.Text.StringBuilder();

            using (System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher(
              "SELECT CommandLine FROM Win32_Process WHERE ProcessId = " + process.Id.ToString()))
            {
                foreach (System.Management.ManagementBaseObject @object in searcher.Get())
                {
                    // A null CommandLine value appends nothing, so only the separator space is
                    // added for that row.
                    commandLine.Append(@object["CommandLine"]);
                    commandLine.Append(" ");
                }
            }
            // Each row is followed by a space, and TrimEnd removes the trailing one.
            return commandLine.ToString().TrimEnd();
        }
    }
}
