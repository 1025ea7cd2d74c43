using System;
using System.Windows;
using System.Windows.Controls;

namespace Efk.Common.Wpf
{
    /// <summary>
    /// Lays its children out left to right in rows of a set number of tiles. The tiles share the
    /// panel's width equally, with a gap between neighbouring tiles and rows; each row is as tall
    /// as its tallest tile.
    /// </summary>
    public class FluidWrapPanel : Panel
    {
        private int tilesPerRow = 1;
        private double spacing = 0;

        /// <summary>
        /// Sets the number of tiles in a row and the gap, in device-independent pixels, between
        /// neighbouring tiles and rows.
        /// </summary>
        public void SetTilesPerRow(int tilesPerRow, int spacing)
        {
            this.tilesPerRow = Math.Max(1, tilesPerRow);
            this.spacing = Math.Max(0, spacing);
            InvalidateMeasure();
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            double tileWidth;
            if (double.IsInfinity(availableSize.Width))
            {
                // Without a width to share out, the widest tile sets the width of all of them.
                tileWidth = 0;
                foreach (UIElement child in InternalChildren)
                {
                    child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    tileWidth = Math.Max(tileWidth, child.DesiredSize.Width);
                }
            }
            else
            {
                tileWidth = GetTileWidth(availableSize.Width);
            }

            foreach (UIElement child in InternalChildren)
                child.Measure(new Size(tileWidth, double.PositiveInfinity));

            int columns = Math.Min(tilesPerRow, InternalChildren.Count);
            double width = columns > 0 ? tileWidth * columns + spacing * (columns - 1) : 0;
            return new Size(width, GetTotalHeight());
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            double tileWidth = GetTileWidth(finalSize.Width);
            double y = 0;

            for (int rowStart = 0; rowStart < InternalChildren.Count; rowStart += tilesPerRow)
            {
                double rowHeight = GetRowHeight(rowStart);
                for (int column = 0; column < tilesPerRow && rowStart + column < InternalChildren.Count; column++)
                {
                    double x = column * (tileWidth + spacing);
                    InternalChildren[rowStart + column].Arrange(new Rect(x, y, tileWidth, rowHeight));
                }
                y += rowHeight + spacing;
            }

            return finalSize;
        }

        private double GetTileWidth(double width)
        {
            return Math.Max(0, (width - spacing * (tilesPerRow - 1)) / tilesPerRow);
        }

        private double GetRowHeight(int rowStart)
        {
            double height = 0;
            for (int i = rowStart; i < rowStart + tilesPerRow && i < InternalChildren.Count; i++)
                height = Math.Max(height, InternalChildren[i].DesiredSize.Height);
            return height;
        }

        private double GetTotalHeight()
        {
            double height = 0;
            int rows = 0;
            for (int rowStart = 0; rowStart < InternalChildren.Count; rowStart += tilesPerRow)
            {
                height += GetRowHeight(rowStart);
                rows++;
            }
            return rows > 0 ? height + spacing * (rows - 1) : 0;
        }
    }
}
