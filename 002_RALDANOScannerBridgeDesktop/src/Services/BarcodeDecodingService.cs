/*
 * Finds and decodes barcodes in a scanned page by running ZXing.Net over a sequence of OpenCV
 * image variants, cheapest first. DecodeFromBitmapAsync converts the bitmap to a Mat on a worker
 * thread and hands it to DecodeMat. DecodeMat walks six steps: the raw image, enhanced variants,
 * deskewed plus binarised variants, then PDF417-, linear- and QR-tuned variants from the
 * preprocessor. Each variant passes through DecodeVariant (Mat to Bitmap, then ZXing) and
 * MergeResults (validation and de-duplication by format and text) into one list shared by the
 * whole call. Later steps are skipped when earlier ones already found something, when their
 * formats were not requested, or when stop-after-first is set and a result exists. An attempt
 * counter on the instance is reset for each call and feeds the timing logs.
 */
using RALDANO.ScannerBridge.Contracts.Enums;
using RALDANO.ScannerBridge.Desktop.ImagePreprocessing;
using Microsoft.Extensions.Logging;
using OpenCvSharp;
using OpenCvSharp.Extensions;
using System.Drawing;
using ZXing;

namespace RALDANO.ScannerBridge.Desktop.Services;

/// <summary>
/// Wraps ZXing.Net with the multi-variant preprocessing pipeline and an iterative
/// fallback strategy.
///
/// Decoding strategy (priority order):
///   1. Raw image first (fastest path)
///   2. Enhanced variants (only while nothing has been found)
///   3. Deskewed variants plus adaptive binarisation (only while nothing has been found)
///   4. PDF417-specific variants
///   5. 1D-specific variants
///   6. QR-specific variants
///
/// When stopAfterFirst is set, decoding ends after the first step that yields a result.
/// </summary>
public class BarcodeDecodingService : IDisposable
{
    /// <summary>
    /// Owns native OpenCvSharp resources and is released in Dispose; supplies the general and
    /// format-tuned variant lists used by steps 2, 4, 5 and 6.
    /// </summary>
    private readonly ImagePreprocessor _preprocessor = new();
    /// <summary>
    /// Produces the rotated copies of the page that step 3 decodes.
    /// </summary>
    private readonly ImageDeskewer _deskewer = new();
    /// <summary>
    /// Configured once in the constructor and reused for every variant, so its PossibleFormats
    /// always match the mapped requested set.
    /// </summary>
    private readonly BarcodeReader<Bitmap> _reader;
    private readonly ILogger _logger;
    /// <summary>
    /// Never empty, because MapRequestedFormats falls back to the default set, so the reader always
    /// has formats to try.
    /// </summary>
    private readonly HashSet<ZXing.BarcodeFormat> _requestedFormats;
    private readonly bool _stopAfterFirst;
    /// <summary>
    /// Counts variants actually handed to ZXing during the current DecodeMat call: reset at its
    /// start, incremented in DecodeVariant only after a bitmap was produced, and reported by
    /// LogStage and FinaliseResults.
    /// </summary>
    private int _attemptIndex;
    private bool _disposed;

    /// <summary>
    /// Linear formats checked by HasRequestedFormat("1D"); step 5 runs if any one of them is in the
    /// requested set.
    /// </summary>
    private static readonly ZXing.BarcodeFormat[] Linear1DSet = new[]
    {
        ZXing.BarcodeFormat.CODE_128,
        ZXing.BarcodeFormat.CODE_39,
        ZXing.BarcodeFormat.CODE_93,
        ZXing.BarcodeFormat.ITF,
        ZXing.BarcodeFormat.EAN_13,
        ZXing.BarcodeFormat.EAN_8,
        ZXing.BarcodeFormat.UPC_A,
        ZXing.BarcodeFormat.UPC_E,
        ZXing.BarcodeFormat.CODABAR,
    };

    /// <summary>
    /// Formats checked by HasRequestedFormat("QR") to decide whether step 6 runs.
    /// </summary>
    private static readonly ZXing.BarcodeFormat[] MaxiMatrixSet = new[]
    {
        ZXing.BarcodeFormat.QR_CODE,
        ZXing.BarcodeFormat.MAXICODE,
        ZXing.BarcodeFormat.AZTEC,
        ZXing.BarcodeFormat.DATA_MATRIX,
    };

    /// <summary>
    /// The reader wraps each bitmap in a BitmapLuminanceSource and runs with TryHarder, TryInverted
    /// for light-on-dark codes and AutoRotate. PureBarcode is off, so codes may sit among other
    /// page content. With stopAfterFirst set, DecodeMat returns after the first step whose merge
    /// leaves at least one result.
    /// </summary>
    public BarcodeDecodingService(
        ILogger logger,
        IEnumerable<RALDANOBarcodeFormat>? requestedFormats = null,
        bool stopAfterFirst = false)
    {
        _logger = logger;
        // Must run before the reader is built, because the reader's PossibleFormats list is copied
        // from this set.
        _requestedFormats = MapRequestedFormats(requestedFormats);
        _stopAfterFirst = stopAfterFirst;

        // Explicit lambda with System.Drawing.Bitmap type argument.
        _reader = new BarcodeReader<Bitmap>(
            bitmap => new BitmapLuminanceSource(bitmap))
        {
            AutoRotate = true,
            Options = new ZXing.Common.DecodingOptions
            {
                TryHarder = true,
                TryInverted = true,
                PossibleFormats = _requestedFormats.ToList(),
                PureBarcode = false,
            },
        };
    }

    /// <summary>
    /// Maps the requested RALDANO format list into ZXing.Net <see cref="ZXing.BarcodeFormat"/>
    /// values. When no formats are requested, or none map, the default set is used.
    /// </summary>
    private static HashSet<ZXing.BarcodeFormat> MapRequestedFormats(
        IEnumerable<RALDANOBarcodeFormat>? requested)
    {
        // Returned when the caller passes null or when nothing was mapped.
        var defaults = new HashSet<ZXing.BarcodeFormat>
        {
            ZXing.BarcodeFormat.PDF_417,
            ZXing.BarcodeFormat.QR_CODE,
            ZXing.BarcodeFormat.DATA_MATRIX,
            ZXing.BarcodeFormat.AZTEC,
            ZXing.BarcodeFormat.CODE_128,
            ZXing.BarcodeFormat.CODE_39,
            ZXing.BarcodeFormat.CODE_93,
            ZXing.BarcodeFormat.EAN_13,
            ZXing.BarcodeFormat.EAN_8,
            ZXing.BarcodeFormat.UPC_A,
            ZXing.BarcodeFormat.UPC_E,
            ZXing.BarcodeFormat.ITF,
            ZXing.BarcodeFormat.CODABAR,
        };

        // A null argument means no filter. An empty sequence falls through and also ends at the
        // defaults below.
        if (requested is null)
            return defaults;

        var set = new HashSet<ZXing.BarcodeFormat>();
        // Duplicates collapse in the HashSet, so {Code128, Code128, QRCode} yields two formats.
        foreach (var f in requested)
        {
            // Any enum value without an explicit arm maps to PDF_417 rather than being dropped.
            var mapped = f switch
            {
                RALDANOBarcodeFormat.Code128 => ZXing.BarcodeFormat.CODE_128,
                RALDANOBarcodeFormat.Code39 => ZXing.BarcodeFormat.CODE_39,
                RALDANOBarcodeFormat.Code93 => ZXing.BarcodeFormat.CODE_93,
                RALDANOBarcodeFormat.ITF => ZXing.BarcodeFormat.ITF,
                RALDANOBarcodeFormat.EAN13 => ZXing.BarcodeFormat.EAN_13,
                RALDANOBarcodeFormat.EAN8 => ZXing.BarcodeFormat.EAN_8,
                RALDANOBarcodeFormat.UPCA => ZXing.BarcodeFormat.UPC_A,
                RALDANOBarcodeFormat.UPCE => ZXing.BarcodeFormat.UPC_E,
                RALDANOBarcodeFormat.Codabar => ZXing.BarcodeFormat.CODABAR,
                RALDANOBarcodeFormat.QRCode => ZXing.BarcodeFormat.QR_CODE,
                RALDANOBarcodeFormat.DataMatrix => ZXing.BarcodeFormat.DATA_MATRIX,
                RALDANOBarcodeFormat.Aztec => ZXing.BarcodeFormat.AZTEC,
                RALDANOBarcodeFormat.PDF417 => ZXing.BarcodeFormat.PDF_417,
                _ => ZXing.BarcodeFormat.PDF_417,
            };
            set.Add(mapped);
        }

        // Count is zero only when the input sequence was empty, since every element maps to some
        // format.
        return set.Count == 0
            ? defaults
            : set;
    }

    /// <summary>
    /// Returns true when at least one requested format belongs to the given step category.
    /// Unknown categories are always considered requested.
    /// </summary>
    private bool HasRequestedFormat(string category) =>
        category switch
        {
            "PDF417" => _requestedFormats.Contains(ZXing.BarcodeFormat.PDF_417),
            "1D" => Linear1DSet.Any(f => _requestedFormats.Contains(f)),
            "QR" => MaxiMatrixSet.Any(f => _requestedFormats.Contains(f)),
            _ => true,
        };

    /// <summary>
    /// Attempts to decode the given bitmap using the iterative fallback strategy.
    /// Returns the aggregated list of barcode results across all preprocessing variants.
    /// </summary>
    public async Task<List<BarcodeResult>> DecodeFromBitmapAsync(Bitmap bitmap)
    {
        // The OpenCV conversion and all ZXing attempts are synchronous and CPU-bound, so the whole
        // run is moved to the thread pool. The caller's bitmap is read inside the lambda and must
        // stay undisposed until the task completes.
        return await Task.Run(() =>
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // The Mat is disposed when the lambda returns, after DecodeMat has finished with it.
            using var source = bitmap.ToMat();
            sw.Stop();
            // Only the Bitmap-to-Mat conversion is timed here; DecodeMat times its own steps.
            _logger.LogDebug(
                "OpenCV bridge: {ElapsedMs} ms → Mat {W}×{H} ({C}-channel)",
                sw.ElapsedMilliseconds, source.Width, source.Height, source.Channels());

            return DecodeMat(source);
        });
    }

    /// <summary>
    /// Runs the step-by-step decoding strategy on an OpenCV image.
    /// </summary>
    private List<BarcodeResult> DecodeMat(Mat source)
    {
        // Runs across all steps and is reported and stopped in FinaliseResults on whichever return
        // path is taken.
        var total = System.Diagnostics.Stopwatch.StartNew();
        var results = new List<BarcodeResult>();
        // Shared by every MergeResults call in this run, so a code read by several variants or
        // steps is kept once, from the earliest variant.
        var seen = new HashSet<string>();
        // Resets the per-call counter so the logged attempt totals cover this image only.
        _attemptIndex = 0;
        // Reused by every step through Restart, so each LogStage reports only its own step's time.
        var sw = new System.Diagnostics.Stopwatch();
        _logger.LogDebug(
            "DecodeBarcode input: Mat {W}×{H} ({C}-channel)",
            source.Width, source.Height, source.Channels());

        // ------------------------------------------------------------
        // Step 1: raw image first (fastest path)
        // ------------------------------------------------------------
        sw.Restart();
        // The unmodified page is tried once before any preprocessing cost is paid.
        var rawResults = DecodeVariant(source, "Raw");
        MergeResults(results, rawResults, seen);
        LogStage(1, "Raw", sw.ElapsedMilliseconds, 1, 1, results.Count);
        // Each ShouldStop check comes after the step's merge, so stop-after-first returns
        // everything the finishing step found, not just one result.
        if (ShouldStop(results)) return FinaliseResults(results, total);

        // ------------------------------------------------------------
        // Step 2: enhanced general-purpose variants
        // ------------------------------------------------------------
        if (results.Count == 0)
        {
            sw.Restart();
            // Steps 2 and 3 run only while results is still empty, whether or not stopAfterFirst
            // is set.
            var enhanced = _preprocessor.PreprocessForBarcodeDetection(
                source, BarcodeType.General);
            int idx = 0;
            foreach (var m in enhanced)
            {
                // Each variant Mat is disposed right after its decode.
                using (m)
                {
                    // idx++ is a post-increment: labels run Enhanced-0, Enhanced-1 and so on, and
                    // after the loop idx equals the number of variants tried.
                    var found = DecodeVariant(m, $"Enhanced-{idx++}");
                    MergeResults(results, found, seen);
                }
            }
            sw.Stop();
            // Tried and available are equal here because this loop never breaks early.
            LogStage(2, "Enhanced", sw.ElapsedMilliseconds, idx,
                enhanced.Count, results.Count);
        }
        else
        {
            LogStageSkipped(2, "Enhanced", "earlier step already produced results");
        }
        if (ShouldStop(results)) return FinaliseResults(results, total);

        // ------------------------------------------------------------
        // Step 3: deskewed variants – only when nothing has been found yet
        // ------------------------------------------------------------
        if (results.Count == 0)
        {
            sw.Restart();
            // Step 3 is the only step that uses the deskewer; each rotated copy is decoded as is
            // and then again after binarisation.
            var deskewed = _deskewer.GenerateDeskewedVariants(source);
            int idx = 0;
            foreach (var m in deskewed)
            {
                using (m)
                {
                    var found = DecodeVariant(m, $"Deskew-{idx++}");
                    MergeResults(results, found, seen);

                    using var clGray = m.Channels() == 1 ? m.Clone() : new Mat();
                    if (m.Channels() > 1)
                        Cv2.CvtColor(m, clGray, ColorConversionCodes.BGR2GRAY);
                    using var adaptiveBin = new Mat();
                    // The local threshold is the Gaussian-weighted mean of a 21×21 neighbourhood
                    // minus 2; pixels above it become 255 and the rest 0, which evens out uneven
                    // lighting. OpenCV requires the block size to be odd.
                    Cv2.AdaptiveThreshold(
                        m.Channels() == 1 ? m : clGray, adaptiveBin, 255,
                        AdaptiveThresholdTypes.GaussianC, ThresholdTypes.Binary, 21, 2);
                    var binFound = DecodeVariant(adaptiveBin, $"Deskew-Bin-{idx}");
                    // Merged into the same seen set, so a code already read from the unbinarised
                    // copy is not added twice.
                    MergeResults(results, binFound, seen);
                }
            }
            sw.Stop();
            LogStage(3, "Deskew", sw.ElapsedMilliseconds, idx,
                deskewed.Count, results.Count);
        }
        else
        {
            LogStageSkipped(3, "Deskew", "earlier step already produced results");
        }
        if (ShouldStop(results)) return FinaliseResults(results, total);

        // ------------------------------------------------------------
        // Step 4: PDF417-optimised variants (computed only when requested)
        // ------------------------------------------------------------
        if (!HasRequestedFormat("PDF417"))
        {
            LogStageSkipped(4, "PDF417", "PDF_417 not in requested set");
        }
        else if (!AlreadyContainsFormat(results, "PDF417"))
        {
            // Steps 4 to 6 run even when earlier steps found other formats. Each is skipped only
            // if its format group was not requested or is already present in results.
            sw.Restart();
            // Records the count at step start so the loop can stop at the first variant that adds
            // any new result.
            var before = results.Count;
            var pdf417Variants = _preprocessor.PreprocessForBarcodeDetection(
                source, BarcodeType.PDF417);
            int idx = 0;
            foreach (var m in pdf417Variants)
            {
                using (m)
                {
                    var found = DecodeVariant(m, $"PDF417-Opt-{idx++}");
                    MergeResults(results, found, seen);
                    // Example: with five PDF417 variants and the first new hit on the third, the
                    // loop breaks with idx 3 and logs 3/5 tried. A new result of any format
                    // triggers the break, not only PDF417.
                    if (results.Count > before) break;
                }
            }
            // Variants after an early break were never decoded; Dispose is harmless on the others.
            foreach (var m in pdf417Variants) m.Dispose();
            sw.Stop();
            LogStage(4, "PDF417", sw.ElapsedMilliseconds, idx,
                pdf417Variants.Count, results.Count);
        }
        else
        {
            LogStageSkipped(4, "PDF417", "format already decoded");
        }
        if (ShouldStop(results)) return FinaliseResults(results, total);

        // ------------------------------------------------------------
        // Step 5: 1D-optimised variants
        // ------------------------------------------------------------
        if (!HasRequestedFormat("1D"))
        {
            LogStageSkipped(5, "1D", "no 1D format requested");
        }
        else if (!AlreadyContainsFormat(results, "1D"))
        {
            sw.Restart();
            var before = results.Count;
            var oneDVariants = _preprocessor.PreprocessForBarcodeDetection(
                source, BarcodeType.Linear1D);
            int idx = 0;
            foreach (var m in oneDVariants)
            {
                using (m)
                {
                    var found = DecodeVariant(m, $"1D-Opt-{idx++}");
                    MergeResults(results, found, seen);
                    // Same early exit as step 4: the first variant that adds any new result ends
                    // the loop.
                    if (results.Count > before) break;
                }
            }
            // Variants after an early break were never decoded; Dispose is harmless on the others.
            foreach (var m in oneDVariants) m.Dispose();
            sw.Stop();
            LogStage(5, "1D", sw.ElapsedMilliseconds, idx,
                oneDVariants.Count, results.Count);
        }
        else
        {
            LogStageSkipped(5, "1D", "1D format already decoded");
        }
        if (ShouldStop(results)) return FinaliseResults(results, total);

        // ------------------------------------------------------------
        // Step 6: QR-specific variants
        // ------------------------------------------------------------
        if (!HasRequestedFormat("QR"))
        {
            LogStageSkipped(6, "QR", "QR-CODE not in requested set");
        }
        else if (!AlreadyContainsFormat(results, "QR"))
        {
            sw.Restart();
            var before = results.Count;
            var qrVariants = _preprocessor.PreprocessForBarcodeDetection(
                source, BarcodeType.QRCode);
            int idx = 0;
            foreach (var m in qrVariants)
            {
                using (m)
                {
                    var found = DecodeVariant(m, $"QR-Opt-{idx++}");
                    MergeResults(results, found, seen);
                    // Same early exit as steps 4 and 5.
                    if (results.Count > before) break;
                }
            }
            // Variants after an early break were never decoded; Dispose is harmless on the others.
            foreach (var m in qrVariants) m.Dispose();
            sw.Stop();
            LogStage(6, "QR", sw.ElapsedMilliseconds, idx,
                qrVariants.Count, results.Count);
        }
        else
        {
            LogStageSkipped(6, "QR", "QR format already decoded");
        }
        // Step 6 is last, so it returns without a ShouldStop check.
        return FinaliseResults(results, total);
    }

    /// <summary>
    /// Returns true when stop-after-first is configured and at least one result exists.
    /// </summary>
    private bool ShouldStop(List<BarcodeResult> accumulated) =>
        _stopAfterFirst && accumulated.Count > 0;

    /// <summary>
    /// Logs the overall outcome, stops the overall stopwatch and returns the results.
    /// </summary>
    private List<BarcodeResult> FinaliseResults(
        List<BarcodeResult> results,
        System.Diagnostics.Stopwatch sw)
    {
        // Logged before the stopwatch stops, so the elapsed value covers the full call including
        // the step that just ran.
        _logger.LogInformation("DecodeResult: {AttemptMs}ms total elapsed, {Attempts} preprocessing attempts executed, {Found} candidate(s) collected",
            sw.ElapsedMilliseconds, _attemptIndex, results.Count);
        sw.Stop();
        return results;
    }

    /// <summary>
    /// Decodes a single preprocessed variant via ZXing.Net and returns its results,
    /// each tagged with the variant name as PreprocessingMethod.
    /// </summary>
    private List<BarcodeResult> DecodeVariant(Mat variant, string variantName)
    {
        var newResults = new List<BarcodeResult>();
        try
        {
            // A null bitmap means the Mat was empty or conversion failed. The method then returns
            // early and does not count an attempt.
            using var bitmap = MatToBitmap(variant);
            if (bitmap is null) return newResults;
            _attemptIndex++;
            // A null return is treated as no codes found.
            var zxingResults = _reader.DecodeMultiple(bitmap);

            if (zxingResults is not null)
            {
                foreach (var zxRes in zxingResults)
                {
                    // Entries without text are dropped here, before validation in MergeResults.
                    if (zxRes is null || string.IsNullOrEmpty(zxRes.Text))
                        continue;

                    System.Drawing.PointF[]? points = null;
                    if (zxRes.ResultPoints is not null && zxRes.ResultPoints.Length > 0)
                    {
                        // Null points are filtered out, so the array can be shorter than
                        // ResultPoints or even empty; points stays null when ZXing gave none.
                        points = zxRes.ResultPoints
                            .Where(p => p is not null)
                            .Select(p => new PointF(p!.X, p!.Y))
                            .ToArray();
                    }

                    // PreprocessingMethod records the variant label, such as "Raw" or "Deskew-2",
                    // so logs and callers can see which variant read the code.
                    newResults.Add(new BarcodeResult
                    {
                        Text = zxRes.Text,
                        Format = zxRes.BarcodeFormat,
                        RawBytes = zxRes.RawBytes,
                        Metadata = zxRes.ResultMetadata,
                        PreprocessingMethod = variantName,
                        ResultPoints = points
                    });
                }
            }
        }
        catch
        {
            // ZXing can throw on malformed input; treat as no result for this variant
        }
        // Any exception ends decoding of this variant, but entries already added before it are
        // still returned.
        return newResults;
    }

    /// <summary>
    /// Validates the candidates, copies their confidence and adds those not seen
    /// before (by format and text) to the accumulated results.
    /// </summary>
    private void MergeResults(
        List<BarcodeResult> results,
        List<BarcodeResult> candidates,
        HashSet<string> seenTexts)
    {
        foreach (var candidate in candidates)
        {
            // Validation runs before the duplicate check, so an invalid read never enters
            // seenTexts and a later valid read of the same text can still be added.
            var validation = BarcodeValidator.Validate(candidate);
            if (!validation.IsValid)
                continue;

            // Confidence is written onto the candidate even when it then turns out to be a
            // duplicate and is discarded.
            candidate.Confidence = validation.Confidence;

            // The key combines format and text: "QR_CODE|ABC" and "CODE_128|ABC" are both kept,
            // but a second "QR_CODE|ABC" is not.
            var key = $"{candidate.Format}|{candidate.Text}";
            if (seenTexts.Contains(key))
                continue;

            // Results are appended in order of discovery, so the list follows step and variant
            // priority.
            results.Add(candidate);
            seenTexts.Add(key);
        }
    }

    // ------------------------------------------------------------
    // Per-attempt timing + format-coverage logging (observability)
    // ------------------------------------------------------------
    private void LogStage(int stepNumber, string stepName, long elapsedMs,
        int variantsTried, int variantsAvailable, int totalResults)
    {
        // {Step:D2} pads the number, so step 4 logs as "04". Attempts is the running total across
        // steps, not this step's own count.
        _logger.LogDebug(
            "DecodeBarcode step {Step:D2} {StepName}: {Elapsed} ms, tried {Tried}/{Available} variants, {Attempts} attempts so far, total now {Total}",
            stepNumber, stepName, elapsedMs, variantsTried, variantsAvailable,
            _attemptIndex, totalResults);
    }

    private void LogStageSkipped(int stepNumber, string stepName, string reason)
    {
        _logger.LogDebug(
            "DecodeBarcode step {Step:D2} {StepName}: SKIPPED ({Reason})",
            stepNumber, stepName, reason);
    }

    /// <summary>
    /// Returns true when the accumulated results already include at least one entry
    /// whose ZXing BarcodeFormat belongs to the given step category.
    /// </summary>
    private static bool AlreadyContainsFormat(
        List<BarcodeResult> accumulated, string category)
    {
        // Linear scan that returns on the first entry whose format falls in the category. An
        // unknown category matches no case and always yields false.
        foreach (var r in accumulated)
        {
            switch (category)
            {
                case "PDF417":
                    if (r.Format == ZXing.BarcodeFormat.PDF_417)
                        return true;
                    break;
                case "1D":
                    if (r.Format is ZXing.BarcodeFormat.CODABAR
                        or ZXing.BarcodeFormat.CODE_39
                        or ZXing.BarcodeFormat.CODE_93
                        or ZXing.BarcodeFormat.CODE_128
                        or ZXing.BarcodeFormat.EAN_8
                        or ZXing.BarcodeFormat.EAN_13
                        or ZXing.BarcodeFormat.ITF
                        or ZXing.BarcodeFormat.UPC_A
                        or ZXing.BarcodeFormat.UPC_E)
                        return true;
                    break;
                case "QR":
                    if (r.Format is ZXing.BarcodeFormat.AZTEC
                        or ZXing.BarcodeFormat.DATA_MATRIX
                        or ZXing.BarcodeFormat.QR_CODE)
                        return true;
                    break;
            }
        }
        return false;
    }

    /// <summary>
    /// Conversion of OpenCV Mat back to System.Drawing.Bitmap for ZXing consumption.
    /// Single-channel images are expanded to BGR first.
    /// </summary>
    private Bitmap? MatToBitmap(Mat mat)
    {
        try
        {
            // Empty Mats yield null, so DecodeVariant skips them without counting an attempt.
            if (mat.Empty()) return null;
            Mat working = mat;
            bool tempCreated = false;
            // Single-channel (grey or binary) Mats are expanded to three-channel BGR before
            // ToBitmap. The temporary copy is disposed once the bitmap exists.
            if (mat.Channels() == 1)
            {
                working = new Mat();
                Cv2.CvtColor(mat, working, ColorConversionCodes.GRAY2BGR);
                tempCreated = true;
            }
            var bitmap = working.ToBitmap();
            if (tempCreated) working.Dispose();
            return bitmap;
        }
        catch
        {
            // Any conversion failure becomes null, which DecodeVariant treats as no result.
            return null;
        }
    }

    /// <summary>
    /// Disposes the underlying image preprocessor which owns native OpenCvSharp resources.
    /// </summary>
    public void Dispose()
    {
        // The flag makes repeated Dispose calls no-ops.
        if (!_disposed)
        {
            _disposed = true;
            GC.SuppressFinalize(this);
            _preprocessor.Dispose();
        }
    }
}
