/*
 * Decodes barcodes from one bitmap and returns them without repeats. The chosen strictness level
 * is first written into the static BarcodeValidator thresholds, which all callers share. A
 * BarcodeDecodingService is then built with the optional format list and stop-after-first flag,
 * decodes the bitmap, and is disposed afterwards. Its hits are cut down to one per format and
 * text, then copied into result objects. Any exception is logged as a warning and becomes an empty
 * list, which looks the same as a page with no barcodes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using Microsoft.Extensions.Logging;
using RALDANO.ScannerBridge.Contracts.DTOs;
using RALDANO.ScannerBridge.Contracts.Enums;
using ZXing;

namespace RALDANO.ScannerBridge.Desktop.Services;

public static class RALDANOBarcodeService
{
    public static List<RALDANOBarcodeResult> ReadBarcodes(Bitmap? bitmap, RALDANOBarcodeFilterLevel filterLevel,
        ILogger? logger, IEnumerable<RALDANOBarcodeFormat>? formats = null, bool stopAfterFirst = false)
    {
        // A null bitmap returns an empty list before any logging or threshold change happens.
        if (bitmap == null)
            return new List<RALDANOBarcodeResult>();

        var sw = Stopwatch.StartNew();
        try
        {
            // A null formats argument stays null, and the log line shows "all" for both null and
            // an empty list.
            var targetFormats = formats?.ToList();

            logger?.LogDebug($"ReadBarcodes: bitmap {bitmap.Width}x{bitmap.Height}px format={bitmap.PixelFormat} " +
                             $"filter={filterLevel} targetFormats=[{(targetFormats?.Count > 0 ? string.Join(",", targetFormats) : "all")}] stopAfterFirst={stopAfterFirst}");

            // Apply filter level settings before decoding
            SetFilterLevel(filterLevel);

            using var service = new RALDANO.ScannerBridge.Desktop.Services.BarcodeDecodingService(logger, targetFormats, stopAfterFirst);
            // .Result blocks this thread until decoding finishes, and a fault in the task is
            // rethrown here and reaches the catch below.
            var results = service.DecodeFromBitmapAsync(bitmap).Result;

            // Deduplicate on (FormatName + Text)
            var seen     = new HashSet<string>();
            var deduped  = new List<RALDANOBarcodeResult>();
            foreach (var r in results)
            {
                // For example, two hits of one format reading "A1" and one hit of another format
                // reading "A1" become two results. The first hit of each key is kept, along with
                // its Confidence.
                var key = r.FormatName + "|" + r.Text;
                if (!seen.Add(key)) continue;
                deduped.Add(new RALDANOBarcodeResult
                {
                    Text        = r.Text,
                    BarcodeType = r.FormatName,
                    Confidence  = r.Confidence,
                });
            }

            sw.Stop();
            logger?.LogDebug($"ReadBarcodes: returning {deduped.Count} unique barcodes in {sw.ElapsedMilliseconds}ms");
            return deduped;
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, $"ReadBarcodes: exception during decoding after {sw.ElapsedMilliseconds}ms");
            return new List<RALDANOBarcodeResult>();
        }
        finally { sw.Stop(); }
    }

    /// <summary>
    /// Map RALDANOBarcodeFilterLevel enum to barcode validator thresholds.
    /// </summary>
    static void SetFilterLevel(RALDANOBarcodeFilterLevel filterLevel)
    {
        // Each level sets all three thresholds together. A value outside these four cases leaves
        // whatever an earlier call set, because the fields are static.
        switch (filterLevel)
        {
            case RALDANO.ScannerBridge.Contracts.Enums.RALDANOBarcodeFilterLevel.Low:
                BarcodeValidator.MinBoundingBoxArea   = 200;
                BarcodeValidator.MinResultPoints      = 2;
                BarcodeValidator.MinContentLength     = 1;
                break;
            case RALDANO.ScannerBridge.Contracts.Enums.RALDANOBarcodeFilterLevel.Medium:
                BarcodeValidator.MinBoundingBoxArea   = 500;
                BarcodeValidator.MinResultPoints      = 2;
                BarcodeValidator.MinContentLength     = 1;
                break;
            case RALDANO.ScannerBridge.Contracts.Enums.RALDANOBarcodeFilterLevel.High:
                BarcodeValidator.MinBoundingBoxArea   = 1000;
                BarcodeValidator.MinResultPoints      = 3;
                BarcodeValidator.MinContentLength     = 2;
                break;
            case RALDANO.ScannerBridge.Contracts.Enums.RALDANOBarcodeFilterLevel.VeryHigh:
                BarcodeValidator.MinBoundingBoxArea   = 2000;
                BarcodeValidator.MinResultPoints      = 4;
                BarcodeValidator.MinContentLength     = 3;
                break;
        }
    }
}
