/*
 * Keeps a process-wide view of the current license in static state and exposes it as feature flags
 * for the rest of the app. The static constructor builds the machine code provider, then the SDK
 * license manager with its HTTP client and local storage, and then captures the machine code on a
 * background task. IsLicenseValid reads the stored license without the network, and
 * RevalidateAsync contacts the server only when that stored license has expired. ActivateLicense
 * and DeactivateLicence always go to the server, and every path ends by setting or clearing the
 * same flags and masked display key. ApplyEvaluationWatermark uses none of this state and takes
 * validity as a parameter.
 */
using AmbirLicensing.Client;
using AmbirLicensing.Client.Http;
using AmbirLicensing.Client.MachineCode;
using AmbirLicensing.Client.Models;
using AmbirLicensing.Client.Storage;
using AmbirLicensing.Shared.DTOs;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace RALDANO.ScannerBridge.Desktop.Services;

// ---------------------------------------------------------------------------
// LicenseHelper
// Static facade over AmbirLicensing.Client.LicenseManager.
// Handles activation, deactivation, revalidation and the feature flags
// derived from the current license.
// ---------------------------------------------------------------------------

public class LicenseHelper
{
    // ---------------------------------------------------------------------------
    // Private state
    // ---------------------------------------------------------------------------

    /// <summary>SDK <see cref="ILicenseManager"/> instance; assigned by <see cref="InitializeLicenseManager"/> in the static constructor.</summary>
    private static ILicenseManager? _licenseManager;

    /// <summary>Session token returned by the last successful activation.</summary>
    private static string? _sessionToken;

    /// <summary>Machine code provider — constructed in the static constructor and used by <see cref="CaptureMachineCode"/>.</summary>
    private static readonly IMachineCodeProvider _machineCodeProvider;

    private static List<StripePriceInfo> _prices = [];

    /// <summary>Application ID registered with the licensing server.</summary>
    private static string _appId = ResourceStrings.GetStringById(30884);

    /// <summary>Hardware fingerprint captured in the background after startup.</summary>
    private static string _machineCode = "";

    /// <summary>Raw license key forwarded to the SDK on deactivation.</summary>
    private static string _licenseKey = string.Empty;

    // ---------------------------------------------------------------------------
    // Public feature flags
    // ---------------------------------------------------------------------------

    public static bool BarcodeActiveLicenceStatus { get; private set; } = false;
    /// <summary>
    /// These flags and the barcode flag above start false. They are set together by ApplyLicense or
    /// ActivateLicense and cleared together by ResetLicenseState, so readers can see stale values
    /// while an async activation is still in progress.
    /// </summary>
    public static bool OcrActiveLicenceStatus { get; private set; } = false;
    public static bool WatermarkActiveLicenceStatus { get; private set; } = false;
    public static bool ThirdPartyScannerActiveLicenceStatus { get; private set; } = false;
    public static bool IsLicenseActivationHidden { get; private set; } = false;

    // ---------------------------------------------------------------------------
    // Public state
    // ---------------------------------------------------------------------------

    /// <summary>True once a valid license has been applied.</summary>
    public static bool IsLicenseActivated { get; private set; } = false;

    /// <summary>Masked license key for UI display.</summary>
    public static string LicenceDisplay { get; private set; }

    // ---------------------------------------------------------------------------
    // Static constructor — sets up the SDK and captures the machine code in the background.
    // ---------------------------------------------------------------------------
    static LicenseHelper()
    {
        // Must run before InitializeLicenseManager, because the provider is passed into the
        // LicenseManager constructor there.
        _machineCodeProvider = CreateMachineCodeProvider();
        InitializeLicenseManager();
        // Fire-and-forget, so the static constructor returns without waiting for the hardware
        // query.
        Task.Run(() => CaptureMachineCode());
    }

    // ---------------------------------------------------------------------------
    // Public API
    // ---------------------------------------------------------------------------

    /// <summary>
    /// Draws a semi-transparent diagonal watermark over a copy of the bitmap
    /// when <paramref name="isLicenseValid"/> is false.
    /// Font scales to the bitmap dimensions automatically.
    /// Returns the original bitmap unchanged when license is valid.
    /// </summary>
    public static Bitmap ApplyEvaluationWatermark(Bitmap source, bool isLicenseValid)
    {
        // Returns the same instance rather than a copy, so the caller must not dispose both the
        // argument and the result as if they were separate bitmaps.
        if (isLicenseValid) return source;

        int width = source.Width;
        int height = source.Height;

        // The result is always 32bpp ARGB whatever the source format, and the caller owns it. The
        // source is only read and is never disposed here.
        var result = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        using var graphics = Graphics.FromImage(result);

        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.CompositingMode = CompositingMode.SourceOver;
        graphics.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;

        // Draw original image first
        graphics.DrawImage(source, 0, 0, width, height);

        // ---------------------------------------------------
        // Scale font size based on image dimensions
        // ---------------------------------------------------
        double diagonal = Math.Sqrt(width * width + height * height);

        // Larger font on larger images
        float fontSize = (float)(diagonal / 18.0);

        // Font size is derived from the diagonal: a 1800×2400 image has diagonal 3000, giving a
        // starting size of about 166.7.
        string watermarkText = ResourceStrings.GetStringById(30734);

        var font = new Font(
            ResourceStrings.GetStringById(30957),
            fontSize,
            FontStyle.Bold
        );

        // The width is measured at the starting size before checking it against the limit below.
        SizeF textSize = graphics.MeasureString(watermarkText, font);

        // Auto adjust font if too wide
        while (textSize.Width > diagonal * 0.85f)
        {
            // Shrinks in steps of 2 until the measured width is at most 85% of the diagonal. For
            // the 3000 diagonal that limit is 2550 pixels. Each discarded font is disposed before
            // the next is created.
            fontSize -= 2;

            font.Dispose();
            font = new Font(
                ResourceStrings.GetStringById(30957),
                fontSize,
                FontStyle.Bold
            );

            textSize = graphics.MeasureString(watermarkText, font);
        }

        // Ownership of whichever font survived the loop passes to this block, so it is disposed
        // once the drawing is done.
        using (font)
        {
            // ---------------------------------------------------
            // Repeated diagonal watermark
            // ---------------------------------------------------
            using var brush = new SolidBrush(
                Color.FromArgb(64, 255, 0, 0)
            );

            // Moves the origin to the image centre so the rotation below pivots there and the text
            // stays centred.
            graphics.TranslateTransform(width / 2f, height / 2f);

            // GDI+ rotates positive angles clockwise with y pointing down, so -35 makes the text
            // rise from left to right.
            graphics.RotateTransform(-35);

            float spacingX = (float)(diagonal * 0.6);
            float spacingY = spacingX / 3f;

            // Draws three copies. For rows -1, 0 and 1, startY is -spacingY, 0 and +spacingY; with
            // a 3000 diagonal that is -600, 0 and 600. Each row is also shifted sideways by 30% of
            // the text width in the opposite direction to its row index.
            for (int row = -1; row <= 1; row++)
            {
                float xOffset = textSize.Width * 0.3f;

                float startX =
                    -textSize.Width / 2f - (row * xOffset);

                float startY = row * spacingY;

                graphics.DrawString(
                    watermarkText,
                    font,
                    brush,
                    startX,
                    startY
                );
            }
            // Clears the translate and rotate so the Graphics object holds no leftover transform
            // before it is disposed.
            graphics.ResetTransform();
        }

        return result;
    }

    /// <summary>
    /// Reads the locally persisted license. A present, unexpired license is applied;
    /// otherwise all feature flags are reset.
    /// </summary>
    public static void IsLicenseValid()
    {
        // Read the locally persisted license synchronously — no network.
        var storedLicense = _licenseManager!.GetLocalLicense();

        // A license with no ExpiresAt counts as unexpired, so it is applied here on every call.
        if (storedLicense != null && !IsExpired(storedLicense))
        {
            _licenseKey = storedLicense.LicenseKey;
            ApplyLicense(storedLicense);
            return;
        }

        // Keep the key so a later deactivation can reference it.
        if (storedLicense != null) _licenseKey = storedLicense.LicenseKey;

        // Reached for both a missing license and an expired one. The flags clear but the key kept
        // above survives.
        ResetLicenseState();
    }

    /// <summary>
    /// Checks an expired local license against the server; applies the result
    /// when valid, otherwise resets all feature flags.
    /// </summary>
    public static async Task RevalidateAsync()
    {
        var license = _licenseManager!.GetLocalLicense();
        // Does nothing when there is no stored license or it is still current, so calling it on a
        // valid license never hits the network.
        if (license == null || !IsExpired(license)) return;

        LicenseInfo? validated;
        try
        {
            validated = await _licenseManager.ValidateAsync(license.LicenseKey);
        }
        catch (Exception)
        {
            // Network or SDK errors are treated like an invalid response, so a failed revalidation
            // turns all features off.
            validated = null;
        }

        if (validated != null && validated.IsValid)
            ApplyLicense(validated);
        else
            ResetLicenseState();
    }

    // ---------------------------------------------------------------------------
    // Private helpers
    // ---------------------------------------------------------------------------

    /// <summary>Returns true when the license has an expiry date and that date has passed.</summary>
    private static bool IsExpired(LicenseInfo license)
    {
        // Compares against local time. A null expiry never expires.
        return license.ExpiresAt.HasValue && license.ExpiresAt.Value < DateTime.Now;
    }

    /// <summary>
    /// Applies a <see cref="LicenseInfo"/> to the static feature flags
    /// and display properties.
    /// </summary>
    private static void ApplyLicense(LicenseInfo license)
    {
        var features = license.Features;
        if (features != null)
        {
            // Each flag is true when any feature string equals its resource-defined name. Matching
            // is case-sensitive and ordinal. When Features is null the flags keep their previous
            // values.
            BarcodeActiveLicenceStatus = features.Any(f => f.Equals(ResourceStrings.GetStringById(17409)));
            OcrActiveLicenceStatus = features.Any(f => f.Equals(ResourceStrings.GetStringById(17450)));
            WatermarkActiveLicenceStatus = features.Any(f => f.Equals(ResourceStrings.GetStringById(16976)));
            ThirdPartyScannerActiveLicenceStatus = features.Any(f => f.Equals(ResourceStrings.GetStringById(17022)));
        }

        IsLicenseActivationHidden = license.IsHidden;
        IsLicenseActivated = true;
        // IsLicenseActivationHidden is set just above on purpose, because MaskKey reads it to
        // choose between a full mask and the last segment.
        LicenceDisplay = MaskKey(license.LicenseKey);
    }

    /// <summary>Resets all feature flags to their fail-safe off state and clears display data.</summary>
    private static void ResetLicenseState()
    {
        IsLicenseActivationHidden = false;
        IsLicenseActivated = false;
        BarcodeActiveLicenceStatus = false;
        OcrActiveLicenceStatus = false;
        WatermarkActiveLicenceStatus = false;
        ThirdPartyScannerActiveLicenceStatus = false;
        LicenceDisplay = string.Empty;
    }

    /// <summary>
    /// Masks a five-segment license key for UI display. Hidden activations get a
    /// fully masked value; otherwise only the last segment is shown. Returns the raw
    /// key unchanged if it does not have five segments.
    /// </summary>
    public static string MaskKey(string key)
    {
        // Null, empty or whitespace keys are returned as given.
        if (string.IsNullOrWhiteSpace(key)) return key;
        var parts = key.Split('-');
        // A key such as AAAA-BBBB-CCCC-DDDD-EEEE splits into 5 parts and is masked. A 4-segment
        // key is returned raw.
        if (parts.Length != 5) return key;
        // For the example key, a non-hidden activation yields the resource prefix followed by
        // EEEE, while a hidden one yields a fixed string with no part of the key.
        return IsLicenseActivationHidden ? ResourceStrings.GetStringById(18310) : ResourceStrings.GetStringById(30829) + parts[4];
    }

    /// <summary>
    /// Deactivates any current license, then activates the given key against the
    /// licensing server and applies the result.
    /// </summary>
    public static async Task<bool> ActivateLicense(string licenseKey)
    {
        // Its result is ignored, so activation proceeds even if the previous key could not be
        // released.
        await DeactivateLicence();

        var result = await _licenseManager!.ActivateAsync(licenseKey);

        // Flags are set only when the call succeeded and the returned license is present and
        // valid.
        if (result != null && result.Success && result.License != null && result.License.IsValid)
        {
            var features = result.License.Features;
            if (features != null)
            {
                BarcodeActiveLicenceStatus = features.Any(f => f.Equals(ResourceStrings.GetStringById(16770)));
                OcrActiveLicenceStatus = features.Any(f => f.Equals(ResourceStrings.GetStringById(16778)));
                WatermarkActiveLicenceStatus = features.Any(f => f.Equals(ResourceStrings.GetStringById(16812)));
                ThirdPartyScannerActiveLicenceStatus = features.Any(f => f.Equals(ResourceStrings.GetStringById(16817)));
            }

            IsLicenseActivated = true;
            IsLicenseActivationHidden = result.License.IsHidden;
            _licenseKey = licenseKey;
            // An empty token leaves the previous session token in place.
            if (!string.IsNullOrEmpty(result.SessionToken))
                _sessionToken = result.SessionToken;

            LicenceDisplay = MaskKey(licenseKey);
        }
        else
        {
            // LicenceDisplay is not touched on this path.
            BarcodeActiveLicenceStatus = false;
            IsLicenseActivated = false;
            OcrActiveLicenceStatus = false;
            IsLicenseActivationHidden = false;
            ThirdPartyScannerActiveLicenceStatus = false;
            WatermarkActiveLicenceStatus = false;
        }

        // Reports the server's success flag alone, independent of License.IsValid.
        return result != null && result.Success;
    }

    /// <summary>
    /// Deactivates the license. Uses the stored key if present, otherwise lets the SDK
    /// resolve it. Resets all feature flags when deactivation succeeds; returns false
    /// on any failure.
    /// </summary>
    public static async Task<bool> DeactivateLicence()
    {
        try
        {
            // An empty stored key selects the parameterless overload, which leaves it to the SDK
            // to resolve which license to release.
            var result = string.IsNullOrEmpty(_licenseKey)
                ? await _licenseManager!.DeactivateAsync()
                : await _licenseManager!.DeactivateAsync(_licenseKey);

            // A successful deactivation clears all flags through ResetLicenseState. An
            // unsuccessful one sets IsLicenseActivated to true and leaves the other flags as they
            // were.
            IsLicenseActivated = !result.Success;
            if (!IsLicenseActivated)
                ResetLicenseState();

            return result.Success;
        }
        catch (Exception)
        {
            // Any exception, including a timeout from the 10-second HTTP client, leaves every flag
            // unchanged.
            return false;
        }
    }

    /// <summary>Constructs and returns the platform <see cref="IMachineCodeProvider"/>.</summary>
    private static IMachineCodeProvider CreateMachineCodeProvider()
    {
        return new WindowsMachineCodeProvider();
    }

    /// <summary>
    /// Builds and returns the <see cref="ILicenseStorage"/> backend from the supplied options.
    /// </summary>
    private static ILicenseStorage CreateStorage(LicenseManagerOptions options)
    {
        return new WindowsLicenseStorage(options);
    }

    /// <summary>
    /// One-time SDK initialization. Wires up the HTTP client with the server base
    /// URL, optionally attaches the API key, then constructs the storage backend
    /// and the <see cref="ILicenseManager"/>.
    /// </summary>
    private static void InitializeLicenseManager()
    {
        var options = new LicenseManagerOptions
        {
            ServerBaseUrl = ResourceStrings.GetStringById(18345),
            AppId = _appId,
            LocalStoragePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                ResourceStrings.GetStringById(18381)),
            ApiKey = ResourceStrings.GetStringById(18397),
            HmacKey = ResourceStrings.GetStringById(18426),
            OfflineUnlockKey = ""
        };

        // TrimEnd stops a trailing slash on the base URL from doubling up with the appended path.
        // The 10-second timeout applies to every SDK request made through this client.
        var httpClient = new System.Net.Http.HttpClient
        {
            BaseAddress = new Uri(options.ServerBaseUrl.TrimEnd('/') + ResourceStrings.GetStringById(18329)),
            Timeout = TimeSpan.FromSeconds(10)
        };

        // The header is added only when the key is non-empty, so requests go out without it
        // otherwise.
        if (!string.IsNullOrEmpty(options.ApiKey))
        {
            httpClient.DefaultRequestHeaders.Add(ResourceStrings.GetStringById(17582), options.ApiKey);
        }

        var apiClient = new LicenseApiClient(httpClient);
        // Clears any session token, so the token only ever comes from an activation made after
        // this setup.
        _sessionToken = null;

        var storage = CreateStorage(options);
        _licenseManager = new LicenseManager(apiClient, _machineCodeProvider, storage, options, null);
    }

    /// <summary>
    /// Captures the hardware machine code into <see cref="_machineCode"/>.
    /// Failure is silently ignored.
    /// </summary>
    private static void CaptureMachineCode()
    {
        try
        {
            // Any exception is swallowed and leaves the field empty.
            _machineCode = _machineCodeProvider.GetMachineCode();
        }
        catch (Exception)
        {
            // Machine code is best-effort
        }
    }
}
