using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Efk.Common.Wpf
{
    /// <summary>
    /// Keeps one TTarget, made by CreateItem, for each item of a source collection, in the
    /// source's order. Targets that are dropped are handed to OnRemoved.
    /// </summary>
    public abstract class ObservableCollectionSync<TSource, TTarget> : ObservableCollection<TTarget>
    {
        protected ObservableCollection<TSource> enumerableCollection;

        // The source item each target was made for, index for index with Items.
        private readonly List<TSource> sources = new List<TSource>();

        protected ObservableCollectionSync(ObservableCollection<TSource> enumerableCollection)
        {
            this.enumerableCollection = enumerableCollection;
        }

        /// <summary>
        /// Fills the collection from the source and starts following its changes.
        /// </summary>
        protected void Init()
        {
            Rebuild();
            enumerableCollection.CollectionChanged += enumerableCollection_CollectionChanged;
        }

        protected abstract TTarget CreateItem(TSource source);

        protected virtual void OnRemoved(TTarget target)
        {
        }

        private void enumerableCollection_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    if (e.NewStartingIndex < 0)
                    {
                        Rebuild();
                        break;
                    }
                    for (int i = 0; i < e.NewItems.Count; i++)
                        InsertTarget(e.NewStartingIndex + i, (TSource)e.NewItems[i]);
                    break;

                case NotifyCollectionChangedAction.Remove:
                    if (e.OldStartingIndex < 0)
                    {
                        Rebuild();
                        break;
                    }
                    for (int i = 0; i < e.OldItems.Count; i++)
                        RemoveTarget(e.OldStartingIndex);
                    break;

                case NotifyCollectionChangedAction.Replace:
                    if (e.OldStartingIndex < 0 || e.OldStartingIndex != e.NewStartingIndex)
                    {
                        Rebuild();
                        break;
                    }
                    for (int i = 0; i < e.OldItems.Count; i++)
                        RemoveTarget(e.OldStartingIndex);
                    for (int i = 0; i < e.NewItems.Count; i++)
                        InsertTarget(e.NewStartingIndex + i, (TSource)e.NewItems[i]);
                    break;

                case NotifyCollectionChangedAction.Move:
                    if (e.OldStartingIndex < 0 || e.NewStartingIndex < 0 || e.OldItems.Count != 1)
                    {
                        Rebuild();
                        break;
                    }
                    TSource moved = sources[e.OldStartingIndex];
                    sources.RemoveAt(e.OldStartingIndex);
                    sources.Insert(e.NewStartingIndex, moved);
                    Move(e.OldStartingIndex, e.NewStartingIndex);
                    break;

                default:
                    Rebuild();
                    break;
            }
        }

        private void InsertTarget(int index, TSource source)
        {
            TTarget target = CreateItem(source);
            sources.Insert(index, source);
            Insert(index, target);
        }

        private void RemoveTarget(int index)
        {
            TTarget target = this[index];
            sources.RemoveAt(index);
            RemoveAt(index);
            OnRemoved(target);
        }

        /// <summary>
        /// Matches the whole source again: a target whose source item is still there is kept,
        /// the others are dropped (before new ones are made, so they can be reused), and one Reset
        /// is raised.
        /// </summary>
        private void Rebuild()
        {
            List<TSource> oldSources = new List<TSource>(sources);
            List<TTarget> oldTargets = new List<TTarget>(Items);
            List<TSource> newSources = new List<TSource>(enumerableCollection);
            TTarget[] newTargets = new TTarget[newSources.Count];
            bool[] kept = new bool[newSources.Count];
            EqualityComparer<TSource> comparer = EqualityComparer<TSource>.Default;

            for (int i = 0; i < newSources.Count; i++)
            {
                for (int j = 0; j < oldSources.Count; j++)
                {
                    if (comparer.Equals(oldSources[j], newSources[i]))
                    {
                        newTargets[i] = oldTargets[j];
                        kept[i] = true;
                        oldSources.RemoveAt(j);
                        oldTargets.RemoveAt(j);
                        break;
                    }
                }
            }

            foreach (TTarget dropped in oldTargets)
                OnRemoved(dropped);

            for (int i = 0; i < newSources.Count; i++)
            {
                if (!kept[i])
                    newTargets[i] = CreateItem(newSources[i]);
            }

            CheckReentrancy();
            Items.Clear();
            sources.Clear();
            for (int i = 0; i < newSources.Count; i++)
            {
                Items.Add(newTargets[i]);
                sources.Add(newSources[i]);
            }

            OnPropertyChanged(new PropertyChangedEventArgs("Count"));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}
