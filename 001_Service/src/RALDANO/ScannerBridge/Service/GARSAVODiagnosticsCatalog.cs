/*
 * Log and exception texts of the certificate manager, one placeholder per argument.
 */
namespace RALDANO.ScannerBridge.Service;

internal static class GARSAVODiagnosticsCatalog
{
    public const string Certificate0002 = "Certificate found by thumbprint in {StoreLocation} has no private key";
    public const string Certificate0003 = "Searching certificate by thumbprint in {StoreLocation} failed";
    public const string Certificate0004 = "No valid certificate with a private key found by subject in {StoreLocation}";
    public const string Certificate0005 = "Searching certificate by subject in {StoreLocation} failed";
    public const string Certificate0010 = "No valid HTTPS certificate found";
    public const string Certificate0012 = "Certificate is not valid before {NotBefore}";
    public const string Certificate0013 = "Certificate expires at {NotAfter}";
    public const string Certificate0014 = "Using certificate {Thumbprint}, valid until {NotAfter}";
    public const string Certificate0015 = "Using certificate {Subject}, valid until {NotAfter}";
    public const string Certificate0016 = "Using certificate {Subject} from CurrentUser";
    public const string Certificate0017 = "No valid certificate found by thumbprint or subject";
    public const string Certificate0018 = "No certificate to remove";
    public const string Certificate0019 = "Removing certificate from LocalMachine failed";
    public const string Certificate0020 = "Certificate removed";
    public const string Certificate0021 = "Removing certificate failed";
}
