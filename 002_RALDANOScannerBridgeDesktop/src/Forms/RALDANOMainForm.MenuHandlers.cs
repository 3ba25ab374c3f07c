/*
 * Joins the names the window's buttons, menus and events use to the form's routines that do what
 * each button or menu item says.
 */

namespace RALDANO.ScannerBridge.Desktop.Forms;

public partial class RALDANOMainForm : Form
{
    private Task ConnectAsync(bool refreshing) => LoadScannersAsync(refreshing);

    private Task RefreshAsync() => RefreshSelectedScannerAsync();

    private Task StartupAsync() => OpenSelectedScannerAsync();

    private async void OnMenuRefresh(object? sender, EventArgs e) => await InitializeLicenseAsync();

    private async void OnOperationRequested(object? sender, EventArgs e) => await CloseScannerAsync();

    private async void OnTwainScan(object? sender, EventArgs e) => await QuickScanAsync();

    private async void OnDialogShown(object? sender, EventArgs e) => await ScanDocumentAsync();

    private async void OnScanCompleted(object? sender, EventArgs e) => await QuickScanAsync();

    private async void OnScanRequested(object? sender, EventArgs e) => await ScanDocumentAsync();

    private async void OnSettingsClick(object? sender, EventArgs e) => await ConnectAsync(true);

    private async void OnPreviewClick(object? sender, EventArgs e) => await ActivateLicenseAsync();

    private async void OnPageDone(object? sender, EventArgs e) => await DeactivateLicenseAsync();
}
