/*
 * Adapts one Thumb for binding. Every displayed value, such as title, subtitle, key label, button
 * images, icons and menu state, is computed from the model when read. When the model raises
 * Changed, a change notification with a null name makes WPF re-read all of them. Besides
 * AllowNoFKeyBackground, IsHighlighted is the only state held here, and it notifies its own
 * dependants. Launching and LongHold are raised through LaunchDirect and LongHoldDetected, which
 * ThumbView calls when it has no subscribers of its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ProgramPicker
{
  using System.Windows.Media;
  using Efk.Common.Wpf;

  public class ThumbViewModel : NotifyPropertyChangedBase
  {

    private Thumb model;

    public Thumb Model
    {
      get { return this.model; }
    }

    public event EventHandler Launching;
    public event EventHandler LongHold;

    private static SolidColorBrush yellowBrush = new SolidColorBrush(Colors.Yellow);
    private static SolidColorBrush transparentBrush = new SolidColorBrush(Colors.Transparent);

    public bool AllowNoFKeyBackground { get; set; }

    /// <summary>
    /// True in four cases: a thumb with children; an F11 thumb with a title whose type is
    /// WinXCommand or QuickSnap; a numbered thumb with page data; or, outside launch mode, a
    /// non-empty thumb of type None. The &amp;&amp; operators bind tighter than ||, which splits
    /// the expression into these four alternatives.
    /// </summary>
    private bool IsYellowButton
    {
      get { 
        return this.HasChildren || this.model != null && this.model.FKey == System.Windows.Input.Key.F11 && this.model.Title != null && (this.model.Type == Thumb.ThumbType.WinXCommand || this.model.Type == Thumb.ThumbType.QuickSnap)
        || this.model != null && this.model.PageNumber.HasValue && this.model.HasPageData
        || this.model != null && !Settings.getInstance().IsLaunchMode && !this.model.IsEmpty && this.model.Type == Thumb.ThumbType.None;
      }
    }

    /// <summary>
    /// Next-group thumbs always show the down-arrow image; all other thumbs pick yellow or grey
    /// from IsYellowButton.
    /// </summary>
    public string NotHighlightedButtonSource
    {
      get {
        if (IsNextGroup)
          return "/ProgramPicker;component/Resources/Down_arrow_yellow.png";

        return this.IsYellowButton ? "/ProgramPicker;component/Resources/250yellowbutton.png" : "/ProgramPicker;component/Resources/250greybuttonup.png";

      }
    }
    public string NotHighlightedAndEmptyButtonSource
    {
      get
      {
        return this.IsYellowButton ? "/ProgramPicker;component/Resources/250yellowbuttonNoFKey.png" : "/ProgramPicker;component/Resources/180greybuttonupNoFKey.png";
      }
    }
    public string IsHighlightedButtonSource
    {
      get
      {
        if (IsNextGroup)
          return "/ProgramPicker;component/Resources/Down_arrow_yellow2.png";

        return this.IsYellowButton ? "/ProgramPicker;component/Resources/250twinyellowbutton.png" : "/ProgramPicker;component/Resources/250twingreybuttonup.png";
      }
    }

    /// <summary>
    /// Several image and visibility properties derive from this flag. The setter therefore notifies
    /// all of them, and only when the value actually changes.
    /// </summary>
    private bool isHighlighted;
    public bool IsHighlighted
    {
      get
      {
        return this.isHighlighted;
      }
      set
      {
        if (this.isHighlighted != value)
        {
          this.isHighlighted = value;
          this.OnPropertyChanged("IsHighlighted");
          this.OnPropertyChanged("IsNotHighlighted");
          this.OnPropertyChanged("IsNotHighlightedAndEmpty");
          this.OnPropertyChanged("IsHighlightedButtonSource");
          this.OnPropertyChanged("NotHighlightedAndEmptyButtonSource");
          this.OnPropertyChanged("NotHighlightedButtonSource");
        }
      }
    }
    /// <summary>
    /// Together with IsHighlighted and IsNotHighlightedAndEmpty, exactly one of the three is true
    /// at any time.
    /// </summary>
    public bool IsNotHighlighted { get { return !this.IsHighlighted && !this.IsNotHighlightedAndEmpty; } }
    /// <summary>
    /// The empty background needs an empty model, no key label, and AllowNoFKeyBackground set; the
    /// constructor starts that flag at false.
    /// </summary>
    public bool IsNotHighlightedAndEmpty { get { return !this.IsHighlighted && this.model.IsEmpty && !this.ShowFKey && this.AllowNoFKeyBackground; } }
    /// <summary>
    /// A thumb whose key is BrowserBack is hidden; any other key, None included, keeps it visible.
    /// </summary>
    public bool IsVisible { get { return this.model.FKey != System.Windows.Input.Key.BrowserBack; } }
    public bool HasChildren { get { return this.model.HasChildren; } }
    public string NumberOfChildrenText { get { return this.model.NumberOfChildrenText; } }
    public string Title { get { return this.model.Title; } }
    /// <summary>
    /// Label for the key badge. None gives an empty string, and digit, minus and plus keys give
    /// their printed characters. Every other key falls back to its enum name, so Key.F5 shows as
    /// "F5".
    /// </summary>
    public string FKey
    {
      get
      {
        if (this.model.FKey == System.Windows.Input.Key.None)
          return "";

        switch (this.model.FKey)
        {
          case System.Windows.Input.Key.D0:
            return "0";
          case System.Windows.Input.Key.D1:
            return "1";
          case System.Windows.Input.Key.D2:
            return "2";
          case System.Windows.Input.Key.D3:
            return "3";
          case System.Windows.Input.Key.D4:
            return "4";
          case System.Windows.Input.Key.D5:
            return "5";
          case System.Windows.Input.Key.D6:
            return "6";
          case System.Windows.Input.Key.D7:
            return "7";
          case System.Windows.Input.Key.D8:
            return "8";
          case System.Windows.Input.Key.D9:
            return "9";
          case System.Windows.Input.Key.OemMinus:
            return "-";
          case System.Windows.Input.Key.OemPlus:
            return "=";
        }

        return this.model.FKey.ToString();
      }
    }

    public IntPtr Handle { get { return this.model.Handle; } }
    /// <summary>
    /// Repeats the same model icon. The count is one by default, one per child when there are
    /// several children, and back to one when a launcher item has a selected thumb. It is never
    /// more than five: 7 child thumbs give 5 copies. A null Icon gives an empty array.
    /// </summary>
    public System.Windows.Media.Imaging.BitmapSource[] Icons {
      get {
        List<System.Windows.Media.Imaging.BitmapSource> icons = new List<System.Windows.Media.Imaging.BitmapSource>();

        int count = 1;
        if (this.model.Icon != null)
        {
          if (this.model.ChildThumbs.Count > 1)
            count = this.model.ChildThumbs.Count;

          if (this.model.LauncherItem != null && this.model.LauncherItem.SelectedLauncherThumb != null)
            count = 1;

          if (count > 5)
            count = 5;

          for (int i = 0; i < count; i++)
            icons.Add(this.model.Icon);
        }

        return icons.ToArray();

      }
    }

    public bool ShowFKey { get { return this.model.FKey != System.Windows.Input.Key.None; } }

    // Differentiates standard underlined keys from tiny text keys
    public bool IsStandard { get { return this.model.IsStandard; } }
    public bool IsNextGroup { get { return this.model.Type == Thumb.ThumbType.NextGroup; } }
    public bool IsTextOnly { get { return this.model.IsTextOnly; } }

    /// <summary>
    /// Fixed captions come from the thumb type, with \r\n splitting them over lines. Page thumbs
    /// get a number, plus a letter when several letters share one page number.
    /// </summary>
    public string MainTitle
    {
      get{
        switch (this.model.Type)
        {
          case Thumb.ThumbType.Desktop: return "Go to\r\nDesktop";
          case Thumb.ThumbType.ShutdownOptions: return "Shutdown";
          case Thumb.ThumbType.WinXCommand: return "Win X";
          case Thumb.ThumbType.Shutdown: return "Shut\r\ndown";
          case Thumb.ThumbType.SwitchUser: return "Switch\r\nUser";
          case Thumb.ThumbType.LogOff: return "Log Off";
          case Thumb.ThumbType.Lock: return "Lock";
          case Thumb.ThumbType.Restart: return "Restart";
          case Thumb.ThumbType.Sleep: return "Sleep";
          case Thumb.ThumbType.Hibernate: return "Hibernate";

          case Thumb.ThumbType.TaskManager: return "Task\r\nManager";
          case Thumb.ThumbType.PowerOptions: return "Power\r\nOptions";
          case Thumb.ThumbType.EventViewer: return "Event\r\nViewer";
          case Thumb.ThumbType.System: return "System";
          case Thumb.ThumbType.DeviceManager: return "Device\r\nManager";
          case Thumb.ThumbType.NetworkConnections: return "Network\r\nConnections";
          case Thumb.ThumbType.DiskManagement: return "Disk\r\nManager";
          case Thumb.ThumbType.ComputerManagenent: return "Computer\r\nManager";
          case Thumb.ThumbType.CommandPrompt: return "Command\r\nPrompt";
          case Thumb.ThumbType.ControlPanel: return "Control\r\nPanel";

          case Thumb.ThumbType.QuickSnap: return "Quick\r\nSnap";
          case Thumb.ThumbType.ProgramsAndFeatures: return "Programs\r\nand Features";
          case Thumb.ThumbType.CommandPromptAdmin: return "Command\r\nPrompt\r\n(Admin)";
          case Thumb.ThumbType.FileExplorer: return "File\r\nExplorer";
          case Thumb.ThumbType.Search: return "Search";
          case Thumb.ThumbType.Run: return "Run";
          default:
            if (this.model.Type == Thumb.ThumbType.NextGroup)
              return "Page Down";
            else if (this.model.Type == Thumb.ThumbType.Page)
            {
              if (!this.model.PageNumber.HasValue)
                return "Page ?";
              else if (this.model.LettersPerPageNumber == 1)
                return string.Format("Page {0}", this.model.PageNumber);
              else
              {

                // PageNumber is 1-based. With LettersPerPageNumber 3 and PageNumber 5, (5-1) % 3 =
                // 1 gives "b", and floor(4/3)+1 = 2 gives "Page 2b". Any sequence number above 2
                // shows "d".
                int sequenceNumber = (this.model.PageNumber.Value - 1) % this.model.LettersPerPageNumber;

                string letter = "a";
                if (sequenceNumber == 0)
                  letter = "a";
                else if (sequenceNumber == 1)
                  letter = "b";
                else if (sequenceNumber == 2)
                  letter = "c";
                else letter = "d";
                int pageNumber = (int)Math.Floor((this.model.PageNumber.Value - 1) / (double)this.model.LettersPerPageNumber) + 1;
                return string.Format("Page {0}{1}", pageNumber, letter);
              }
            }
            else
              return "";
        }
      }
    }

    /// <summary>
    /// Next-group thumbs lift the title with a bottom margin of 35; all others get no margin.
    /// </summary>
    public System.Windows.Thickness MainTitleMargin {
      get
      {
        if (this.model.Type == Thumb.ThumbType.NextGroup)
          return new System.Windows.Thickness(0, 0, 0, 35);

        return new System.Windows.Thickness(0);
      }
    }

    /// <summary>
    /// Only WinXCommand, ShutdownOptions and Page thumbs have a subtitle, and Page thumbs only in
    /// launch mode with a page number. HasSubtitle is derived from this value.
    /// </summary>
    public string Subtitle
    {
      get
      {
        switch (this.model.Type)
        {
          case Thumb.ThumbType.WinXCommand: return "commands &\r\nQuick Snap";
          case Thumb.ThumbType.ShutdownOptions: return "options";
          case Thumb.ThumbType.Page:
            if (Model.PageNumber.HasValue && Settings.getInstance().IsLaunchMode)
            {
              return Pages.GetPageText(Model.PageNumber.Value, Model.LettersPerPageNumber);
            }
            break;
        }
        return "";
      }
    }

    public ObservableCollectionEx<MenuItemEx> MenuItems { get { return this.model.MenuItems; } }
    public bool IsMenuShowing
    {
      get
      {
        return this.model.IsMenuShowing;
      }
      set
      {
        this.model.IsMenuShowing = value;
      }
    }
    /// <summary>
    /// Fully opaque while the menu is showing. When collapsed it is 0 if the model hides the menu,
    /// else 0.999.
    /// </summary>
    public double MenuOpacity
    {
      get
      {
        if (this.IsMenuShowing)
          return 1;

        return this.model.HideMenuWhenCollapse ? 0 : .999;
      }
    }
    public bool HasSubtitle { get { return !string.IsNullOrEmpty(this.Subtitle); } }

    /// <summary>
    /// The model must not be null, because its Changed event is subscribed at once.
    /// ThumbView.Initialise builds a placeholder Thumb rather than passing null.
    /// </summary>
    public ThumbViewModel(Thumb model)
    {
      this.AllowNoFKeyBackground = false;
      this.model = model;
      this.model.Changed += this.model_Changed;
    }

    /// <summary>
    /// A null property name makes bindings re-read every property, since one model change can alter
    /// several derived values.
    /// </summary>
    private void model_Changed(object sender, EventArgs e)
    {
      this.OnPropertyChanged(null);
    }

    /// <summary>
    /// Clears the shared Thumb itself, not just this wrapper, then refreshes every binding.
    /// </summary>
    public void Reset()
    {
      this.Model.Clear();
      this.OnPropertyChanged(null);
    }

    public void LaunchDirect()
    {
      this.OnLaunching();
    }
    public void LongHoldDetected()
    {
      this.OnLongHold();
    }

    /// <summary>
    /// Raises the event only when something subscribes; otherwise the call does nothing.
    /// </summary>
    protected virtual void OnLaunching()
    {
      if (Launching != null)
        Launching(this, EventArgs.Empty);
    }
    protected virtual void OnLongHold()
    {
      if (LongHold != null)
        LongHold(this, EventArgs.Empty);
    }

  }
}
