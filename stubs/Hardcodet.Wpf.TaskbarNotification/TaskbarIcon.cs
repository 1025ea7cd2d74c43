// Stand-in for the Hardcodet.Wpf.TaskbarNotification library (WPF NotifyIcon): a tray icon.
// It hands everything on to H.NotifyIcon.TaskbarIcon from the H.NotifyIcon.Wpf package, which
// gives IconSource, ToolTipText, Visibility, LeftClickCommand and ContextMenu (opened on a right
// click). An icon made in code is never loaded into a visual tree, so it is created here the
// first time its Visibility turns Visible; after that the base class shows and hides it.
using System.Windows;

namespace Hardcodet.Wpf.TaskbarNotification
{
    public class TaskbarIcon : H.NotifyIcon.TaskbarIcon
    {
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == VisibilityProperty && Visibility == Visibility.Visible && !IsCreated)
            {
                // false: leave Efficiency Mode off, the program itself keeps running normally.
                ForceCreate(false);
            }
        }
    }
}
