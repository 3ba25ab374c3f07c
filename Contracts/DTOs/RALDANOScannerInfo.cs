/*
 * Scanner descriptions: a source, its capabilities, its status and the desktop's version.
 */
using System.Collections.Generic;

namespace RALDANO.ScannerBridge.Contracts.DTOs
{
    /// <summary>
    /// Data-only descriptions passed back in replies: one source, a source's capabilities, a
    /// scanner's status and the desktop version. The desktop's TWAIN service fills a scanner info
    /// with its name as both Id and Name, and capabilities with fixed lists. In a status it sets
    /// the open, online, paper, scanning, busy and state members; the others keep their defaults.
    /// </summary>
    public class RALDANOScannerInfo
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string? Manufacturer { get; set; }
        public string? Model { get; set; }
        public bool IsOnline { get; set; }
        public bool IsTwainReady { get; set; }
        public bool IsAdfReady { get; set; }
        public bool IsFlatbedReady { get; set; }

        /// <summary>
        /// The text form is the name alone, without the Id.
        /// </summary>
        public override string ToString() => Name;
    }

    public class RALDANOScannerCapabilities
    {
        public string? Name { get; set; }
        /// <summary>
        /// Modes are held as text, for example "Color", not as the enum.
        /// </summary>
        public List<string> SupportedColorModes { get; set; } = new List<string>();
        public List<int> SupportedResolutions { get; set; } = new List<int>();
        public List<string> SupportedPageSizes { get; set; } = new List<string>();
        public bool SupportsDuplex { get; set; }
        public bool SupportsFeeder { get; set; }
        public bool SupportsFlatbed { get; set; }
        public bool SupportsAutoDeskew { get; set; }
        public bool SupportsAutoRotate { get; set; }
        public bool SupportsAutoCrop { get; set; }
        public double MaxWidthInches { get; set; }
        public double MaxHeightInches { get; set; }
    }

    public class RALDANOScannerStatus
    {
        public bool Success { get; set; }
        public string? Error { get; set; }
        /// <summary>
        /// The desktop sets "scanning", "open" or "closed".
        /// </summary>
        public string? State { get; set; }
        public string? Details { get; set; }
        /// <summary>
        /// The desktop sets this to the same value as IsScanning.
        /// </summary>
        public bool IsBusy { get; set; }
        public bool IsScanning { get; set; }
        public bool IsOnline { get; set; }
        public bool IsPaperLoaded { get; set; }
        public bool IsSourceOpen { get; set; }
        public bool OCREnabled { get; set; }
        public bool AutoScanEnabled { get; set; }
        public bool DesktopAppConnected { get; set; }
        public string? CurrentSourceName { get; set; }
    }

    public class RALDANOVersionInfo
    {
        public string? DesktopVersion { get; set; }
    }
}
