/*
 * Shows the Windows Forms wait cursor while any instance is alive. Each constructor raises a
 * shared count, and only the Dispose that brings the count back to zero restores the default
 * cursor. Nested using blocks therefore keep the wait cursor until the outermost one ends.
 */
using System;
using System.Windows.Forms;
using System.Threading;

namespace QuateLix.Utilities
{
    public class WaitCursor : IDisposable
    {
        static int refCount;

        public WaitCursor()
        {
            Interlocked.Increment(ref refCount);  // make thread safe
            Cursor.Current = Cursors.WaitCursor;
        }

        public void Dispose()
        {
            if (Interlocked.Decrement(ref refCount) == 0)
            {
                Cursor.Current = Cursors.Default;
                Application.DoEvents();                                      // so we get that last mouse input          
            }
        }
    }
}
