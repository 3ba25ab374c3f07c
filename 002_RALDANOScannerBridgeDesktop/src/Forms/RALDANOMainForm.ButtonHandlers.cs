/*
 * Routes window events into the form's shared async routines, awaiting each one. The routines are
 * refreshing the selected scanner, reloading the scanner list, opening the selected scanner and
 * licence activation through a modal dialog. Clearing the log runs synchronously.
 */
using RALDANO.ScannerBridge.Desktop.Core;
using RALDANO.ScannerBridge.Desktop.Services;
using System;
using System.Windows.Forms;

namespace RALDANO.ScannerBridge.Desktop.Forms
{
    public partial class RALDANOMainForm : Form
    {
        private async void OnScannerSelectionChanged(object? sender, EventArgs e)
        {
            await RefreshSelectedScannerAsync();
        }

        private async void OnRefreshScannersClick(object? sender, EventArgs e)
        {
            await LoadScannersAsync(true);
        }

        private async void OnOpenScannerClick(object? sender, EventArgs e)
        {
            await OpenSelectedScannerAsync();
        }

        private void ClearLog(object? sender, EventArgs e) => logBox.Clear();

        private async void OnLicenseActivate(object? sender, EventArgs e)
        {
            try
            {
                var licenseForm = new EnterLicenseForm();
                // Only an OK result shows the activation message, rebuilds the licence display
                // from LicenseHelper, adds the licence menu and then reconnects; cancelling
                // changes nothing.
                if (licenseForm.ShowDialog() == DialogResult.OK)
                {
                    MessageBox.Show(LanguageResourceManager.MSG_LICENSE_ACTIVATED + LicenseHelper.LicenceDisplay);
                    CreateAndUpdateLicenseUI(LicenseHelper.LicenceDisplay, LicenseHelper.IsLicenseActivated);
                    AddLicenceMenu();
                    await LoadScannersAsync(true);
                }
            }
            catch
            {
            }
        }
    }
}
