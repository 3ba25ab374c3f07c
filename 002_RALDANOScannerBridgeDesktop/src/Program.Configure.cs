/*
 * Starts the desktop process. It may first activate a license from the first argument, then allows
 * only one running instance through a named mutex. It sets up file logging, builds a generic host
 * with configuration and service registrations, and applies the configured UI language. It then
 * runs the main window while hosted services run, and afterwards stops the host and releases
 * everything.
 */
using RALDANO.ScannerBridge.Contracts.Enums;
using RALDANO.ScannerBridge.Contracts.Settings;
using RALDANO.ScannerBridge.Desktop.Core;
using RALDANO.ScannerBridge.Desktop.Forms;
using RALDANO.ScannerBridge.Desktop.Interfaces;
using RALDANO.ScannerBridge.Desktop.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Serilog;
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace RALDANO.ScannerBridge.Desktop;

internal static class Program
{
    private static IHost? _host;
    private static Mutex? _singleInstanceMutex;

    /// <summary>
    /// The full start that the entry point in Program.cs hands a normal start to.
    /// </summary>
    internal static void Configure(string[] args)
    {
        if (args.Length > 0)
        {
            var token = args[0];

            // Example: "123-abc#4567" passes (three digits, hyphen, any text, hash, four digits);
            // a failing token ends the process before any mutex or logging exists.
            if (!Regex.IsMatch(token, @"^\d{3}-.+#\d{4}$"))
            {
                Console.WriteLine("Invalid license url token!");
                return;
            }

            // This runs outside the try block, so a failure here skips the fatal-error handler
            // below.
            LicenseHelper.ActivateLicense(token).GetAwaiter().GetResult();
        }

        // The mutex is created already owned. The second-instance return sits before the try, so
        // its finally never releases a mutex this process does not own.
        _singleInstanceMutex = new Mutex(true, "RALDANO_SCANNERBRIDGE_DESKTOPAPP", out bool isNewInstance);
        if (!isNewInstance)
        {
            MessageBox.Show("A\nlreadyrunning!", "www", MessageBoxButtons.OK, MessageBoxIcon.Information);

            return;
        }

        try
        {
            // Despite its name this holds a file path. Daily rolling inserts a date stamp before
            // the extension, and GetDirectoryName yields the logs folder to create.
            string logDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "FenmeRia", "FenmeRia", "logs",
                $"scannerbridge-.txt");

            Directory.CreateDirectory(Path.GetDirectoryName(logDirectory));

            Log.Logger = new LoggerConfiguration().MinimumLevel.Debug()
                .MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Information)
                .Enrich.FromLogContext()
                .WriteTo.File(logDirectory, rollingInterval: RollingInterval.Day, retainedFileCountLimit: 7,
                    fileSizeLimitBytes: 1024L * 1024L * 1024L)
                .CreateLogger();

            NativeMethods.SetProcessDPISettings();
            Startup.Main();

            RALDANOUiThread.MarkCurrentThread();

            Log.Information("AWPSC 3.0.0 startup");

            _host = CreateHostBuilder(args).Build();

            // The culture is set before the main form is resolved, so resources read while
            // building the form use the chosen language.
            var langSetting = _host.Services.GetRequiredService<IOptions<RALDANODesktopSettings>>().Value;

            RALDANOLanguage lang = langSetting == null ? RALDANOLanguage.EN_US : langSetting.AppLanguage;

            LanguageResourceManager.SetCurrentUICulture(lang);

            _host.Start();

            var mainForm = _host.Services.GetRequiredService<RALDANOMainForm>();

            Application.Run(mainForm);

            // This runs only after the message loop ends, stopping hosted services such as the
            // pipe server before disposal.
            _host.StopAsync().Wait();
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "Application terminated unexpectedly");
            MessageBox.Show("Application Start Error: " + ex.Message + "\nEXIT", "ERR", MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
        finally
        {
            Log.Information("AWPSC 3.0.0 terminated, prepared to exit");
            Log.CloseAndFlush();
            _singleInstanceMutex?.ReleaseMutex();
            _singleInstanceMutex?.Dispose();
            _host?.Dispose();
        }
    }

    internal static IHostBuilder CreateHostBuilder(string[] args)
    {
        return Host.CreateDefaultBuilder(args).UseSerilog()
            .ConfigureAppConfiguration((context, config) =>
            {
                string configDirectory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "FenmeRia",
                    "config");

                if (!Directory.Exists(configDirectory))
                {
                    Directory.CreateDirectory(configDirectory);
                }

                // Later sources override earlier ones: the JSON file, then prefixed environment
                // variables with the prefix stripped, then command-line switches.
                config.SetBasePath(configDirectory)
                    .AddJsonFile("scannerbridge.json", optional: true, reloadOnChange: true)
                    .AddEnvironmentVariables(prefix: "RALDANO_")
                    .AddCommandLine(args);
            })
            .ConfigureServices((context, services) =>
            {
                services.AddSingleton<IASWCNCommandProcessor, RALDANOCommandProcessor>();
                services.AddSingleton<RALDANOAutoScanService>();
                services.AddSingleton<IASWCNNamedPipeServer, RALDANONamedPipeServer>();
                services.AddSingleton<IASWCNTwainService, RALDANOTwainService>();

                services.Configure<RALDANODesktopSettings>(
                    context.Configuration.GetSection(RALDANODesktopSettings.SectionName));

                // Resolving through the interface registration makes the hosted service the same
                // singleton callers receive rather than a second server. The cast holds only while
                // the interface maps to this type.
                services.AddHostedService(sp => (RALDANONamedPipeServer)sp.GetRequiredService<IASWCNNamedPipeServer>());

                // The main form is one shared instance; the other forms are transient, so each
                // resolve builds a fresh window.
                services.AddSingleton<RALDANOMainForm>();
                services.AddTransient<RALDANOSettingsForm>();
                services.AddTransient<RALDANOAboutForm>();
                services.AddTransient<LanguageForm>();
            });
    }
}
