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
        /// Matches the whole source again: a target whose source item is still there is kept, in
        /// the item's new place (old targets are looked up by their source item, in order, so this
        /// takes time in step with the count), the others are dropped (before new ones are made, so
        /// they can be reused), and one Reset is raised.
        /// </summary>
        private void Rebuild()
        {
            List<TTarget> oldTargets = new List<TTarget>(Items);
            List<TSource> newSources = new List<TSource>(enumerableCollection);
            TTarget[] newTargets = new TTarget[newSources.Count];
            bool[] kept = new bool[newSources.Count];
            bool[] oldKept = new bool[oldTargets.Count];

            Dictionary<TSource, Queue<int>> oldIndexes = new Dictionary<TSource, Queue<int>>();
            for (int j = 0; j < sources.Count; j++)
            {
                Queue<int> indexes;
                if (!oldIndexes.TryGetValue(sources[j], out indexes))
                {
                    indexes = new Queue<int>();
                    oldIndexes.Add(sources[j], indexes);
                }
                indexes.Enqueue(j);
            }

            for (int i = 0; i < newSources.Count; i++)
            {
                Queue<int> indexes;
                if (oldIndexes.TryGetValue(newSources[i], out indexes) && indexes.Count > 0)
                {
                    int j = indexes.Dequeue();
                    newTargets[i] = oldTargets[j];
                    kept[i] = true;
                    oldKept[j] = true;
                }
            }

            for (int j = 0; j < oldTargets.Count; j++)
            {
                if (!oldKept[j])
                    OnRemoved(oldTargets[j]);
            }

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
