using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

namespace ProgramPicker
{
    /// <summary>
    /// A Quick Snap layout: its slots, and the key that picks it.
    /// </summary>
    public class QuickSnapItem : ObservableCollection<QuickSnapItemPart>
    {
        private Key key = Key.None;

        /// <summary>
        /// The key given by SetKey, else the key of the first part that has one.
        /// </summary>
        public virtual Key Key
        {
            get
            {
                if (this.key != Key.None)
                    return this.key;
                QuickSnapItemPart part = this.FirstOrDefault(p => p.HasFKey);
                return part != null ? part.Key : Key.None;
            }
        }

        public virtual string FKey
        {
            get
            {
                return this.Key.ToString();
            }
        }

        public void SetKey(Key key)
        {
            this.key = key;
        }

        /// <summary>
        /// A new item of the same parts in clockwise order, starting with the part whose
        /// ClockwiseOrder - 1 is index. For the 2x2 layout and index 0: top-left, top-right,
        /// bottom-right, bottom-left.
        /// </summary>
        public QuickSnapItem Create(int index)
        {
            int count = this.Count;
            QuickSnapItem item = new QuickSnapItem();
            foreach (QuickSnapItemPart part in this.OrderBy(p => ((p.ClockwiseOrder - 1 - index) % count + count) % count))
                item.Add(part);
            return item;
        }
    }
}
