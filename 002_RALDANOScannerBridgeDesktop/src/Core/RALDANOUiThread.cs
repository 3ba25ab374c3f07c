/*
 * Records one thread as the interface thread and tells callers whether they may run work directly:
 * true means run now, while false means the control is gone or the action was queued.
 */
namespace RALDANO.ScannerBridge.Desktop.Core;

public static class RALDANOUiThread
{
    private static int _threadId = -1;

    public static void MarkCurrentThread()
        => _threadId = Environment.CurrentManagedThreadId;

    public static bool IsUiThread
        => Environment.CurrentManagedThreadId == _threadId;
        public static bool EnsureUiThread(
        this Control control,
        Action action)
    {
        if (control.IsDisposed || control.Disposing)
            return false;

        if (control.IsHandleCreated)
        {
            if (control.InvokeRequired)
            {
                control.BeginInvoke(action); // fire-and-forget
                return false;
            }

            return true;
        }

        // Before a handle exists, only the recorded thread can run the action directly; another
        // thread's action is queued for when the handle is created.
        if (!IsUiThread)
        {
            void RunOnHandle(object? sender, EventArgs e)
            {
                control.HandleCreated -= RunOnHandle;
                control.BeginInvoke(action);
            }
            control.HandleCreated += RunOnHandle;
        }
        return IsUiThread;
    }
}
