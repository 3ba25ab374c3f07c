/*
 * The service's own stored configuration (the scanner's COM port) and where it is kept.
 */
namespace RALDANO.ScannerBridge.Service.Middleware;

/// <summary>
/// Reads and saves the stored service configuration.
/// </summary>
public interface IASWCNConfigurationService
{
    RALDANOServiceConfiguration GetCurrentConfiguration();

    Task SaveConfigurationAsync(RALDANOServiceConfiguration configuration);
}

/// <summary>
/// The stored service configuration.
/// </summary>
public class RALDANOServiceConfiguration
{
    public string? ComPort { get; set; }
}
