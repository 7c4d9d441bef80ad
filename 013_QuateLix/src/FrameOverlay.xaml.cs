/*
 * Keeps an overlay window holding a Frame positioned exactly over an element of another window.
 * The constructor finds the element's window and shows the overlay as that window's owned child
 * once it is visible. It then re-places the overlay whenever the owner moves or the element
 * resizes, and these subscriptions are dropped when the overlay closes. OnSizeLocationChanged
 * converts the element's position and size to screen pixels and moves the native window with
 * user32 calls. Closing the overlay can also close the owner on a later dispatcher pass.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Threading;

namespace QuateLix
{
    /// <summary>
    /// Interaction logic for FrameOverlay.xaml
    /// </summary>
    public partial class FrameOverlay : Window
    {
        FrameworkElement _placementTarget;
        public delegate void DelegateDelayedClose();
        protected DelegateDelayedClose _DelayedClose;
        public delegate void DelegateSizeLocationChanged();
        protected DelegateSizeLocationChanged _SizeLocationChanged;
        /// <summary>
        /// When true, closing the overlay also closes its owner window.
        /// </summary>
        protected bool CloseOwner;

        public Frame WebBrowser
        {
            get
            {
                return _wb;
            }
        }

        public FrameOverlay(FrameworkElement placementTarget, bool closeOwner = true)
        {
            InitializeComponent();

            CloseOwner = closeOwner;

            _DelayedClose = new DelegateDelayedClose(OnDelayedClose);
            _SizeLocationChanged = new DelegateSizeLocationChanged(OnSizeLocationChanged);

            _placementTarget = placementTarget;

            Window owner = Window.GetWindow(placementTarget);

            EventHandler ownerLocationChanged = (o, e) =>
            {
                OnSizeLocationChanged();
            };
            // The handlers are kept in locals so the Closed handler can detach exactly these
            // instances; otherwise the owner and element would keep calling into a closed overlay.
            owner.LocationChanged += ownerLocationChanged;

            SizeChangedEventHandler targetSizeChanged = (o, e) =>
            {
                OnSizeLocationChanged();
            };
            _placementTarget.SizeChanged += targetSizeChanged;

            Closed += (o, e) =>
            {
                owner.LocationChanged -= ownerLocationChanged;
                _placementTarget.SizeChanged -= targetSizeChanged;
            };

            // Owner is set and the window shown only once the owner is visible; if it is not
            // visible yet, this waits for its visibility to turn true.
            if (owner.IsVisible)
            {
                Owner = owner;
                Show();
            }
            else
            {
                owner.IsVisibleChanged += (o, e) =>
                {
                    if (owner.IsVisible)
                    {
                        Owner = owner;
                        Show();
                    }
                };
            }
        }

        void OnDelayedClose()
        {
            if (CloseOwner)
            {
                Owner.Close();
            }
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);

            if (!e.Cancel)
            {
                // Closing the owner is posted rather than done here, so it runs after this
                // window's own close has gone through, and only when no handler cancelled that
                // close.
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, _DelayedClose);
            }
        }

        public void InvokeSizeLocationChanged()
        {
            // Background priority runs the re-placement after pending layout and render work, so
            // ActualWidth and ActualHeight are current.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, _SizeLocationChanged);
        }

        public void OnSizeLocationChanged()
        {
            // The position is taken relative to the owner, then scaled from device-independent
            // units to pixels. At 150% scaling, an element at (100, 50) sized 200 by 100 becomes
            // (150, 75) sized 300 by 150, and ClientToScreen then offsets it by the owner's client
            // origin on screen.
            Point location = _placementTarget.TranslatePoint(new Point(), Owner);
            Point size = new Point(_placementTarget.ActualWidth, _placementTarget.ActualHeight);

            HwndSource ownerHwndSource = PresentationSource.FromVisual(Owner) as HwndSource;
            Matrix deviceTransform = ownerHwndSource.CompositionTarget.TransformToDevice;

            location = deviceTransform.Transform(location);
            size = deviceTransform.Transform(size);

            Win32a.POINT upperLeftClientPos = new Win32a.POINT(location);
            Win32a.ClientToScreen(ownerHwndSource.Handle, ref upperLeftClientPos);

            Win32a.POINT targetSize = new Win32a.POINT(size);

            HwndSource hwndSource = PresentationSource.FromVisual(this) as HwndSource;
            Win32a.MoveWindow(hwndSource.Handle, upperLeftClientPos.X, upperLeftClientPos.Y, targetSize.X, targetSize.Y, true);
        }
    }
}

static class Win32a
{
    [DllImport("user32.dll")]
    internal static extern bool ClientToScreen(IntPtr hWnd, ref POINT lpPoint);

    [DllImport("user32.dll")]
    internal static extern bool MoveWindow(IntPtr hWnd, int X, int Y, int nWidth, int nHeight, bool bRepaint);

    // POINT structure from Windows API
    public struct POINT
    {
        public int X;
        public int Y;

        public POINT(int x, int y)
        {
            X = x;
            Y = y;
        }

        /// <summary>
        /// Convert.ToInt32 rounds to the nearest integer, with halves going to the even value, so
        /// 150.5 becomes 150 and 151.5 becomes 152.
        /// </summary>
        public POINT(Point pt)
        {
            X = Convert.ToInt32(pt.X);
            Y = Convert.ToInt32(pt.Y);
        }
    }
}
