/*
 * Runs a background polling loop that watches the TWAIN service for loaded paper, scans with the
 * parameters given to Enable, and queues the resulting images for a caller to collect. Enable
 * starts the loop on the thread pool with a fresh cancellation source. DisableAsync cancels the
 * loop, waits for it to finish, then drains the queue and deletes the spooled files' directories.
 * The loop and the public methods share the image queue, the flags and a last-activity timestamp,
 * which only Enable and DequeueImages refresh, so scans alone never keep the service alive.
 */
using System.Collections.Concurrent;
using RALDANO.ScannerBridge.Contracts.DTOs;
using RALDANO.ScannerBridge.Desktop.Interfaces;
using Microsoft.Extensions.Logging;

namespace RALDANO.ScannerBridge.Desktop.Services;

public class RALDANOAutoScanService
{
    private readonly IASWCNTwainService _twainService;
    private readonly ILogger<RALDANOAutoScanService> _logger;
    /// <summary>
    /// A concurrent queue because the monitor loop enqueues on a thread-pool thread while callers
    /// drain it from other threads.
    /// </summary>
    private readonly ConcurrentQueue<RALDANOScannedImage> _imageQueue = new();
    private CancellationTokenSource _cts;
    private Task _monitorTask;
    private readonly static TimeSpan IdleTimeout = TimeSpan.FromMinutes(5);

    private RALDANOScanParameters _parameters;
    /// <summary>
    /// Volatile so that reads on one thread see writes from another without locking.
    /// </summary>
    private volatile bool _isScanning;
    private volatile bool _isEnabled;
    private int _scanCount;
    /// <summary>
    /// UTC ticks are kept in a long so Interlocked can read and write the timestamp atomically.
    /// </summary>
    private long _lastActivityTicks;

    public bool IsEnabled => this._isEnabled;
    public bool IsScanning => this._isScanning;
    public bool HasImages => !_imageQueue.IsEmpty;

    public event EventHandler<AutoScanImagesReadyEventArgs> ImagesReady;

    public RALDANOAutoScanService(IASWCNTwainService twainService, ILogger<RALDANOAutoScanService> logger)
    {
        _twainService = twainService;
        _logger = logger;
    }

    public void Enable(RALDANOScanParameters parameters)
    {
        _parameters = parameters;
        // The parameters are replaced before this check, so calling Enable on a running loop still
        // changes the settings used for its next scan.
        if (this._isEnabled && _monitorTask != null && !_monitorTask.IsCompleted)
        {
            _logger.LogWarning("Auto-scan already running");
            return;
        }
        this._scanCount = 0;
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        _logger.LogInformation("Auto-scan enabled: res={Res}, color={Color}, barcode={Bar}, ocr={Ocr}",
            parameters.Resolution, parameters.ColorMode, parameters.BarcodeReadingEnabled, parameters.OCREnabled);
        this._isEnabled = true;
        // Without this, the first idle check would measure from tick zero and disable the service
        // on its first poll.
        this.TouchActivity();
        // RunMonitorLoop reads _cts.Token when it starts, which is why _cts is replaced first.
        _monitorTask = Task.Run(RunMonitorLoop);
    }

    public async Task DisableAsync()
    {
        if (this._isEnabled)
        {
            this._isEnabled = false;
            _cts?.Cancel();
            if (_monitorTask != null)
            {
                // ScanAsync is not given the token, so this await also waits out a scan in
                // progress; the queue is drained only after that scan has enqueued its images.
                try { await _monitorTask; }
                catch (OperationCanceledException) { }
            }
            _cts?.Dispose(); _cts = null;
            _monitorTask = null;
            var images = this.DrainQueue();
            this.DeleteSpooledImages(images);
            _logger.LogInformation("Auto-scan disabled after {N} scans, discarded {Count} images", _scanCount, images.Count);
        }
    }

    public List<RALDANOScannedImage> DequeueImages()
    {
        // Collecting images counts as activity and restarts the idle clock.
        this.TouchActivity();
        var images = this.DrainQueue();
        return images;
    }

    private void TouchActivity() => Interlocked.Exchange(ref this._lastActivityTicks, DateTime.UtcNow.Ticks);

    private TimeSpan GetIdleTime()
    {
        // For example, a touch at 10:00:00 checked at 10:05:01 gives 5:01, which exceeds the
        // timeout.
        return DateTime.UtcNow - new DateTime(Interlocked.Read(ref this._lastActivityTicks), DateTimeKind.Utc);
    }

    private void DisableDueToIdle()
    {
        this._isEnabled = false;
        var images = this.DrainQueue();
        this.DeleteSpooledImages(images);
        _logger.LogWarning("Auto-scan idle for {Minutes} minutes, disabled after {N} scans, discarded {Count} images",
            IdleTimeout.TotalMinutes, _scanCount, images.Count);
    }

    /// <summary>
    /// Dequeues until the queue reports empty; images enqueued during the drain may land in this
    /// list or in the next one.
    /// </summary>
    private List<RALDANOScannedImage> DrainQueue()
    {
        var images = new List<RALDANOScannedImage>();
        while (_imageQueue.TryDequeue(out var image))
        {
            images.Add(image);
        }
        return images;
    }

    private Task RunMonitorLoop() => MonitorLoopAsync(_cts.Token);

    private async Task MonitorLoopAsync(CancellationToken cancellationToken)
    {
        _logger.LogDebug("Monitor loop started");
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // Polls every half second; a cancellation during the delay throws and ends the
                // loop through the catch below.
                await Task.Delay(500, cancellationToken);
                if (this._isScanning) continue;
                // Idleness is checked before the source is checked, so a source that never opens
                // still times out.
                if (this.GetIdleTime() > IdleTimeout) { DisableDueToIdle(); break; }

                if (!_twainService.IsSourceOpen)
                {
                    _logger.LogDebug("Source not open yet");
                    continue;
                }

                if (!await _twainService.IsPaperLoadedAsync())
                {
                    continue;
                }

                _logger.LogDebug("Paper detected! Waiting for stability...");
                // A second check after 100 ms confirms the paper has stayed put before scanning.
                await Task.Delay(100, cancellationToken);
                if (!await _twainService.IsPaperLoadedAsync())
                {
                    _logger.LogDebug("Paper removed before scan");
                    continue;
                }

                _logger.LogInformation("Auto-scan trigger #{N}", _scanCount + 1);
                await TriggerScanAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // After an unexpected error the loop waits a full second before the next poll; a
                // cancellation during that wait also ends it.
                _logger.LogError(ex, "Monitor loop error");
                try { await Task.Delay(1000, cancellationToken); }
                catch (OperationCanceledException) { break; }
            }
        }
        _logger.LogDebug("Monitor loop ended");
    }

    private async Task TriggerScanAsync(CancellationToken cancellationToken)
    {
        // _parameters is set only by Enable, so without it no scan is attempted.
        if (this._parameters == null) return;
        try
        {
            this._isScanning = true;
            try
            {
                List<RALDANOScannedImage> images = await this._twainService.ScanAsync(this._parameters);
                // The count rises only when a scan succeeds; a failure is logged and polling
                // resumes, so paper that is still loaded triggers another scan.
                this._scanCount++;
                foreach (var image in images)
                {
                    _imageQueue.Enqueue(image);
                }
                _logger.LogInformation("Auto-scan #{N} captured {Count} images, notifying subscribers", _scanCount, images.Count);
                // Handlers run on the loop thread after the images are queued, so DequeueImages
                // called from a handler finds them; an exception thrown by a handler is logged as
                // a failed scan.
                this.ImagesReady?.Invoke(this, new AutoScanImagesReadyEventArgs { ImageCount = images.Count, ScanNumber = this._scanCount });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Auto-scan failed");
            }
        }
        finally
        {
            this._isScanning = false;
        }
    }

    private void DeleteSpooledImages(List<RALDANOScannedImage> images)
    {
        // Each directory is deleted once, with case ignored, so two images in one folder cause a
        // single delete; images without a path are skipped.
        var directories = images.Select(img => img.SpooledFilePath).Where(p => !string.IsNullOrEmpty(p))
            .Select(p => Path.GetDirectoryName(p)).Where(d => !string.IsNullOrEmpty(d)).Distinct(StringComparer.OrdinalIgnoreCase);
        foreach (var dir in directories)
        {
            try
            {
                // The recursive delete removes everything in the directory; a failure is logged
                // and the remaining directories are still attempted.
                Directory.Delete(dir, true);
                _logger.LogDebug("Deleted spooled image dir: {Path}", dir);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to delete spooled image dir: {Path}", dir);
            }
        }
    }
}
