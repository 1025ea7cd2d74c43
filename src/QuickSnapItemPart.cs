using Efk.Common.Wpf;
using System;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace ProgramPicker
{
    /// <summary>
    /// One slot of a Quick Snap layout. X, Y, Width and Height are percentages of the working area.
    /// </summary>
    public class QuickSnapItemPart : NotifyPropertyChangedBase
    {
        private IntPtr windowHandle = IntPtr.Zero;
        private bool current;

        public QuickSnapItemPart(double x, double y, double width, double height, Key key, int clockwiseOrder, BitmapSource icon)
        {
            this.X = x;
            this.Y = y;
            this.Width = width;
            this.Height = height;
            this.Key = key;
            this.ClockwiseOrder = clockwiseOrder;
            this.Icon = icon;
        }

        public double X { get; private set; }

        public double Y { get; private set; }

        public double Width { get; private set; }

        public double Height { get; private set; }

        public Key Key { get; private set; }

        public bool HasFKey
        {
            get
            {
                return this.Key != Key.None;
            }
        }

        /// <summary>
        /// 1-based position of the slot going clockwise round the layout.
        /// </summary>
        public int ClockwiseOrder { get; private set; }

        public BitmapSource Icon { get; private set; }

        /// <summary>
        /// The window put into this slot, zero for none.
        /// </summary>
        public IntPtr WindowHandle
        {
            get
            {
                return this.windowHandle;
            }
            set
            {
                if (this.windowHandle != value)
                {
                    this.windowHandle = value;
                    this.OnPropertyChanged("WindowHandle");
                    this.OnPropertyChanged("HasWindow");
                }
            }
        }

        public bool HasWindow
        {
            get
            {
                return this.windowHandle != IntPtr.Zero;
            }
        }

        /// <summary>
        /// True for the slot the picker is filling now.
        /// </summary>
        public bool Current
        {
            get
            {
                return this.current;
            }
            set
            {
                if (this.current != value)
                {
                    this.current = value;
                    this.OnPropertyChanged("Current");
                }
            }
        }
    }
}
