/*
 * Builds a borderless themed window that still acts like a native window by hooking its Win32
 * message loop once the HWND exists. Non-client hit tests report the top 42 logical pixels as the
 * caption, except over hit-testable elements, so that strip drags the window while its buttons
 * stay clickable. A right click on the caption opens the system menu, and each position change
 * reclips the window to rounded corners or, when maximized, to the monitor work area. Maximize,
 * minimize and close commands are bound to handlers that check the window style bits, and app
 * activation is forwarded to ActivateAppChanged on the dispatcher.
 */
#region Using Directives
using System;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Threading;

using QuateLix;
using QuateLix.Controls;
using QuateLix.Utilities;

using LormeVia;
#endregion //Using Directives

namespace QuateLix.Controls
{
    /// <summary>
    /// A simple Borderless Window that reads its theme
    /// </summary>
    public class BorderlessWindow : ThemeWindow
    {
        #region Fields
        /// <summary>
        /// Called with true or false when the application gains or loses activation; WndProc raises
        /// it only when it is not null.
        /// </summary>
        protected DelegateActivateAppChanged ActivateAppChanged;
        #endregion //Fields

        #region Constructor
        static BorderlessWindow()
        {
            // Makes the control look up its default style under the BorderlessWindow key instead
            // of the base window's key.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BorderlessWindow), new FrameworkPropertyMetadata(typeof(BorderlessWindow)));
        }

        public BorderlessWindow()
        {
            // Default corner radius in logical pixels; SetRoundingRegion converts it to device
            // pixels before building the region.
            RoundCornersRadius = 16;
        }
        #endregion //Constructor

        #region Methods
        /// <summary>
        /// Allows inherited classes to set the theme font
        /// </summary>
        protected void SetFontFamily()
        {
            // Any exception while reading the locale font falls back to a fixed font, so the
            // window always gets a font.
            try
            {
                this.FontFamily = LormeVia.LocaleMgr.Instance.Font;
            }
            catch
            {
                this.FontFamily = new FontFamily("Arial Unicode MS");
            }
        }

        /// <summary>
        /// Adds hooks and command bindings so the window is *actually* borderless
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            // The HwndSource only exists once the source is initialized, so the message hook and
            // command bindings are attached here rather than in the constructor.
            base.OnSourceInitialized(e);
            HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
            source.AddHook(new HwndSourceHook(WndProc));
            this.CommandBindings.Add(new CommandBinding(CommandLibrary.Maximize, this.MaximizeExecuted, this.MaximizeCanExecute));
            this.CommandBindings.Add(new CommandBinding(CommandLibrary.Minimize, this.MinimizeExecuted, this.MinimizeCanExecute));
            this.CommandBindings.Add(new CommandBinding(ApplicationCommands.Close, this.CloseExecuted, this.CloseCanExecute));
            this.ActivateAppChanged += this.OnActivateAppChanged;
        }

        /// <summary>
        /// Shows the "Maximize" button if the parent-object tree allows it
        /// </summary>
        protected void MaximizeCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
            if (null != source)
            {
                // Reads the live Win32 style, so the command follows the window's actual
                // WS_MAXIMIZEBOX bit. Without an HwndSource, CanExecute keeps its default of
                // false.
                IntPtr intStyle = NativeMethods.GetWindowLongPtr(source.Handle, GWL.STYLE);
                WS wstyle = (WS)intStyle.ToInt32();
                e.CanExecute = Utility.IsFlagSet((int)wstyle, (int)WS.MAXIMIZEBOX);
            }
        }

        /// <summary>
        /// Maximizes the window
        /// </summary>
        protected void MaximizeExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            WindowState = WindowState.Maximized;
        }

        /// <summary>
        /// Shows the "Minimize" button if the parent-object tree allows it
        /// </summary>
        protected void MinimizeCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
            if (null != source)
            {
                // Same style check as MaximizeCanExecute, but tests WS_MINIMIZEBOX.
                IntPtr intStyle = NativeMethods.GetWindowLongPtr(source.Handle, GWL.STYLE);
                WS wstyle = (WS)intStyle.ToInt32();
                e.CanExecute = Utility.IsFlagSet((int)wstyle, (int)WS.MINIMIZEBOX);
            }
        }

        /// <summary>
        /// Minimizes the window
        /// </summary>
        protected void MinimizeExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            WindowState = System.Windows.WindowState.Minimized;
        }

        /// <summary>
        /// Allows the user to hit "Close"
        /// </summary>
        protected void CloseCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        /// Closes the window
        /// </summary>
        protected void CloseExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Non-client area hit test; only the title bar is reported
        /// </summary>
        private HT HitTestNca(Rect windowPosition, Point mousePosition)
        {
            // Title bar (we're ignoring client icon and title bar buttons)
            if (mousePosition.Y >= windowPosition.Top && mousePosition.Y < windowPosition.Top + 42)
                return HT.CAPTION;

            // We don't care about the rest
            return HT.NOWHERE;
        }

        /// <summary>
        /// UIElement hit-test results handler (make the window non-draggable when button is clicked)
        /// </summary>
        private bool HitTestUIElements(Point mousePosWindow)
        {
            bool found = false;
            // The filter walks the visual tree under the point and stops at the first element for
            // which GetHitTestable is true, setting found. The result callback ends the test at
            // the first hit.
            VisualTreeHelper.HitTest(
                this,
                new HitTestFilterCallback(target => {
                    UIElement element = target as UIElement;
                    if (null != element && GetHitTestable(element))
                    {
                        found = true;
                        return HitTestFilterBehavior.Stop;
                    }
                    return HitTestFilterBehavior.Continue;

                }),
                new HitTestResultCallback(result => {
                    return HitTestResultBehavior.Stop;
                }),
                new PointHitTestParameters(mousePosWindow));
            return found;
        }

        /// <summary>
        /// WM_NCHITTEST message handler (sets the state of booelans based on the current hit-test result)
        /// </summary>
        private IntPtr HandleNCHitTest(IntPtr hwnd, IntPtr wParam, IntPtr lParam, out bool handled)
        {
            IntPtr ret = IntPtr.Zero;
            handled = false;

            // lParam carries screen coordinates in device pixels. Both the point and the window
            // rectangle are converted to logical pixels before the caption test.
            Point mousePosScreen = new Point(Utility.GET_X_LPARAM(lParam), Utility.GET_Y_LPARAM(lParam));
            Rect windowPosition = GetWindowRect(hwnd);
            HT hitResult = HitTestNca(DpiHelper.DeviceRectToLogical(windowPosition), DpiHelper.DevicePixelsToLogical(mousePosScreen));
            
            if (HT.CAPTION == hitResult)
            {
                // Element hit testing needs a window-relative point, so the screen point is
                // shifted by the window origin and then converted to logical pixels.
                Point wpfPoint = mousePosScreen;
                wpfPoint.Offset(-windowPosition.X, -windowPosition.Y);
                wpfPoint = DpiHelper.DevicePixelsToLogical(wpfPoint);

                if (this.HitTestUIElements(wpfPoint))
                {
                    // A hit-testable element under the caption turns the result into NOWHERE, so
                    // the click reaches the element instead of starting a drag.
                    hitResult = HT.NOWHERE;
                }
            }

            // Only a non-NOWHERE result is marked handled; otherwise the default window procedure
            // computes the hit test.
            handled = HT.NOWHERE != hitResult;
            ret = new IntPtr((int)hitResult);

            return ret;
        }

        /// <summary>
        /// Shows the system menu at the given screen location
        /// </summary>
        private void ShowSystemMenu(IntPtr hwnd, Point physicalScreenLocation)
        {
            IntPtr hmenu = NativeMethods.GetSystemMenu(hwnd, false);

            IntPtr intStyle = NativeMethods.GetWindowLongPtr(hwnd, GWL.STYLE);
            WS style = (WS)intStyle.ToInt32();
            bool canMinimize = Utility.IsFlagSet((int)style, (int)WS.MINIMIZEBOX);
            bool canMaximize = Utility.IsFlagSet((int)style, (int)WS.MAXIMIZEBOX);
            bool canSize = Utility.IsFlagSet((int)style, (int)WS.THICKFRAME);

            // Size and Maximize follow the THICKFRAME and MAXIMIZEBOX style bits, and Restore is
            // always grayed.
            NativeMethods.EnableMenuItem(hmenu, SC.SIZE, canSize ? MF.ENABLED : MF.GRAYED | MF.DISABLED);
            NativeMethods.EnableMenuItem(hmenu, SC.MAXIMIZE, canMaximize ? MF.ENABLED : MF.GRAYED | MF.DISABLED);
            NativeMethods.EnableMenuItem(hmenu, SC.RESTORE, MF.GRAYED | MF.DISABLED);

            // RETURNCMD makes the call return the chosen command ID instead of sending it, and 0
            // when the menu is dismissed. A nonzero ID is then posted as WM_SYSCOMMAND so the
            // window carries it out.
            uint cmd = NativeMethods.TrackPopupMenuEx(hmenu, TPM.LEFTBUTTON | TPM.RETURNCMD, (int)physicalScreenLocation.X, (int)physicalScreenLocation.Y, hwnd, IntPtr.Zero);
            if (0 != cmd)
            {
                NativeMethods.PostMessage(hwnd, WM.SYSCOMMAND, new IntPtr(cmd), IntPtr.Zero);
            }
        }

        /// <summary>
        /// WM_NCRBUTTONUP message handler
        /// </summary>
        private IntPtr HandleNCRButtonUp(IntPtr hwnd, IntPtr wParam, IntPtr lParam, out bool handled)
        {
            IntPtr result = IntPtr.Zero;

            // wParam holds the hit-test code of the click, so the menu opens only for a right
            // click on the area HandleNCHitTest reported as caption.
            if ((int)HT.CAPTION == wParam.ToInt32())
            {
                this.ShowSystemMenu(hwnd, new Point(Utility.GET_X_LPARAM(lParam), Utility.GET_Y_LPARAM(lParam)));
            }

            handled = false;
            return result;
        }

        /// <summary>
        /// Small utility function to deal with the ugly winapi bits
        /// </summary>
        private Rect GetWindowRect(IntPtr hwnd)
        {
            RECT windowPosition;
            NativeMethods.GetWindowRect(hwnd, out windowPosition);
            // Converts the edge-based RECT to origin plus size. For example, left 10 and right 110
            // give a width of 100.
            return new Rect(windowPosition.left, windowPosition.top, windowPosition.right - windowPosition.left, windowPosition.bottom - windowPosition.top);
        }

        /// <summary>
        /// Radius of the window's rounded corners, in logical pixels
        /// </summary>
        public double RoundCornersRadius { get; set; }

        /// <summary>
        /// Clips the window to the monitor work area when maximized, otherwise to a rounded rectangle
        /// </summary>
        private void SetRoundingRegion(IntPtr hwnd, WINDOWPOS? wp)
        {
            WINDOWPLACEMENT placement = NativeMethods.GetWindowPlacement(hwnd);
            // A window region uses coordinates relative to the window origin, so the maximized
            // branch shifts the monitor work area by the window position. A maximized window at
            // (-8,-8) with a work area of (0,0)-(1920,1040) gets the region (8,8)-(1928,1048).
            if (SW.SHOWMAXIMIZED == placement.showCmd)
            {
                int offsetX, offsetY;
                // The WINDOWPOS from WM_WINDOWPOSCHANGED gives the new position; when it is absent
                // the current window rectangle is read.
                if (wp.HasValue)
                {
                    offsetX = wp.Value.x;
                    offsetY = wp.Value.y;
                }
                else
                {
                    Rect rcWindow = GetWindowRect(hwnd);
                    offsetX = (int)rcWindow.Left;
                    offsetY = (int)rcWindow.Top;
                }

                IntPtr hmonitor = NativeMethods.MonitorFromWindow(hwnd, (uint)MFlags.MONITOR_DEFAULTTONEAREST);
                MONITORINFO info = NativeMethods.GetMonitorInfo(hmonitor);
                var workingArea = info.rcWork;
                workingArea.Offset(-offsetX, -offsetY);

                IntPtr hrgn = NativeMethods.CreateRectRgnIndirect(workingArea);
                NativeMethods.SetWindowRgn(hwnd, hrgn, NativeMethods.IsWindowVisible(hwnd));
            }
            else
            {
                int cx, cy;
                // The WINDOWPOS size is used only when SWP_NOSIZE is clear. Otherwise the current
                // size plus 2 pixels is used.
                if (wp.HasValue && !Utility.IsFlagSet(wp.Value.flags, (int)SWP.NOSIZE))
                {
                    cx = wp.Value.cx;
                    cy = wp.Value.cy;
                }
                else
                {
                    Rect rcWindow = GetWindowRect(hwnd);
                    cx = (int)rcWindow.Width + 2;
                    cy = (int)rcWindow.Height + 2;
                }

                IntPtr hrgn = IntPtr.Zero;
                // The radius is scaled to device pixels, so 16 logical pixels becomes 24 at 150%
                // scaling.
                Point roundRect = DpiHelper.LogicalPixelsToDevice(new Point(RoundCornersRadius, RoundCornersRadius));
                hrgn = NativeMethods.CreateRoundRectRgn(0, 0, cx, cy, (int)roundRect.X, (int)roundRect.Y);
                // The region is redrawn immediately only if the window is visible.
                NativeMethods.SetWindowRgn(hwnd, hrgn, NativeMethods.IsWindowVisible(hwnd));
            }
        }

        /// <summary>
        /// WM_WINDOWPOSCHANGED message handler
        /// </summary>
        private IntPtr HandleWindowPosChanged(IntPtr hwnd, IntPtr wParam, IntPtr lParam, out bool handled)
        {
            // lParam points to the WINDOWPOS structure. It is copied out and passed on, and
            // handled stays false so WPF still processes the message.
            var wp = (WINDOWPOS)Marshal.PtrToStructure(lParam, typeof(WINDOWPOS));
            this.SetRoundingRegion(hwnd, wp);
            handled = false;
            return IntPtr.Zero;
        }

        /// <summary>
        /// ActivateAppChanged event handler
        /// </summary>
        public void OnActivateAppChanged(bool value)
        {
            ShowActivated = value;
        }
        #endregion //Methods

        #region Delegates
        public delegate void DelegateActivateAppChanged(bool activated);
        #endregion //Delegates

        #region WndProc
        /// <summary>
        /// Windows Message HOOK
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            switch ((WM)msg)
            {
                case WM.ACTIVATEAPP:
                    if (null != ActivateAppChanged)
                    {
                        // force this on the dispatcher thread as Alt-Tab can subtly trigger it
                        if (IntPtr.Zero == wParam)
                        {
                            // A wParam of zero means the application is being deactivated and
                            // nonzero means activated. The value is queued at background priority
                            // instead of calling the delegate inside the hook.
                            this.Dispatcher.BeginInvoke(DispatcherPriority.Background, this.ActivateAppChanged, false);
                        }
                        else
                        {
                            this.Dispatcher.BeginInvoke(DispatcherPriority.Background, this.ActivateAppChanged, true);
                        }
                    }
                    break;

                case WM.NCHITTEST:
                    return this.HandleNCHitTest(hwnd, wParam, lParam, out handled);

                case WM.NCRBUTTONUP:
                    return this.HandleNCRButtonUp(hwnd, wParam, lParam, out handled);

                case WM.WINDOWPOSCHANGED:
                    // The rounding region is applied only to windows without AllowsTransparency.
                    if (!this.AllowsTransparency)
                    {
                        return this.HandleWindowPosChanged(hwnd, wParam, lParam, out handled);
                    }
                    break;
            }
            // Messages without a case, and cases that break out of the switch, return zero
            // unhandled and fall through to default processing.
            handled = false;
            return IntPtr.Zero;
        }
        #endregion WndProc
    }
}
