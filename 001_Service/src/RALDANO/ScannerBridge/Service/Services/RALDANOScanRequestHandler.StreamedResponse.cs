/*
 * Streams a scan result to the caller as JSON without building the whole document in memory. A
 * Utf8JsonWriter writes the opening fields and is then disposed. After that, images are written as
 * raw bytes straight to the output stream, separated by commas. Each image comes either from one
 * pipe chunk (when ImageCount is set) or from the in-memory Images list, and a closing fragment
 * then reports the count and elapsed time.
 */
using System.Text;
using System.Text.Json;
using RALDANO.ScannerBridge.Contracts.DTOs;
using RALDANO.ScannerBridge.Service.Interfaces;

namespace RALDANO.ScannerBridge.Service.Services;

public partial class RALDANOScanRequestHandler : IASWCNScanRequestHandler
{
    // Reads one raw chunk from the named pipe client and copies it to the output stream.
    private async Task ReadStreamAsync(Stream outputStream, CancellationToken token)
    {
        // Each call yields one chunk, so WriteResponseAsync reads exactly ImageCount chunks; the
        // second tuple value is ignored.
        var (chunkStream, _) = await namedPipeClient.ReadRawChunkAsync(token);

        using (chunkStream)
        {
            if (chunkStream is MemoryStream memoryStream)
            {
                // GetBuffer avoids a copy, and Length bounds the slice because the underlying
                // buffer can be longer than the data written.
                await outputStream.WriteAsync(
                    memoryStream.GetBuffer().AsMemory(0, (int)memoryStream.Length), token);
            }
            else
            {
                var buffer = new byte[81920];
                int bytesRead;

                while ((bytesRead = await chunkStream.ReadAsync(buffer, token)) > 0)
                {
                    await outputStream.WriteAsync(buffer.AsMemory(0, bytesRead), token);
                }
            }
        }

        // Flushing after each chunk sends that image to the caller before the next pipe read.
        await outputStream.FlushAsync(token);
    }

    // Writes the response header through a JSON writer, then the images one by one,
    // then the closing part with the image count and elapsed time.
    private async Task WriteResponseAsync(
        RALDANOScanResponse response,
        Stream outputStream,
        CancellationToken token)
    {
        // A positive ImageCount selects the pipe path; otherwise the list is counted. For example,
        // ImageCount 0 with two listed images gives 2, and a null list gives 0.
        var imageCount = response.ImageCount > 0
            ? response.ImageCount
            : response.Images?.Count ?? 0;
        // On failure the image loop is skipped, but the closing fragment is still written.
        var hasImages = response.Success && imageCount > 0;

        await using (var jsonWriter = new Utf8JsonWriter(outputStream))
        {
            jsonWriter.WriteStartObject();
            jsonWriter.WriteBoolean(ResourceStrings.GetStringById(17410), response.Success);
            jsonWriter.WriteString(ResourceStrings.GetStringById(17501), response.Status.ToString());
            jsonWriter.WriteString(ResourceStrings.GetStringById(17609), response.Message);
            jsonWriter.WritePropertyName(ResourceStrings.GetStringById(17651));
            // Input validation is skipped, so this raw value is not checked as complete JSON.
            jsonWriter.WriteRawValue(ResourceStrings.GetStringById(17503), true);
            await jsonWriter.FlushAsync(token);
        }

        if (hasImages)
        {
            for (var imageIndex = 0; imageIndex < imageCount; imageIndex++)
            {
                if (imageIndex > 0)
                    await outputStream.WriteAsync(","u8.ToArray(), token);

                if (response.ImageCount > 0)
                {
                    // Images are relayed from the pipe, not held in memory
                    await ReadStreamAsync(outputStream, token);
                }
                else
                {
                    var currentImage = response.Images[imageIndex];
                    await WriteImageAsync(outputStream, currentImage, token);
                    // Clearing the Base64 text drops the list's reference to it once written.
                    currentImage.Base64Data = string.Empty;
                }
            }
        }

        var encodedMessage = Encoding.UTF8.GetBytes(
            $"{ResourceStrings.GetStringById(17669)}{imageCount}{ResourceStrings.GetStringById(17764)}{response.ElapsedMs}{ResourceStrings.GetStringById(17756)}");

        await outputStream.WriteAsync(encodedMessage, token);
        await outputStream.FlushAsync(token);
    }
}
