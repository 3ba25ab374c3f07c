/*
 * Selects the HTTPS certificate for the service from the Windows "My" certificate stores and can
 * later remove it. EnsureCertificateExistsAsync runs the search on a thread pool thread in three
 * steps: first by the configured thumbprint, then by subject, then by subject in CurrentUser when
 * the first store searched was LocalMachine. It throws if none of these yields a usable
 * certificate. The chosen certificate is kept in one field that the validity, thumbprint and
 * removal methods read, so they only have something to report after a successful search. A
 * certificate is usable only if it has a private key and a validity window that has started and
 * does not end within a day.
 */
using RALDANO.ScannerBridge.Contracts.Settings;
using RALDANO.ScannerBridge.Service.Interfaces;
using Microsoft.Extensions.Options;
using System.Security.Cryptography.X509Certificates;

namespace RALDANO.ScannerBridge.Service.Services;

/// <summary>
/// Менеджер сертификатов для HTTPS в службе SCANNERBRIDGE
/// </summary>
public class RALDANOCertificateManager : IASWCNCertificateManager
{
    private readonly ILogger<RALDANOCertificateManager> logger;
    private readonly AlmeLorSettings settings;
    /// <summary>
    /// Set only when EnsureCertificate succeeds and cleared only after RemoveCertificate succeeds;
    /// before the first successful search IsCertificateValid returns false and
    /// GetCertificateThumbprint returns null.
    /// </summary>
    private X509Certificate2? temporaryCertificate;

    /// <summary>
    /// Создает экземпляр RALDANOCertificateManager.
    /// </summary>
    public RALDANOCertificateManager(
        ILogger<RALDANOCertificateManager> logger,
        IOptions<AlmeLorSettings> settings)
    {
        this.logger = logger;
        this.settings = settings.Value;
    }

    /// <summary>
    /// Обеспечивает наличие сертификата для SCANNERBRIDGE.
    /// </summary>
    public async Task<X509Certificate2> EnsureCertificateExistsAsync()
    {
        // Store access is synchronous, so the search runs on a thread pool thread; an
        // InvalidOperationException from EnsureCertificate surfaces through the awaited task.
        return await Task.Run(EnsureCertificate).ConfigureAwait(false);
    }
    
    /// <summary>
    /// Проверяет действительность найденного или созданного сертификата.
    /// </summary>
    public bool IsCertificateValid()
    {
        // Dates are rechecked at call time, so a certificate chosen earlier turns invalid once it
        // comes within a day of NotAfter.
        return IsValidCertificate(temporaryCertificate);
    }
    
    /// <summary>
    /// Получает thumbprint найденного или созданного сертификата.
    /// </summary>
    public string? GetCertificateThumbprint()
    {
        return temporaryCertificate?.Thumbprint;
    }

    /// <summary>
    /// Удаляет временный сертификат из системы.
    /// </summary>
    public Task RemoveCertificateAsync()
    {
        // The task completes without error when no certificate was chosen, and faults when removal
        // from CurrentUser fails.
        return Task.Run(RemoveCertificate);
    }
    
    /// <summary>
    /// Находит существующий сертификат в хранилище.
    /// </summary>
    private X509Certificate2? FindExistingCertificate(string thumbprint, StoreLocation storeLocation)
    {
        try
        {
            using var store = new X509Store(StoreName.My, storeLocation);
            store.Open(OpenFlags.ReadOnly);
            // validOnly is false, so no chain or trust check is made; this class checks only dates
            // and the private key.
            var found = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false); 

            // Ищем сертификат с закрытым ключом
            if (found.Count <= 0)
            {
                return null;
            }

            // Only the first match is examined; a match without a private key is rejected with a
            // warning, and no other match is tried.
            var certificate = found[0];
            if (!certificate.HasPrivateKey)
            {
                logger.LogWarning(GARSAVODiagnosticsCatalog.Certificate0002, storeLocation);
                return null;
            }

            return certificate;
        }
        catch (Exception ex)
        {
            // Store errors are logged only at debug level and reported as not found, so the caller
            // falls through to the subject search.
            logger.LogDebug(ex, GARSAVODiagnosticsCatalog.Certificate0003, storeLocation);
            return null;
        }
    }

    /// <summary>
    /// Находит существующий сертификат по Subject в хранилище.
    /// </summary>
    private X509Certificate2? FindExistingCertificateWithSubject(string subject, StoreLocation storeLocation)
    {
        X509Certificate2Collection? found = null;
        
        try
        {
            using var store = new X509Store(StoreName.My, storeLocation);
            
            store.Open(OpenFlags.ReadOnly);
            
            // Ищем по полному Subject (включая CN=, OU=, O=, etc.)
            found = store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, subject, false);
            
            // When no distinguished name matches exactly, every "CN=" is stripped and a subject
            // name search is made, for example "CN=localhost" becomes "localhost"; this search
            // also matches names that merely contain that text.
            if (found.Count <= 0)
            {
                // Если не нашли по полному Subject, пробуем по Subject Name (CN значению)
                found = store.Certificates.Find(X509FindType.FindBySubjectName, subject.Replace("CN=", ""), false);
            }
            
            // Candidates with a private key are tried latest expiry first, and the first one that
            // passes the date check wins; each rejected candidate logs its own warning through the
            // predicate.
            var certificate = found.Where(cert => cert.HasPrivateKey).OrderByDescending(cert => cert.NotAfter).FirstOrDefault(IsValidCertificateWithLogging);

            // Matches existed but none was usable; the warning separates this case from an empty
            // search, which returns null without logging.
            if (certificate == null && found.Count > 0)
            {
                logger.LogWarning(GARSAVODiagnosticsCatalog.Certificate0004, storeLocation);
                return null;
            }

            return certificate;
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, GARSAVODiagnosticsCatalog.Certificate0005, storeLocation);
            return null;
        }
    }

    /// <summary>
    /// Удаляет сертификаты с указанным thumbprint из хранилища.
    /// </summary>
    private void RemoveCertificateFromStore(string thumbprint, StoreLocation storeLocation)
    {
        using var store = new X509Store(StoreName.My, storeLocation);
        store.Open(OpenFlags.ReadWrite);
        var found = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);

        foreach (var certificate in found)
        {
            // Every certificate with this thumbprint is removed, so duplicates in the same store
            // are removed too.
            store.Remove(certificate);
            logger.LogInformation("Certificate {Thumbprint} removed from store {StoreLocation}", thumbprint, storeLocation);
        }
    }

    /// <summary>
    /// Проверяет сертификат на валидность с детальным логгированием.
    /// </summary>
    private bool IsValidCertificate(X509Certificate2? certificate)
    {
        if (certificate == null)
        {
            return false;
        }

        var currentDateTime = DateTime.Now;
        if (currentDateTime < certificate.NotBefore)
        {
            logger.LogWarning(GARSAVODiagnosticsCatalog.Certificate0012, certificate.NotBefore);
            return false;
        }

        // A certificate is rejected during its last day: with NotAfter at 12:00 on the 10th, any
        // time after 12:00 on the 9th fails.
        var isExpiring = currentDateTime > certificate.NotAfter.AddDays(-1);
        
        if (isExpiring)
        {
            logger.LogWarning(GARSAVODiagnosticsCatalog.Certificate0013, certificate.NotAfter);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Вспомогательный метод для проверки сертификата (используется в LINQ)
    /// </summary>
    private bool IsValidCertificateWithLogging(X509Certificate2 cert) => IsValidCertificate(cert);

    /// <summary>
    /// Находит существующие сертификаты или создает новый при необходимости.
    /// </summary>
    private X509Certificate2 EnsureCertificate()
    {
        var storeLocation = settings.CertificateStore == "CurrentUser" ? StoreLocation.CurrentUser : StoreLocation.LocalMachine;

        if (!string.IsNullOrEmpty(settings.CertificateThumbprint))
        {
            // A thumbprint match must still pass the date check; if it fails, the search continues
            // by subject instead of stopping.
            var found = FindExistingCertificate(settings.CertificateThumbprint!, storeLocation);
            
            if (found != null && IsValidCertificate(found))
            {
                logger.LogInformation(GARSAVODiagnosticsCatalog.Certificate0014, settings.CertificateThumbprint, found.NotAfter);
                temporaryCertificate = found;
                return found;
            }
        }

        var existingCertificate = FindExistingCertificateWithSubject(settings.CertificateSubject, storeLocation);
        if (existingCertificate != null && IsValidCertificate(existingCertificate))
        {
            logger.LogInformation(GARSAVODiagnosticsCatalog.Certificate0015, existingCertificate.Subject, existingCertificate.NotAfter);
            temporaryCertificate = existingCertificate;
            return existingCertificate;
        }

        // The extra subject search in CurrentUser is made only when the first store searched was
        // LocalMachine.
        if (storeLocation == StoreLocation.LocalMachine)
        {
            existingCertificate = FindExistingCertificateWithSubject(settings.CertificateSubject, StoreLocation.CurrentUser);
            if (existingCertificate != null && IsValidCertificate(existingCertificate))
            {
                logger.LogInformation(GARSAVODiagnosticsCatalog.Certificate0016, existingCertificate.Subject);
                temporaryCertificate = existingCertificate;
                return existingCertificate;
            }
        }

        logger.LogWarning(GARSAVODiagnosticsCatalog.Certificate0017);
        // Reached when no step produced a valid certificate; temporaryCertificate keeps whatever
        // value it held before.
        throw new InvalidOperationException(GARSAVODiagnosticsCatalog.Certificate0010);
    }

    /// <summary>
    /// Удаляет временный сертификат.
    /// </summary>
    private void RemoveCertificate()
    {
        if (temporaryCertificate == null)
        {
            logger.LogWarning(GARSAVODiagnosticsCatalog.Certificate0018);
            return;
        }

        try
        {
            // Removal from CurrentUser runs first and its failure is fatal: the outer catch logs
            // and rethrows, leaving temporaryCertificate set so removal can be retried.
            RemoveCertificateFromStore(temporaryCertificate.Thumbprint, StoreLocation.CurrentUser);
            
            try
            {
                RemoveCertificateFromStore(temporaryCertificate.Thumbprint, StoreLocation.LocalMachine);
            }
            catch (Exception ex)
            {
                // A LocalMachine failure is only logged; the field is still cleared afterwards, so
                // that removal is not retried.
                logger.LogWarning(ex, GARSAVODiagnosticsCatalog.Certificate0019);
            }
            
            temporaryCertificate = null;
            logger.LogInformation(GARSAVODiagnosticsCatalog.Certificate0020);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, GARSAVODiagnosticsCatalog.Certificate0021);
            throw;
        }
    }
}
