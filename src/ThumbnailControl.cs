using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace ProgramPicker
{
    /// <summary>
    /// Shows the live DWM thumbnail of the window in Source over this element's rectangle;
    /// IntPtr.Zero shows nothing. DWM draws the thumbnail on top of the hosting window, so it is
    /// hidden whenever the element is not visible.
    /// </summary>
    public class ThumbnailControl : FrameworkElement
    {
        public static readonly DependencyProperty SourceProperty =
            DependencyProperty.Register("Source", typeof(IntPtr), typeof(ThumbnailControl),
                new FrameworkPropertyMetadata(IntPtr.Zero, OnSourceChanged));

        public IntPtr Source
        {
            get { return (IntPtr)GetValue(SourceProperty); }
            set { SetValue(SourceProperty, value); }
        }

        private const int DWM_TNP_RECTDESTINATION = 0x00000001;
        private const int DWM_TNP_VISIBLE = 0x00000008;

        [StructLayout(LayoutKind.Sequential)]
        private struct DWM_THUMBNAIL_PROPERTIES
        {
            public int dwFlags;
            public DWM.Rect rcDestination;
            public DWM.Rect rcSource;
            public byte opacity;
            [MarshalAs(UnmanagedType.Bool)]
            public bool fVisible;
            [MarshalAs(UnmanagedType.Bool)]
            public bool fSourceClientAreaOnly;
        }

        [DllImport("dwmapi.dll")]
        private static extern int DwmRegisterThumbnail(IntPtr hwndDestination, IntPtr hwndSource, out IntPtr phThumbnailId);

        [DllImport("dwmapi.dll")]
        private static extern int DwmUnregisterThumbnail(IntPtr hThumbnailId);

        [DllImport("dwmapi.dll")]
        private static extern int DwmUpdateThumbnailProperties(IntPtr hThumbnailId, ref DWM_THUMBNAIL_PROPERTIES ptnProperties);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool ClientToScreen(IntPtr hWnd, ref DWM.Point lpPoint);

        private IntPtr thumbnail = IntPtr.Zero;
        private HwndSource target;

        public ThumbnailControl()
        {
            Loaded += (s, e) => Register();
            Unloaded += (s, e) => Unregister();
            LayoutUpdated += (s, e) => UpdateThumbnail();
            IsVisibleChanged += (s, e) => UpdateThumbnail();
        }

        private static void OnSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ThumbnailControl control = (ThumbnailControl)d;
            if (control.IsLoaded)
                control.Register();
        }

        private void Register()
        {
            Unregister();

            if (Source == IntPtr.Zero)
                return;

            HwndSource hwndSource = PresentationSource.FromVisual(this) as HwndSource;
            if (hwndSource == null)
                return;

            IntPtr id;
            if (DwmRegisterThumbnail(hwndSource.Handle, Source, out id) != 0)
                return;

            thumbnail = id;
            target = hwndSource;
            UpdateThumbnail();
        }

        private void Unregister()
        {
            if (thumbnail != IntPtr.Zero)
            {
                DwmUnregisterThumbnail(thumbnail);
                thumbnail = IntPtr.Zero;
            }
            target = null;
        }

        /// <summary>
        /// Places the thumbnail over this element: its rectangle in the hosting window, in device
        /// pixels and measured from the window's top-left corner (frame included), as DWM expects.
        /// </summary>
        private void UpdateThumbnail()
        {
            if (thumbnail == IntPtr.Zero || target == null || target.IsDisposed)
                return;

            DWM_THUMBNAIL_PROPERTIES props = new DWM_THUMBNAIL_PROPERTIES();
            props.dwFlags = DWM_TNP_VISIBLE | DWM_TNP_RECTDESTINATION;

            Visual root = target.RootVisual;
            if (IsVisible && root != null && IsDescendantOf(root) && ActualWidth > 0 && ActualHeight > 0)
            {
                Rect bounds = TransformToAncestor(root).TransformBounds(new Rect(RenderSize));
                Matrix toDevice = target.CompositionTarget.TransformToDevice;
                Point topLeft = toDevice.Transform(bounds.TopLeft);
                Point bottomRight = toDevice.Transform(bounds.BottomRight);

                // The offset of the client area within the window rectangle.
                DWM.Point client = new DWM.Point();
                DWM.Rect window;
                int offsetX = 0;
                int offsetY = 0;
                if (ClientToScreen(target.Handle, ref client) && DWM.GetWindowRect(target.Handle, out window))
                {
                    offsetX = client.X - window.Left;
                    offsetY = client.Y - window.Top;
                }

                props.rcDestination.Left = offsetX + (int)Math.Round(topLeft.X);
                props.rcDestination.Top = offsetY + (int)Math.Round(topLeft.Y);
                props.rcDestination.Right = offsetX + (int)Math.Round(bottomRight.X);
                props.rcDestination.Bottom = offsetY + (int)Math.Round(bottomRight.Y);
                props.fVisible = true;
            }
            else
            {
                props.fVisible = false;
            }

            DwmUpdateThumbnailProperties(thumbnail, ref props);
        }
    }
}
