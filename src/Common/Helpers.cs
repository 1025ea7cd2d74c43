using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Efk.Common.Wpf
{
    public static class Helpers
    {
        /// <summary>
        /// The panel that hosts the items of the given ItemsControl, or null before its template
        /// has made one.
        /// </summary>
        public static Panel GetItemsPanel(ItemsControl itemsControl)
        {
            itemsControl.ApplyTemplate();
            return FindItemsHost(itemsControl, itemsControl);
        }

        private static Panel FindItemsHost(DependencyObject parent, ItemsControl itemsControl)
        {
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);

                ItemsPresenter presenter = child as ItemsPresenter;
                if (presenter != null)
                    presenter.ApplyTemplate();

                Panel panel = child as Panel;
                if (panel != null && panel.IsItemsHost && ItemsControl.GetItemsOwner(panel) == itemsControl)
                    return panel;

                Panel found = FindItemsHost(child, itemsControl);
                if (found != null)
                    return found;
            }
            return null;
        }
    }
}
