/*
 * Lays out child elements in a WPF grid of four columns with 25-unit gaps, shrinking every cell to
 * the primary monitor's maximized-window aspect ratio and centering the grid in the space left
 * over. MeasureOverride and ArrangeOverride both call CalculateSize with the size they are given,
 * so children are measured and arranged at the same cell size. Children are placed in row-major
 * order.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;

namespace ProgramPicker {
    public class QuickSnapGridPanel : System.Windows.Controls.Panel {
        const double gap = 25;

        /// <summary>
        /// Cell size is found in two passes. First the full space is split into four columns and
        /// enough rows for every child. Then the cell is trimmed to the monitor ratio along
        /// whichever side is too long. Example: 1000x600 with 5 children and a ratio of 1.6 gives
        /// rows 2, width (1000-75)/4 = 231.25 and height (600-25)/2 = 287.5. newWidth 460 exceeds
        /// 231.25, so height becomes 144.53 and yOffset = (287.5-144.53)*2/2 = 142.97.
        /// </summary>
        private void CalculateSize(Size size, out double width, out double height, out double xOffset, out double yOffset) {
            double rows = Math.Ceiling( Children.Count / 4.0);
            width = (size.Width - gap*3) / 4; // 4 is the number of columns
            height = (size.Height - (rows-1) * gap) / rows;

            // Compare actual screen width to primary monitor available worked size, and make the panel be the correct ratio. This is doing a lot of the work for device independent sizes.
            double dpiCorrectionActual = (double)SystemInformation.PrimaryMonitorMaximizedWindowSize.Width / (double)SystemInformation.PrimaryMonitorMaximizedWindowSize.Height;
            double newHeight = width / dpiCorrectionActual;
            double newWidth = height * dpiCorrectionActual;

            xOffset = 0;
            yOffset = 0;
            // When full-height cells at the monitor ratio fit the column width, the cells are
            // narrowed. xOffset is half the width trimmed across all four columns, which centers
            // the grid horizontally. Otherwise the height is trimmed and the grid is centered
            // vertically.
            if (newWidth <= width) {
                xOffset = (width - newWidth) * 4  / 2;
                width = newWidth;

            } else {
                yOffset = (height - newHeight) * rows / 2;
                height = newHeight;
            }
        }

        protected override Size MeasureOverride(Size availableSize) {
            CalculateSize(availableSize, out double width, out double height, out double xOffset, out double yOffset);
            foreach (UIElement child in InternalChildren) {
                if (child is FrameworkElement) {
                    FrameworkElement element = (FrameworkElement)child;
                    var size = new Size(width, height);
                    element.Measure(size);
                }
            }
            // The panel claims all of the space it is offered rather than the space its children
            // need.
            return availableSize;
        }

        protected override Size ArrangeOverride(Size finalSize) {
            CalculateSize(finalSize, out double width, out double height, out double xOffset, out double yOffset);
            int i = 0;
            foreach (UIElement child in InternalChildren) {
                if (child is FrameworkElement) {
                    FrameworkElement element = (FrameworkElement)child;
                    // The index i counts only FrameworkElement children, so other elements take no
                    // grid slot; i = 5 gives column 1, row 1.
                    int column = i % 4; // 4 is the number of columns
                    int row = (i-column) / 4;
                    var x = xOffset + column * (width + gap);
                    var y = yOffset + row * (height + gap);
                    element.Arrange(new Rect(x, y, width, height));
                    ++i;
                }
            }
            return finalSize;
        }
    }
}
