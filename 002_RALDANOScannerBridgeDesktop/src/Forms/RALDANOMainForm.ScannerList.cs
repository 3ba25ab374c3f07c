/*
 * Fills the scanner drop-down from the TWAIN service and runs a one-page test scan on the selected
 * entry. LoadScannersAsync can ask the service to rediscover devices first, then replaces both the
 * shared scanners field and the combo box items. ScanDocumentAsync reads that combo box selection
 * and needs twainService to already have an open source. Each method disables its controls while
 * it awaits and re-enables them in finally, so failures never leave the form locked.
 */
using RALDANO.ScannerBridge.Contracts.DTOs;
using RALDANO.ScannerBridge.Contracts.Enums;
using RALDANO.ScannerBridge.Desktop.Core;
using Microsoft.Extensions.Logging;

namespace RALDANO.ScannerBridge.Desktop.Forms;

public partial class RALDANOMainForm : Form
{
    /// <summary>
    /// When refreshing is false the service's current source list is read without asking it to
    /// rediscover devices.
    /// </summary>
    private async Task LoadScannersAsync(bool refreshing)
    {
        try
        {
            // Blocks a second refresh or a selection change while the awaits are pending.
            refreshButton.Enabled = false;
            scannerComboBox.Enabled = false;
            AppendLog(ResourceStrings.GetStringById(16465), Color.Gray);

            if (refreshing)
            {
                await twainService.RefreshScannersAsync();
            }

            List<RALDANOScannerInfo> loadedScanners = await twainService.GetSourcesAsync();

            // The field is assigned before the items are rebuilt, so both hold the same list after
            // a successful load.
            scanners = loadedScanners;
            scannerComboBox.Items.Clear();
            foreach (RALDANOScannerInfo scanner in loadedScanners)
            {
                scannerComboBox.Items.Add(scanner);
            }

            if (loadedScanners.Count > 0)
            {
                // Selecting index 0 lets a scan start straight away; with an empty list nothing is
                // selected, and ScanDocumentAsync then shows its select-scanner warning.
                scannerComboBox.SelectedIndex = 0;
                AppendLog(ResourceStrings.GetStringById(16500) + loadedScanners.Count + ResourceStrings.GetStringById(16511), Color.Green);
            }
            else
            {
                AppendLog(ResourceStrings.GetStringById(20355), Color.Orange);
                messageLabel.Text = LanguageResourceManager.LBL_NO_SCANNERS_AVAILABLE;
            }
        }
        catch (Exception ex)
        {
            // Only logged, never rethrown; if GetSourcesAsync throws, the earlier list and items
            // stay as they were.
            AppendLog(ResourceStrings.GetStringById(20369) + ex.Message, Color.Red);
            logger.LogError(ex, ResourceStrings.GetStringById(20405));
        }
        finally
        {
            refreshButton.Enabled = true;
            scannerComboBox.Enabled = true;
        }
    }

    private async Task ScanDocumentAsync()
    {
        object? value = scannerComboBox.SelectedItem;
        // Rejects both a null selection and any item that is not a scanner info.
        if (value is not RALDANOScannerInfo selectedScanner)
        {
            MessageBox.Show(LanguageResourceManager.MSG_SELECT_SCANNER, LanguageResourceManager.LBL_NO_SCANNER, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Only checks the source state and never opens a source itself.
        if (!twainService.IsSourceOpen)
        {
            MessageBox.Show(LanguageResourceManager.MSG_OPEN_SCANNER_SOURCE, LanguageResourceManager.LBL_SOURCE_NOT_OPEN, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        try
        {
            testScanButton.Enabled = false;
            statusLabel.Text = LanguageResourceManager.LBL_SCANNING + ResourceStrings.GetStringById(20096);
            AppendLog(ResourceStrings.GetStringById(20106) + selectedScanner.Name + ResourceStrings.GetStringById(20096), Color.Blue);
            // Fixed test settings: MaxPages 1 caps the run at a single page.
            RALDANOScanParameters scanParams = new()
            {
                Resolution = 150,
                ColorMode = RALDANOColorMode.Grayscale,
                PageSize = RALDANOPageSize.A4,
                MaxPages = 1,
            };
            List<RALDANOScannedImage> result = await twainService.ScanAsync(scanParams);

            List<RALDANOScannedImage> images = result;
            if (images.Count > 0)
            {
                AppendLog(ResourceStrings.GetStringById(20167) + images.Count + ResourceStrings.GetStringById(20211), Color.Green);
                ShowScanPreview(images);
            }
            else
            {
                // An empty result is a warning rather than an error, and no preview is shown.
                AppendLog(ResourceStrings.GetStringById(20082), Color.Orange);
            }
        }
        catch (Exception ex)
        {
            AppendLog(ResourceStrings.GetStringById(19654) + ex.Message, Color.Red);
            logger.LogError(ex, ResourceStrings.GetStringById(19667));
            // Unlike a failed load, a failed scan also interrupts the user with a dialog.
            MessageBox.Show(LanguageResourceManager.LBL_SCAN_FAILED + ResourceStrings.GetStringById(19707) + ex.Message,
                LanguageResourceManager.LBL_SCAN_ERROR, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            testScanButton.Enabled = true;
            statusLabel.Text = LanguageResourceManager.LBL_READY;
        }
    }
}
