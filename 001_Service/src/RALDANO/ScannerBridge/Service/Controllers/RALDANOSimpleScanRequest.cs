/*
 * Request body naming one scanner and the settings to scan with.
 */
using RALDANO.ScannerBridge.Contracts.DTOs;

namespace RALDANO.ScannerBridge.Service.Controllers;

/// <summary>
/// Scan request body: scanner name plus scan settings.
/// </summary>
public class RALDANOSimpleScanRequest
{
    /// <summary>
    /// Empty, not null, when the body omits it.
    /// </summary>
    public string ScannerName { get; set; } = string.Empty;
    public RALDANOScanParameters Parameters { get; set; }
}
