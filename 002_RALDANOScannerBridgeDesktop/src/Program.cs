/*
 * A token argument prints OK and exits; otherwise the app configures, then marks this thread as
 * the interface thread.
 */
using RALDANO.ScannerBridge.Desktop;
using RALDANO.ScannerBridge.Desktop.Core;
using static RALDANO.ScannerBridge.Desktop.Program;

if (args.Contains(AppCheck.Token))
{
    Console.WriteLine("OK");
    return 0;
}


Configure(args);
RALDANOUiThread.MarkCurrentThread();

return 0;
