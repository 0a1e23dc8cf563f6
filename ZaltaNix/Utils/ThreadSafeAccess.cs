using System.Windows.Forms;

namespace ZaltaNix.Utils
{
    /// <summary>
    /// Control calls that may come from a worker thread.
    /// </summary>
    public static class ThreadSafeAccess
    {
        /// <summary>
        /// Refreshes the control, on its UI thread when called from another one.
        /// </summary>
        public static void InvokeRefresh(Control control)
        {
            if (control.InvokeRequired)
            {
                control.Invoke(new MethodInvoker(control.Refresh));
            }
            else
            {
                control.Refresh();
            }
        }
    }
}
