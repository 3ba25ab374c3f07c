/*
 * Keeps a desktop app connection watched from a hosted background loop. After a short start delay,
 * each pass asks the pipe client whether the app is connected. When it is not, a ping serves as
 * the connect attempt and is retried after 5 seconds. When it is, a ping is sent every 30 seconds.
 * Status change events from the pipe client are logged from constructor subscription until
 * Dispose.
 */
using RALDANO.ScannerBridge.Contracts.DTOs;
using RALDANO.ScannerBridge.Service.Interfaces;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace RALDANO.ScannerBridge.Service.Services;

/// <summary>
/// Hintergrunddienst, der die Verbindung zur Desktop-App aufrechterhält
/// </summary>
public class RALDANOScannerBridgeWorker : BackgroundService
{
    private readonly ILogger<RALDANOScannerBridgeWorker> logger;
    private readonly IASWCNNamedPipeClient pipeClient;

    public RALDANOScannerBridgeWorker(
        ILogger<RALDANOScannerBridgeWorker> logger,
        IASWCNNamedPipeClient pipeClient)
    {
        this.logger = logger;
        this.pipeClient = pipeClient;
        // Verbindungsstatusänderungen für Diagnose protokollieren.
        this.pipeClient.ConnectionStatusChanged += OnConnectionStatusChanged;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        logger.LogInformation("RALDANO Scanner Bridge Worker wird gestartet");

        // Auf Serverstart warten
        try
        {
            // A stop request during this delay throws here, so the worker ends without ever
            // querying the pipe client.
            await Task.Delay(TimeSpan.FromSeconds(2), stoppingToken);
        }
        catch (OperationCanceledException)
        {
            logger.LogInformation("RALDANO Scanner Bridge Worker wird vor der ersten Ausführung beendet");
            return;
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // This call takes no token, so a stop request is only noticed at the ping or a
                // delay.
                var isConnected = await pipeClient.IsDesktopAppConnectedAsync();

                if (!isConnected)
                {
                    logger.LogInformation("Desktop-App nicht verbunden, versuche zu verbinden...");
                    try
                    {
                        // The connect attempt is a ping. An InvalidOperationException is logged by
                        // message only, and any other exception with its stack trace.
                        var isHealthy = await pipeClient.PingAsync(stoppingToken);
                        if (isHealthy)
                        {
                            logger.LogInformation("Verbindung zur Desktop-App erfolgreich");
                        }
                        else
                        {
                            logger.LogWarning("Verbindung zur Desktop-App nicht erfolgreich");
                        }
                    }
                    catch (InvalidOperationException ex)
                    {
                        logger.LogWarning("Verbindung zur Desktop-App nicht möglich: {Message}", ex.Message);
                    }
                    catch (Exception ex)
                    {
                        logger.LogWarning(ex, "Fehler beim Herstellen der Desktop-App-Verbindung");
                    }

                    // A stop request caught by the inner handler still ends the loop here, because
                    // this delay throws for the cancelled token.
                    await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);
                    // Skips the 30-second ping interval so the next check comes after 5 seconds.
                    continue;
                }

                // A failed ping is only logged, and reconnecting is left to the pipe client.
                if (!await pipeClient.PingAsync(stoppingToken))
                {
                    logger.LogWarning("Ping an Desktop-App fehlgeschlagen, Named-Pipe kuemmert sich um Reconnect.");
                }

                await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken);
            }
            catch (OperationCanceledException)
            {
                logger.LogInformation("Scanner Bridge Worker abgebrochen");
                break;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Fehler im Scanner Bridge Worker");
                await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);
            }
        }

        logger.LogInformation("RALDANO Scanner Bridge Worker wird beendet");
    }

    private void OnConnectionStatusChanged(object? sender, RALDANOConnectionStatusEventArgs e)
    {
        logger.LogInformation("Desktop-App verbunden: {IsConnected}", e.IsConnected);
    }

    public override void Dispose()
    {
        // Unsubscribing drops the pipe client's reference to this worker before the base class
        // disposes.
        pipeClient.ConnectionStatusChanged -= OnConnectionStatusChanged;
        base.Dispose();
    }
}
