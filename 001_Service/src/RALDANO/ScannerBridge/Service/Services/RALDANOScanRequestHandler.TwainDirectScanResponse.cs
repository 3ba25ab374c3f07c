/*
 * Writes a scan command's result as JSON to the caller's stream. Failures and empty results get
 * one complete error object. Successes get a header built with Utf8JsonWriter, and the images are
 * then appended as raw bytes directly to the same stream. The header writer must therefore be
 * flushed before those bytes follow.
 */
using System.Text.Json;
using RALDANO.ScannerBridge.Contracts.DTOs;
using RALDANO.ScannerBridge.Service.Interfaces;
using Microsoft.Extensions.Logging;

namespace RALDANO.ScannerBridge.Service.Services {

    public partial class RALDANOScanRequestHandler : IASWCNScanRequestHandler {

        private async Task WriteScanResponseAsync(RALDANOTwainDirectRequest request, RALDANOScanResponse response, Stream responseStream, CancellationToken cancellationToken)
        {
            // The failure path is taken when Success is false, or when no image count was reported
            // and the Images list is null or empty; the response message, if present, replaces the
            // default condition code.
            if (!response.Success || (response.ImageCount <= 0 && (response.Images == null || response.Images.Count == 0)))
            {
                await using var errorWriter = new Utf8JsonWriter(responseStream);
                errorWriter.WriteStartObject();
                errorWriter.WriteString("commandId", request.CommandId);
                errorWriter.WriteString("method", request.Method);
                errorWriter.WriteStartObject("results");
                errorWriter.WriteBoolean(RALDANOTwainDirectActions.Success, false);
                errorWriter.WriteString("status", "error");
                errorWriter.WriteStartObject(RALDANOTwainDirectActions.Scan);
                errorWriter.WriteString("kTWAIN_RC", "kTWRC_FAILURE");
                errorWriter.WriteStartObject("session");
                errorWriter.WriteBoolean(RALDANOTwainDirectActions.Success, false);
                errorWriter.WriteString("kTWAIN_CC", response.Message ?? "kTWCC_FAILURE");
                errorWriter.WriteEndObject();
                errorWriter.WriteEndObject();
                errorWriter.WriteEndObject();
                errorWriter.WriteEndObject();
                await errorWriter.FlushAsync(cancellationToken);
                return;
            }
            // A positive ImageCount wins: ImageCount 3 gives 3 even if Images holds 5, while
            // ImageCount 0 with two listed images gives 2.
            int totalImages = response.ImageCount > 0 ? response.ImageCount : (response.Images?.Count ?? 0);

            await using (var writer = new Utf8JsonWriter(responseStream))
            {
                writer.WriteStartObject();
                writer.WriteString("commandId", request.CommandId);
                writer.WriteString("method", request.Method);
                writer.WriteStartObject("results");
                writer.WriteBoolean(RALDANOTwainDirectActions.Success, true);
                writer.WriteString("status", RALDANOTwainDirectActions.Success);
                writer.WriteEndObject();
                // The root object stays open here; its images value is completed by bytes written
                // straight to the stream below, after this writer is flushed and disposed.
                writer.WritePropertyName(RALDANOTwainDirectActions.Images); writer.WriteRawValue("[", true);
                await writer.FlushAsync(cancellationToken);
            }

            for (int i = 0; i < totalImages; i++)
            {
                // A separator goes before every image but the first, so three images get two
                // commas.
                if (i > 0)
                    await responseStream.WriteAsync(","u8.ToArray(), cancellationToken);
                if (response.ImageCount > 0)
                {
                    // With a reported count, images come through ReadStreamAsync and
                    // response.Images is never read.
                    await ReadStreamAsync(responseStream, cancellationToken);
                    logger.LogDebug("Fetching image {Current}/{Total} from driver", i + 1, totalImages);
                }
                else {
                    var img = response.Images[i];
                    await WriteImageAsync(responseStream, img, cancellationToken);
                    // Clearing the Base64 text after writing lets each image's data be released
                    // instead of held until the whole response ends.
                    img.Base64Data = string.Empty;
                }
            }

            // The closing bytes are written by hand because the header writer was disposed with
            // the root object still open.
            await responseStream.WriteAsync("]}"u8.ToArray(), cancellationToken);
            await responseStream.FlushAsync(cancellationToken);
        }
    }
}
