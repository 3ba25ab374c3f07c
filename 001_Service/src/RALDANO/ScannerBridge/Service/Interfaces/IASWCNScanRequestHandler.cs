/*
 * What the controllers call: scanner queries, scans and the TWAIN Direct requests, each answered
 * by the desktop program over the named pipe.
 */
using RALDANO.ScannerBridge.Contracts.DTOs;

namespace RALDANO.ScannerBridge.Service.Interfaces;

/// <summary>
/// Handles scan and TWAIN Direct requests by forwarding them to the desktop program.
/// </summary>
public interface IASWCNScanRequestHandler
{
    /// <summary>Runs one TWAIN Direct command (createSession, sendTask, readImageBlock ...).</summary>
    Task<RALDANOTwainDirectResponse> HandleTwainDirectRequestAsync(RALDANOTwainDirectRequest request, CancellationToken cancellationToken = default);

    /// <summary>Runs one TWAIN Direct session method (createSession, getSession, startCapturing ...).</summary>
    Task<RALDANOTwainDirectResponse> HandleRequestAsync(RALDANOTwainDirectRequest request, CancellationToken cancellationToken = default);

    /// <summary>Lists the scanners the desktop program offers.</summary>
    Task<List<RALDANOScannerInfo>> GetScannersAsync(CancellationToken cancellationToken = default);

    /// <summary>Reads one scanner's capabilities.</summary>
    Task<RALDANOScannerCapabilities> GetCapabilitiesAsync(string scannerName, CancellationToken cancellationToken = default);

    /// <summary>Reads one scanner's status.</summary>
    Task<RALDANOScannerStatus> GetScannerStatusAsync(string sourceName, CancellationToken cancellationToken = default);

    /// <summary>Reads the desktop program's status for a key.</summary>
    Task<RALDANOScannerStatus> GetStatusAsync(string key = "", CancellationToken cancellationToken = default);

    /// <summary>Scans with the given parameters.</summary>
    Task<RALDANOScanResponse> ScanAsync(string scannerName, RALDANOScanParameters parameters, CancellationToken cancellationToken = default);

    /// <summary>Opens the source, scans and closes it again.</summary>
    Task<RALDANOScanResponse> HandleScanAsync(string sourceName, RALDANOScanParameters parameters, CancellationToken cancellationToken = default);

    /// <summary>Scans and writes each batch of the reply into the body.</summary>
    Task HandleStreamingScanAsync(string sourceName, RALDANOScanParameters parameters, Stream bodyStream, Action<RALDANOScanResponse> onBatch, CancellationToken cancellationToken = default);

    /// <summary>Scans and writes the images into the body as one JSON array.</summary>
    Task StreamSimpleScanToHttpAsync(string sourceName, RALDANOScanParameters parameters, Stream outputStream, Action<RALDANOScanResponse> onResponse, CancellationToken cancellationToken = default);

    /// <summary>Cancels the scan of a request.</summary>
    Task CancelScanAsync(string requestId, CancellationToken cancellationToken = default);

    /// <summary>Runs a TWAIN Direct scan and writes its reply into the body.</summary>
    Task HandleTwainDirectScanAsync(RALDANOTwainDirectRequest twainDirectRequest, Stream bodyStream, CancellationToken cancellationToken = default);

    /// <summary>Runs a TWAIN Direct task and streams the scanned bytes into the body.</summary>
    Task StreamScanToHttpAsync(RALDANOTwainDirectRequest request, Stream outputStream, CancellationToken cancellationToken = default);

    Task<RALDANOTwainDirectResponse> OpenScannerSessionAsync(RALDANOTwainDirectRequest request, CancellationToken cancellationToken = default);

    Task<RALDANOTwainDirectResponse> CloseScannerSessionAsync(RALDANOTwainDirectRequest request, CancellationToken cancellationToken = default);

    Task<RALDANOTwainDirectResponse> ScanDocumentAsync(RALDANOTwainDirectRequest request, CancellationToken cancellationToken = default);

    Task<RALDANOTwainDirectResponse> GetScannersAsync(RALDANOTwainDirectRequest request, CancellationToken ct = default);

    Task<RALDANOTwainDirectResponse> GetTwainDirectScannersAsync(RALDANOTwainDirectRequest request, CancellationToken ct = default);

    Task<RALDANOTwainDirectResponse> GetCapabilitiesAsync(RALDANOTwainDirectRequest request, CancellationToken ct = default);

    Task<RALDANOTwainDirectResponse> GetStatusAsync(RALDANOTwainDirectRequest request, CancellationToken ct = default);

    Task<RALDANOTwainDirectResponse> OnSetActiveDeviceAsync(RALDANOTwainDirectRequest request, CancellationToken ct = default);

    Task<RALDANOTwainDirectResponse> OnScanAsync(RALDANOTwainDirectRequest request, CancellationToken ct = default);
}
