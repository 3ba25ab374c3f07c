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
                await using var wErr = new Utf8JsonWriter(responseStream);
                wErr.WriteStartObject();
                wErr.WriteString("commandId", request.CommandId);
                wErr.WriteString("method", request.Method);
                wErr.WriteStartObject("results");
                wErr.WriteBoolean(RALDANOTwainDirectActions.Success, false);
                wErr.WriteString("status", "error");
                wErr.WriteStartObject(RALDANOTwainDirectActions.Scan);
                wErr.WriteString("kTWAIN_RC", "kTWRC_FAILURE");
                wErr.WriteStartObject("session");
                wErr.WriteBoolean(RALDANOTwainDirectActions.Success, false);
                wErr.WriteString("kTWAIN_CC", response.Message ?? "kTWCC_FAILURE");
                wErr.WriteEndObject();
                wErr.WriteEndObject();
                wErr.WriteEndObject();
                wErr.WriteEndObject();
                await wErr.FlushAsync(cancellationToken);
                return;
            }
            // A positive ImageCount wins: ImageCount 3 gives 3 even if Images holds 5, while
            // ImageCount 0 with two listed images gives 2.
            int totalImages = response.ImageCount > 0 ? response.ImageCount : (response.Images?.Count ?? 0);

            await using (var w = new Utf8JsonWriter(responseStream))
            {
                w.WriteStartObject();
                w.WriteString("commandId", request.CommandId);
                w.WriteString("method", request.Method);
                w.WriteStartObject("results");
                w.WriteBoolean(RALDANOTwainDirectActions.Success, true);
                w.WriteString("status", RALDANOTwainDirectActions.Success);
                w.WriteEndObject();
                // The root object stays open here; its images value is completed by bytes written
                // straight to the stream below, after this writer is flushed and disposed.
                w.WritePropertyName(RALDANOTwainDirectActions.Images); w.WriteRawValue("[", true);
                await w.FlushAsync(cancellationToken);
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
