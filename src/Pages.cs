/*
 * Stores user titles for page numbers, keyed by a long, in one shared dictionary loaded from the
 * option file "Pages". GetPageText, SetPageText and ClearPageText all map the page number through
 * the same grouping when lettersPerPage is above 1, so the three agree on which key a page uses.
 * Replacing All or calling NotifyChanged raises Changed and saves. SetPageText and ClearPageText
 * save only when asked, so a caller batching edits must call Save itself.
 */
using Efk.Common.Wpf;
using System;

namespace ProgramPicker
{
    public class Pages
    {
        public event EventHandler Changed;

        private SerializableDictionary<long, string> all = null;
        /// <summary>
        /// Never returns null; a null assignment is ignored and neither raises Changed nor saves.
        /// </summary>
        public SerializableDictionary<long, string> All
        {
            get
            {
                if (all == null)
                    all = new SerializableDictionary<long, string>();
                return all;
            }
            set
            {
                if (value != null)
                {
                    all = value;
                    // OnChanged also saves, so assigning a new dictionary is written out at once.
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
            Save();
        }

        private static OptionFile<Pages> optionWrapper;

        public static Pages getInstance()
        {
            if (optionWrapper == null)
            {
                optionWrapper = OptionFile<Pages>.Load("Pages");
            }

            return optionWrapper.Value;
        }

        /// <summary>
        /// Returns null both for a missing page number and for a page whose stored title is missing
        /// or empty.
        /// </summary>
        public static string GetPageText(long? pageNo, int lettersPerPage)
        {
            var instance = getInstance();
            // A null pageNo means there is no page to look up, so no title is returned.
            if (instance == null || pageNo == null)
                return null;

            if (lettersPerPage > 1)
            {
                // With more than one letter per page, numbers are grouped by that count. With four:
                // (1+3)/4 = 1, (4+3)/4 = 1.75 truncates to 1, and (5+3)/4 = 2. So pages 1 to 4
                // share key 1 and pages 5 to 8 share key 2.
                pageNo = (int)( (((double)pageNo) + lettersPerPage - 1) / lettersPerPage);
            }

            string text;
            // A key that exists with an empty string counts as no title, so callers treat it like
            // an absent entry.
            if (getInstance().All.TryGetValue(pageNo.Value, out text) && !string.IsNullOrEmpty(text))
            {
                return text;
            }

            return null;
        }

        public static void SetPageText(long pageNo, string text, bool save, int lettersPerPage)
        {
            if (lettersPerPage > 1)
            {
                // Same grouping as GetPageText; with lettersPerPage 1 or less the number is used
                // as given.
                pageNo = (int)( (((double)pageNo) + lettersPerPage - 1) / lettersPerPage);
            }

            var instance = getInstance();

            // The indexer adds the key or overwrites any existing title for that group.
            instance.All[pageNo] = text;
            // With save false the change stays in memory until some later Save call.
            if (save)
                Save();

        }
        public static void ClearPageText(long pageNo, bool save, int lettersPerPage)
        {
            if (lettersPerPage > 1)
            {
                pageNo = (int)( (((double)pageNo) + lettersPerPage - 1) / lettersPerPage);
            }

            var instance = getInstance();

            // Removing uses the grouped key, so clearing page 3 with four letters per page removes
            // the title shared by pages 1 to 4.
            instance.All.Remove(pageNo);
            if (save)
                Save();
        }

        /// <summary>
        /// Does nothing before the first getInstance call.
        /// </summary>
        public static void Save()
        {
            if (optionWrapper != null)
                optionWrapper.Save();
        }

    }

}
