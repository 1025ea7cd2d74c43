/*
 * Hosts one thumb tile and turns mouse input into actions on it. A left press starts a 300 ms
 * WinForms timer, and whichever comes first, the tick or the release, decides between a long hold
 * and a launch. Both outcomes are raised as this control's own events, or handed to the bound
 * ThumbViewModel when nothing subscribes. Launch pulls the hosting window forward with the Win32
 * helpers further down, then replays a press and a release in code. Clicks on menu items inside
 * the tile go out through a static event that carries the item's key.
 */
namespace ProgramPicker
{
  using System;
  using System.Collections.Generic;
  using Hardcodet.Wpf.TaskbarNotification;
  using System.Linq;
  using System.Windows;
  using System.Windows.Automation;
  using System.Windows.Controls;
  using System.Windows.Documents;
  using System.Windows.Input;
  using System.Windows.Media;
  using System.Windows.Interop;
  using Efk.Common.Wpf;
  using System.Runtime.InteropServices;

  /// <summary>
  /// Interaction logic for ThumbView.xaml
  /// </summary>
  public partial class ThumbView : UserControl
  {

    /// <summary>
    /// Null whenever the DataContext holds anything other than a ThumbViewModel. Initialise
    /// replaces a null argument with a placeholder, so after that call this returns a model.
    /// </summary>
    public ThumbViewModel ViewModel { get { return this.DataContext as ThumbViewModel; } }

    public event EventHandlerT<ThumbView> Launching;
    public event EventHandlerT<ThumbView> LongHold;
    /// <summary>
    /// Static, so every ThumbView shares one subscriber list. OnMenuKeyPressed raises it with a
    /// null sender and the menu item's key.
    /// </summary>
    public static event EventHandlerT<Key> MenuKeyPressed;

    /// <summary>
    /// Set on a left press and cleared by whichever of the timer tick or the release handles it
    /// first. A non-null value means a press is still waiting to be resolved.
    /// </summary>
    private DateTime? timeLeftDown = null;
    /// <summary>
    /// Sets the press-to-long-hold delay: a press released within 300 ms launches, and one held
    /// past it becomes a long hold. A WinForms timer raises Tick through the message loop of the
    /// thread that started it, so timer_Tick runs on the UI thread.
    /// </summary>
    private System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer() { Interval = 300 };
    /// <summary>
    /// A fresh GUID for each instance, used as its UI Automation id so that tiles can be told
    /// apart.
    /// </summary>
    string guid = Guid.NewGuid().ToString();

    public ThumbView()
    {
      this.InitializeComponent();
      AutomationProperties.SetAutomationId(this, this.guid);
      this.timer.Tick += timer_Tick;
      // Stopping the timer on unload keeps a pending tick from firing a long hold on a control
      // that has left the tree.
      this.Unloaded += thumbView_Unloaded;
    }

    private void thumbView_Unloaded(object sender, RoutedEventArgs e)
    {
      this.timer.Stop();
    }

    /// <summary>
    /// Binds a view model. For null it binds a placeholder around a Thumb with a zero handle, so
    /// bindings and ViewModel still have a model to read. ThumbsView passes null when it releases a
    /// view. Opacity is set back to 1 on every call.
    /// </summary>
    public void Initialise(ThumbViewModel viewModel)
    {
      this.DataContext = viewModel;

      if (viewModel == null)
        this.DataContext = new ThumbViewModel(new Thumb(IntPtr.Zero));

      this.Opacity = 1;
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
      base.OnMouseLeftButtonDown(e);
      // Stopping before starting restarts the 300 ms count from this press, so an earlier count
      // that is still running cannot cut it short.
      this.timeLeftDown = DateTime.UtcNow;
      this.timer.Stop();
      this.timer.Start();
    }

    /// <summary>
    /// Fires 300 ms after the last press. A press that is still pending is consumed here, so the
    /// later release finds timeLeftDown null and does not launch as well.
    /// </summary>
    private void timer_Tick(object sender, EventArgs e)
    {
      this.timer.Stop();
      if (this.timeLeftDown != null)
      {
        this.timeLeftDown = null;
        this.OnLongHold();
      }
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
      base.OnMouseLeftButtonUp(e);

      // A release before the tick stops the timer and launches. After a long hold, timeLeftDown is
      // already null, so the release only clears state.
      this.timer.Stop();
      if (this.timeLeftDown != null)
      {
        this.LaunchDirect();
      }
      this.timeLeftDown = null;
    }

    protected override void OnMouseRightButtonDown(MouseButtonEventArgs e)
    {
      base.OnMouseRightButtonDown(e);
    }

    /// <summary>
    /// Closes the menu only while it is showing and the template's translateTransform has a Y
    /// offset other than 0; a Y of 0 leaves the menu open. The element is looked up by name in
    /// menuContentControl's template, so that template must define it.
    /// </summary>
    public void CollapseIfNotFullyExpanded()
    {
      Thumb model = this.ViewModel.Model;
      if (model == null || !model.IsMenuShowing)
        return;

      ControlTemplate template = this.menuContentControl.Template;
      System.Windows.Media.TranslateTransform translateTransform = (System.Windows.Media.TranslateTransform)template.FindName("translateTransform", this.menuContentControl);
      if (translateTransform.Y != 0)
      {
        ViewModel.Model.ToggleMenu(false, false);
      }
    }

    /// <summary>
    /// Brings the hosting window forward and focuses this control, then raises a left press and a
    /// release back to back. WPF routes these through OnMouseLeftButtonDown and
    /// OnMouseLeftButtonUp. The timer is therefore started and stopped at once, and the thumb
    /// launches as on a quick click, never as a long hold.
    /// </summary>
    public void Launch()
    {
      var win = Window.GetWindow(this);
      var handle = new WindowInteropHelper(win).Handle;

      ThumbView.FocusWindow_NotParents(handle, true);

      this.Focus();

      MouseButtonEventArgs eventArgs = new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left);
      eventArgs.RoutedEvent = ThumbView.MouseLeftButtonDownEvent;
      this.RaiseEvent(eventArgs);

      MouseButtonEventArgs eventArgs2 = new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left);
      eventArgs2.RoutedEvent = ThumbView.MouseLeftButtonUpEvent;
      this.RaiseEvent(eventArgs2);

    }



    /// <summary>
    /// When the menu is open, a launch closes the menu instead of launching; otherwise OnLaunching
    /// runs. Returns without acting when no view model is bound.
    /// </summary>
    public void LaunchDirect()
    {
      if (this.ViewModel == null)
        return;


      if (this.ViewModel.IsMenuShowing)
      {
        this.ViewModel.Model.ToggleMenu(false, true);
      }

      else
        this.OnLaunching();
      
    }

    /// <summary>
    /// Returns true for any non-zero handle, whether or not the window actually reached the
    /// foreground. A zero handle does nothing and returns false.
    /// </summary>
    public static bool FocusWindow(IntPtr handle, bool activate = true)
    {
      if (handle != IntPtr.Zero)
      {
        ForceWindowIntoForeground(handle, activate);
        return true;
      }

      return false;
    }

    public static bool FocusWindow_NotParents(IntPtr handle, bool activate)
    {
      if (handle != IntPtr.Zero)
      {
        ForceWindowIntoForeground_NotParents(handle, activate);
        return true;
      }

      return false;
    }

    /// <summary>
    /// Walks from the window up through GetParent and reverses the list, so the outermost ancestor
    /// is handled first and each child after its parent. For each window it restores a minimized
    /// state and attaches input queues. It replaces the foreground lock timeout and lets any
    /// process set the foreground. Then it activates the window, restores the timeout and detaches,
    /// in that order.
    /// </summary>
    private static void ForceWindowIntoForeground(IntPtr window, bool activate, bool top = true)
    {
      List<IntPtr> windows = new List<IntPtr>();
      for (IntPtr hWnd = window; hWnd != IntPtr.Zero; hWnd = ActiveWindow.GetParent(hWnd))
      {
        windows.Add(hWnd);
      }
      windows.Reverse();

      foreach (var hWnd in windows)
      {
        Efk.Common.Wpf.Interop.WINDOWPLACEMENT placement = new Efk.Common.Wpf.Interop.WINDOWPLACEMENT();
        if (Efk.Common.Wpf.Interop.GetWindowPlacement(hWnd, ref placement) && placement.ShowCmd == Efk.Common.Wpf.Interop.ShowWindowCommands.ShowMinimized)
        {
          Efk.Common.Wpf.Interop.ShowWindow(hWnd, (int)Efk.Common.Wpf.Interop.ShowWindowCommands.Restore);
        }

        uint hWndProcessId;
        IconHelper.GetWindowThreadProcessId(hWnd, out hWndProcessId);

        uint currentThreadId = Efk.Common.Wpf.Interop.GetCurrentThreadId();
        IntPtr foregroundWindow = Efk.Common.Wpf.Interop.GetForegroundWindow();

        uint foregroundProcessId;
        uint foregroundThreadId = Efk.Common.Wpf.Interop.GetWindowThreadProcessId(foregroundWindow, out foregroundProcessId);

        uint windowProcessId;
        // The thread used for attaching is taken from the original window on every pass, not from
        // the ancestor being handled.
        uint windowThreadId = Efk.Common.Wpf.Interop.GetWindowThreadProcessId(window, out windowProcessId);

        // Attaching this thread's input to the foreground thread's, and the target's to this one,
        // lets the later SetForegroundWindow act as if the caller held the foreground. Each attach
        // is skipped when the two threads are the same.
        if (!(currentThreadId == foregroundThreadId)) Efk.Common.Wpf.Interop.AttachThreadInput(currentThreadId, foregroundThreadId, true);
        if (!(windowThreadId == currentThreadId)) Efk.Common.Wpf.Interop.AttachThreadInput(windowThreadId, currentThreadId, true);

        uint oldForegroundLockTimeout = 0;
        uint dontCare = 0;
        // The current timeout is saved first, so the write at the end puts it back after it has
        // been replaced for the activation.
        Efk.Common.Wpf.Interop.SystemParametersInfo(Efk.Common.Wpf.Interop.SPI.SPI_GETFOREGROUNDLOCKTIMEOUT, 0, ref oldForegroundLockTimeout, 0);
        Efk.Common.Wpf.Interop.SystemParametersInfo(Efk.Common.Wpf.Interop.SPI.SPI_SETFOREGROUNDLOCKTIMEOUT, 0, ref dontCare, 0);

        Efk.Common.Wpf.Interop.LockSetForegroundWindow(Efk.Common.Wpf.Interop.LSFW_UNLOCK);
        Efk.Common.Wpf.Interop.AllowSetForegroundWindow(-1); // ASFW_ANY

        // Activation is skipped when no process id was found for the window, but the timeout and
        // the attachments are still restored below.
        if (hWndProcessId != 0)
        {
          // Activates the owning process by its id, then raises and focuses this particular window
          // within it.
          Microsoft.VisualBasic.Interaction.AppActivate((int)hWndProcessId);
          DWM.BringWindowToTop(hWnd);
          Efk.Common.Wpf.Interop.SetForegroundWindow(hWnd);
        }
        Efk.Common.Wpf.Interop.SystemParametersInfo(Efk.Common.Wpf.Interop.SPI.SPI_SETFOREGROUNDLOCKTIMEOUT, 0, ref oldForegroundLockTimeout, 0);

        // Detaches under the same conditions as the attach above, so every attachment made is
        // undone.
        if (!(currentThreadId == foregroundThreadId)) Efk.Common.Wpf.Interop.AttachThreadInput(currentThreadId, foregroundThreadId, false);
        if (!(windowThreadId == currentThreadId)) Efk.Common.Wpf.Interop.AttachThreadInput(windowThreadId, currentThreadId, false);
      }
    }

    /// <summary>
    /// Runs the same sequence as ForceWindowIntoForeground for the given window alone; no ancestor
    /// handle is restored or activated.
    /// </summary>
    private static void ForceWindowIntoForeground_NotParents(IntPtr window, bool activate, bool top = true)
    {
      foreach (var hWnd in new List<IntPtr> { window })
      {
        Efk.Common.Wpf.Interop.WINDOWPLACEMENT placement = new Efk.Common.Wpf.Interop.WINDOWPLACEMENT();
        if (Efk.Common.Wpf.Interop.GetWindowPlacement(hWnd, ref placement) && placement.ShowCmd == Efk.Common.Wpf.Interop.ShowWindowCommands.ShowMinimized)
        {
          Efk.Common.Wpf.Interop.ShowWindow(hWnd, (int)Efk.Common.Wpf.Interop.ShowWindowCommands.Restore);
        }

        uint hWndProcessId;
        IconHelper.GetWindowThreadProcessId(hWnd, out hWndProcessId);

        uint currentThreadId = Efk.Common.Wpf.Interop.GetCurrentThreadId();
        IntPtr foregroundWindow = Efk.Common.Wpf.Interop.GetForegroundWindow();

        uint foregroundProcessId;
        uint foregroundThreadId = Efk.Common.Wpf.Interop.GetWindowThreadProcessId(foregroundWindow, out foregroundProcessId);

        uint windowProcessId;
        uint windowThreadId = Efk.Common.Wpf.Interop.GetWindowThreadProcessId(window, out windowProcessId);

        if (!(currentThreadId == foregroundThreadId)) Efk.Common.Wpf.Interop.AttachThreadInput(currentThreadId, foregroundThreadId, true);
        if (!(windowThreadId == currentThreadId)) Efk.Common.Wpf.Interop.AttachThreadInput(windowThreadId, currentThreadId, true);

        uint oldForegroundLockTimeout = 0;
        uint dontCare = 0;
        Efk.Common.Wpf.Interop.SystemParametersInfo(Efk.Common.Wpf.Interop.SPI.SPI_GETFOREGROUNDLOCKTIMEOUT, 0, ref oldForegroundLockTimeout, 0);
        Efk.Common.Wpf.Interop.SystemParametersInfo(Efk.Common.Wpf.Interop.SPI.SPI_SETFOREGROUNDLOCKTIMEOUT, 0, ref dontCare, 0);

        Efk.Common.Wpf.Interop.LockSetForegroundWindow(Efk.Common.Wpf.Interop.LSFW_UNLOCK);
        Efk.Common.Wpf.Interop.AllowSetForegroundWindow(-1); // ASFW_ANY

        if (hWndProcessId != 0)
        {
          Microsoft.VisualBasic.Interaction.AppActivate((int)hWndProcessId);
          DWM.BringWindowToTop(hWnd);
          Efk.Common.Wpf.Interop.SetForegroundWindow(hWnd);
        }
        Efk.Common.Wpf.Interop.SystemParametersInfo(Efk.Common.Wpf.Interop.SPI.SPI_SETFOREGROUNDLOCKTIMEOUT, 0, ref oldForegroundLockTimeout, 0);

        if (!(currentThreadId == foregroundThreadId)) Efk.Common.Wpf.Interop.AttachThreadInput(currentThreadId, foregroundThreadId, false);
        if (!(windowThreadId == currentThreadId)) Efk.Common.Wpf.Interop.AttachThreadInput(windowThreadId, currentThreadId, false);
      }
    }

    /// <summary>
    /// A plain variant with no thread attachment and no timeout changes: it asks for the foreground
    /// first, then fixes the show state.
    /// </summary>
    private static void InternalForceWindowIntoForeground(IntPtr window, bool activate)
    {
      Efk.Common.Wpf.Interop.SetForegroundWindow(window);
      Efk.Common.Wpf.Interop.WINDOWPLACEMENT placement = new Efk.Common.Wpf.Interop.WINDOWPLACEMENT();
      // Restore brings back a minimized window. Otherwise 5 shows it in its current state when
      // activate is set.
      if (Efk.Common.Wpf.Interop.GetWindowPlacement(window, ref placement) && placement.ShowCmd == Efk.Common.Wpf.Interop.ShowWindowCommands.ShowMinimized)
      {
        Efk.Common.Wpf.Interop.ShowWindow(window, (int)Efk.Common.Wpf.Interop.ShowWindowCommands.Restore);
      }
      else if (activate)
        Efk.Common.Wpf.Interop.ShowWindow(window, 5);
    }

    public void Reset()
    {
      if (this.ViewModel == null)
        return;

      this.ViewModel.Reset();
    }

    /// <summary>
    /// A subscriber on this control takes precedence. Only when none is attached does the launch go
    /// to the view model, which raises its own Launching.
    /// </summary>
    protected virtual void OnLaunching()
    {
      if (this.Launching != null)
        this.Launching(this, new EventArgs<ThumbView>(this));
      else if (this.ViewModel != null)
        this.ViewModel.LaunchDirect();
    }

    /// <summary>
    /// Long holds follow the same precedence, falling back to ViewModel.LongHoldDetected.
    /// </summary>
    protected virtual void OnLongHold()
    {
      if (this.LongHold != null)
        this.LongHold(this, new EventArgs<ThumbView>(this));
      else if (this.ViewModel != null)
        this.ViewModel.LongHoldDetected();
    }

    /// <summary>
    /// Handles presses on menu items. The clicked element's DataContext must be a MenuItemEx, and
    /// its FKey is broadcast. Marking the event handled stops it bubbling up, so the press is not
    /// also taken as a press on the thumb.
    /// </summary>
    private void ItemControl_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      if (e.Source is FrameworkElement)
      {
        FrameworkElement element = (FrameworkElement)e.Source;
        MenuItemEx menuItem = element.DataContext as MenuItemEx;

        if (menuItem != null)
        {
          Key key = menuItem.FKey;
          OnMenuKeyPressed(key);
          e.Handled = true;
        }
      }
    }


    protected static void OnMenuKeyPressed(Key key)
    {
      if (MenuKeyPressed != null) {
        MenuKeyPressed(null, new EventArgs<Key>(key));
      }
    }
  }
}
