using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace RALDANO.ScannerBridge.Service.Interfaces;

/// <summary>
/// Manages RALDANO SSL certificate for HTTPS communication with local clients
/// </summary>
public interface IASWCNCertificateManager
{
    /// <summary>
    /// Ensures RALDANO certificate exists in Windows Certificate Store
    /// Creates certificate if it doesn't exist
    /// </summary>
    /// <returns>Certificate for HTTPS binding</returns>
    Task<X509Certificate2> EnsureCertificateExistsAsync();

    /// <summary>
    /// Checks if RALDANO certificate is valid and not expired
    /// </summary>
    bool IsCertificateValid();

    /// <summary>
    /// Gets certificate thumbprint for HTTPS binding
    /// </summary>
    string GetCertificateThumbprint();

    /// <summary>
    /// Removes RALDANO certificate from system (for cleanup/uninstall)
    /// </summary>
    Task RemoveCertificateAsync();
}
