/*
 * Starts the scanner bridge service: reads appsettings.json (the AlmeLorSettings section and the
 * URLs), registers the service classes, runs the bridge worker, serves HTTPS with the certificate
 * that the certificate manager selects and maps the controllers and /health.
 */
using RALDANO.ScannerBridge.Contracts.Settings;
using RALDANO.ScannerBridge.Service.Interfaces;
using RALDANO.ScannerBridge.Service.Middleware;
using RALDANO.ScannerBridge.Service.Services;
using System.Security.Cryptography.X509Certificates;

var builder = WebApplication.CreateBuilder(args);

builder.Host.UseWindowsService();

builder.Services.Configure<AlmeLorSettings>(builder.Configuration.GetSection(AlmeLorSettings.SectionName));
builder.Services.AddSingleton<IASWCNNamedPipeClient, RALDANONamedPipeClient>();
builder.Services.AddSingleton<IASWCNScanRequestHandler, RALDANOScanRequestHandler>();
builder.Services.AddSingleton<IASWCNRequestQueue, RALDANORequestQueue>();
builder.Services.AddSingleton<IASWCNCertificateManager, RALDANOCertificateManager>();
builder.Services.AddSingleton<IASWCNConfigurationService, RALDANOConfigurationService>();
builder.Services.AddSingleton<IASWCNComPortDetectionService, RALDANOComPortDetectionService>();
builder.Services.AddHostedService<RALDANOScannerBridgeWorker>();
builder.Services.AddHealthChecks().AddCheck<RALDANODesktopAppHealthCheck>("desktop-app");
builder.Services.AddControllers();

X509Certificate2? certificate = null;
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate));

var app = builder.Build();

certificate = await app.Services.GetRequiredService<IASWCNCertificateManager>().EnsureCertificateExistsAsync();

app.MapControllers();
app.MapHealthChecks("/health");

app.Run();

/// <summary>
/// The entry point's class, visible to the tests' web application factory.
/// </summary>
public partial class Program { }
