/*
 * The desktop program's reply to one command. The lowercase members are [JsonIgnore] aliases that
 * the service's TWAIN Direct handler reads; the wire carries each field once.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using RALDANO.ScannerBridge.Contracts.Enums;

namespace RALDANO.ScannerBridge.Contracts.DTOs
{
    public class RALDANOScanResponse
    {
        public string RequestId { get; set; } = string.Empty;
        public bool Success { get; set; }
        public RALDANOScanStatus Status { get; set; }
        public string? Message { get; set; }
        public string? ErrorCode { get; set; }
        public List<RALDANOScannedImage>? Images { get; set; }
        /// <summary>Number of images sent as separate frames after this reply (0: they are in Images).</summary>
        public int ImageCount { get; set; }
        public long ElapsedMs { get; set; }
        public RALDANOScannerCapabilities? Capabilities { get; set; }
        public List<RALDANOScannerInfo>? AvailableSources { get; set; }
        public RALDANOScannerStatus? ScannerStatus { get; set; }
        public RALDANOVersionInfo? Version { get; set; }

        [JsonIgnore]
        public bool IsSuccess { get => Success; set => Success = value; }

        [JsonIgnore]
        public bool success => Success;

        [JsonIgnore]
        public string? errorMessage => Message;

        [JsonIgnore]
        public string? sessionId => RequestId;

        /// <summary>The scanner status as a JSON element (camelCase names), or null when the reply has none.</summary>
        [JsonIgnore]
        public object? status => ScannerStatus == null ? null
            : (object)JsonSerializer.SerializeToElement(ScannerStatus, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
    }
}
