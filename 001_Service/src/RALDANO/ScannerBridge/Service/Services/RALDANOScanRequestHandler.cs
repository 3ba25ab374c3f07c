/*
 * Turns TWAIN Direct commands and scanner queries into named-pipe requests to a bridge process,
 * then shapes the bridge's replies into response objects. HandleTwainDirectRequestAsync picks a
 * private command handler from the method string. Most handlers send one pipe request and map
 * success to a result object, or failure to a 500 status carrying the bridge's error message. Some
 * commands are answered locally without touching the pipe. The two string fields keep base URIs
 * from one createSession call for later ones on the same instance. StreamScanToHttpAsync joins a
 * pipe reader to an HTTP writer through a one-slot channel, so scan bytes reach the response as
 * they arrive.
 */
using System.Net;
using System.Threading.Channels;
using RALDANO.ScannerBridge.Contracts;
using RALDANO.ScannerBridge.Contracts.DTOs;
using RALDANO.ScannerBridge.Contracts.Settings;
using RALDANO.ScannerBridge.Service.Interfaces;
using Microsoft.Extensions.Options;

namespace RALDANO.ScannerBridge.Service.Services;

/// <summary>
/// Handles TWAIN Direct scan requests by coordinating with WIA bridge processes
/// via Named Pipe IPC. Supports both direct response mode and pipeline mode.
/// </summary>
public partial class RALDANOScanRequestHandler : IASWCNScanRequestHandler
{
    private readonly IASWCNNamedPipeClient namedPipeClient;
    private readonly ILogger<RALDANOScanRequestHandler> logger;
    private readonly AlmeLorSettings settings;

    /// <summary>
    /// Holds the image base URI built in CreateSessionAsync. It is instance state, so one
    /// createSession call can see the value left by an earlier call on the same handler.
    /// </summary>
    private string? sessionId;
    /// <summary>
    /// Holds the metadata base URI built in CreateSessionAsync, alongside sessionId.
    /// </summary>
    private string? lastScannerName;

    public RALDANOScanRequestHandler(
        IASWCNNamedPipeClient pipeClient,
        ILogger<RALDANOScanRequestHandler> logger,
        IOptions<AlmeLorSettings> settings)
    {
        namedPipeClient = pipeClient;
        this.logger = logger;
        // The options value is read once here, so every later call uses these settings.
        this.settings = settings.Value;
    }

    /// <inheritdoc />
    public Task<RALDANOTwainDirectResponse> HandleTwainDirectRequestAsync(
        RALDANOTwainDirectRequest request, CancellationToken cancellationToken = default)
    {
        // Matching is exact and case-sensitive, so "CreateSession" falls through to the default
        // branch.
        switch (request.method)
        {
            case "createSession":
                return CreateSessionAsync(request, cancellationToken);
            case "closeSession":
                return CloseSessionAsync(request, cancellationToken);
            case "sendTask":
                return SendTaskAsync(request, cancellationToken);
            case "readImageBlock":
                return ReadImageBlockAsync(request, cancellationToken);
            case "readThumbnailBlock":
                return ReadThumbnailBlockAsync(request, cancellationToken);
            case "releaseImageBlocks":
                return ReleaseImageBlocksAsync(request, cancellationToken);
            case "readImageBlockMetadata":
                return ReadImageBlockMetadataAsync(request, cancellationToken);
            case "readThumbnailBlockMetadata":
                return ReadThumbnailBlockMetadataAsync(request, cancellationToken);
            case "sendDoubleFeedDetectReset":
                return SendDoubleFeedDetectResetAsync(request, cancellationToken);
            case "getSessionCounters":
                return GetSessionCountersAsync(request, cancellationToken);
            // Unknown methods never reach the pipe and are answered with a 500 status.
            default:
                return Task.FromResult(new RALDANOTwainDirectResponse
                {
                    method = request.method,
                    results = new StatusCodeResult((int)HttpStatusCode.InternalServerError, false, false, "Unknown command", 99, request.commandId)
                });
        }
    }

    #region TWAIN Direct Commands

    private async Task<RALDANOTwainDirectResponse> CreateSessionAsync(
        RALDANOTwainDirectRequest request, CancellationToken cancellationToken)
    {
        // A missing or empty scannerName returns 400 before any pipe request is sent.
        var scannerName = request.kind?.twainDirect?.scannerName;
        if (string.IsNullOrEmpty(scannerName))
        {
            return new RALDANOTwainDirectResponse
            {
                method = request.method,
                results = new StatusCodeResult((int)HttpStatusCode.BadRequest, false, false,
                    "scannerName required", -1, request.commandId)
            };
        }

        // Build imageBaseUri/metadataBaseUri for the client
        var request_file = request.request_file;
        if (request_file?.endpointBaseUri != null)
        {
            sessionId = $"{request_file.endpointBaseUri}/twaindirect/images/";
            lastScannerName = $"{request_file.endpointBaseUri}/twaindirect/metadata/";
        }

        var response = await namedPipeClient.SendRequestAsync("createSession", new
        {
            scannerName,
            imageBaseUri = sessionId,
            metadataBaseUri = lastScannerName
        }, cancellationToken);

        if (!response.success)
        {
            return new RALDANOTwainDirectResponse
            {
                method = request.method,
                results = new StatusCodeResult(
                    (int)HttpStatusCode.InternalServerError, false, false, response.errorMessage, 1, request.commandId)
            };
        }

        // The bridge's session id is used for the client URI and is echoed back, so "abc" gives
        // "sessions/abc".
        var clientUri = $"sessions/{response.sessionId}";
        var maxReadTimeout = settings.ScanTimeoutSeconds;
        // The session timeout is turned from seconds into milliseconds and extended by one minute.
        // For example, 300 seconds gives 300000 + 60000 = 360000. maxReadTimeout is passed through
        // in the seconds unit of its setting.
        var timeout = (settings.SessionTimeoutSeconds * 1000) + 60000;

        return new RALDANOTwainDirectResponse
        {
            method = request.method,
            results = new CreateSessionResult
            {
                success = true,
                clientUri = clientUri,
                sessionId = response.sessionId,
                maxReadTimeout = maxReadTimeout,
                timeout = timeout
            }
        };
    }

    private async Task<RALDANOTwainDirectResponse> CloseSessionAsync(
        RALDANOTwainDirectRequest request, CancellationToken cancellationToken)
    {
        // The session id is passed to the bridge as given. This handler does not validate it or
        // clear its own stored URIs.
        var response = await namedPipeClient.SendRequestAsync("closeSession",
            new { sessionId = request.sessionId }, cancellationToken);

        return new RALDANOTwainDirectResponse
        {
            method = request.method,
            results = response.success
                ? new StatusCodeResult((int)HttpStatusCode.OK, true, false, null, null, request.commandId)
                : new StatusCodeResult(
                    (int)HttpStatusCode.InternalServerError, false, false, response.errorMessage, 1, request.commandId)
        };
    }

    private async Task<RALDANOTwainDirectResponse> SendTaskAsync(
        RALDANOTwainDirectRequest request, CancellationToken cancellationToken)
    {
        var taskJson = request.kind?.twainDirect?.sendTask?.task;
        // A missing task, or any non-empty actionStatus but endAllJobs, gets an immediate
        // "startCapturing" device state without a pipe request.
        if (taskJson == null || (!string.IsNullOrEmpty(taskJson.actionStatus) && taskJson.actionStatus != "endAllJobs"))
        {
            return new RALDANOTwainDirectResponse
            {
                method = request.method,
                results = new DeviceStateResult(
                    (int)HttpStatusCode.OK,
                    true,
                    false,
                    "startCapturing",
                    null,
                    request.commandId
                    )
            };
        }

        if (taskJson.actionStatus == "endAllJobs")
        {
            return new RALDANOTwainDirectResponse
            {
                method = request.method,
                results = new DeviceStateResult(
                    (int)HttpStatusCode.OK,
                    true,
                    false,
                    "idle",
                    null,
                    request.commandId
                )
            };
        }

        // Pipeline mode is on only when the setting equals "pipeline" exactly. Any other value,
        // including a different case, turns it off.
        bool isPipelineMode = settings.DefaultScanMode == "pipeline";

        // Serialize the task to pass to WIA bridge
        var response = await namedPipeClient.SendRequestAsync("executeScan", new
        {
            commandId = request.commandId,
            sessionId = request.sessionId,
            task = taskJson,
            pipelineMode = isPipelineMode,
            parameters = taskJson.sourceConfig
        }, cancellationToken);

        return new RALDANOTwainDirectResponse
        {
            method = request.method,
            results = response.success
                ? new SendTaskResult()
                : new StatusCodeResult(
                    (int)HttpStatusCode.InternalServerError, false, false, response.errorMessage, 1, request.commandId)
        };
    }

    private async Task<RALDANOTwainDirectResponse> ReadImageBlockAsync(
        RALDANOTwainDirectRequest request, CancellationToken cancellationToken)
    {
        // This is always answered with 501 and never reaches the bridge.
        return new RALDANOTwainDirectResponse
        {
            method = request.method,
            results = new StatusCodeResult((int)HttpStatusCode.NotImplemented, false, false, "Not Implemented for Http version")
        };
    }

    private async Task<RALDANOTwainDirectResponse> ReadThumbnailBlockAsync(
        RALDANOTwainDirectRequest request, CancellationToken cancellationToken)
    {
        // Thumbnails are part of the image block response
        // This is handled through readImageBlockMetadata since thumbnails
        // come as separate blocks with thumbnail=true
        return new RALDANOTwainDirectResponse
        {
            method = request.method,
            results = new ImageBlockResult
            {
                success = true,
                format = "image/unknown"
            }
        };
    }

    private async Task<RALDANOTwainDirectResponse> ReleaseImageBlocksAsync(
        RALDANOTwainDirectRequest request, CancellationToken cancellationToken)
    {
        // This is answered locally with a default result, and the bridge is not told which blocks
        // were released.
        return new RALDANOTwainDirectResponse
        {
            method = request.method,
            results = new ReleaseImageBlocksResult()
        };
    }

    private async Task<RALDANOTwainDirectResponse> ReadImageBlockMetadataAsync(
        RALDANOTwainDirectRequest request, CancellationToken cancellationToken)
    {
        // When the request has no fileNumber, job number 1 is asked for.
        var jobNum = request.fileNumber ?? 1;

        var response = await namedPipeClient.SendRequestAsync("readMetadata", new
        {
            sessionId = request.sessionId,
            jobNum = jobNum
        }, cancellationToken);

        if (!response.success)
        {
            return new RALDANOTwainDirectResponse
            {
                method = request.method,
                results = new StatusCodeResult(
                    (int)HttpStatusCode.InternalServerError, false, false, response.errorMessage, 1, request.commandId)
            };
        }

        // On success an empty metadata result is returned; fields from the bridge's reply are not
        // copied into it.
        return new RALDANOTwainDirectResponse
        {
            method = request.method,
            results = new ReadMetadataResult()
        };
    }

    private async Task<RALDANOTwainDirectResponse> ReadThumbnailBlockMetadataAsync(
        RALDANOTwainDirectRequest request, CancellationToken cancellationToken)
    {

        // This is always answered locally with a 501 status.
        return new RALDANOTwainDirectResponse
        {
            method = request.method,
            results = new StatusCodeResult((int)HttpStatusCode.NotImplemented, false, false, "Error RALDANO 0x46", 70, request.commandId),
        };
    }

    private async Task<RALDANOTwainDirectResponse> SendDoubleFeedDetectResetAsync(
        RALDANOTwainDirectRequest request, CancellationToken cancellationToken)
    {
        // The result reports whether the bridge's reset succeeded.
        var response = await namedPipeClient.SendRequestAsync(
            "sendDoubleFeedDetectReset", null, cancellationToken);

        return new RALDANOTwainDirectResponse
        {
            method = request.method,
            results = new SendDoubleFeedDetectResetResult
            {
                success = response.success
            }
        };
    }

    private async Task<RALDANOTwainDirectResponse> GetSessionCountersAsync(
        RALDANOTwainDirectRequest request, CancellationToken cancellationToken)
    {
        // This reuses the bridge's getStatus command with a fixed key to fetch counters.
        var response = await namedPipeClient.SendRequestAsync("getStatus", new
        {
            key = "sessionCounters"
        }, cancellationToken);

        // On success, the bridge's status object itself becomes the results payload, with no
        // wrapping result type.
        return new RALDANOTwainDirectResponse
        {
            method = request.method,
            results = response.success
                ? response.status
                : new StatusCodeResult(
                    (int)HttpStatusCode.InternalServerError, false, false, response.errorMessage, 1, request.commandId)
        };
    }

    #endregion

    #region Pipeline Support

    /// <inheritdoc />
    public async Task<RALDANOScannerStatus> GetStatusAsync(
        string key = "", CancellationToken cancellationToken = default)
    {
        // An empty key sends a null payload, so the bridge receives no key at all.
        var response = await namedPipeClient.SendRequestAsync("getStatus",
            string.IsNullOrEmpty(key) ? null : new { key }, cancellationToken);

        // State is read from a "state" property when status is a JsonElement. Details keeps the
        // raw status text, or "" when there is none.
        return new RALDANOScannerStatus
        {
            Success = response.success,
            Error = response.errorMessage,
            State = response.status != null
                ? ((System.Text.Json.JsonElement)response.status)
                    .TryGetProperty("state", out var s) ? s.GetString() : null
                : null,
            Details = response.status?.ToString() ?? ""
        };
    }

    /// <inheritdoc />
    public async Task<RALDANOScanResponse> ScanAsync(
        string scannerName, RALDANOScanParameters parameters, CancellationToken cancellationToken = default)
    {
        var taskJson = new
        {
            sendTask = new
            {
                task = new
                {
                    state = "capturing",
                    imageBlockNum = 0,
                    status = "success",
                    sourceConfig = new
                    {
                        resolution = parameters.Resolution,
                        colorMode = parameters.ColorMode,
                        imageFormat = parameters.ImageFormat,
                        imageQuality = parameters.JpegQuality,
                        duplex = parameters.DuplexMode,
                        skewCorrection = parameters.AutoDeskew,
                        autocrop = parameters.AutoCrop
                    }
                }
            }
        };

        // This goes through the sendTask path with an empty actionStatus and the session id
        // "direct", so the request passes the early returns and reaches executeScan, whose
        // parameters are the task's sourceConfig.
        var response = await HandleTwainDirectRequestAsync(new RALDANOTwainDirectRequest
        {
            method = "sendTask",
            sessionId = "direct",
            kind = new KindObject
            {
                twainDirect = new TwainDirect
                {
                    sendTask = new SendTask
                    {
                        task = new TaskRoot
                        {
                            state = "capturing",
                            status = "success",
                            actionStatus = "",
                            imageBlockNum = 0,
                            sourceConfig = parameters
                        }
                    }
                }
            }
        }, cancellationToken);
        return new RALDANOScanResponse
        {
            Success = response.results is SendTaskResult,
            Message = (response.results as StatusCodeResult)?.message
        };
    }

    /// <inheritdoc />
    public async Task StreamScanToHttpAsync(
        RALDANOTwainDirectRequest request,
        Stream outputStream,
        CancellationToken cancellationToken)
    {
        // Only a missing task is rejected here; the actionStatus checks in SendTaskAsync do not
        // apply to streaming.
        var taskJson = request.kind?.twainDirect?.sendTask?.task;
        if (taskJson == null)
            throw new InvalidOperationException("No task specified");

        // Pipeline mode is decided the same way as in SendTaskAsync.
        bool isPipelineMode = settings.DefaultScanMode == "pipeline";

        // Use Channel to pass data from pipe reader → HTTP writer (no intermediate memory storage)
        var channel = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(1)
        {
            SingleReader = true,
            SingleWriter = true
        });

        // The pipe request starts before the consumer loop below. Its callback fills the channel
        // while this method drains it, so both run at once.
        var pipeTask = namedPipeClient.SendRequestWithStreamAsync("executeScan", new
        {
            commandId = request.commandId,
            sessionId = request.sessionId,
            task = taskJson,
            pipelineMode = isPipelineMode
        },
        async (dataLength, reader) =>
        {
            // Read binary data from pipe chunk by chunk and push to channel
            var remainingLength = dataLength;
            // A single 64 KiB buffer is reused for every read. For example, a 150000-byte payload
            // is read as 65536, 65536 and 18928 bytes.
            var buffer = new byte[65536];

            while (remainingLength > 0)
            {
                var toRead = (int)Math.Min(buffer.Length, remainingLength);
                var bytesRead = await reader.ReadAsync(buffer.AsMemory(0, toRead), cancellationToken);
                // A zero-byte read means the stream ended before dataLength bytes arrived. The
                // loop stops and the channel is completed with whatever was sent.
                if (bytesRead == 0) break;

                remainingLength -= bytesRead;

                // Push chunk to HTTP stream via channel
                await channel.Writer.WriteAsync(buffer.AsMemory(0, bytesRead).ToArray(), cancellationToken);
            }

            // Completing the writer ends the ReadAllAsync loop below; without it the HTTP side
            // would wait indefinitely.
            channel.Writer.Complete();
        }, cancellationToken);
        // A pipe request that fails before or inside the callback completes the channel with its
        // error, so the loop below ends instead of waiting.
        _ = pipeTask.ContinueWith(t => channel.Writer.TryComplete(t.Exception?.InnerException), TaskScheduler.Default);

        // Stream from channel to HTTP response
        await foreach (var chunk in channel.Reader.ReadAllAsync(cancellationToken))
        {
            // With a channel capacity of 1, the pipe callback waits until this write has taken the
            // previous chunk. Memory is therefore limited to about one chunk in the channel plus
            // the pipe buffer. Each chunk is copied with ToArray because the pipe buffer is
            // overwritten on the next read.
            await outputStream.WriteAsync(chunk, cancellationToken);
        }

        // Wait for pipe to finish
        await pipeTask;
    }

    /// <inheritdoc />
    public async Task CancelScanAsync(string requestId, CancellationToken cancellationToken = default)
    {
        // This finishes once the bridge replies, and the reply's contents are not examined.
        await namedPipeClient.SendRequestAsync("cancelScan",
            new { requestId }, cancellationToken);
    }

    #endregion
}
