/*
 * Runs the main window's scanner and licence workflows. Each call to the TWAIN service or the
 * licence helper is paired with button states, the status and message labels, and coloured log
 * lines. Two fields are shared state: the selected scanner id and the cached capabilities. The
 * form treats a source as belonging to the combo selection only when a source is open and that id
 * equals the selected item's name. Failures are written to the on-form log and the logger instead
 * of being rethrown.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using RALDANO.ScannerBridge.Contracts.DTOs;
using RALDANO.ScannerBridge.Desktop.Core;
using RALDANO.ScannerBridge.Desktop.Services;
using Microsoft.Extensions.Logging;

namespace RALDANO.ScannerBridge.Desktop.Forms
{
    public partial class RALDANOMainForm : Form
    {
        private async Task CloseScannerAsync()
        {
            try
            {
                // Both close buttons are disabled before the awaited close, so neither can start a
                // second close while the first is in progress.
                this.closeButton.Enabled = false;
                this.testScanButton.Enabled = false;
                this.statusLabel.Text = string.Concat(LanguageResourceManager.LBL_CLOSING_SCANNER, ResourceStrings.GetStringById(17965));
                this.AppendLog(ResourceStrings.GetStringById(17922), Color.Blue);
                await this.twainService.CloseSourceAsync();
                // Clearing the id and capabilities after a successful close stops later refreshes
                // from matching or describing the closed source.
                this.selectedScannerId = null;
                this.scannerCapabilities = null;
                this.openButton.Enabled = true;
                this.closeButton.Enabled = false;
                this.testScanButton.Enabled = false;
                this.scannerComboBox.Enabled = true;
                this.refreshButton.Enabled = true;
                // Rebuilds the message from the manufacturer and model of the still-selected item,
                // falling back to a fixed string and to the name when either is null. This also
                // drops any capability text a refresh had appended.
                RALDANOScannerInfo scanner = this.scannerComboBox.SelectedItem as RALDANOScannerInfo;
                if (scanner != null)
                {
                    this.messageLabel.Text = string.Concat((scanner.Manufacturer ?? ResourceStrings.GetStringById(17982)), ResourceStrings.GetStringById(17802), (scanner.Model ?? scanner.Name));
                }
                this.statusLabel.Text = LanguageResourceManager.LBL_SCANNER_CLOSED;
                this.AppendLog(ResourceStrings.GetStringById(16626), Color.Green);
            }
            catch (Exception innerException)
            {
                Exception ex = innerException;
                this.AppendLog(string.Concat(ResourceStrings.GetStringById(16441), ex.Message), Color.Red);
                this.logger.LogError(ex, ResourceStrings.GetStringById(16431));
                MessageBox.Show(string.Concat(LanguageResourceManager.MSG_SCANNER_CLOSE_ERROR, ResourceStrings.GetStringById(16416), ex.Message), LanguageResourceManager.LBL_CLOSE_ERROR, MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Only the first close button is re-enabled here, and the id and capabilities keep
                // their values, so the form still treats the source as the open one.
                this.closeButton.Enabled = true;
                this.statusLabel.Text = LanguageResourceManager.LBL_READY;
            }
        }

        private async Task DeactivateLicenseAsync()
        {
            try
            {
                // The whole form is disabled while the helper deactivates. An exception is
                // discarded by the empty catch, so the form is re-enabled on every path.
                this.Enabled = false;
                bool flag = await LicenseHelper.DeactivateLicence();
                if (flag)
                {
                    // Runs only on a true result: the UI is rebuilt from the helper's current
                    // display text and activation flag, then the menu is rebuilt and the form
                    // reconnects.
                    this.CreateAndUpdateLicenseUI(LicenseHelper.LicenceDisplay, LicenseHelper.IsLicenseActivated);
                    this.AddLicenceMenu();
                    await this.LoadScannersAsync(true);
                }
            }
            catch
            {
            }
            this.Enabled = true;
        }

        private async Task ActivateLicenseAsync()
        {
            try
            {
                // Activation is modal; only an OK result from the dialog leads to the
                // confirmation, the licence UI update and the reconnect.
                bool flag = new EnterLicenseForm().ShowDialog() == DialogResult.OK;
                if (flag)
                {
                    MessageBox.Show(LanguageResourceManager.MSG_LICENSE_ACTIVATED + LicenseHelper.LicenceDisplay);
                    this.CreateAndUpdateLicenseUI(LicenseHelper.LicenceDisplay, true);
                    this.AddLicenceMenu();
                    await this.LoadScannersAsync(true);
                }
            }
            catch
            {
            }
        }

        private async Task InitializeLicenseAsync()
        {
            this.AppendLog(ResourceStrings.GetStringById(18032), Color.Blue);
            try
            {
                // The licence is revalidated before the connection status is updated, so that
                // status reflects the revalidated licence.
                await LicenseHelper.RevalidateAsync();
                this.UpdateConnectionStatus();
                this.AppendLog(ResourceStrings.GetStringById(17675), Color.Gray);
                // Reading Handle creates the form's window handle if it does not yet exist; the
                // service is given that handle before the first connect.
                await this.twainService.InitializeAsync(this.Handle);
                this.AppendLog(ResourceStrings.GetStringById(16679), Color.Green);
                await this.LoadScannersAsync(false);
            }
            catch (Exception innerException)
            {
                Exception ex = innerException;
                this.AppendLog(string.Concat(ResourceStrings.GetStringById(16749), ex.Message), Color.Red);
                this.logger.LogError(ex, ResourceStrings.GetStringById(16709));
            }
        }

        private async Task RefreshSelectedScannerAsync()
        {
            // A null selection, or an item of another type, makes this method do nothing.
            object selectedItem = this.scannerComboBox.SelectedItem;
            RALDANOScannerInfo scanner = selectedItem as RALDANOScannerInfo;
            if (scanner != null)
            {
                try
                {
                    this.statusScannerLabel.Text = string.Concat(LanguageResourceManager.LBL_SCANNER, ResourceStrings.GetStringById(16837), scanner.Name);
                    this.messageLabel.Text = string.Concat((scanner.Manufacturer ?? ResourceStrings.GetStringById(16832)), ResourceStrings.GetStringById(16840), (scanner.Model ?? scanner.Name));
                    // Three cases: another source is open, this scanner is open, or nothing is
                    // open. With a source open under id "A" and "B" selected, a warning is logged
                    // and only the first close button stays usable.
                    if (this.twainService.IsSourceOpen && this.selectedScannerId != scanner.Name)
                    {
                        this.AppendLog(ResourceStrings.GetStringById(16852), Color.Orange);
                        this.openButton.Enabled = false;
                        this.closeButton.Enabled = true;
                        this.testScanButton.Enabled = false;
                    }
                    else if (this.twainService.IsSourceOpen && this.selectedScannerId == scanner.Name)
                    {
                        if (this.scannerCapabilities != null)
                        {
                            // Only the first five resolutions are listed. For example, with 100,
                            // 150, 200, 300, 600 and 1200, the text stops at 600. Feeder and
                            // flatbed suffixes are appended after the list.
                            string capabilityText = string.Concat(ResourceStrings.GetStringById(16669), string.Join(ResourceStrings.GetStringById(16710), this.scannerCapabilities.SupportedResolutions.Take(5)));
                            if (this.scannerCapabilities.SupportsFeeder)
                            {
                                capabilityText += ResourceStrings.GetStringById(16738);
                            }
                            if (this.scannerCapabilities.SupportsFlatbed)
                            {
                                capabilityText += ResourceStrings.GetStringById(16537);
                            }
                            this.messageLabel.Text = string.Concat(this.messageLabel.Text, ResourceStrings.GetStringById(16556), capabilityText);
                        }
                        this.openButton.Enabled = false;
                        this.closeButton.Enabled = true;
                        this.testScanButton.Enabled = true;
                    }
                    else
                    {
                        // With no source open, only opening is offered.
                        this.openButton.Enabled = true;
                        this.closeButton.Enabled = false;
                        this.testScanButton.Enabled = false;
                    }
                    this.AppendLog(string.Concat(ResourceStrings.GetStringById(16554), scanner.Name), Color.Blue);
                }
                catch (Exception innerException)
                {
                    Exception ex = innerException;
                    this.AppendLog(string.Concat(ResourceStrings.GetStringById(16569), ex.Message), Color.Red);
                    this.logger.LogError(ex, ResourceStrings.GetStringById(16602));
                }
            }
        }
    }
}
