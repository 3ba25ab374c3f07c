/*
 * Application-wide Windows Forms set-up that runs before the first window, and the Win32 call that
 * makes the process DPI-aware.
 */
using System.Runtime.InteropServices;

namespace RALDANO.ScannerBridge.Desktop;

internal static class Startup
{
    public static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

internal static class NativeMethods
{
    [DllImport("user32.dll")]
    private static extern bool SetProcessDPIAware();

    /// <summary>
    /// Marks the process DPI-aware on Windows; elsewhere there is no such call and nothing happens.
    /// </summary>
    public static void SetProcessDPISettings()
    {
        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            SetProcessDPIAware();
    }
}
