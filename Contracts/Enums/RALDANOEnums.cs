/*
 * Enumerations shared by the service and the desktop program. Where the two sides name one value
 * differently, the second name is an alias member with the same value.
 */
namespace RALDANO.ScannerBridge.Contracts.Enums
{
    /// <summary>
    /// Commands sent over the pipe. The service's names (Ping, GetStatus, GetScanners, ListScanners,
    /// OpenScanner, CloseScanner and the camelCase request names) are aliases of the desktop
    /// processor's commands, so each command reaches its handler.
    /// </summary>
    public enum RALDANOCommandType
    {
        Scan = 0,
        Cancel = 1,
        Status = 2,
        GetCapabilities = 3,
        GetSources = 4,
        OpenSource = 5,
        CloseSource = 6,
        SelectSource = 7,
        CheckPaperLoaded = 8,
        CheckOnline = 9,
        GetVersion = 10,
        AutoScanEnable = 11,
        AutoScanDisable = 12,
        AutoScanStatus = 13,
        AutoScanGetImages = 14,
        Activate = 15,
        /// <summary>Asked by the service; the desktop answers it as unknown.</summary>
        ReadMetadata = 16,
        /// <summary>Asked by the service; the desktop answers it as unknown.</summary>
        SendDoubleFeedDetectReset = 17,

        Ping = Status,
        GetStatus = Activate,
        GetScanners = GetSources,
        ListScanners = SelectSource,
        OpenScanner = OpenSource,
        CloseScanner = CloseSource,
        CreateSession = OpenSource,
        CloseSession = CloseSource,
        ExecuteScan = Scan,
        CancelScan = Cancel
    }

    public enum RALDANOScanStatus
    {
        Initializing,
        Scanning,
        Processing,
        Transferring,
        Completed,
        Cancelled,
        Failed,
        Error
    }

    public enum RALDANOColorMode
    {
        Color,
        Grayscale,
        Bitonal,
        BlackAndWhite = Bitonal
    }

    public enum RALDANODuplexMode
    {
        Auto,
        Simplex,
        Duplex
    }

    public enum RALDANOPaperSource
    {
        Adf,
        Flatbed,
        Duplex
    }

    public enum RALDANOImageFormat
    {
        Bmp,
        Jpeg,
        Png,
        Tiff,
        Pdf,
        BMP = Bmp
    }

    public enum RALDANOPageSize
    {
        Letter,
        A4,
        A5,
        Legal,
        B5
    }

    public enum RALDANOTransferMode
    {
        File,
        Memory,
        Native
    }

    public enum RALDANOBarcodeFilterLevel
    {
        Low,
        Medium,
        High,
        VeryHigh
    }

    public enum RALDANOBarcodeFormat
    {
        QRCode,
        PDF417,
        Code128,
        Code39,
        Code93,
        DataMatrix,
        Aztec,
        Codabar,
        EAN13,
        EAN8,
        ITF,
        UPCA,
        UPCE
    }

    public enum RALDANOLanguage
    {
        EN,
        FR,
        DE,
        IT,
        RM,
        Spanish,
        English = EN,
        EN_US = EN,
        French = FR,
        German = DE,
        Italian = IT
    }
}
