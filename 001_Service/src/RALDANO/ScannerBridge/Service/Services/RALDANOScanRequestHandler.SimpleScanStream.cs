/*
 * Writes a scan's images to an HTTP output stream as a camel-cased JSON array, then reports a
 * summary response to the caller through a callback. The public method scans (open, scan, close), hands
 * the reply's image list to the streaming helper, and marks success only after streaming and flushing have
 * finished.
 */
using System.Text.Json;
using RALDANO.ScannerBridge.Contracts.DTOs;
using RALDANO.ScannerBridge.Contracts.Enums;
using RALDANO.ScannerBridge.Service.Interfaces;
using RALDANO.ScannerBridge.Service.Middleware;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using static RALDANO.ScannerBridge.Service.Controllers.RALDANOSimpleScanRequest;

namespace RALDANO.ScannerBridge.Service.Services;

public partial class RALDANOScanRequestHandler : IASWCNScanRequestHandler
{
    public async Task StreamSimpleScanToHttpAsync(
        string sourceName,
        RALDANOScanParameters parameters,
        Stream outputStream,
        Action<RALDANOScanResponse> onResponse,
        CancellationToken cancellationToken)
    {
        var response = await HandleScanAsync(sourceName, parameters, cancellationToken);
        var boundary = "ScannerBridgeBoundary";

        // The list must exist before streaming, because both the serializer and the summary
        // message read it.
        response.Images ??= new List<RALDANOScannedImage>();
        await StreamSimpleScanImagesToHttpAsync(sourceName, parameters, outputStream, response, boundary, cancellationToken);

        // Reached only if streaming completes; a cancellation or write failure throws first, so
        // the callback never runs.
        response.IsSuccess = true;
        // For example, three images in the list give "Successfully streamed 3 image(s).".
        response.Message = $"Successfully streamed {response.Images.Count} image(s).";
        // The callback may be null, and then no summary is delivered.
        onResponse?.Invoke(response);
    }

    private async Task StreamSimpleScanImagesToHttpAsync(
    string sourceName,
    RALDANOScanParameters parameters,
    Stream outputStream,
    RALDANOScanResponse response,
    string boundary,
    CancellationToken cancellationToken)
    {
        // Serializes the whole list as one JSON array, so a property such as PageNumber appears as
        // pageNumber.
        await JsonSerializer.SerializeAsync(
            outputStream,
            response.Images,
            new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            },
            cancellationToken);

        // Flushing pushes any buffered bytes to the client before the method returns.
        await outputStream.FlushAsync(cancellationToken);
    }

    private static void WriteScannedImage(
        Utf8JsonWriter writer,
        RALDANOScannedImage image)
    {
        writer.WriteStartObject();

        writer.WriteNumber("pageNumber", image.PageNumber);

        // The enum name is lowercased with the current culture's rules.
        writer.WriteString("format",
            image.Format.ToString().ToLower());

        writer.WriteNumber("resolution", image.Resolution);
        writer.WriteString("mimeType", image.MimeType);

        writer.WriteNumber("width", image.Width);
        writer.WriteNumber("height", image.Height);

        writer.WriteString("base64Data", image.Base64Data);
        writer.WriteString("ocrText", image.OcrText);

        writer.WriteNumber("fileSizeBytes",
            image.FileSizeBytes);

        // A null list leaves out the barcodes property entirely, while an empty list writes an
        // empty array.
        if (image.Barcodes != null)
        {
            writer.WriteStartArray("barcodes");

            foreach (var bc in image.Barcodes)
            {
                writer.WriteStartObject();

                writer.WriteString("type", bc.BarcodeType);
                writer.WriteString("text", bc.Text);
                writer.WriteString("parsedData", bc.ParsedData);

                writer.WriteNumber("confidence",
                    bc.Confidence);

                writer.WriteBoolean("isAamva",
                    bc.IsAamva);

                writer.WriteEndObject();
            }

            writer.WriteEndArray();
        }

        writer.WriteEndObject();
    }
}
