/*
 * Turns the named-pipe client's connection check into an ASP.NET Core health result. A connected
 * desktop app gives Healthy and an unconnected one gives Degraded. Any exception gives Unhealthy,
 * is logged, and is attached to the result. The health-check run's cancellation token is passed
 * through to the pipe client.
 */
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Logging;
using RALDANO.ScannerBridge.Service.Interfaces;

namespace RALDANO.ScannerBridge.Service.Services;

public class RALDANODesktopAppHealthCheck : IHealthCheck
{
    private readonly IASWCNNamedPipeClient _pipeClient;
    private readonly ILogger<RALDANODesktopAppHealthCheck> _logger;

    public RALDANODesktopAppHealthCheck(
        IASWCNNamedPipeClient pipeClient,
        ILogger<RALDANODesktopAppHealthCheck> logger)
    {
        _pipeClient = pipeClient;
        _logger = logger;
    }

    public async Task<HealthCheckResult> CheckHealthAsync(
        HealthCheckContext context,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var isConnected = await _pipeClient.IsDesktopAppConnectedAsync(cancellationToken);
            
            if (isConnected)
            {
                return HealthCheckResult.Healthy("Desktop application is connected");
            }
            
            // Returning Degraded rather than Unhealthy keeps "desktop app not running" apart from
            // "the check itself failed".
            return HealthCheckResult.Degraded("Desktop application is not connected");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Health check failed");
            // The exception is attached so that health report output can show the cause.
            return HealthCheckResult.Unhealthy("Health check failed", ex);
        }
    }
}
