/*
 * Turns each incoming scanner command into one response object by switching on its command type
 * and handing the work to the TWAIN service, the auto-scan service or the licence helper.
 * ProcessCommandAsync is the single public entry point: it times the call, routes it to one
 * private handler, stamps the elapsed time and logs the outcome. Every handler copies the
 * command's RequestId into its response so the caller can pair answers with requests. Failures
 * come back as responses rather than exceptions: handlers return CreateErrorResponse for known
 * problems, and anything thrown is caught at the top and turned into a CANCELLED or
 * PROCESSING_ERROR response.
 */
using RALDANO.ScannerBridge.Contracts.DTOs;
using RALDANO.ScannerBridge.Contracts.Enums;
using RALDANO.ScannerBridge.Desktop.Forms;
using RALDANO.ScannerBridge.Desktop.ImagePreprocessing;
using RALDANO.ScannerBridge.Desktop.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace RALDANO.ScannerBridge.Desktop.Services
{
    /// <summary>
    /// Command Processor - dispatches incoming RALDANO commands to the appropriate service.
    /// Handles command routing, logging, error handling, and result serialization.
    /// </summary>
    public class RALDANOCommandProcessor : IASWCNCommandProcessor
    {
        /// <summary>
        /// Used for one start line and one finish line per command, plus a warning on cancellation
        /// and an error with the exception on failure.
        /// </summary>
        private readonly ILogger<RALDANOCommandProcessor> _logger;
        /// <summary>
        /// Shared scanner service whose open-source state decides whether scan and auto-scan
        /// commands may run; this class only reads IsSourceOpen and never tracks sources itself.
        /// </summary>
        private readonly IASWCNTwainService _twainService;
        /// <summary>
        /// Holds the automatic feed mode: its enabled and scanning flags are reported back, and its
        /// queued images are handed out by AutoScanGetImages.
        /// </summary>
        private readonly RALDANOAutoScanService _autoScanService;
        /// <summary>
        /// Used only during activation, to fetch the main form so the licence UI can be refreshed.
        /// </summary>
        private readonly IServiceProvider _serviceProvider;

        public event EventHandler<RALDANOScanProgressEventArgs>? ProcessingProgress;

        /// <summary>
        /// All four dependencies are stored as given; none are checked for null, so a missing one
        /// only shows up when a command first uses it.
        /// </summary>
        public RALDANOCommandProcessor(
            ILogger<RALDANOCommandProcessor> logger,
            IASWCNTwainService twainService,
            RALDANOAutoScanService autoScanService,
            IServiceProvider serviceProvider)
        {
            _logger = logger;
            _twainService = twainService;
            _autoScanService = autoScanService;
            _serviceProvider = serviceProvider;
        }

        /// <summary>
        /// Process a scan command and return the result
        /// </summary>
        public async Task<RALDANOScanResponse> ProcessCommandAsync(
            RALDANOScanCommand command,
            CancellationToken cancellationToken = default)
        {
            // Started before the switch so ElapsedMs covers the whole handler, including any
            // awaited scanner calls.
            var stopwatch = Stopwatch.StartNew();

            _logger.LogInformation("Processing command: {CommandType} (RequestId: {RequestId})",
                command.CommandType, command.RequestId);

            try
            {
                RALDANOScanResponse result;

                // Each case assigns result exactly once; a command type with no case falls to the
                // INVALID_COMMAND error, which still passes through the timing and logging below.
                switch (command.CommandType)
                {
                    case RALDANOCommandType.Scan:
                        result = await ProcessScanCommandAsync(command, cancellationToken).ConfigureAwait(false);
                        break;

                    case RALDANOCommandType.Cancel:
                        result = await ProcessCancelCommandAsync(command, cancellationToken).ConfigureAwait(false);
                        break;

                    case RALDANOCommandType.Status:
                        result = ProcessStatusCommand(command);
                        break;

                    case RALDANOCommandType.GetCapabilities:
                        result = await ProcessGetCapabilitiesAsync(command, cancellationToken).ConfigureAwait(false);
                        break;

                    case RALDANOCommandType.GetSources:
                        result = await ProcessGetSourcesAsync(command, cancellationToken).ConfigureAwait(false);
                        break;

                    case RALDANOCommandType.OpenSource:
                        result = await ProcessOpenSourceAsync(command, cancellationToken).ConfigureAwait(false);
                        break;

                    case RALDANOCommandType.CloseSource:
                        result = await ProcessCloseSourceAsync(command, cancellationToken).ConfigureAwait(false);
                        break;

                    // SelectSource does not select or open anything here; it returns the same
                    // source list as GetSources.
                    case RALDANOCommandType.SelectSource:
                        result = await ProcessListScannerSourcesAsync(command, cancellationToken).ConfigureAwait(false);
                        break;

                    case RALDANOCommandType.CheckPaperLoaded:
                        result = await ProcessCheckPaperLoadedAsync(command, cancellationToken).ConfigureAwait(false);
                        break;

                    case RALDANOCommandType.CheckOnline:
                        result = await ProcessCheckOnlineAsync(command, cancellationToken).ConfigureAwait(false);
                        break;

                    case RALDANOCommandType.GetVersion:
                        result = ProcessGetVersionCommand(command);
                        break;

                    case RALDANOCommandType.AutoScanEnable:
                        result = ProcessAutoScanEnableCommand(command);
                        break;

                    case RALDANOCommandType.AutoScanDisable:
                        result = await ProcessAutoScanDisableCommandAsync(command).ConfigureAwait(false);
                        break;

                    case RALDANOCommandType.AutoScanStatus:
                        result = ProcessAutoScanStatusCommand(command);
                        break;

                    case RALDANOCommandType.AutoScanGetImages:
                        result = ProcessAutoScanGetImagesCommand(command);
                        break;

                    case RALDANOCommandType.Activate:
                        result = await ProcessActivateCommandAsync(command, cancellationToken).ConfigureAwait(false);
                        break;

                    default:
                        result = CreateErrorResponse(command, "INVALID_COMMAND",
                            $"Unknown command type: {command.CommandType}");
                        break;
                }

                stopwatch.Stop();
                // Set only on this path, so responses built in the catch blocks below keep the
                // default ElapsedMs.
                result.ElapsedMs = stopwatch.ElapsedMilliseconds;

                _logger.LogInformation("Command completed: {CommandType} in {Elapsed}ms with status: {Status}",
                    command.CommandType, stopwatch.ElapsedMilliseconds, result.Status);

                return result;
            }
            catch (OperationCanceledException)
            {
                _logger.LogWarning("Command cancelled: {RequestId}", command.RequestId);
                return CreateErrorResponse(command, "CANCELLED", "Operation was cancelled");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Command failed: {CommandType}", command.CommandType);
                // The exception text goes straight into Message, so callers see whatever the
                // failing service reported.
                return CreateErrorResponse(command, "PROCESSING_ERROR", ex.Message);
            }
        }

        /// <summary>
        /// Activation command - activates or verifies with a license key.
        /// </summary>
        private async Task<RALDANOScanResponse> ProcessActivateCommandAsync(RALDANOScanCommand command, CancellationToken cancellationToken)
        {
            string pattern = @"(?i)^[A-HJ-NP-Z2-9]{7}$";

            // Activation is tried only when no licence is active yet and a non-blank key was sent;
            // otherwise the method goes straight to reporting scanner status.
            if (!LicenseHelper.IsLicenseActivated && !string.IsNullOrWhiteSpace(command.ActivationKey))
            {
                if (Regex.IsMatch(command.ActivationKey, pattern))
                {
                    // A key that fails the pattern is never sent to ActivateLicense, and the
                    // method still continues to the status reply.
                    bool success = await LicenseHelper.ActivateLicense(command.ActivationKey).ConfigureAwait(false);

                    if (success)
                    {
                        // GetRequiredService throws if the form is not registered; that exception
                        // reaches the outer catch and becomes a PROCESSING_ERROR response.
                        var mainForm = _serviceProvider.GetRequiredService<RALDANOMainForm>();
                        // The command listener runs on a background thread, so UI updates
                        // are marshalled to the form's thread.
                        if (mainForm.IsHandleCreated)
                        {
                            // BeginInvoke queues the UI work and returns at once, so the reply
                            // below does not wait for the menu and licence display to update; if
                            // the form's handle is not created yet, the UI update is skipped
                            // entirely.
                            mainForm.BeginInvoke(new Action(() => {
                                mainForm.AddLicenceMenu();                                     
                                mainForm.CreateAndUpdateLicenseUI(LicenseHelper.LicenceDisplay, LicenseHelper.IsLicenseActivated);
                            }));
                        }
                    }
                }
            }

            // Fetched after any activation attempt, so the returned status reflects the scanner at
            // reply time, with auto-scan and connection flags filled in from this process.
            var status = await _twainService.GetStatusAsync().ConfigureAwait(false);

            status.AutoScanEnabled = _autoScanService.IsEnabled;
            status.DesktopAppConnected = true;

            // This reply is built the same way on every path through the method, whether
            // activation ran, was skipped or returned false.
            return new RALDANOScanResponse
            {
                RequestId = command.RequestId,
                Success = true,
                Status = RALDANOScanStatus.Completed,
                ScannerStatus = status,
                Message = "Activation verified"
            };
        }

        private async Task<RALDANOScanResponse> ProcessScanCommandAsync(
            RALDANOScanCommand command,
            CancellationToken cancellationToken)
        {
            // A command without Parameters scans with a default-constructed parameter set.
            var parameters = command.Parameters ?? new RALDANOScanParameters();

            // A source is opened by name only when nothing is open yet; if one is already open,
            // SourceName is ignored and the scan runs on the open source. For example, with "A"
            // open, a command naming "B" still scans from "A".
            if (!string.IsNullOrEmpty(command.SourceName) && !_twainService.IsSourceOpen)
            {
                var opened = await _twainService.OpenSourceAsync(command.SourceName).ConfigureAwait(false);
                if (!opened)
                {
                    return CreateErrorResponse(command, "OPEN_FAILED", "Failed to open source: " + command.SourceName);
                }
            }

            // Covers commands that gave no SourceName while nothing was open.
            if (!_twainService.IsSourceOpen)
            {
                return CreateErrorResponse(command, "NO_SOURCE", "No source is open. Please select a scanner first.");
            }

            // Images.Count is read right after, so the scan result is expected to be a list,
            // possibly empty, which gives "Scan completed: 0 images".
            var images = await _twainService.ScanAsync(parameters).ConfigureAwait(false);

            return new RALDANOScanResponse
            {
                RequestId = command.RequestId,
                Success = true,
                Status = RALDANOScanStatus.Completed,
                Images = images,
                Message = $"Scan completed: {images.Count} images"
            };
        }

        private async Task<RALDANOScanResponse> ProcessCancelCommandAsync(
            RALDANOScanCommand command,
            CancellationToken cancellationToken)
        {
            // The reply always reports Cancelled once the service call returns, whether or not a
            // scan was running.
            await _twainService.CancelScanAsync().ConfigureAwait(false);

            return new RALDANOScanResponse
            {
                RequestId = command.RequestId,
                Success = true,
                Status = RALDANOScanStatus.Cancelled,
                Message = "Scan cancelled"
            };
        }

        /// <summary>
        /// The reply carries only the request id, a completed status and a message; no scanner
        /// status object is attached.
        /// </summary>
        private RALDANOScanResponse ProcessStatusCommand(RALDANOScanCommand command)
        {
            return new RALDANOScanResponse
            {
                RequestId = command.RequestId,
                Success = true,
                Status = RALDANOScanStatus.Completed,
                Message = "Status retrieved"
            };
        }

        private async Task<RALDANOScanResponse> ProcessGetCapabilitiesAsync(
            RALDANOScanCommand command,
            CancellationToken cancellationToken)
        {
            // Capabilities are looked up by name, so a source need not be open, but a name is
            // required.
            if (string.IsNullOrEmpty(command.SourceName))
            {
                return CreateErrorResponse(command, "NO_SOURCE", "No source specified. Use GET_SOURCES to list available sources.");
            }

            var capabilities = await _twainService.GetCapabilitiesAsync(command.SourceName).ConfigureAwait(false);

            return new RALDANOScanResponse
            {
                RequestId = command.RequestId,
                Success = true,
                Status = RALDANOScanStatus.Completed,
                Capabilities = capabilities,
                Message = "Capabilities retrieved"
            };
        }

        /// <summary>
        /// An empty source list still counts as success, giving "Found 0 source(s)".
        /// </summary>
        private async Task<RALDANOScanResponse> ProcessGetSourcesAsync(
            RALDANOScanCommand command,
            CancellationToken cancellationToken)
        {
            var sources = await _twainService.GetSourcesAsync().ConfigureAwait(false);

            return new RALDANOScanResponse
            {
                RequestId = command.RequestId,
                Success = true,
                Status = RALDANOScanStatus.Completed,
                AvailableSources = sources,
                Message = $"Found {sources.Count} source(s)"
            };
        }

        private async Task<RALDANOScanResponse> ProcessOpenSourceAsync(
            RALDANOScanCommand command,
            CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(command.SourceName))
            {
                return CreateErrorResponse(command, "NO_SOURCE", "No source specified.");
            }

            // Unlike a scan, this opens the named source even when another is already open; what
            // happens to that one is up to the service.
            var opened = await _twainService.OpenSourceAsync(command.SourceName).ConfigureAwait(false);

            return new RALDANOScanResponse
            {
                RequestId = command.RequestId,
                Success = opened,
                Status = opened ? RALDANOScanStatus.Completed : RALDANOScanStatus.Failed,
                Message = opened ? "Source opened" : (_twainService.LastError ?? "Failed to open source")
            };
        }

        private async Task<RALDANOScanResponse> ProcessCloseSourceAsync(
            RALDANOScanCommand command,
            CancellationToken cancellationToken)
        {
            // Success is reported whenever the call returns, including when no source was open.
            await _twainService.CloseSourceAsync().ConfigureAwait(false);

            return new RALDANOScanResponse
            {
                RequestId = command.RequestId,
                Success = true,
                Status = RALDANOScanStatus.Completed,
                Message = "Source closed"
            };
        }

        private async Task<RALDANOScanResponse> ProcessListScannerSourcesAsync(
            RALDANOScanCommand command,
            CancellationToken cancellationToken)
        {
            var sources = await _twainService.GetSourcesAsync().ConfigureAwait(false);

            return new RALDANOScanResponse
            {
                RequestId = command.RequestId,
                Success = true,
                Status = RALDANOScanStatus.Completed,
                AvailableSources = sources,
                Message = $"Found {sources.Count} source(s)"
            };
        }

        private async Task<RALDANOScanResponse> ProcessCheckPaperLoadedAsync(
            RALDANOScanCommand command,
            CancellationToken cancellationToken)
        {
            // The status object is newly built with only IsPaperLoaded set; its other fields keep
            // their defaults and do not reflect the real scanner.
            var isPaperLoaded = await _twainService.IsPaperLoadedAsync().ConfigureAwait(false);

            return new RALDANOScanResponse
            {
                RequestId = command.RequestId,
                Success = true,
                Status = RALDANOScanStatus.Completed,
                ScannerStatus = new RALDANOScannerStatus { IsPaperLoaded = isPaperLoaded },
                Message = isPaperLoaded ? "Paper detected in feeder" : "No paper detected in feeder"
            };
        }

        private async Task<RALDANOScanResponse> ProcessCheckOnlineAsync(
            RALDANOScanCommand command,
            CancellationToken cancellationToken)
        {
            // As with the paper check, only IsOnline is meaningful in the returned status.
            var isOnline = await _twainService.IsScannerOnlineAsync().ConfigureAwait(false);

            return new RALDANOScanResponse
            {
                RequestId = command.RequestId,
                Success = true,
                Status = RALDANOScanStatus.Completed,
                ScannerStatus = new RALDANOScannerStatus { IsOnline = isOnline },
                Message = isOnline ? "Scanner is online and connected" : "Scanner is offline or disconnected"
            };
        }

        private RALDANOScanResponse ProcessGetVersionCommand(RALDANOScanCommand command)
        {
            // Version is nullable, so an assembly without a version gives a null DesktopVersion
            // rather than an error.
            var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString();

            return new RALDANOScanResponse
            {
                RequestId = command.RequestId,
                Success = true,
                Status = RALDANOScanStatus.Completed,
                Version = new RALDANOVersionInfo
                {
                    DesktopVersion = version
                },
                Message = "Version information"
            };
        }

        private async Task<RALDANOScanResponse> ProcessAutoScanDisableCommandAsync(
            RALDANOScanCommand command)
        {
            // The reply is sent only after DisableAsync finishes, so a caller receiving it can
            // treat auto-scan as stopped.
            await _autoScanService.DisableAsync().ConfigureAwait(false);

            return new RALDANOScanResponse
            {
                RequestId = command.RequestId,
                Success = true,
                Status = RALDANOScanStatus.Completed,
                Message = "Auto-scan disabled"
            };
        }

        /// <summary>
        /// Like the plain status command, this fills in no auto-scan fields; the enabled and
        /// scanning flags come back only from AutoScanGetImages.
        /// </summary>
        private RALDANOScanResponse ProcessAutoScanStatusCommand(RALDANOScanCommand command)
        {
            return new RALDANOScanResponse
            {
                RequestId = command.RequestId,
                Success = true,
                Status = RALDANOScanStatus.Completed,
                Message = "Auto-scan status retrieved"
            };
        }


        private RALDANOScanResponse ProcessAutoScanGetImagesCommand(RALDANOScanCommand command)
        {
            // Images come from DequeueImages, so each call returns what the auto-scan service
            // hands over at that moment rather than a stored history.
            var images = _autoScanService.DequeueImages();

            var response = new RALDANOScanResponse
            {
                RequestId = command.RequestId,
                Success = true,
                Status = RALDANOScanStatus.Completed,
                Images = images
            };

            // The flags are read after dequeuing, letting a polling caller tell "no images yet,
            // still scanning" apart from "auto-scan is off".
            response.ScannerStatus = new RALDANOScannerStatus
            {
                AutoScanEnabled = _autoScanService.IsEnabled,
                IsScanning = _autoScanService.IsScanning
            };

            // With a count of 3 the message is "Returning 3 scanned image(s)"; zero gives "No
            // images available" while Success stays true.
            response.Message = images.Count > 0
                ? $"Returning {images.Count} scanned image(s)"
                : "No images available";

            return response;
        }

        private RALDANOScanResponse ProcessAutoScanEnableCommand(RALDANOScanCommand command)
        {
            // Auto-scan relies on a source already being open; this handler never opens one, even
            // when SourceName is given.
            if (!_twainService.IsSourceOpen)
            {
                return CreateErrorResponse(command, "NO_SOURCE", "No WIA device configured. Please configure a scanner first.");
            }

            var parameters = command.Parameters ?? new RALDANOScanParameters();
            // Parameters given here are passed to the auto-scan service at enable time, with
            // defaults when none were sent.
            _autoScanService.Enable(parameters);

            var response = new RALDANOScanResponse
            {
                RequestId = command.RequestId,
                Success = true,
                Status = RALDANOScanStatus.Completed,
                Message = "Auto-scan enabled"
            };
            return response;
        }


        // -----------------------------------------------------------------
        // Error response builders
        // -----------------------------------------------------------------

        private static RALDANOScanResponse CreateErrorResponse(RALDANOScanCommand command, string errorCode, string message)
        {
            return new RALDANOScanResponse
            {
                RequestId = command.RequestId,
                Success = false,
                Status = RALDANOScanStatus.Failed,
                ErrorCode = errorCode,
                Message = message
            };
        }
    }
}
