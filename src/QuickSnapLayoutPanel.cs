/*
 * Places each child whose DataContext is a QuickSnapItemPart by treating the part's X, Y, Width
 * and Height as percentages of the panel's own size. Measure and arrange scale these values the
 * same way, and children with any other DataContext are neither measured nor arranged.
 */
using System.Windows;
using System.Windows.Controls;

namespace ProgramPicker
{
    public class QuickSnapLayoutPanel : Panel
    {
        protected override Size MeasureOverride(Size availableSize)
        {
            foreach (var child in InternalChildren)
            {
                if (child is FrameworkElement fe)
                {
                    if (fe.DataContext is QuickSnapItemPart quickSnapItemPart)
                    {
                        // Converts percentages to pixels; for example, Width 50 with 800 available
                        // gives 400.
                        Size baseSize = new Size(quickSnapItemPart.Width * availableSize.Width / 100, quickSnapItemPart.Height * availableSize.Height / 100);
                        fe.Measure(baseSize);
                    }
                }
            }
            // The panel asks for all the space it is offered.
            return availableSize;
        }
        protected override Size ArrangeOverride(Size finalSize)
        {
            foreach (UIElement child in InternalChildren)
            {
                if (child is FrameworkElement fe)
                {
                    if (fe.DataContext is QuickSnapItemPart quickSnapItemPart)
                    {
                        // The origin also scales; for example, X 25 on a 1000-wide panel starts at
                        // 250.
                        fe.Arrange(new Rect(quickSnapItemPart.X * finalSize.Width / 100,
                            quickSnapItemPart.Y * finalSize.Height / 100,
                            quickSnapItemPart.Width * finalSize.Width / 100,
                            quickSnapItemPart.Height * finalSize.Height / 100));
                    }
                }
            }
            return finalSize;
        }
    }
}
