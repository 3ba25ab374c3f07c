/*
 * Names and codes the scan request handler uses: request values it matches (lowercase), reply
 * codes and TWAIN Direct field names.
 */
namespace RALDANO.ScannerBridge.Service;

public static class RALDANOConstants
{
    public static class Scanner
    {
        public const string ColorModeBitonal = "bitonal";
        public const string ColorModeGrayscale = "grayscale";
        public const string DuplexSimplex = "simplex";
        public const string DuplexDuplex = "duplex";
        public const string ImageFormatJpeg = "jpeg";
        public const string ImageFormatPng = "png";
        public const string ImageFormatTiff = "tiff";
        public const string PageSizeA4 = "a4";
        public const string PageSizeA5 = "a5";
        public const string PageSizeLetter = "letter";
        public const string PageSizeLegal = "legal";
        public const string PageSizeB5 = "b5";
        public const string PageSizeAutomatic = "automatic";
        public const string TransferModeMemory = "memory";
        public const string Ok = "OK";
        public const string ErrNoSession = "No session is open.";
        public const string ReadyForStop = "readyForStop";
    }
}

public static class RALDANOErrorCodes
{
    public const string ScannerSessionConflict = "SCANNER_SESSION_CONFLICT";
}

public static class RALDANOTwainDirectActions
{
    public const string Success = "success";
    public const string Scan = "scan";
    public const string Images = "images";
}
