/*
 * Stand-in for the licensing SDK that LicenseHelper calls (not served here). It acts like a
 * licence server that cannot be reached: no licence is stored, and activation, validation and
 * deactivation are refused.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using AmbirLicensing.Client.Http;
using AmbirLicensing.Client.MachineCode;
using AmbirLicensing.Client.Models;
using AmbirLicensing.Client.Storage;

namespace AmbirLicensing.Shared.DTOs
{
    public class StripePriceInfo
    {
    }
}

namespace AmbirLicensing.Client.Models
{
    public class LicenseInfo
    {
        public string LicenseKey { get; set; } = string.Empty;
        public DateTime? ExpiresAt { get; set; }
        public List<string>? Features { get; set; }
        public bool IsHidden { get; set; }
        public bool IsValid { get; set; }
    }

    public class ActivationResult
    {
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }
        public LicenseInfo? License { get; set; }
        public string? SessionToken { get; set; }
    }

    public class DeactivationResult
    {
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }
    }
}

namespace AmbirLicensing.Client.Http
{
    public class LicenseApiClient
    {
        public LicenseApiClient(HttpClient httpClient)
        {
        }
    }
}

namespace AmbirLicensing.Client.MachineCode
{
    public interface IMachineCodeProvider
    {
        string GetMachineCode();
    }

    public class WindowsMachineCodeProvider : IMachineCodeProvider
    {
        public string GetMachineCode() => Environment.MachineName;
    }
}

namespace AmbirLicensing.Client.Storage
{
    public interface ILicenseStorage
    {
        LicenseInfo? Load();
    }

    /// <summary>Holds no licence.</summary>
    public class WindowsLicenseStorage : ILicenseStorage
    {
        public WindowsLicenseStorage(LicenseManagerOptions options)
        {
        }

        public LicenseInfo? Load() => null;
    }
}

namespace AmbirLicensing.Client
{
    public class LicenseManagerOptions
    {
        public string ServerBaseUrl { get; set; } = string.Empty;
        public string AppId { get; set; } = string.Empty;
        public string LocalStoragePath { get; set; } = string.Empty;
        public string ApiKey { get; set; } = string.Empty;
        public string HmacKey { get; set; } = string.Empty;
        public string OfflineUnlockKey { get; set; } = string.Empty;
    }

    public interface ILicenseManager
    {
        LicenseInfo? GetLocalLicense();
        Task<LicenseInfo?> ValidateAsync(string licenseKey);
        Task<ActivationResult> ActivateAsync(string licenseKey);
        Task<DeactivationResult> DeactivateAsync();
        Task<DeactivationResult> DeactivateAsync(string licenseKey);
    }

    /// <summary>Answers as a licence server that cannot be reached.</summary>
    public class LicenseManager : ILicenseManager
    {
        private const string Unreachable = "The licence server cannot be reached.";
        private readonly ILicenseStorage _storage;

        public LicenseManager(LicenseApiClient apiClient, IMachineCodeProvider machineCodeProvider, ILicenseStorage storage,
            LicenseManagerOptions options, object? logger)
        {
            _storage = storage;
        }

        public LicenseInfo? GetLocalLicense() => _storage.Load();

        public Task<LicenseInfo?> ValidateAsync(string licenseKey) => Task.FromResult<LicenseInfo?>(null);

        public Task<ActivationResult> ActivateAsync(string licenseKey) =>
            Task.FromResult(new ActivationResult { Success = false, ErrorMessage = Unreachable });

        public Task<DeactivationResult> DeactivateAsync() =>
            Task.FromResult(new DeactivationResult { Success = false, ErrorMessage = Unreachable });

        public Task<DeactivationResult> DeactivateAsync(string licenseKey) => DeactivateAsync();
    }
}
