/*
 * Turns a scan command's optional parameters into a complete set of scan settings, and builds the
 * replies for the session commands. BuildScanParameters fills every setting and uses
 * ParseBarcodeFormats for the barcode format list. The two session responders read the handler's
 * shared sessionId field and wrap it in a response: a success, or a failure when no session
 * exists.
 */
using System.Security.Cryptography;
using RALDANO.ScannerBridge.Contracts.DTOs;
using RALDANO.ScannerBridge.Contracts.Enums;
using RALDANO.ScannerBridge.Service.Interfaces;

namespace RALDANO.ScannerBridge.Service.Services;

/// <summary>
/// Routes TWAIN Direct commands.
/// Singleton — maintains session state across commands.
/// </summary>
public partial class RALDANOScanRequestHandler : IASWCNScanRequestHandler
{
    /// <summary>
    /// Every setting gets a value even when the request carries no params. Numbers fall back to 300
    /// dpi, JPEG quality 90 and a timeout of 0, and flags fall back to false. Text fields are
    /// lower-cased before matching, and null or unmatched text gives Color, Auto duplex, Bmp,
    /// Letter, File transfer and Low barcode filtering. The automatic page size also yields Letter,
    /// and the paper source is always Adf whatever the request says.
    /// </summary>
    private static RALDANOScanParameters BuildScanParameters(RALDANOTwainDirectRequest request)
    {
        // Params may be null, so each read goes through p?. and then its fallback.
        var p = request.Params;
        return new RALDANOScanParameters
        {
            Resolution = p?.Resolution ?? 300,
            ColorMode = p?.ColorMode?.ToLowerInvariant() switch
            {
                RALDANOConstants.Scanner.ColorModeBitonal => RALDANOColorMode.Bitonal,
                RALDANOConstants.Scanner.ColorModeGrayscale => RALDANOColorMode.Grayscale,
                _ => RALDANOColorMode.Color
            },
            DuplexMode = p?.DuplexMode?.ToLowerInvariant() switch
            {
                RALDANOConstants.Scanner.DuplexSimplex => RALDANODuplexMode.Simplex,
                RALDANOConstants.Scanner.DuplexDuplex => RALDANODuplexMode.Duplex,
                _ => RALDANODuplexMode.Auto
            },
            PaperSource = RALDANOPaperSource.Adf,
            AutoRotate = p?.AutoRotate ?? false,
            AutoDeskew = p?.AutoDeskew ?? false,
            AutoCrop = p?.AutoCrop ?? false,
            ImageFormat = p?.OutputFormat?.ToLowerInvariant() switch
            {
                RALDANOConstants.Scanner.ImageFormatJpeg => RALDANOImageFormat.Jpeg,
                RALDANOConstants.Scanner.ImageFormatPng => RALDANOImageFormat.Png,
                RALDANOConstants.Scanner.ImageFormatTiff => RALDANOImageFormat.Tiff,
                _ => RALDANOImageFormat.Bmp
            },
            PageSize = p?.PageSize?.ToLowerInvariant() switch
            {
                RALDANOConstants.Scanner.PageSizeA4 => RALDANOPageSize.A4,
                RALDANOConstants.Scanner.PageSizeA5 => RALDANOPageSize.A5,
                RALDANOConstants.Scanner.PageSizeLetter => RALDANOPageSize.Letter,
                RALDANOConstants.Scanner.PageSizeLegal => RALDANOPageSize.Legal,
                RALDANOConstants.Scanner.PageSizeB5 => RALDANOPageSize.B5,
                RALDANOConstants.Scanner.PageSizeAutomatic => RALDANOPageSize.Letter,
                _ => RALDANOPageSize.Letter,
            },
            BarcodeReadingEnabled = p?.BarcodeReadingEnabled ?? false,
            BarcodeFilterLevel = Enum.TryParse<RALDANOBarcodeFilterLevel>(
                p?.BarcodeFilterLevel, ignoreCase: true, out var bfl)
                ? bfl : RALDANOBarcodeFilterLevel.Low,
            BarcodeFormats = ParseBarcodeFormats(p?.BarcodeFormats),
            BarcodeStopAfterFirst = p?.BarcodeStopAfterFirst ?? false,
            RequestTimeoutSeconds = p?.RequestTimeoutSeconds ?? 0,
            OCREnabled = p?.OCREnabled ?? false,
            JpegQuality = p?.JpegQuality ?? 90,
            TransferMode = p?.TransferMode?.ToLowerInvariant() switch
            {
                RALDANOConstants.Scanner.TransferModeMemory => RALDANOTransferMode.Memory,
                _ => RALDANOTransferMode.File
            },
        };
    }

    /// <summary>
    /// Returns an empty list for null input rather than null, so callers can always iterate the
    /// result.
    /// </summary>
    private static List<RALDANOBarcodeFormat> ParseBarcodeFormats(List<string>? formats)
    {
        if (formats is null) return [];
        
        var result = new List<RALDANOBarcodeFormat>();
        foreach (var f in formats)
        {
            // Unparseable names are skipped silently, and because the parse ignores case, repeats
            // in any casing are dropped. For example, three entries where two name the same format
            // in different case and the third names none give a one-item list.
            if (Enum.TryParse<RALDANOBarcodeFormat>(f, ignoreCase: true, out var parsed) && !result.Contains(parsed))
            {
                result.Add(parsed);
            }
        }
        return result;
    }

    /// <summary>
    /// Reports the current session as ready; it does not start one, and it fails with NO_SESSION
    /// when sessionId is null or empty.
    /// </summary>
    private Task<RALDANOTwainDirectResponse> CreateSessionResponse(
        RALDANOTwainDirectRequest request, CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(sessionId))
            return Task.FromResult(CreateFailureResponse(request, "NO_SESSION", RALDANOConstants.Scanner.ErrNoSession));

        return Task.FromResult(new RALDANOTwainDirectResponse
        {
            CommandId = request.CommandId,
            Method = request.Method,
            Results = new RALDANOTwainDirectResults
            {
                Success = true,
                Code = RALDANOConstants.Scanner.Ok,
                Session = new RALDANOTwainDirectSession
                {
                    SessionId = sessionId,
                    State = "ready"
                }
            }
        });
    }
}
