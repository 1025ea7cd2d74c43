/*
 * Keeps a ThumbView for each ThumbViewModel in a ThumbsViewModel built over the given Thumb
 * collection. CreateItem and OnRemoved are the overrides through which views are made and
 * released. Removed views are reset and kept for reuse unless their menu is showing. Each live
 * view's Launching and LongHold are re-raised from this collection with the view as payload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace ProgramPicker
{
  using System.Windows.Controls;
  using Efk.Common.Wpf;

  public class ThumbsView : ObservableCollectionSync<ThumbViewModel, ThumbView>
  {

    public event EventHandlerT<ThumbView> Launching;
    public event EventHandlerT<ThumbView> LongHold;

    public ThumbsViewModel ThumbsViewModels { get { return (ThumbsViewModel)this.enumerableCollection; } }

    public ThumbsView(ObservableCollection<Thumb> thumbs)
      : base(new ThumbsViewModel(thumbs))
    {
      base.Init();
    }
    /// <summary>
    /// Holds views released by OnRemoved until reuse. Being a set, it never holds one view twice,
    /// and First() picks an arbitrary member.
    /// </summary>
    private HashSet<ThumbView> recycledThumbViews = new HashSet<ThumbView>();

    /// <summary>
    /// Takes any recycled view or makes a new one, binds it and subscribes to its events. OnRemoved
    /// unsubscribes, so a reused view never carries two subscriptions from here.
    /// </summary>
    protected override ThumbView CreateItem(ThumbViewModel thumbViewModel)
    { 
      ThumbView thumbView;
      if (this.recycledThumbViews.Count > 0)
      {
        thumbView = this.recycledThumbViews.First();
        this.recycledThumbViews.Remove(thumbView);
      }
      else
      {
        thumbView = new ThumbView();
      }
      thumbView.Initialise(thumbViewModel);
      thumbView.Launching += this.launching;
      thumbView.LongHold += this.longHold;

      return thumbView;
    }

    private void longHold(object sender, EventArgs<ThumbView> e)
    {
      this.OnLongHold(e.Value);
    }

    /// <summary>
    /// Reset clears the view model's Thumb before the view is detached. A view whose menu is
    /// showing is not recycled, yet every removed view is rebound to a placeholder model.
    /// </summary>
    protected override void OnRemoved(ThumbView v)
    {
      v.Reset();
      v.Launching -= this.launching;
      v.LongHold -= this.longHold;

      if (v.ViewModel.IsMenuShowing)
      {
        // There is no clean way yet to unload the menu view that is associated with this thumb view,
        // so this thumb view (and its menu view) are left where they are.
      }
      else
        this.recycledThumbViews.Add(v);
      v.Initialise(null);

      base.OnRemoved(v);
    }

    private void launching(object sender, EventArgs<ThumbView> e)
    {
      this.OnLaunching(e.Value);
    }

    protected virtual void OnLaunching(ThumbView view)
    {
      if (this.Launching != null)
        this.Launching(this, new EventArgs<ThumbView>(view));
    }

    protected virtual void OnLongHold(ThumbView view)
    {
      if (this.LongHold != null)
        this.LongHold(this, new EventArgs<ThumbView>(view));
    }

    /// <summary>
    /// Builds a standalone view around a zero-handle Thumb of the given type. It is not added to
    /// this collection, so it is neither recycled nor forwarded.
    /// </summary>
    public static ThumbView Create(Thumb.ThumbType type, Key? fKey = null)
    {
      Thumb thumb = new Thumb(IntPtr.Zero) { Type = type };
      if (fKey.HasValue) thumb.FKey = fKey.Value;

      ThumbViewModel viewModel = new ThumbViewModel(thumb);

      ThumbView thumbView = new ThumbView();
      thumbView.Initialise(viewModel);


      return thumbView;
    }
  }
}
