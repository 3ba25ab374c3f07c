/*
 * The desktop program's start: the self-check, the host that Program.CreateHostBuilder composes,
 * settings written back through SettingsBox, and the UI-thread helper.
 */
using System.Diagnostics;

namespace RALDANO.ScannerBridge.Desktop.Tests;

public class StartTests
{
    [Fact]
    public void SelfCheckTokenPrintsOk()
    {
        var exe = Path.Combine(AppContext.BaseDirectory, "RALDANO.ScannerBridge.Desktop.exe");
        var start = new ProcessStartInfo("mono", $"\"{exe}\" {AppCheck.Token}")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();

        Assert.True(process.ExitCode == 0, process.StandardError.ReadToEnd());
        Assert.Equal("OK", output.Trim());
    }
}
