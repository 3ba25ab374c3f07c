/*
 * Quick-scan dialog: picks a scanner and the scan settings (resolution, colour mode, page size,
 * format, duplex, page count) that the main window reads back after an OK.
 */
using RALDANO.ScannerBridge.Contracts.DTOs;
using RALDANO.ScannerBridge.Contracts.Enums;
using RALDANO.ScannerBridge.Desktop.Core;

namespace RALDANO.ScannerBridge.Desktop.Forms;

public class RALDANOQuickScanForm : Form
{
    private readonly ComboBox _scanner = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _resolution = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _colorMode = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _pageSize = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _format = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _duplex = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly NumericUpDown _maxPages = new() { Minimum = 0, Maximum = 999 };

    public RALDANOScannerInfo? SelectedScanner => _scanner.SelectedItem as RALDANOScannerInfo;

    public RALDANOScanParameters ScanParameters => new()
    {
        Resolution = (int)(_resolution.SelectedItem ?? 300),
        ColorMode = (RALDANOColorMode)(_colorMode.SelectedItem ?? RALDANOColorMode.Color),
        PageSize = (RALDANOPageSize)(_pageSize.SelectedItem ?? RALDANOPageSize.A4),
        ImageFormat = (RALDANOImageFormat)(_format.SelectedItem ?? RALDANOImageFormat.Jpeg),
        DuplexMode = (RALDANODuplexMode)(_duplex.SelectedItem ?? RALDANODuplexMode.Simplex),
        MaxPages = (int)_maxPages.Value
    };

    public RALDANOQuickScanForm(List<RALDANOScannerInfo> scanners, RALDANOScannerInfo? selectedScanner)
    {
        Text = LanguageResourceManager.LBL_QUICK_SCAN;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;

        _scanner.Items.AddRange(scanners.ToArray());
        _scanner.SelectedItem = selectedScanner ?? scanners.FirstOrDefault();
        Fill(_resolution, new object[] { 150, 200, 300, 600 }, 300);
        Fill(_colorMode, new object[] { RALDANOColorMode.Color, RALDANOColorMode.Grayscale, RALDANOColorMode.Bitonal }, RALDANOColorMode.Color);
        Fill(_pageSize, Enum.GetValues(typeof(RALDANOPageSize)).Cast<object>().ToArray(), RALDANOPageSize.A4);
        Fill(_format, new object[] { RALDANOImageFormat.Jpeg, RALDANOImageFormat.Png, RALDANOImageFormat.Tiff, RALDANOImageFormat.Bmp }, RALDANOImageFormat.Jpeg);
        Fill(_duplex, Enum.GetValues(typeof(RALDANODuplexMode)).Cast<object>().ToArray(), RALDANODuplexMode.Simplex);

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(10), AutoSize = true };
        AddRow(layout, LanguageResourceManager.LBL_SCANNER, _scanner);
        AddRow(layout, LanguageResourceManager.LBL_RESOLUTION, _resolution);
        AddRow(layout, LanguageResourceManager.LBL_COLOR_MODE, _colorMode);
        AddRow(layout, LanguageResourceManager.LBL_PAGE_SIZE, _pageSize);
        AddRow(layout, LanguageResourceManager.LBL_FORMAT, _format);
        AddRow(layout, LanguageResourceManager.LBL_DUPLEX, _duplex);
        AddRow(layout, LanguageResourceManager.LBL_MAX_PAGES, _maxPages);

        var ok = new Button { Text = LanguageResourceManager.LBL_OK, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = LanguageResourceManager.LBL_CANCEL, DialogResult = DialogResult.Cancel };
        layout.Controls.Add(ok);
        layout.Controls.Add(cancel);
        AcceptButton = ok;
        CancelButton = cancel;

        Controls.Add(layout);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
    }

    /// <summary>
    /// Limits the resolutions and colour modes to what the scanner reports; lists it leaves empty
    /// keep the defaults.
    /// </summary>
    public void SetCapabilities(RALDANOScannerCapabilities capabilities)
    {
        if (capabilities.SupportedResolutions.Count > 0)
            Fill(_resolution, capabilities.SupportedResolutions.Cast<object>().ToArray(), _resolution.SelectedItem ?? 300);

        var modes = capabilities.SupportedColorModes
            .Select(m => Enum.TryParse(m, true, out RALDANOColorMode mode) ? (object)mode : null)
            .Where(m => m != null).Distinct().ToArray();
        if (modes.Length > 0)
            Fill(_colorMode, modes, _colorMode.SelectedItem ?? RALDANOColorMode.Color);
    }

    private static void Fill(ComboBox box, object[] items, object selected)
    {
        box.Items.Clear();
        box.Items.AddRange(items);
        box.SelectedItem = items.Contains(selected) ? selected : items.FirstOrDefault();
    }

    private static void AddRow(TableLayoutPanel layout, string label, Control control)
    {
        control.Width = 220;
        layout.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
        layout.Controls.Add(control);
    }
}
