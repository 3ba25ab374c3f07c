/*
 * The service's settings, bound from the AlmeLorSettings section of appsettings.json.
 */
namespace RALDANO.ScannerBridge.Contracts.Settings
{
    public class AlmeLorSettings
    {
        public const string SectionName = "AlmeLorSettings";

        /// <summary>Name of the desktop program's named pipe.</summary>
        public string PipeName { get; set; } = "RALDANOScannerBridge";
        public int ConnectionTimeoutMs { get; set; } = 5000;
        public int RequestTimeoutMs { get; set; } = 120000;
        public int ScanTimeoutSeconds { get; set; } = 300;
        public int SessionTimeoutSeconds { get; set; } = 300;
        /// <summary>"pipeline" turns pipeline mode on; anything else leaves it off.</summary>
        public string DefaultScanMode { get; set; } = "direct";
        public int MaxQueueSize { get; set; } = 100;
        /// <summary>"CurrentUser" or "LocalMachine".</summary>
        public string CertificateStore { get; set; } = "CurrentUser";
        public string CertificateSubject { get; set; } = "CN=localhost";
        public string? CertificateThumbprint { get; set; }
    }
}
