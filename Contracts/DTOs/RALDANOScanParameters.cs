/*
 * The settings of one scan.
 */
using System.Collections.Generic;
using RALDANO.ScannerBridge.Contracts.Enums;

namespace RALDANO.ScannerBridge.Contracts.DTOs
{
    /// <summary>
    /// A plain bag of scan settings whose defaults ask for a 300 dpi colour JPEG at quality 90 from
    /// the feeder, spooled to file, with barcodes and OCR off. The desktop's ProcessPage reads the
    /// format, quality, transfer mode and the barcode and OCR members.
    /// </summary>
    public class RALDANOScanParameters
    {
        public int Resolution { get; set; } = 300;
        public RALDANOColorMode ColorMode { get; set; } = RALDANOColorMode.Color;
        public RALDANODuplexMode DuplexMode { get; set; } = RALDANODuplexMode.Auto;
        public RALDANOPaperSource PaperSource { get; set; } = RALDANOPaperSource.Adf;
        /// <summary>
        /// Pdf has no encoder in ProcessPage, so a scan asking for it fails at the first page.
        /// </summary>
        public RALDANOImageFormat ImageFormat { get; set; } = RALDANOImageFormat.Jpeg;
        public RALDANOPageSize PageSize { get; set; } = RALDANOPageSize.Letter;
        public RALDANOTransferMode TransferMode { get; set; } = RALDANOTransferMode.File;
        public int JpegQuality { get; set; } = 90;
        /// <summary>0 scans every page in the feeder.</summary>
        public int MaxPages { get; set; }
        public bool AutoRotate { get; set; }
        public bool AutoDeskew { get; set; }
        public bool AutoCrop { get; set; }
        public bool BarcodeReadingEnabled { get; set; }
        public RALDANOBarcodeFilterLevel BarcodeFilterLevel { get; set; } = RALDANOBarcodeFilterLevel.Low;
        /// <summary>
        /// The list starts empty, never null.
        /// </summary>
        public List<RALDANOBarcodeFormat> BarcodeFormats { get; set; } = new List<RALDANOBarcodeFormat>();
        public bool BarcodeStopAfterFirst { get; set; }
        public bool OCREnabled { get; set; }
        public int RequestTimeoutSeconds { get; set; }
    }
}
