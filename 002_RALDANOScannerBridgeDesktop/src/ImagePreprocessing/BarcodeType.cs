/*
 * Barcode kinds the service can recognise.
 */
namespace RALDANO.ScannerBridge.Desktop.ImagePreprocessing;

/// <summary>
/// 条码类型
/// </summary>
public enum BarcodeType
{
    /// <summary>
    /// Zero, so this is the enum's default value.
    /// </summary>
    General = 0,
    PDF417 = 1,
    QRCode = 2,
    DataMatrix = 3,
    Linear1D = 4,
    Aztec = 5,
}
