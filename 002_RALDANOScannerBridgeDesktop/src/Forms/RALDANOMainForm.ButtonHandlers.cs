/*
 * Routes window events into the form's shared async routines, awaiting each one. The routines are
 * refresh, reconnect with true, start-up and licence activation through a modal dialog. Clearing
 * the log and restoring from the tray run synchronously.
 */
using RALDANO.ScannerBridge.Desktop.Core;
using RALDANO.ScannerBridge.Desktop.Services;
using System;
using System.Windows.Forms;

namespace RALDANO.ScannerBridge.Desktop.Forms
{
    public partial class RALDANOMainForm : Form
    {
        private async void OnLicenseCheck(object? sender, EventArgs e)
        {
            await RefreshAsync();
        }

        private async void OnScanStarted(object? sender, EventArgs e)
        {
            await ConnectAsync(true);
        }

        private async void OnLanguageChanged2(object? sender, EventArgs e)
        {
            await StartupAsync();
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
                    CreateAndUpdatelicenseUI(LicenseHelper.LicenceDisplay, LicenseHelper.IsLicenseActivated);
                    AddLicenceMenu();
                    await ConnectAsync(true);
                }
            }
            catch
            {
            }
        }

        private void RefreshView() => RestoreFromTray();
    }
}
