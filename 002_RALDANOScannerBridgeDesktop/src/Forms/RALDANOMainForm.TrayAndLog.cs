/*
 * Manages the main window's tray behaviour, status display and session log. Hiding minimizes the
 * window and removes its taskbar button, and restoring reverses that and refreshes the connection
 * labels. Log lines get a grey timestamp prefix and a message in the caller's colour, and old
 * lines are trimmed as the log grows. Exit needs a Yes answer, and disposal closes any open
 * scanner source before releasing the tray icon and menu.
 */
using RALDANO.ScannerBridge.Desktop.Core;
using RALDANO.ScannerBridge.Desktop.Interfaces;
using RALDANO.ScannerBridge.Desktop.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
namespace RALDANO.ScannerBridge.Desktop.Forms;

public partial class RALDANOMainForm : Form
{
    private void HideToTray()
    {
        WindowState = FormWindowState.Minimized;
        ShowInTaskbar = false;
    }

    private void RestoreFromTray()
    {
        // Continues only when EnsureUiThread returns true; otherwise the method returns without
        // touching the window.
        if (!RALDANOUiThread.EnsureUiThread(this, RestoreFromTray))
            return;

        isRestoring = true;
        Show();
        ShowInTaskbar = true;
        WindowState = FormWindowState.Normal;
        UpdateConnectionStatus();
        Activate();
        BringToFront();
        isRestoring = false;
    }

    private void UpdateConnectionStatus()
    {
        if (isConnected)
        {
            connectionLabel.Text = LanguageResourceManager.LBL_CONNECTED;
            connectionLabel.ForeColor = Color.Green;
            connectionStatusLabel.Text = LanguageResourceManager.LBL_SERVICE_CONNECTED;
        }
        else if (RALDANONamedPipeServer.IsConnected)
        {
            OnPipeConnectionChanged(null, new RALDANOPipeConnectionChangedEventArgs { IsConnected = true });
        }
    }

    private void ConfirmExit()
    {
        if (MessageBox.Show(LanguageResourceManager.MSG_EXIT_CONFIRM, LanguageResourceManager.LBL_EXIT_APPLICATION,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        // The flag is set before Application.Exit, so it is already true while the exit runs.
        exitRequested = true;
        Application.Exit();
    }

    private void UpdateClock()
    {
        clockTime = DateTime.Now;
        clockLabel.Text = clockTime.ToString(ResourceStrings.GetStringById(21614));
    }

    private void AppendLog(string message, Color color)
    {
        // When called off the UI thread, the call is passed back through EnsureUiThread with the
        // same message and colour, and this call returns.
        if (!RALDANOUiThread.EnsureUiThread(this, () => AppendLog(message, color)))
            return;

        string timestamp = DateTime.Now.ToString(ResourceStrings.GetStringById(21345));
        // Moving the selection to the end makes each SelectionColor apply only to the text
        // appended next.
        logBox.SelectionStart = logBox.TextLength;
        logBox.SelectionColor = Color.Gray;
        logBox.AppendText(ResourceStrings.GetStringById(21281) + timestamp + ResourceStrings.GetStringById(21322));
        logBox.SelectionColor = color;
        logBox.AppendText(message + ResourceStrings.GetStringById(21321));
        logBox.ScrollToCaret();

        // Past 500 lines, the oldest 100 are dropped; for example, 501 lines become 401.
        if (logBox.Lines.Length > 500)
        {
            logBox.Lines = logBox.Lines.Skip(100).ToArray();
        }
    }

    private void OnFormShownHook()
    {
    }

    private void OnFormClosedHook()
    {
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            if (twainService.IsSourceOpen)
            {
                try
                {
                    // Wait blocks disposal until the source closes; a failure is only logged, so
                    // the tray icon and menu are still disposed.
                    twainService.CloseSourceAsync().Wait();
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, ResourceStrings.GetStringById(21149));
                }
            }

            trayIcon?.Dispose();
            trayMenu?.Dispose();
        }

        base.Dispose(disposing);
    }

    // Control event handlers
    private void OnSettingsClick(object? sender, EventArgs e) => ShowSettings();

    private void OnHideToTrayClick(object? sender, EventArgs e) => HideToTray();

    private void OnExitClick(object? sender, EventArgs e) => ConfirmExit();

    private void OnShowScannerUiClick(object? sender, EventArgs e) => ShowScannerUi();

    private void OnViewLogsClick(object? sender, EventArgs e) => ShowLogViewer();

    private void OnAboutClick(object? sender, EventArgs e) => ShowAbout();

    private void OnLanguageMenuClick(object? sender, EventArgs e)
    {
        // The using statement disposes the resolved dialog once its modal ShowDialog call returns.
        using var languageForm = serviceProvider.GetRequiredService<LanguageForm>();
        languageForm.ShowDialog(this);
    }

    private void OnRestoreClick(object? sender, EventArgs e) => RestoreFromTray();

    private void OnTraySettingsClick(object? sender, EventArgs e)
    {
        RestoreFromTray();
        ShowSettings();
    }
}
