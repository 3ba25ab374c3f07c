/*
 * The desktop program's start: the self-check, the host that Program.CreateHostBuilder composes,
 * settings written back through SettingsBox, and the UI-thread helper.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using RALDANO.ScannerBridge.Contracts.Enums;
using RALDANO.ScannerBridge.Contracts.Settings;
using RALDANO.ScannerBridge.Desktop.Core;
using RALDANO.ScannerBridge.Desktop.Services;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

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

    [Fact]
    public async Task HostServesThePipeOnTheConfiguredName()
    {
        var pipeName = "raldano-desktop-" + Guid.NewGuid().ToString("N");
        using var host = Program.CreateHostBuilder(new[] { $"--{RALDANODesktopSettings.SectionName}:PipeName={pipeName}" }).Build();
        await host.StartAsync();
        try
        {
            using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
            client.Connect(5000);
            await Until(() => RALDANONamedPipeServer.IsConnected);
        }
        finally
        {
            await host.StopAsync();
        }
    }

    internal static async Task Until(Func<bool> condition)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10), "timed out");
            await Task.Delay(50);
        }
    }

    [Fact]
    public void SavedSettingsBindBackAsTheirSection()
    {
        var saved = new RALDANODesktopSettings { AppLanguage = RALDANOLanguage.French, StartMinimized = true, DefaultResolution = 600 };
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(file, JsonSerializer.Serialize(new SettingsBox<RALDANODesktopSettings>(saved)));

        var bound = new ConfigurationBuilder().AddJsonFile(file).Build()
            .GetSection(RALDANODesktopSettings.SectionName).Get<RALDANODesktopSettings>()!;

        Assert.Equal(RALDANOLanguage.FR, bound.AppLanguage);
        Assert.True(bound.StartMinimized);
        Assert.Equal(600, bound.DefaultResolution);
    }

    /// <summary>
    /// Under Mono, Windows Forms loads GTK 2 and OpenCV's native library GTK 3, which cannot share a
    /// process; tests that make controls run apart from the OpenCV tests (the README's second run).
    /// </summary>
    [Fact]
    [Trait("Category", "WinForms")]
    public async Task UiThreadRunsOnTheMarkedThreadOnly()
    {
        // Without a message loop here, a Windows Forms context on the test thread would hold later awaits.
        WindowsFormsSynchronizationContext.AutoInstall = false;
        using var control = new Control();
        RALDANOUiThread.MarkCurrentThread();

        Assert.True(control.EnsureUiThread(() => { }));
        Assert.False(await Task.Run(() => control.EnsureUiThread(() => { })));
        control.Dispose();
        Assert.False(control.EnsureUiThread(() => { }));
    }
}
