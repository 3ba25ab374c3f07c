/*
 * Request body that carries scan settings only, so the caller names no device.
 */
using RALDANO.ScannerBridge.Contracts.DTOs;

namespace RALDANO.ScannerBridge.Service.Controllers;

/// <summary>
/// Like <see cref="RALDANOSimpleScanRequest"/> but without ScannerName.
/// </summary>
public class RALDANOAutoScanRequest
{
    public RALDANOScanParameters Parameters { get; set; }
}
