/*
 * Keeps the saved list of launcher items as one shared instance loaded from the option file
 * "LauncherItems2". getInstance loads it once and turns any item left TempExpanded back to
 * Collapsed. Replacing All or calling NotifyChanged raises Changed and then saves through the same
 * static wrapper. Save does nothing until getInstance has run at least once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Efk.Common.Wpf;

namespace ProgramPicker
{
    public class LauncherItems
    {
        public event EventHandler Changed;

        private List<LauncherItem> all = null;
        public List<LauncherItem> All 
        {
            get 
            {
                // The getter never returns null: a missing list is created empty on first read.
                if (all == null)
                    all = new List<LauncherItem>();
                return all;
            }
            set
            {
                // A null assignment is ignored, so the old list stays and no Changed event or save
                // happens.
                if (value != null)
                {
                    all = value;
                    OnChanged();
                }
            }
        }

        public void NotifyChanged()
        {
            OnChanged();
        }
        protected virtual void OnChanged()
        {
            if (Changed != null)
                Changed(this, EventArgs.Empty);
            // Save is static and writes the instance held by optionWrapper, not necessarily this
            // object.
            Save();
        }

        private static OptionFile<LauncherItems> optionWrapper;

        public static LauncherItems getInstance()
        {
            if (optionWrapper == null)
            {
                optionWrapper = OptionFile<LauncherItems>.Load("LauncherItems2");
                foreach(var launcherItem in optionWrapper.Value.All)
                {
                    // Temporary expansion is not carried across a reload; only Expanded and
                    // Collapsed survive.
                    if (launcherItem.ChildrenState == Thumb.ChildThumbState.TempExpanded)
                        launcherItem.ChildrenState = Thumb.ChildThumbState.Collapsed;
                }
            }
            return optionWrapper.Value;
        }


        /// <summary>
        /// A no-op before the first getInstance call, since optionWrapper is still null.
        /// </summary>
        public static void Save()
        {
            if (optionWrapper != null)
                optionWrapper.Save();
        }
    }

}
