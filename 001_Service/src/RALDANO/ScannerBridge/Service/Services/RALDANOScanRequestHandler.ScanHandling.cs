/*
 * Sends scan commands to the helper process through the shared namedPipeClient and either returns
 * the reply or streams batches of results to the caller. HandleScanAsync sends three separate
 * commands: open, scan and close. Close is sent even when the scan step throws. The two streaming
 * handlers send a single scan command and write each returned batch to the body stream as it
 * arrives. WriteImageAsync serializes one image to JSON in memory before copying it to the stream.
 */
using System.IO;
using System.Text.Json;
using RALDANO.ScannerBridge.Contracts.DTOs;
using RALDANO.ScannerBridge.Contracts.Enums;
using RALDANO.ScannerBridge.Service.Interfaces;

namespace RALDANO.ScannerBridge.Service.Services;

/// <summary>
/// תיאום שלבי קריאת scan מהשירות (Named Pipe לכל אפליקציה).
/// </summary>
public partial class RALDANOScanRequestHandler : IASWCNScanRequestHandler
{
    /// <inheritdoc />
    public async Task<RALDANOScanResponse> HandleScanAsync(
        string sourceName,
        RALDANOScanParameters parameters,
        CancellationToken cancellationToken)
    {
        var openCommand = new RALDANOScanCommand
        {
            CommandType = RALDANOCommandType.OpenSource,
            SourceName = sourceName
        };

        var openResponse = await namedPipeClient.SendCommandAsync(openCommand, cancellationToken);
        // A failed open returns its own response unchanged. No close is sent in that case, because
        // the try block is never entered.
        if (!openResponse.Success)
        {
            return openResponse;
        }

        try
        {
            var scanCommand = new RALDANOScanCommand
            {
                CommandType = RALDANOCommandType.Scan,
                SourceName = sourceName,
                Parameters = parameters,
                TimeoutMs = settings.RequestTimeoutMs
            };

            return await namedPipeClient.SendCommandAsync(scanCommand, cancellationToken);
        }
        finally
        {
            var closeCommand = new RALDANOScanCommand
            {
                CommandType = RALDANOCommandType.CloseSource
            };

            // CancellationToken.None lets close still reach the helper after the caller has
            // cancelled. An exception thrown here would replace the scan's result or exception.
            await namedPipeClient.SendCommandAsync(closeCommand, CancellationToken.None);
        }
    }

    /// <inheritdoc />
    public async Task HandleTwainDirectScanAsync(
        RALDANOTwainDirectRequest twainDirectRequest,
        Stream bodyStream,
        CancellationToken cancellationToken)
    {
        RALDANOScanParameters parameters = BuildScanParameters(twainDirectRequest);

        // A timeout of zero or less means no limit (int.MaxValue); otherwise, for example, 30
        // seconds becomes 30000 ms. No open or close command and no source name are sent here.
        var scanCommand = new RALDANOScanCommand
        {
            CommandType = RALDANOCommandType.Scan,
            Parameters = parameters,
            TimeoutMs = parameters.RequestTimeoutSeconds <= 0 ? int.MaxValue : parameters.RequestTimeoutSeconds * 1000
        };

        await namedPipeClient.SendChunkedCommandAsync(
            scanCommand,
            batch => WriteScanResponseAsync(twainDirectRequest, batch, bodyStream, cancellationToken),
            cancellationToken);
    }

    /// <inheritdoc />
    public async Task HandleStreamingScanAsync(
        string sourceName,
        RALDANOScanParameters parameters,
        Stream bodyStream,
        Action<RALDANOScanResponse> onBatch,
        CancellationToken cancellationToken)
    {
        var scanCommand = new RALDANOScanCommand
        {
            CommandType = RALDANOCommandType.Scan,
            SourceName = sourceName,
            Parameters = parameters,
            TimeoutMs = parameters.RequestTimeoutSeconds <= 0 ? int.MaxValue : parameters.RequestTimeoutSeconds * 1000
        };

        await namedPipeClient.SendChunkedCommandAsync(
            scanCommand,
            OnBatchCallback,
            cancellationToken);

        // onBatch is skipped when null and always runs before the batch is written to bodyStream.
        async Task OnBatchCallback(RALDANOScanResponse batch)
        {
            onBatch?.Invoke(batch);
            await WriteResponseAsync(batch, bodyStream, cancellationToken);
        }
    }

    private static async Task WriteImageAsync(
        Stream bodyStream,
        RALDANOScannedImage image,
        CancellationToken cancellationToken)
    {
        // The writer is disposed before any bytes are copied, so only complete JSON reaches
        // bodyStream.
        using var memoryStream = new MemoryStream();
        await using (var writer = new Utf8JsonWriter(memoryStream))
        {
            WriteScannedImage(writer, image);
            await writer.FlushAsync(cancellationToken);
        }

        // Without rewinding, CopyToAsync would start at the end and copy nothing.
        memoryStream.Position = 0;
        await memoryStream.CopyToAsync(bodyStream, cancellationToken);
        // Flushing sends each image to the caller immediately rather than holding it in the
        // buffer.
        await bodyStream.FlushAsync(cancellationToken);
    }
}
