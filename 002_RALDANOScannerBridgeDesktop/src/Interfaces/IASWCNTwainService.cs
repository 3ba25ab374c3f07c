/*
 * Declares an asynchronous, disposable contract for a scanner service. It covers start-up with a
 * window handle, finding and opening sources, capability and status queries, scans that return
 * image lists, and cancellation. Progress, completion and errors are reported through events.
 */
using RALDANO.ScannerBridge.Contracts.DTOs;

namespace RALDANO.ScannerBridge.Desktop.Interfaces;

public interface IASWCNTwainService : IDisposable
{
    // Initialization
    Task InitializeAsync(IntPtr windowHandle);

    // Source/scanner discovery
    Task<List<RALDANOScannerInfo>> GetSourcesAsync();
    Task RefreshScannersAsync();

    // Source operations
    Task<RALDANOScannerCapabilities> GetCapabilitiesAsync(string sourceName);
    /// <summary>
    /// Opening reports success as a bool. The parameterless CloseSourceAsync and the single
    /// CurrentSourceName imply only one source is open at a time.
    /// </summary>
    Task<bool> OpenSourceAsync(string sourceName);
    Task CloseSourceAsync();

    // Scanning operations
    Task<List<RALDANOScannedImage>> ScanAsync(RALDANOScanParameters parameters);

    // Status and detection
    Task<RALDANOScannerStatus> GetStatusAsync();
    Task<bool> IsPaperLoadedAsync();
    Task<bool> IsScannerOnlineAsync();

    // Control operations
    Task CancelScanAsync();

    // Properties
    bool IsInitialized { get; }
    bool IsSourceOpen { get; }
    string? CurrentSourceName { get; }
    string LastError { get; }

    // Events
    event EventHandler<RALDANOScanProgressEventArgs>? ScanProgress;
    event EventHandler<RALDANOScanCompletedEventArgs>? ScanCompleted;
    event EventHandler<RALDANOScanErrorEventArgs>? ScanError;
}
