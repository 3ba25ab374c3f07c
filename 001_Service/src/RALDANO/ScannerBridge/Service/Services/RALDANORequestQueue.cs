/*
 * Holds scan commands in a bounded channel sized from settings, where many producers may write and
 * one consumer reads them in arrival order. When the channel is full, EnqueueAsync waits for space
 * rather than dropping the command. Depth and capacity checks read the channel's live count, and
 * Clear drains whatever is waiting.
 */
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using RALDANO.ScannerBridge.Contracts.DTOs;
using RALDANO.ScannerBridge.Contracts.Settings;
using RALDANO.ScannerBridge.Service.Interfaces;

namespace RALDANO.ScannerBridge.Service.Services;

public class RALDANORequestQueue : IASWCNRequestQueue
{
    private readonly Channel<RALDANOScanCommand> _channel;
    private readonly ILogger<RALDANORequestQueue> _logger;
    private readonly int _maxQueueSize;

    /// <summary>
    /// This is a snapshot, so a concurrent writer can take the last slot before the caller
    /// enqueues.
    /// </summary>
    public bool HasCapacity => _channel.Reader.Count < _maxQueueSize;

    public RALDANORequestQueue(ILogger<RALDANORequestQueue> logger, IOptions<AlmeLorSettings> settings)
    {
        _logger = logger;
        _maxQueueSize = settings.Value.MaxQueueSize;
        // SingleReader is set, so only one loop should call DequeueAsync at a time.
        _channel = Channel.CreateBounded<RALDANOScanCommand>(new BoundedChannelOptions(_maxQueueSize)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = true,
            SingleWriter = false
        });
    }

    public async Task EnqueueAsync(RALDANOScanCommand command, CancellationToken cancellationToken = default)
    {
        await _channel.Writer.WriteAsync(command, cancellationToken);
        // The logged depth is read after the write, so concurrent reads may already have changed
        // it.
        _logger.LogDebug("Async command queued: {CommandType}, RequestId={RequestId}, QueueDepth={QueueDepth}",
            command.CommandType, command.RequestId, _channel.Reader.Count);
    }

    public async Task<RALDANOScanCommand> DequeueAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var cmd = await _channel.Reader.ReadAsync(cancellationToken);
            _logger.LogDebug("Async command dequeued: {CommandType}, RequestId={RequestId}, QueueDepth={QueueDepth}",
                cmd.CommandType, cmd.RequestId, _channel.Reader.Count);
            return cmd;
        }
        catch (OperationCanceledException)
        {
            // Cancellation yields null instead of throwing, so callers must check for null when
            // shutting down.
            return null!;
        }
    }

    public int GetQueueDepth() => _channel.Reader.Count;

    public void Clear()
    {
        // The loop stops once TryRead finds nothing, so commands written during the drain can
        // remain queued.
        while (_channel.Reader.TryRead(out _)) { }
        _logger.LogInformation("Request queue cleared");
    }
}
