/*
 * Opens the scanner picked in the combo box, caches its name and capabilities, and runs quick
 * scans that reuse that connection. OpenSelectedScannerAsync sets selectedScannerId and
 * scannerCapabilities. ScanAsync reads selectedScannerId to decide whether to borrow the open
 * source or to open and close one around a single scan. QuickScanAsync hands the cached
 * capabilities to its dialog and forwards the dialog's choice to ScanAsync. Progress goes to
 * AppendLog in colour, and failures also go to the logger.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using RALDANO.ScannerBridge.Contracts.DTOs;
using RALDANO.ScannerBridge.Desktop.Core;
using Microsoft.Extensions.Logging;

namespace RALDANO.ScannerBridge.Desktop.Forms;

/// <summary>
///  Main application window for RALDANO Scanner Bridge
/// </summary>
public partial class RALDANOMainForm : Form
{
    /// <summary>
    /// On success, the selection, refresh and open controls are disabled so the open scanner cannot
    /// change under later scans. On any failure, a source it opened is closed, both cached fields
    /// are cleared and Open is re-enabled.
    /// </summary>
    private async Task OpenSelectedScannerAsync()
    {
        RALDANOScannerInfo? info = this.scannerComboBox.SelectedItem as RALDANOScannerInfo;
        if (info == null)
        {
            MessageBox.Show(LanguageResourceManager.MSG_SELECT_SCANNER, LanguageResourceManager.LBL_NO_SCANNER, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        try
        {
            this.openButton.Enabled = false;
            this.statusLabel.Text = LanguageResourceManager.LBL_OPENING_SCANNER + "...";
            this.AppendLog($"Opening scanner {info.Name}...", Color.Blue);
            await this.twainService.OpenSourceAsync(info.Name);
            // Set only after OpenSourceAsync returns, so a failed open never records a scanner
            // name.
            this.selectedScannerId = info.Name;
            this.AppendLog("Getting capabilities...", Color.Gray);
            this.scannerCapabilities = await this.twainService.GetCapabilitiesAsync(info.Name);
            // Only the first five resolutions are listed. For example, 75, 100, 150, 200, 300, 600
            // shows as "Resolutions: 75, 100, 150, 200, 300".
            string capsText = "Resolutions: " + string.Join(", ", this.scannerCapabilities.SupportedResolutions.Take(5));

            if (this.scannerCapabilities.SupportsFeeder) capsText += ", ADF";
            if (this.scannerCapabilities.SupportsFlatbed) capsText += ", Flatbed";
            // A null manufacturer becomes "Unknown", and a null model falls back to the scanner
            // name.
            this.messageLabel.Text = $"{info.Manufacturer ?? "Unknown"} {info.Model ?? info.Name}\n{capsText}";
            this.openButton.Enabled = false;
            this.closeButton.Enabled = true;
            this.testScanButton.Enabled = true;
            this.scannerComboBox.Enabled = false;
            this.refreshButton.Enabled = false;
            this.statusLabel.Text = LanguageResourceManager.LBL_SCANNER_OPENED;
            this.AppendLog($"Scanner ready: {info.Name}", Color.Green);
        }
        catch (Exception ex)
        {
            // A source that opened before the failure is closed again, so nothing stays open
            // behind the cleared fields; an error from this close is swallowed.
            if (this.selectedScannerId != null)
            {
                try { await this.twainService.CloseSourceAsync(); } catch { }
            }
            this.selectedScannerId = null;
            this.scannerCapabilities = null;
            this.AppendLog($"Failed to open scanner: {ex.Message}", Color.Red);
            this.logger.LogError(ex, "Failed to open scanner");
            MessageBox.Show($"{LanguageResourceManager.MSG_SCANNER_OPEN_FAILED}: {ex.Message}", LanguageResourceManager.LBL_OPEN_ERROR, MessageBoxButtons.OK, MessageBoxIcon.Error);
            this.openButton.Enabled = true;
            this.statusLabel.Text = LanguageResourceManager.LBL_READY;
        }
    }

    private async Task ScanAsync(RALDANOScannerInfo info, RALDANOScanParameters p)
    {
        List<RALDANOScannedImage> scannedResults = new List<RALDANOScannedImage>();
        // Decided once, before any work. If scanner "A" is already open and "A" is scanned,
        // keepOpen is true and no open or close happens. Any other scanner gets its own open and
        // close, and a scanner that the Open button had opened is opened again afterwards, since
        // the service holds one source at a time.
        bool keepOpen = this.twainService.IsSourceOpen && this.selectedScannerId == info.Name;
        string? openedScannerId = this.twainService.IsSourceOpen ? this.selectedScannerId : null;
        try
        {
            // The whole form stays disabled during the scan, and the finally block re-enables it
            // even after a failure.
            this.Enabled = false;
            this.AppendLog($"Starting scan with {info.Name}...", Color.Blue);
            if (!keepOpen)
            {
                this.AppendLog($"Opening scanner {info.Name}...", Color.Gray);
                await this.twainService.OpenSourceAsync(info.Name);
                this.selectedScannerId = info.Name;
            }
            else
            {
                this.AppendLog("Reusing open scanner connection...", Color.Gray);
            }

            List<RALDANOScannedImage> scanImages = await this.twainService.ScanAsync(p);
            scannedResults = scanImages;
            // Closes only a connection this call opened, so a scanner opened by
            // OpenSelectedScannerAsync stays available.
            if (!keepOpen)
            {
                this.AppendLog("Closing scanner...", Color.Gray);
                await this.twainService.CloseSourceAsync();
                this.selectedScannerId = null;
            }
        }
        catch (Exception ex)
        {
            this.AppendLog($"Scan failed: {ex.Message}", Color.Red);
            this.logger.LogError(ex, "Scan failed");
            // Errors from this cleanup close are swallowed so that only the scan failure is
            // logged.
            if (!keepOpen && this.twainService.IsSourceOpen)
            {
                try
                {
                    await this.twainService.CloseSourceAsync();
                    this.selectedScannerId = null;
                }
                catch { }
            }
        }
        finally
        {
            if (!keepOpen && openedScannerId != null)
                this.selectedScannerId = await this.twainService.OpenSourceAsync(openedScannerId) ? openedScannerId : null;
            this.Enabled = true;
        }
        // Runs after the form is re-enabled. Results are stored before the close, so a failing
        // close still previews the pages, while a failed scan leaves the list empty.
        if (scannedResults.Count > 0)
        {
            this.ShowScanPreview(scannedResults);
        }
    }

    private async Task QuickScanAsync()
    {
        // Stops early when no scanners have been found, before any dialog is built.
        if (this.scanners.Count == 0)
        {
            MessageBox.Show(LanguageResourceManager.LBL_NO_SCANNERS_AVAILABLE + ". Please scan for scanners first.", LanguageResourceManager.LBL_NO_SCANNERS, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        RALDANOScannerInfo? selectedScanner = this.scannerComboBox.SelectedItem as RALDANOScannerInfo;
        using (RALDANOQuickScanForm quickScanForm = new RALDANOQuickScanForm(this.scanners, selectedScanner))
        {
            if (selectedScanner != null && this.scannerCapabilities != null)
            {
                quickScanForm.SetCapabilities(this.scannerCapabilities);
            }
            if (quickScanForm.ShowDialog(this) == DialogResult.OK)
            {
                RALDANOScannerInfo? scannerToScan = quickScanForm.SelectedScanner;
                RALDANOScanParameters parameters = quickScanForm.ScanParameters;
                if (scannerToScan != null)
                {
                    // Awaited inside the using block, so the dialog is disposed only after the
                    // scan completes.
                    await this.ScanAsync(scannerToScan, parameters);
                }
            }
        }
    }
}
