/*
 * Declares the user32 ClientToScreen and MoveWindow functions for P/Invoke, along with a POINT
 * struct that is passed by ref to ClientToScreen.
 */
using System;
using System.Runtime.InteropServices;

internal static class Win32a
{
    [DllImport("user32.dll", EntryPoint = "ClientToScreen")]
    internal static extern bool ClientToScreen(IntPtr hWnd, ref POINT lpPoint);

    [DllImport("user32.dll", EntryPoint = "MoveWindow")]
    internal static extern bool MoveWindow(IntPtr hWnd, int X, int Y, int nWidth, int nHeight, bool bRepaint);

    public struct POINT
    {
        public int X;
        public int Y;

        public POINT(int x, int y)
        {
            X = x;
            Y = y;
        }

        public POINT(System.Windows.Point pt)
        {
            // Convert.ToInt32 rounds to the nearest integer, with halves going to the even one, so
            // 2.5 becomes 2 and 3.5 becomes 4.
            X = Convert.ToInt32(pt.X);
            Y = Convert.ToInt32(pt.Y);
        }
    }
}
