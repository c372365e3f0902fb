using System;
using System.Windows.Input;

namespace ClientDealer._Utility {
    /// <summary>
    /// Shows the busy cursor until disposed. Callers may dispose it twice, so a second Dispose does
    /// nothing.
    /// </summary>
    internal class WaitCursor : IDisposable {
        private readonly Cursor previous;
        private bool disposed;

        public WaitCursor() {
            previous = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;
        }

        public void Dispose() {
            if (disposed)
                return;
            disposed = true;
            Mouse.OverrideCursor = previous;
        }
    }
}
