/*
 * The window's button, menu and load handlers, each running the form's routine that does what the
 * button or menu item says.
 */

namespace RALDANO.ScannerBridge.Desktop.Forms;

public partial class RALDANOMainForm : Form
{
    private async void OnFormLoad(object? sender, EventArgs e) => await InitializeLicenseAsync();

    private async void OnCloseScannerClick(object? sender, EventArgs e) => await CloseScannerAsync();

    private async void OnQuickScanClick(object? sender, EventArgs e) => await QuickScanAsync();

    private async void OnTestScanClick(object? sender, EventArgs e) => await ScanDocumentAsync();

    private async void OnActivateLicenseClick(object? sender, EventArgs e) => await ActivateLicenseAsync();

    private async void OnDeactivateLicenseClick(object? sender, EventArgs e) => await DeactivateLicenseAsync();
}
