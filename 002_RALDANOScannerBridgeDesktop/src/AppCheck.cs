/*
 * The self-check token: started with it, the program prints OK and exits.
 */
namespace RALDANO.ScannerBridge.Desktop;

internal static class AppCheck
{
    public const string Token = "--appcheck";
}
