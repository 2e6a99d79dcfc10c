/*
 * Disposes a context menu after it closes, deferring Dispose through BeginInvoke so it runs after
 * the Closed event completes.
 */
using System;
using System.Windows.Forms;

namespace Ponte
{
    internal static class PopupLifetime
    {
        public static void DisposeAfterClose(ContextMenuStrip menu)
        {
            menu.Closed += delegate {
                if (!menu.IsDisposed && menu.IsHandleCreated) menu.BeginInvoke(new Action(delegate { menu.Dispose(); }));
            };
        }
    }
}
