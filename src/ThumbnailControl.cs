using System;
using System.Windows;

namespace ProgramPicker
{
    /// <summary>
    /// An element that holds the handle of the window it stands for in Source.
    /// </summary>
    public class ThumbnailControl : FrameworkElement
    {
        public static readonly DependencyProperty SourceProperty =
            DependencyProperty.Register("Source", typeof(IntPtr), typeof(ThumbnailControl), new FrameworkPropertyMetadata(IntPtr.Zero));

        public IntPtr Source
        {
            get { return (IntPtr)GetValue(SourceProperty); }
            set { SetValue(SourceProperty, value); }
        }
    }
}
