/*
 * Forwards scan commands to a desktop process over a local named pipe and reads back replies
 * framed as a 4-byte length followed by UTF-8 JSON. ensureConnectedAsync opens the pipe and
 * records which desktop process it is bound to. IsDesktopAppConnectedAsync later compares that
 * process against a cached lookup and drops the pipe if the process changed. readFrameAsync
 * buffers each frame in memory or in a temporary file, and readResponseAsync, ReadRawChunkAsync
 * and ReadImageChunkAsync parse those buffers. _requestLock serializes connecting, the process
 * check and disconnecting, and connection changes are reported through ConnectionStatusChanged.
 */
using System.IO.Pipes;
using System.Text.Json;
using RALDANO.ScannerBridge.Contracts;
using RALDANO.ScannerBridge.Contracts.DTOs;
using RALDANO.ScannerBridge.Contracts.Enums;
using RALDANO.ScannerBridge.Contracts.Settings;
using RALDANO.ScannerBridge.Service.Interfaces;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace RALDANO.ScannerBridge.Service.Services;

public partial class RALDANONamedPipeClient : IASWCNNamedPipeClient, IDisposable
{
    private readonly ILogger<RALDANONamedPipeClient> _logger;
    private readonly AlmeLorSettings _settings;
    private NamedPipeClientStream? _pipe;
    /// <summary>
    /// SemaphoreSlim is not reentrant, so ensureConnectedAsync, IsDesktopAppConnectedAsync and
    /// disconnectAsync must not be called while it is already held, and disconnect expects its
    /// caller to hold it.
    /// </summary>
    private readonly SemaphoreSlim _requestLock = new(1, 1); // Request lock
    private readonly SemaphoreSlim _connectionLock = new(1, 1);
    /// <summary>
    /// Shared by every serialization here: names are written in camelCase and matched
    /// case-insensitively on read, so either casing from the desktop side binds.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions;
    private bool _isConnected = false;
    private const int PidCacheTimeoutMs = 1000; // Cache timeout in milliseconds
    private const int NoDesktopProcess = 0;
    private const int PidLookupFailed = -1;
    /// <summary>
    /// computeDesktopProcessPid writes this outside any lock, including from
    /// IsDesktopAppConnectedAsync before that method takes _requestLock.
    /// </summary>
    private volatile int _desktopPid = 0; // 0 = no desktop process, -1 = lookup failed, >0 = PID
    /// <summary>
    /// The first difference computed in computeDesktopProcessPid is at least 1001 even if TickCount
    /// wraps, because int subtraction wraps the same way, so the first call always queries.
    /// </summary>
    private int _lastPidLookupTick = Environment.TickCount - PidCacheTimeoutMs - 1; // Previous tick to force immediate first check
    /// <summary>
    /// Set right after ConnectAsync succeeds and reset to 0 by disconnect; it can hold 0 or -1 if
    /// the lookup at connect time found nothing or failed.
    /// </summary>
    private int _boundPid = 0; // PID of instance bound to the stream

    public event EventHandler<RALDANOConnectionStatusEventArgs>? ConnectionStatusChanged;
    public event EventHandler<RALDANOScanProgressEventArgs>? ScanProgressReceived;

    /// <summary>
    /// Reflects the last connect or disconnect, not the pipe's live state, which is only checked
    /// through _pipe.IsConnected.
    /// </summary>
    public bool IsConnected => _isConnected;

    public RALDANONamedPipeClient(
        ILogger<RALDANONamedPipeClient> logger,
        IOptions<AlmeLorSettings> settings)
    {
        _logger = logger;
        _settings = settings.Value;

        _jsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true
        };
    }

    /// <summary>
    /// Both public send methods end in SendRequestCoreAsync and differ only in passing a null or a
    /// real chunk callback.
    /// </summary>
    public Task<RALDANOScanResponse> SendCommandAsync(
        RALDANOScanCommand command,
        CancellationToken cancellationToken = default) =>
        SendRequestCoreAsync(command, null, cancellationToken);

    public Task<RALDANOScanResponse> SendChunkedCommandAsync(
        RALDANOScanCommand command,
        Func<RALDANOScanResponse, Task> readChunks,
        CancellationToken cancellationToken = default) =>
        SendRequestCoreAsync(command, readChunks, cancellationToken);

    /// <summary>
    /// Checks that the desktop app process is running and still the one bound to the pipe.
    /// Disconnects when the desktop process has changed since the connection was made.
    /// </summary>
    public async Task<bool> IsDesktopAppConnectedAsync(CancellationToken cancellationToken = default)
    {
        // Looked up before taking the lock; when no desktop process exists this returns false at
        // once and leaves any open pipe untouched.
        int currentPid = computeDesktopProcessPid();
        if (currentPid == NoDesktopProcess)
            return false;

        await _requestLock.WaitAsync(cancellationToken);
        try
        {
            // A failed lookup (-1) never counts as a change, so a lookup error keeps the pipe; if
            // the bound PID was recorded as 0 at connect time, the first positive PID seen while
            // connected does count, e.g. bound 0, current 4120, so the pipe is dropped.
            bool pidChanged = currentPid != PidLookupFailed &&
                              currentPid != _boundPid &&
                              _pipe?.IsConnected == true;

            if (pidChanged)
            {
                _logger.LogInformation("[PID VALIDATION] Ping success: 0x{Current:X} == 0x{Expected:X} ✓", _boundPid, currentPid);
                disconnect();
            }

            // After disconnect _pipe is null, so this yields false.
            return _pipe?.IsConnected == true;
        }
        finally
        {
            _requestLock.Release();
        }
    }

    /// <summary>
    /// Sends a ping command to the desktop bridge.
    /// Returns true only if the desktop app answered with a successful response.
    /// </summary>
    public async Task<bool> PingAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // The 9000 ms timeout travels inside the command and is handled by the send path.
            var pingCommand = new RALDANOScanCommand
            {
                CommandType = RALDANOCommandType.Ping,
                TimeoutMs = 9000
            };

            var response = await SendCommandAsync(pingCommand, cancellationToken);
            return response.Success;
        }
        catch
        {
            // Any exception, cancellation included, turns into false, so a caller cannot tell a
            // refused ping from a broken connection.
            return false;
        }
    }

    /// <summary>
    /// Returns a value at most 1000 ms old: inside the window it returns the cache, otherwise it
    /// takes the first not-yet-exited process with that name and caches its Id, or 0 if none, or -1
    /// if the query throws. Example: a lookup stamped at tick 5000 is reused through tick 5999 and
    /// re-queried at 6000.
    /// </summary>
    private int computeDesktopProcessPid()
    {
        // Cache valid for 1 second
        if (Environment.TickCount - _lastPidLookupTick < PidCacheTimeoutMs)
        {
            return _desktopPid;
        }

        try
        {
            var processes = System.Diagnostics.Process.GetProcessesByName("RALDANO.ScannerBridge.Desktop");
            try
            {
                _desktopPid = processes
                    .FirstOrDefault(p => !p.HasExited)?.Id ?? 0;
            }
            finally
            {
                // Dispose all handles immediately to avoid handle leakage
                foreach (var process in processes)
                {
                    process.Dispose();
                }
            }
        }
        catch
        {
            // A failed query is cached for the same 1000 ms as a successful one.
            _desktopPid = PidLookupFailed;
        }

        // Stamped after the query finishes, so a slow lookup does not shorten the next window.
        _lastPidLookupTick = Environment.TickCount;
        return _desktopPid;
    }

    private async Task ensureConnectedAsync(CancellationToken cancellationToken)
    {
        // The lock is held through the whole connect, up to ConnectionTimeoutMs, so every other
        // user of _requestLock waits behind it.
        await _requestLock.WaitAsync(cancellationToken);
        try
        {
            // A pipe whose peer has gone reports IsConnected false and is replaced here rather
            // than reused.
            if (_pipe is not null && _pipe.IsConnected)
                return;

            _logger.LogInformation("[PID VALIDATION] Connecting to named pipe: {PipeName}", _settings.PipeName);

            _pipe?.Dispose();
            _pipe = new NamedPipeClientStream(
                ".",
                _settings.PipeName,
                PipeDirection.InOut,
                PipeOptions.Asynchronous);

            try
            {
                await _pipe.ConnectAsync(_settings.ConnectionTimeoutMs, cancellationToken);
                _isConnected = true;
                // Handlers run while _requestLock is held, so a handler must not await a method
                // that takes that lock.
                raiseConnectionStatusChanged(isConnected: true, message: "Connected");
                _logger.LogInformation("[PID VALIDATION] Connected to named pipe");

                // The bound PID may come from the 1000 ms cache rather than from a fresh query.
                _boundPid = computeDesktopProcessPid();
            }
            catch (TimeoutException)
            {
                _isConnected = false;
                _logger.LogError("[INIT] ✗ Connection timeout - Desktop app not responsive");
                // Timeout and IO failures are rethrown as InvalidOperationException; the
                // unconnected stream stays in _pipe and is disposed by the next attempt before a
                // new one is created.
                throw new InvalidOperationException("Desktop app not responding");
            }
            catch (IOException ioEx)
            {
                _isConnected = false;
                _logger.LogError(ioEx, "[INIT] ✗ IOException during connection");
                throw new InvalidOperationException($"Desktop app connection failed: {ioEx.Message}");
            }
        }
        finally
        {
            _requestLock.Release();
        }
    }

    /// <summary>
    /// Writes a length-prefixed UTF-8 message to the pipe.
    /// </summary>
    private async Task writeStringAsync(string message, CancellationToken cancellationToken)
    {
        if (_pipe is null || !_pipe.IsConnected)
            throw new InvalidOperationException("Not connected");

        // The prefix counts UTF-8 bytes, not characters: "é" gives a length of 2. BitConverter
        // uses the machine's byte order, the same that readFrameAsync decodes.
        var messageBytes = System.Text.Encoding.UTF8.GetBytes(message);
        var lengthBytes = BitConverter.GetBytes(messageBytes.Length);

        await _pipe.WriteAsync(lengthBytes, cancellationToken);
        await _pipe.WriteAsync(messageBytes, cancellationToken);
        // Flushing pushes the prefix and body out together so the peer can read the whole frame.
        await _pipe.FlushAsync(cancellationToken);
    }

    /// <summary>
    /// Reads frames until the response for the given request arrives.
    /// Progress notifications for the request are raised as events on the way.
    /// </summary>
    private async Task<RALDANOScanResponse> readResponseAsync(string requestId, CancellationToken cancellationToken)
    {
        // Frames are consumed until the matching response arrives; cancellation seen between
        // frames ends with OperationCanceledException, while readFrameAsync can also throw it
        // mid-frame.
        while (!cancellationToken.IsCancellationRequested)
        {
            var (stream, chunkSize) = await readFrameAsync(cancellationToken);
            using (stream)
            {
                // Small frames may be progress notifications rather than the final response
                if (chunkSize < 1_000_000)
                {
                    try
                    {
                        // Only frames under 1,000,000 bytes are tried as progress; larger ones go
                        // straight to response parsing.
                        var progress = await JsonSerializer.DeserializeAsync<RALDANOScanProgressEventArgs>(stream, _jsonOptions, cancellationToken);
                        // Completed, Failed and Cancelled progress is not raised; that frame falls
                        // through and is parsed again as the final response. continue leaves the
                        // using block, so the buffer is disposed first.
                        if (progress is not null &&
                            progress.RequestId == requestId &&
                            progress.Status != RALDANOScanStatus.Completed &&
                            progress.Status != RALDANOScanStatus.Failed &&
                            progress.Status != RALDANOScanStatus.Cancelled)
                        {
                            ScanProgressReceived?.Invoke(this, progress);
                            continue;
                        }
                    }
                    catch
                    {
                        // Not a progress notification; parsed as a response below
                    }

                    // The progress attempt consumed the stream, so it is rewound; at this size
                    // readFrameAsync returned a seekable MemoryStream.
                    stream.Position = 0;
                }

                if (chunkSize > 50 * 1024 * 1024)
                {
                    _logger.LogDebug("Parsing large response ({Mb:F2} MiB)", chunkSize / 1024.0 / 1024.0);
                }

                var response = await JsonSerializer.DeserializeAsync<RALDANOScanResponse>(stream, _jsonOptions, cancellationToken);
                if (response is null)
                    throw new InvalidOperationException("Response deserialization returned null");

                // Responses carrying another request's ID are dropped and reading continues with
                // the next frame.
                if (response.RequestId != requestId)
                {
                    _logger.LogWarning("Ignoring response for request {ResponseId}, expected {RequestId}", response.RequestId, requestId);
                    continue;
                }

                return response;
            }
        }

        throw new OperationCanceledException();
    }

    /// <summary>
    /// Reads the next length-prefixed frame from the pipe into a buffer.
    /// Large frames are buffered in a temporary file, smaller ones in memory.
    /// </summary>
    private async Task<(Stream Stream, int Size)> readFrameAsync(CancellationToken cancellationToken)
    {
        if (_pipe is null || !_pipe.IsConnected)
            throw new InvalidOperationException("Not connected");

        // Read 4-byte length prefix
        var lengthBytes = new byte[4];
        var totalRead = 0;
        // A pipe read may return fewer bytes than asked, so the loop continues until all four
        // prefix bytes have arrived.
        while (totalRead < 4)
        {
            var read = await _pipe.ReadAsync(lengthBytes.AsMemory(totalRead, 4 - totalRead), cancellationToken);
            if (read == 0) throw new IOException("Pipe broken while reading length");
            totalRead += read;
        }

        var chunkSize = BitConverter.ToInt32(lengthBytes, 0);
        // Accepted sizes run from 1 to 2,000,000,000 bytes; zero, negative or larger values stop
        // the read before any buffer is allocated.
        if (chunkSize <= 0 || chunkSize > 2_000_000_000) // Sanity limit
            throw new InvalidOperationException($"Invalid chunk size: {chunkSize}");

        Stream buffer;
        // Frames under 52,428,800 bytes are held in memory with exact capacity; frames at or above
        // that go to a temporary file.
        if (chunkSize < 50 * 1024 * 1024)
        {
            buffer = new MemoryStream(chunkSize);
        }
        else
        {
            // Stream large frames to a temporary file that is deleted on close
            var tempPath = Path.Combine(Path.GetTempPath(), $"RALDANO_SegData_{Guid.NewGuid():N}.tmp");
            // DeleteOnClose removes the file when the stream is disposed, whether by the caller or
            // by the catch below.
            buffer = new FileStream(tempPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 81920, FileOptions.DeleteOnClose);

            _logger.LogDebug("Read and parsing large chunk from disk ({Mb:F2} MiB)", chunkSize / 1024.0 / 1024.0);
        }

        try
        {
            // The copy buffer is at most 81920 bytes: a 200,000-byte frame takes at least three
            // reads of 81920, 81920 and 36160.
            var chunk = new byte[Math.Min(81920, chunkSize)];

            var remaining = chunkSize;
            while (remaining > 0)
            {
                var toRead = Math.Min(chunk.Length, remaining);
                var read = await _pipe.ReadAsync(chunk.AsMemory(0, toRead), cancellationToken);
                if (read == 0) throw new IOException("Pipe broken while reading length");

                await buffer.WriteAsync(chunk.AsMemory(0, read), cancellationToken);
                remaining -= read;
            }

            // Rewound so the caller parses from the first byte.
            buffer.Position = 0;
            return (buffer, chunkSize);
        }
        catch
        {
            // On any failure or cancellation the buffer is disposed before rethrowing; on success
            // the caller owns it.
            await buffer.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// Reads the next length-prefixed frame from the pipe.
    /// Returns (Stream, Size); the caller owns the returned stream.
    /// </summary>
    public Task<(Stream Stream, int Size)> ReadRawChunkAsync(CancellationToken cancellationToken = default) =>
        readFrameAsync(cancellationToken);

    /// <summary>
    /// Reads the next frame from the pipe and deserializes it as a scanned image.
    /// </summary>
    public async Task<RALDANOScannedImage> ReadImageChunkAsync(CancellationToken cancellationToken = default)
    {
        // No progress filtering or request-ID check happens here, so this suits only a frame
        // already known to be an image.
        var (stream, chunkSize) = await readFrameAsync(cancellationToken);
        using (stream)
        {
            _logger.LogDebug("Buffered and parsing metadata JSON ({Mb:F2} MiB)",
                chunkSize / 1024.0 / 1024.0);

            var image = await JsonSerializer.DeserializeAsync<RALDANOScannedImage>(stream, _jsonOptions, cancellationToken);

            return image ?? throw new InvalidOperationException("JSON deserialization returned null");
        }
    }

    private async Task disconnectAsync()
    {
        // No cancellation token, so this waits for the lock as long as it takes.
        await _requestLock.WaitAsync();
        try
        {
            disconnect();
        }
        finally
        {
            _requestLock.Release();
        }
    }

    /// <summary>
    /// Repeat calls return early here, so ConnectionStatusChanged fires once per open pipe.
    /// </summary>
    private void disconnect()
    {
        if (_pipe is null)
            return;

        _pipe.Dispose();
        _logger.LogInformation("Disconnecting from named pipe");
        _pipe = null;
        _boundPid = 0; // Reset stored PID for next connection
        _isConnected = false; // MUST set false BEFORE invoking event (consumers read value during callback)
        raiseConnectionStatusChanged(isConnected: false, message: "Disconnected");
    }

    private void raiseConnectionStatusChanged(bool isConnected, string? message = null)
    {
        ConnectionStatusChanged?.Invoke(this, new RALDANOConnectionStatusEventArgs
        {
            IsConnected = isConnected,
            Message = message
        });
    }

    /// <summary>
    /// Disposing raises no ConnectionStatusChanged event and leaves _isConnected unchanged; later
    /// calls that wait on the disposed semaphores throw ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        _pipe?.Dispose();
        _requestLock.Dispose();
        _connectionLock.Dispose();
    }
}
