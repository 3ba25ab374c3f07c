/*
 * Finds serial ports and stores the one the scanner uses.
 */
namespace RALDANO.ScannerBridge.Service.Interfaces;

/// <summary>
/// Lists and checks COM ports, and stores the first match in the configuration.
/// </summary>
public interface IASWCNComPortDetectionService
{
    Task<List<string>> DetectAvailableComPortsAsync(string? filter = null);

    Task<bool> IsComPortAvailableAsync(string portName);

    Task<bool> FindAndUpdateComPortAsync(string? filter = "CP210");
}
