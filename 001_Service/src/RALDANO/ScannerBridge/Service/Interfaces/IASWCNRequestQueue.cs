/*
 * A bounded queue of scan commands.
 */
using RALDANO.ScannerBridge.Contracts.DTOs;

namespace RALDANO.ScannerBridge.Service.Interfaces;

/// <summary>
/// Holds scan commands in arrival order; enqueueing waits while the queue is full.
/// </summary>
public interface IASWCNRequestQueue
{
    bool HasCapacity { get; }

    Task EnqueueAsync(RALDANOScanCommand command, CancellationToken cancellationToken = default);

    Task<RALDANOScanCommand> DequeueAsync(CancellationToken cancellationToken = default);

    int GetQueueDepth();

    void Clear();
}
