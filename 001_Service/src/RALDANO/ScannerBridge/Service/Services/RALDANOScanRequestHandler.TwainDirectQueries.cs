/*
 * Turns scanner requests into standard replies: each public method gets scanner data, either
 * through the token-taking overloads of GetScannersAsync and GetCapabilitiesAsync or by sending a
 * GetStatus command over namedPipeClient, then projects it into a RALDANOTwainDirectResponse.
 * Every reply copies CommandId and Method from the request, which lets the caller pair replies
 * with requests. Only GetCapabilitiesAsync checks its input, and only GetStatusAsync lets the
 * scanner's outcome set Success; the other paths always report OK. The two listing methods differ
 * in shape: one puts readiness details in Data, the other puts bare ids and names in
 * Results.Scanners.
 */
using System.Collections.Concurrent;
using System.Linq;
using RALDANO.ScannerBridge.Contracts.DTOs;
using RALDANO.ScannerBridge.Contracts.Enums;
using RALDANO.ScannerBridge.Service.Interfaces;
#pragma warning disable 1591

namespace RALDANO.ScannerBridge.Service.Services
{
    public partial class RALDANOScanRequestHandler : IASWCNScanRequestHandler
    {
        /// <summary>
        /// Lists scanners in Data under "scanners", each as an anonymous object with id, name,
        /// manufacturer and three readiness flags. Success is always true here, so an empty list
        /// still yields OK with an empty array.
        /// </summary>
        public async Task<RALDANOTwainDirectResponse> GetScannersAsync(RALDANOTwainDirectRequest request, CancellationToken ct)
        {
            // Resolves to the overload taking only the token; nothing here catches, so any
            // exception it throws propagates to the caller.
            var scanners = await GetScannersAsync(ct);

            return new RALDANOTwainDirectResponse
            {
                CommandId = request.CommandId,
                Method = request.Method,
                Results = new RALDANOTwainDirectResults
                {
                    Success = true,
                    Code = "OK"
                },
                Data = new Dictionary<string, object>
                {
                    ["scanners"] = scanners.Select(s => new
                    {
                        id = s.Id,
                        name = s.Name,
                        manufacturer = s.Manufacturer,
                        isTwainReady = s.IsTwainReady,
                        isAdfReady = s.IsAdfReady,
                        isFlatbedReady = s.IsFlatbedReady
                    }).ToList()
                }
            };
        }
        public async Task<RALDANOTwainDirectResponse> GetCapabilitiesAsync(RALDANOTwainDirectRequest request, CancellationToken ct)
        {
            // Params may be null, and the null-conditional then gives null, which the next check
            // rejects along with an empty name before any scanner call is made.
            var sourceName = request.Params?.SourceName;
            if (string.IsNullOrEmpty(sourceName))
            {
                return CreateFailureResponse(request, "SCAN_REQUEST_SOURCENAME_REQUIRED", "SourceName is required");
            }

            var capabilities = await GetCapabilitiesAsync(sourceName, ct);

            // Built from the flatbed and feeder flags, flatbed first: a scanner supporting both
            // gives ["Flatbed", "Feeder"], one with only a feeder gives ["Feeder"], and one with
            // neither gives an empty list.
            var supportedFeatures = new List<string>();
            if (capabilities.SupportsFlatbed) supportedFeatures.Add("Flatbed");
            if (capabilities.SupportsFeeder) supportedFeatures.Add("Feeder");

            // colorModes is null when SupportedColorModes is null; otherwise each enum value
            // becomes its name string. Resolutions and page sizes are passed through as returned.
            return new RALDANOTwainDirectResponse
            {
                CommandId = request.CommandId,
                Method = request.Method,
                Results = new RALDANOTwainDirectResults
                {
                    Success = true,
                    Code = "OK"
                },
                Data = new Dictionary<string, object>
                {
                    ["capabilities"] = new
                    {
                        resolutions = capabilities.SupportedResolutions,
                        colorModes = capabilities.SupportedColorModes?.Select(cm => cm.ToString()).ToList(),
                        formats = supportedFeatures,
                        hasDuplex = capabilities.SupportsDuplex,
                        hasFeeder = capabilities.SupportsFeeder,
                        hasFlatbed = capabilities.SupportsFlatbed,
                        hasAutoDeskew = capabilities.SupportsAutoDeskew,
                        hasAutoRotate = capabilities.SupportsAutoRotate,
                        hasAutoCrop = capabilities.SupportsAutoCrop,
                        maxWidth = capabilities.MaxWidthInches,
                        maxHeight = capabilities.MaxHeightInches,
                        pageSize = capabilities.SupportedPageSizes
                    }
                }
            };
        }

        /// <summary>
        /// Sends a single GetStatus command over namedPipeClient and reports that command's own
        /// Success rather than a fixed OK.
        /// </summary>
        public async Task<RALDANOTwainDirectResponse> GetStatusAsync(RALDANOTwainDirectRequest request, CancellationToken ct)
        {
            var command = new RALDANOScanCommand
            {
                CommandType = RALDANOCommandType.GetStatus
            };

            var result = await namedPipeClient.SendCommandAsync(command, ct);

            // Data is filled even on failure: a missing ScannerStatus makes every flag false and
            // currentSourceName null, so the status object always carries the same keys.
            return new RALDANOTwainDirectResponse
            {
                CommandId = request.CommandId,
                Method = request.Method,
                Results = new RALDANOTwainDirectResults
                {
                    Success = result.Success,
                    Code = result.Success ? "OK" : "SCANNER_NOT_AVAILABLE"
                },
                Data = new Dictionary<string, object>
                {
                    ["status"] = new
                    {
                        isOnline = result.ScannerStatus?.IsOnline ?? false,
                        isPaperLoaded = result.ScannerStatus?.IsPaperLoaded ?? false,
                        isSourceOpen = result.ScannerStatus?.IsSourceOpen ?? false,
                        ocrEnabled = result.ScannerStatus?.OCREnabled ?? false,
                        currentSourceName = result.ScannerStatus?.CurrentSourceName
                    }
                }
            };
        }

        /// <summary>
        /// Unlike GetScannersAsync, the scanners go into Results.Scanners with only Id and Name,
        /// and Data is left unset.
        /// </summary>
        public async Task<RALDANOTwainDirectResponse> GetTwainDirectScannersAsync(RALDANOTwainDirectRequest request, CancellationToken ct)
        {
            var scanners = await GetScannersAsync(ct);

            return new RALDANOTwainDirectResponse
            {
                CommandId = request.CommandId,
                Method = request.Method,
                Results = new RALDANOTwainDirectResults
                {
                    Success = true,
                    Code = "OK",
                    Scanners = scanners.Select(s => new RALDANOTwainDirectScannerInfo
                    {
                        Id = s.Id,
                        Name = s.Name
                    }).ToList()
                }
            };
        }
    }
}
