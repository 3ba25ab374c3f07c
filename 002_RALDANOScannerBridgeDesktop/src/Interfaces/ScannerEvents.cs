/*
 * Event payloads raised when a scan command arrives over the pipe, when the connection changes,
 * and when a scan finishes or fails.
 */
using RALDANO.ScannerBridge.Contracts.DTOs;

namespace RALDANO.ScannerBridge.Desktop.Interfaces;

/// <summary>
/// Event args for pipe command received
/// </summary>
public class RALDANOCommandReceivedEventArgs : EventArgs
{
    /// <summary>
    /// null! only silences the nullable warning; no command is created here, so the publisher must
    /// assign one.
    /// </summary>
    public RALDANOScanCommand Command { get; set; } = null!;
    /// <summary>
    /// Defaults to the UTC time when the args object is built; a publisher can overwrite it.
    /// </summary>
    public DateTime ReceivedAt { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Event args for pipe connection status change
/// </summary>
public class RALDANOPipeConnectionChangedEventArgs : EventArgs
{
    public bool IsConnected { get; set; }
    public string? ClientInfo { get; set; }
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Event args for scan completion
/// </summary>
public class RALDANOScanCompletedEventArgs : EventArgs
{
    public string RequestId { get; set; } = string.Empty;
    public List<RALDANOScannedImage> Images { get; set; } = new();
    /// <summary>
    /// Set separately from Images, so nothing here keeps it equal to Images.Count.
    /// </summary>
    public int TotalPages { get; set; }
    public TimeSpan ElapsedTime { get; set; }
}

/// <summary>
/// Event args for scan operation error
/// </summary>
public class RALDANOScanErrorEventArgs : EventArgs
{
    public string RequestId { get; set; } = string.Empty;
    public string ErrorCode { get; set; } = string.Empty;
    public string ErrorMessage { get; set; } = string.Empty;
    public Exception? Exception { get; set; }
}
