/*
 * The service's side of the named pipe to the desktop program.
 */
using RALDANO.ScannerBridge.Contracts.DTOs;

namespace RALDANO.ScannerBridge.Service.Interfaces;

/// <summary>
/// Sends commands to the desktop program and reads its replies.
/// </summary>
public interface IASWCNNamedPipeClient
{
    event EventHandler<RALDANOConnectionStatusEventArgs>? ConnectionStatusChanged;
    event EventHandler<RALDANOScanProgressEventArgs>? ScanProgressReceived;

    bool IsConnected { get; }

    Task<RALDANOScanResponse> SendCommandAsync(RALDANOScanCommand command, CancellationToken cancellationToken = default);

    Task<RALDANOScanResponse> SendChunkedCommandAsync(RALDANOScanCommand command, Func<RALDANOScanResponse, Task> readChunks, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sends the command named by <paramref name="commandName"/> (a RALDANOCommandType name or
    /// alias); the payload's scannerName, requestId, key and parameters fill the command.
    /// </summary>
    Task<RALDANOScanResponse> SendRequestAsync(string commandName, object? payload, CancellationToken cancellationToken = default);

    /// <summary>
    /// Like SendRequestAsync; the reply's images, serialized, are handed to onData with their length.
    /// </summary>
    Task<RALDANOScanResponse> SendRequestWithStreamAsync(string commandName, object? payload, Func<long, Stream, Task> onData, CancellationToken cancellationToken = default);

    Task<bool> IsDesktopAppConnectedAsync(CancellationToken cancellationToken = default);

    Task<bool> PingAsync(CancellationToken cancellationToken = default);

    Task<(Stream Stream, int Size)> ReadRawChunkAsync(CancellationToken cancellationToken = default);

    Task<RALDANOScannedImage> ReadImageChunkAsync(CancellationToken cancellationToken = default);
}
