using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Efk.Common.Wpf
{
    /// <summary>
    /// An ObservableCollection whose notifications can be held back while many changes are made,
    /// then replaced by a single Reset.
    /// </summary>
    public class ObservableCollectionEx<T> : ObservableCollection<T>
    {
        /// <summary>
        /// Set between Suspend and Resume. OnCollectionChanged still runs for each change while it
        /// is set, but raises nothing.
        /// </summary>
        protected bool suspended;

        public void Suspend()
        {
            suspended = true;
        }

        /// <summary>
        /// Lifts Suspend and raises one Reset for everything changed meanwhile.
        /// </summary>
        public void Resume()
        {
            if (!suspended)
                return;

            suspended = false;
            RaiseReset();
        }

        /// <summary>
        /// Adds the items at the end and raises one Reset for them (nothing while suspended).
        /// </summary>
        public void AddRange(IEnumerable<T> items)
        {
            CheckReentrancy();
            foreach (T item in items)
                Items.Add(item);

            RaiseReset();
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (suspended)
                return;

            base.OnCollectionChanged(e);
        }

        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (suspended)
                return;

            base.OnPropertyChanged(e);
        }

        private void RaiseReset()
        {
            OnPropertyChanged(new PropertyChangedEventArgs("Count"));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}
