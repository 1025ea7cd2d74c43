using System;
using System.Collections.ObjectModel;
using System.Linq;
using Efk.Common.Wpf;

namespace ProgramPicker
{
    /// <summary>
    /// Keeps one ThumbViewModel per Thumb, in the thumbs' order, and passes on their presses with
    /// the ThumbViewModel as sender.
    /// </summary>
    public class ThumbsViewModel : ObservableCollectionSync<Thumb, ThumbViewModel>
    {
        public event EventHandler Launching;
        public event EventHandler LongHold;

        public ThumbsViewModel(ObservableCollection<Thumb> thumbs)
            : base(thumbs)
        {
            base.Init();
        }

        public ThumbViewModel HighlightedThumbViewModel
        {
            get { return this.FirstOrDefault(t => t.IsHighlighted); }
        }

        public void HighlightFirstItem()
        {
            this.Highlight(this.FirstOrDefault(t => t.Model.IsStandard));
        }

        /// <summary>
        /// Moves the highlight to the next tile with a window or a pinned item, wrapping round
        /// to the first.
        /// </summary>
        public void HighlightNext(double numberOfKeysInGroup)
        {
            int start = this.IndexOf(this.HighlightedThumbViewModel);
            for (int i = 1; i <= this.Count; i++)
            {
                ThumbViewModel next = this[(start + i) % this.Count];
                if (next.Model.IsStandard)
                {
                    this.Highlight(next);
                    return;
                }
            }
        }

        private void Highlight(ThumbViewModel viewModel)
        {
            foreach (ThumbViewModel other in this.Where(t => t.IsHighlighted && t != viewModel))
                other.IsHighlighted = false;
            if (viewModel != null)
                viewModel.IsHighlighted = true;
        }

        protected override ThumbViewModel CreateItem(Thumb thumb)
        {
            ThumbViewModel viewModel = new ThumbViewModel(thumb);
            viewModel.Launching += this.thumbViewModel_Launching;
            viewModel.LongHold += this.thumbViewModel_LongHold;
            return viewModel;
        }

        protected override void OnRemoved(ThumbViewModel viewModel)
        {
            viewModel.Launching -= this.thumbViewModel_Launching;
            viewModel.LongHold -= this.thumbViewModel_LongHold;
            base.OnRemoved(viewModel);
        }

        private void thumbViewModel_Launching(object sender, EventArgs e)
        {
            if (this.Launching != null)
                this.Launching(sender, e);
        }

        private void thumbViewModel_LongHold(object sender, EventArgs e)
        {
            if (this.LongHold != null)
                this.LongHold(sender, e);
        }
    }
}
