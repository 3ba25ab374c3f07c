/*
 * Translates scanner-service events into main-window status labels and coloured log lines, and
 * opens the modal dialogs that the rest of the form triggers. Every event handler first calls
 * RALDANOUiThread.EnsureUiThread with a callback that re-invokes the same handler. When that call
 * returns false, the handler stops there, so labels and the log are only touched on the pass that
 * continues. isConnected is shared form state set from connection events. Dialogs are shown
 * modally with this form as owner and disposed when they close.
 */
using System.Drawing;
using RALDANO.ScannerBridge.Desktop.Core;
using RALDANO.ScannerBridge.Desktop.Interfaces;
using RALDANO.ScannerBridge.Desktop.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace RALDANO.ScannerBridge.Desktop.Forms;

/// <summary>
/// Main application form
/// </summary>
public partial class RALDANOMainForm : Form
{
    /// <summary>
    /// Keeps isConnected and both connection labels in step, so the flag and the green or red label
    /// text always agree.
    /// </summary>
    private void OnPipeConnectionChanged(object? sender, RALDANOPipeConnectionChangedEventArgs e)
    {
        // Ensure UI thread for status label updates
        if (!RALDANOUiThread.EnsureUiThread(this, () => OnPipeConnectionChanged(sender, e)))
            return;

        if (e.IsConnected)
        {
            isConnected = true;
            connectionStatusLabel.Text = LanguageResourceManager.LBL_SERVICE_CONNECTED;
            connectionLabel.ForeColor = Color.Green;
            connectionLabel.Text = LanguageResourceManager.LBL_CONNECTED;
            AppendLog("Connected to scanner service", Color.Green);
        }
        else
        {
            isConnected = false;
            connectionStatusLabel.Text = LanguageResourceManager.LBL_SERVICE_DISCONNECTED;
            connectionLabel.ForeColor = Color.Red;
            connectionLabel.Text = LanguageResourceManager.LBL_DISCONNECTED;
            AppendLog("Disconnected from scanner service", Color.Orange);
        }

        // Runs after either branch, so connects and disconnects both refresh the clock.
        UpdateClock();
    }

    /// <summary>
    /// Logs each incoming command's type and request ID in blue.
    /// </summary>
    private void OnCommandReceived(object? sender, RALDANOCommandReceivedEventArgs e)
    {
        // Ensure UI thread for status label updates
        if (!RALDANOUiThread.EnsureUiThread(this, () => OnCommandReceived(sender, e)))
            return;

        AppendLog(
            $"Command received: {e.Command.CommandType} (ID: {e.Command.RequestId})",
            Color.Blue);

        UpdateClock();
    }

    /// <summary>
    /// Progress 40 with message "Feeding" shows the scanning label followed by " (40%) - Feeding"
    /// in the status bar.
    /// </summary>
    private void OnScanProgress(object? sender, Contracts.DTOs.RALDANOScanProgressEventArgs e)
    {
        // Ensure UI thread for toolbar updates
        if (!RALDANOUiThread.EnsureUiThread(this, () => OnScanProgress(sender, e)))
            return;

        // Update toolbar
        statusLabel.Text = $"{LanguageResourceManager.LBL_SCANNING} ({e.Progress}%) - {e.Message}";

        AppendLog($"Scanning: {e.Progress}% - {e.Message}", Color.Gray);
    }

    private void OnScanCompleted(object? sender, RALDANOScanCompletedEventArgs e)
    {
        // Ensure UI thread for status label updates
        if (!RALDANOUiThread.EnsureUiThread(this, () => OnScanCompleted(sender, e)))
            return;

        // Puts the status bar back to ready, replacing the last progress text.
        statusLabel.Text = LanguageResourceManager.LBL_READY;

        // The F2 format gives two decimals, so 3.456 seconds is logged as "3.46s".
        AppendLog(
            $"Scan completed: {e.TotalPages} pages in {e.ElapsedTime.TotalSeconds:F2}s",
            Color.Green);

        UpdateClock();
    }

    /// <summary>
    /// Handles scan error arguments: sets the status bar to the error label and logs the message in
    /// red.
    /// </summary>
    private void OnScanError(object? sender, RALDANOScanErrorEventArgs e)
    {
        // Ensure UI thread for status label updates
        if (!RALDANOUiThread.EnsureUiThread(this, () => OnScanError(sender, e)))
            return;

        statusLabel.Text = LanguageResourceManager.LBL_ERROR;
        AppendLog("Error: " + e.ErrorMessage, Color.Red);
    }

    private void ShowScanPreview(List<Contracts.DTOs.RALDANOScannedImage> images)
    {
        // An empty list returns without opening the preview.
        if (images.Count == 0) return;

        using var dialog = new RALDANOScanPreviewForm(images);
        dialog.ShowDialog(this);
    }

    private void ShowScannerUi()
    {
        var message = LanguageResourceManager.MSG_SCANNER_UI_AVAILABLE;

        MessageBox.Show(message, LanguageResourceManager.LBL_SCANNER_UI,
            MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void ShowSettings()
    {
        // The settings form is taken from the DI container and disposed when this method ends.
        using var settingsForm = serviceProvider.GetRequiredService<RALDANOSettingsForm>();

        // Only an OK result is logged, so cancelling leaves the log unchanged.
        if (settingsForm.ShowDialog(this) == DialogResult.OK)
        {
            AppendLog("Preferences saved", Color.Blue);
        }
    }

    private void ShowAbout()
    {
        using var aboutForm = serviceProvider.GetRequiredService<RALDANOAboutForm>();
        aboutForm.ShowDialog(this);
    }

    private void ShowLogViewer()
    {
        using var logViewerForm = new RALDANOLogViewerForm();
        logViewerForm.ShowDialog(this);
    }
}
