/*
 * The scanner service over DTWAIN: lists and opens sources, answers capability and status
 * queries, and scans. Each page fed goes through the page step: barcodes and OCR text when asked
 * for and licensed, the evaluation watermark when the watermark feature is not licensed, then
 * encoding in the requested format (and, in file transfer mode, a spool file).
 */
using System.Diagnostics;
using System.Drawing.Imaging;
using Dynarithmic;
using RALDANO.ScannerBridge.Contracts.DTOs;
using RALDANO.ScannerBridge.Contracts.Enums;
using RALDANO.ScannerBridge.Desktop.Interfaces;
using Microsoft.Extensions.Logging;

namespace RALDANO.ScannerBridge.Desktop.Services;

/// <summary>
/// Holds one DTWAIN source handle in _source: OpenSourceAsync replaces it, CloseSourceAsync and
/// Dispose clear it, and the status, paper and online queries read it. ScanAsync needs an open
/// source. It runs on a worker thread and pulls pages one at a time until the source returns no
/// page, MaxPages is reached or CancelScanAsync sets the cancel flag. Each page goes to
/// ProcessPage. Progress, completion and failure go out through the three events, each tagged with
/// an id made for that scan. The two volatile flags let callers on other threads see the scan
/// thread's state, and let it see theirs.
/// </summary>
public class RALDANOTwainService : IASWCNTwainService
{
    private readonly ILogger<RALDANOTwainService> _logger;
    /// <summary>
    /// A value of 0 means no source is open; every failed open and every close puts it back to 0.
    /// </summary>
    private nint _source;
    /// <summary>
    /// CancelScanAsync sets this from another thread and the scan loop reads it. Volatile makes the
    /// loop see the new value at its next check.
    /// </summary>
    private volatile bool _cancelRequested;
    /// <summary>
    /// Set only while ScanAsync's body runs. GetStatusAsync reads it from other threads to report
    /// "scanning" and busy.
    /// </summary>
    private volatile bool _isScanning;

    public bool IsInitialized { get; private set; }
    /// <summary>
    /// The handle is tested first, so DTWAIN is never asked about handle 0.
    /// </summary>
    public bool IsSourceOpen => _source != 0 && TwainAPI.DTWAIN_IsSourceOpen(_source);
    public string? CurrentSourceName { get; private set; }
    /// <summary>
    /// Set when initialisation fails, when an open fails and when a scan throws. Only a successful
    /// open clears it.
    /// </summary>
    public string LastError { get; private set; } = string.Empty;

    public event EventHandler<RALDANOScanProgressEventArgs>? ScanProgress;
    public event EventHandler<RALDANOScanCompletedEventArgs>? ScanCompleted;
    public event EventHandler<RALDANOScanErrorEventArgs>? ScanError;

    public RALDANOTwainService(ILogger<RALDANOTwainService> logger)
    {
        _logger = logger;
    }

    public Task InitializeAsync(IntPtr windowHandle)
    {
        IsInitialized = TwainAPI.DTWAIN_SysInitialize() != 0;
        if (!IsInitialized)
            LastError = "TWAIN could not be initialized";
        return Task.CompletedTask;
    }

    /// <summary>
    /// The name is used as both Id and Name. The ready and online flags are constants here; the
    /// device is not queried.
    /// </summary>
    public Task<List<RALDANOScannerInfo>> GetSourcesAsync() =>
        Task.FromResult(TwainAPI.DTWAIN_EnumSourceNames().Select(name => new RALDANOScannerInfo
        {
            Id = name,
            Name = name,
            IsOnline = true,
            IsTwainReady = true,
            IsAdfReady = true
        }).ToList());

    public Task RefreshScannersAsync() => Task.CompletedTask;

    /// <summary>
    /// Returns the same fixed lists for any source name without asking the device; the colour modes
    /// are the enum names as strings.
    /// </summary>
    public Task<RALDANOScannerCapabilities> GetCapabilitiesAsync(string sourceName) =>
        Task.FromResult(new RALDANOScannerCapabilities
        {
            Name = sourceName,
            SupportedColorModes = new List<string> { nameof(RALDANOColorMode.Color), nameof(RALDANOColorMode.Grayscale), nameof(RALDANOColorMode.Bitonal) },
            SupportedResolutions = new List<int> { 150, 200, 300, 600 },
            SupportsFeeder = true
        });

    public Task<bool> OpenSourceAsync(string sourceName)
    {
        // Asking for the source that is already open returns true without closing and reopening
        // it.
        if (IsSourceOpen && CurrentSourceName == sourceName)
            return Task.FromResult(true);

        // Only one handle is held at a time, so a different source closes the current one first.
        // If the new open then fails, nothing is left open.
        if (IsSourceOpen)
            TwainAPI.DTWAIN_CloseSource(_source);

        _source = TwainAPI.DTWAIN_SelectSourceByName(sourceName);
        // A failed select and a failed open both end in the same closed state and the same "not
        // found" message.
        if (_source == 0 || !TwainAPI.DTWAIN_OpenSource(_source))
        {
            _source = 0;
            CurrentSourceName = null;
            LastError = $"Source not found: {sourceName}";
            return Task.FromResult(false);
        }

        CurrentSourceName = sourceName;
        LastError = string.Empty;
        return Task.FromResult(true);
    }

    /// <summary>
    /// With nothing open, this only clears the name and handle.
    /// </summary>
    public Task CloseSourceAsync()
    {
        if (_source != 0)
            TwainAPI.DTWAIN_CloseSource(_source);
        _source = 0;
        CurrentSourceName = null;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Scans every page fed, up to MaxPages when it is set; the licence flags come from
    /// LicenseHelper.
    /// </summary>
    public Task<List<RALDANOScannedImage>> ScanAsync(RALDANOScanParameters parameters) => Task.Run(() =>
    {
        // The open-source check runs before the try. A closed source therefore throws to the
        // caller without raising ScanError or setting _isScanning.
        var requestId = Guid.NewGuid().ToString("N");
        if (!IsSourceOpen)
            throw new InvalidOperationException("No source is open");

        var stopwatch = Stopwatch.StartNew();
        var images = new List<RALDANOScannedImage>();
        // Each scan gets its own spool folder under the temp path, named by its request id.
        // ProcessPage creates it only when a page is spooled.
        var spoolDirectory = Path.Combine(Path.GetTempPath(), "RALDANO_Spool", requestId);
        _cancelRequested = false;
        _isScanning = true;
        try
        {
            // The licence flags are read once per scan, so every page of one scan is treated
            // alike.
            bool barcodeLicensed = LicenseHelper.BarcodeActiveLicenceStatus;
            bool ocrLicensed = LicenseHelper.OcrActiveLicenceStatus;
            bool watermarkLicensed = LicenseHelper.WatermarkActiveLicenceStatus;

            // A MaxPages of 0 or less means no page limit. With MaxPages 3, the loop stops once
            // the third page has been added. Cancellation is checked only here, so the page in
            // progress is always finished.
            while (!_cancelRequested && (parameters.MaxPages <= 0 || images.Count < parameters.MaxPages))
            {
                // The page is disposed at the end of each pass, after ProcessPage has finished
                // with it. A null page ends the loop.
                using var page = TwainAPI.DTWAIN_AcquireNextPage(_source);
                if (page == null)
                    break;

                var image = ProcessPage(page, parameters, images.Count + 1, barcodeLicensed, ocrLicensed, watermarkLicensed, spoolDirectory);
                images.Add(image);
                // Progress is the percentage of MaxPages, for example page 3 of 4 gives 75. With
                // no limit it stays 0.
                ScanProgress?.Invoke(this, new RALDANOScanProgressEventArgs
                {
                    RequestId = requestId,
                    Status = RALDANOScanStatus.Scanning,
                    Message = $"Page {image.PageNumber}",
                    Progress = parameters.MaxPages > 0 ? image.PageNumber * 100 / parameters.MaxPages : 0
                });
            }

            // Also raised after a cancel, carrying only the pages scanned so far.
            ScanCompleted?.Invoke(this, new RALDANOScanCompletedEventArgs
            {
                RequestId = requestId,
                Images = images,
                TotalPages = images.Count,
                ElapsedTime = stopwatch.Elapsed
            });
            return images;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            ScanError?.Invoke(this, new RALDANOScanErrorEventArgs { RequestId = requestId, ErrorCode = "SCAN_FAILED", ErrorMessage = ex.Message, Exception = ex });
            // Rethrowing faults the returned Task after ScanError has fired. The finally below
            // resets _isScanning on both paths.
            throw;
        }
        finally
        {
            _isScanning = false;
        }
    });

    /// <summary>
    /// The page step: reads barcodes and OCR text from the clean page when asked for and licensed,
    /// watermarks it when the watermark feature is not licensed, and encodes it.
    /// </summary>
    internal RALDANOScannedImage ProcessPage(Bitmap page, RALDANOScanParameters parameters, int pageNumber,
        bool barcodeLicensed, bool ocrLicensed, bool watermarkLicensed, string spoolDirectory)
    {
        // Resolution rounds the horizontal DPI, so 299.7 becomes 300.
        var image = new RALDANOScannedImage
        {
            PageNumber = pageNumber,
            Format = parameters.ImageFormat,
            ColorMode = parameters.ColorMode,
            Resolution = (int)Math.Round(page.HorizontalResolution),
            Width = page.Width,
            Height = page.Height
        };

        // Barcodes and OCR read the page before any watermark is drawn. Each needs both the
        // request's switch and its licence.
        if (parameters.BarcodeReadingEnabled && barcodeLicensed)
            image.Barcodes = RALDANOBarcodeService.ReadBarcodes(page, parameters.BarcodeFilterLevel, _logger,
                parameters.BarcodeFormats, parameters.BarcodeStopAfterFirst);

        if (parameters.OCREnabled && ocrLicensed)
            image.OcrText = TesseractOcrService.ReadText(page);

        // When the watermark is licensed, the page itself is encoded. Otherwise LicenseHelper
        // supplies the watermarked bitmap.
        var output = watermarkLicensed ? page : LicenseHelper.ApplyEvaluationWatermark(page, watermarkLicensed);
        try
        {
            // Pdf, or any other value, throws here. The exception leaves ScanAsync through its
            // catch, so the scan stops at that page.
            var (format, mimeType, extension) = parameters.ImageFormat switch
            {
                RALDANOImageFormat.Jpeg => (ImageFormat.Jpeg, "image/jpeg", ".jpg"),
                RALDANOImageFormat.Png => (ImageFormat.Png, "image/png", ".png"),
                RALDANOImageFormat.Tiff => (ImageFormat.Tiff, "image/tiff", ".tif"),
                RALDANOImageFormat.Bmp => (ImageFormat.Bmp, "image/bmp", ".bmp"),
                _ => throw new NotSupportedException($"Pages are not encoded as {parameters.ImageFormat}")
            };

            using var stream = new MemoryStream();
            if (format.Equals(ImageFormat.Jpeg))
            {
                // First throws if no JPEG encoder is installed. JpegQuality is passed as the
                // encoder's quality, 90 by default.
                var codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                using var quality = new EncoderParameters(1);
                quality.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)parameters.JpegQuality);
                output.Save(stream, codec, quality);
            }
            else
            {
                output.Save(stream, format);
            }

            // One byte array feeds the Base64 data, the size and the spool file, so all three
            // describe the same encoding.
            var bytes = stream.ToArray();
            image.MimeType = mimeType;
            image.FileSizeBytes = bytes.Length;
            image.Base64Data = Convert.ToBase64String(bytes);

            // Base64Data is filled in every transfer mode. File mode also writes the page to disk,
            // for example page 2 as JPEG becomes page_2.jpg.
            if (parameters.TransferMode == RALDANOTransferMode.File)
            {
                Directory.CreateDirectory(spoolDirectory);
                image.SpooledFilePath = Path.Combine(spoolDirectory, $"page_{pageNumber}{extension}");
                File.WriteAllBytes(image.SpooledFilePath, bytes);
            }
        }
        finally
        {
            // Only a bitmap made by the watermark step is disposed here. The page belongs to the
            // scan loop, which disposes it.
            if (!ReferenceEquals(output, page))
                output.Dispose();
        }

        return image;
    }

    /// <summary>
    /// Online and paper state ask the device only when a source is open. State ranks scanning above
    /// open, and open above closed.
    /// </summary>
    public Task<RALDANOScannerStatus> GetStatusAsync() =>
        Task.FromResult(new RALDANOScannerStatus
        {
            Success = true,
            IsSourceOpen = IsSourceOpen,
            CurrentSourceName = CurrentSourceName,
            IsOnline = IsSourceOpen && TwainAPI.DTWAIN_IsDeviceOnLine(_source),
            IsPaperLoaded = IsSourceOpen && TwainAPI.DTWAIN_IsFeederLoaded(_source),
            IsScanning = _isScanning,
            IsBusy = _isScanning,
            State = _isScanning ? "scanning" : IsSourceOpen ? "open" : "closed"
        });

    public Task<bool> IsPaperLoadedAsync() => Task.FromResult(IsSourceOpen && TwainAPI.DTWAIN_IsFeederLoaded(_source));

    public Task<bool> IsScannerOnlineAsync() => Task.FromResult(IsSourceOpen && TwainAPI.DTWAIN_IsDeviceOnLine(_source));

    /// <summary>Stops feeding after the page being scanned.</summary>
    public Task CancelScanAsync()
    {
        _cancelRequested = true;
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        CloseSourceAsync();
    }
}
