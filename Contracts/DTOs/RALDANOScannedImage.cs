/*
 * One scanned page with what was read from it, and one barcode found on a page.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using RALDANO.ScannerBridge.Contracts.Enums;

namespace RALDANO.ScannerBridge.Contracts.DTOs
{
    public class RALDANOScannedImage
    {
        public int PageNumber { get; set; }
        public RALDANOImageFormat Format { get; set; }
        public int Resolution { get; set; }
        public RALDANOColorMode ColorMode { get; set; }
        public string MimeType { get; set; } = string.Empty;
        public int Width { get; set; }
        public int Height { get; set; }
        public string Base64Data { get; set; } = string.Empty;
        public string? OcrText { get; set; }
        public long FileSizeBytes { get; set; }
        public List<RALDANOBarcodeResult>? Barcodes { get; set; }
        /// <summary>Where the page was spooled on disk before it was sent, if it was.</summary>
        public string? SpooledFilePath { get; set; }

        /// <summary>Size of the encoded image; an alias of <see cref="FileSizeBytes"/>.</summary>
        [JsonIgnore]
        public long Length => FileSizeBytes;
    }

    public class RALDANOBarcodeResult
    {
        public string BarcodeType { get; set; } = string.Empty;
        public string Text { get; set; } = string.Empty;
        public string? ParsedData { get; set; }
        public double Confidence { get; set; }
        public bool IsAamva { get; set; }
    }
}
