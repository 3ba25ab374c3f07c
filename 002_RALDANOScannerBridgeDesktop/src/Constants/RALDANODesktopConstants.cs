/*
 * Holds compile-time constants shared across the desktop application: its display name, the
 * relative location of the certificate tool, and the culture names of the supported interface
 * languages.
 */
namespace RALDANO.ScannerBridge.Desktop.Constants;

/// <summary>
/// Contains the constants for the RALDANO Scanner Bridge desktop application.
/// This class defines application-wide constants including the cultures for the application and the paths to the certificate executable.
/// </summary>
public class RALDANODesktopConstants
{
    /// <summary>
    /// Gets the constant name of the RALDANO Scanner Bridge.
    /// </summary>
    public const string APP_NAME = "RALDANO Scanner Bridge";
    /// <summary>
    /// The doubled backslash is C# escaping for a single path separator.
    /// </summary>
    public const string CERTIFICATE_PORT_EXE_PATH = "CreateCertificate\\RALDANOCertManager.exe";

    //Constantes for different cultures.
    public const string UICULTURE_ENGLISH = "en-US";
    public const string UICULTURE_SPANISH = "es-ES";
    public const string UICULTURE_FRENCH = "fr-FR";
    public const string UICULTURE_ITALIAN = "it-IT";
    public const string UICULTURE_GERMAN = "de-DE";
}
