/*
 * Keeps one shared switcher-mode flag and the list of window thumbnails shown in that mode, and
 * raises Changed when either changes. Turning the mode on refills the list with the last valid
 * window, if that handle still names a window. Turning it off leaves the list empty.
 * CheckWindowsStillOpen removes entries whose windows no longer exist.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Windows.Interop;
using Efk.Common.Wpf;
using LogicNP.CryptoLicensing;
using System.Windows.Threading;
using System.Collections.Specialized;
using System.Collections.ObjectModel;
using System.Xml.Linq;
using Microsoft.Win32;
using Microsoft.VisualBasic;

namespace ProgramPicker
{
    public class SwitcherModeState {
        public event EventHandler Changed;
        private static SwitcherModeState instance;
        private bool isSwitcherMode = false;

        public bool IsSwitcherMode {
            get { return isSwitcherMode; }
            set {
                if (isSwitcherMode != value) {
                    isSwitcherMode = value;
                    // Changed fires before Thumbs is rebuilt, so listeners see the new flag first;
                    // the Clear and Add that follow can raise it again through the collection
                    // handler.
                    OnChanged();
                    
                    Thumbs.Clear();
                    if (isSwitcherMode) {
                        var oldLastValidHwnd = GlobalState.LastValidHWND;
                        if (oldLastValidHwnd != IntPtr.Zero && Interop.IsWindow(oldLastValidHwnd))
                            Thumbs.Add(new ThumbViewModel(new Thumb(oldLastValidHwnd)));
                    }
                }
            }
        }

        public ObservableCollection<ThumbViewModel> Thumbs { get; private set; }

        private SwitcherModeState() {
            // The flag is already false, so the setter body is skipped here and never reaches
            // Thumbs before it is created below.
            IsSwitcherMode = false;
            
            this.Thumbs = new ObservableCollection<ThumbViewModel>();
            this.Thumbs.CollectionChanged += thumbs_CollectionChanged;
        }

        void thumbs_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
            OnChanged();
        }

        public void CheckWindowsStillOpen() {
            // ToArray iterates a copy so removals from Thumbs don't disturb the loop; each removal
            // raises Changed.
            foreach (var viewModel in Thumbs.ToArray())
            if (!Interop.IsWindow(viewModel.Handle)) Thumbs.Remove(viewModel);
        }

        protected virtual void OnChanged() {
            if (Changed != null) Changed(this, EventArgs.Empty);
        }

        public static SwitcherModeState Instance {
            get {
                if (instance == null) instance = new SwitcherModeState();
                return instance;
            }
        }
    }
}
