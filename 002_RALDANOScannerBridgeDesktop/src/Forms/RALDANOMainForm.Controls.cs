/*
 * Builds the main window in code and keeps its license panel in step with the license state.
 * InitializeControls stacks four groups in one docked content panel: service status, scanner
 * controls, license status and the activity log. It also wires each button to its handler.
 * BuildLicenseGroup builds the license group and fills it once through CreateAndUpdateLicenseUI,
 * which can be called again later to rebuild the three feature tiles and the key label.
 * SubscribeToEvents subscribes the form to events from twainService, pipeServer and its own lifecycle.
 * HandleFormClosing and HandleResize then keep the app in the tray instead of closing it or
 * leaving it on the taskbar.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using RALDANO.ScannerBridge.Desktop.Core;
using RALDANO.ScannerBridge.Desktop.Services;

namespace RALDANO.ScannerBridge.Desktop.Forms;

public partial class RALDANOMainForm : Form
{
    /// <summary>
    /// Assigns the control fields the rest of the class reads, so it must run before any of them is
    /// touched; it calls BuildLicenseGroup itself.
    /// </summary>
    private void InitializeControls()
    {
        contentPanel = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(10)
        };

        serviceStatusGroup = new GroupBox
        {
            Text = LanguageResourceManager.LBL_SERVICE_STATUS,
            Dock = DockStyle.Top,
            Height = 150,
            Padding = new Padding(10)
        };

        // Three rows of equal height, each with a caption in a fixed 220 px column and its value
        // in the remaining width.
        var serviceStatusTable = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 3
        };

        serviceStatusTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 220));
        serviceStatusTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        serviceStatusTable.RowStyles.Add(new RowStyle(SizeType.Percent, 33.33F));
        serviceStatusTable.RowStyles.Add(new RowStyle(SizeType.Percent, 33.33F));
        serviceStatusTable.RowStyles.Add(new RowStyle(SizeType.Percent, 33.33F));

        serviceCaptionLabel = new Label
        {
            Text = LanguageResourceManager.LBL_SERVICE + ":",
            AutoSize = true,
            Anchor = AnchorStyles.Left
        };

        // The bold font is derived from the form's own Font, so it keeps the form's family and
        // size.
        serviceStateLabel = new Label
        {
            Text = LanguageResourceManager.LBL_RUNNING,
            AutoSize = true,
            ForeColor = Color.Green,
            Font = new Font(Font, FontStyle.Bold)
        };

        pipeCaptionLabel = new Label
        {
            Text = LanguageResourceManager.LBL_PIPE_CONNECTION + ":",
            AutoSize = true,
            Anchor = AnchorStyles.Left
        };

        connectionLabel = new Label
        {
            Text = LanguageResourceManager.LBL_WAITING_FOR_CONNECTION + "...",
            AutoSize = true,
            ForeColor = Color.Orange
        };

        lastActivityCaptionLabel = new Label
        {
            Text = LanguageResourceManager.LBL_LAST_ACTIVITY + ":",
            AutoSize = true,
            Anchor = AnchorStyles.Left
        };

        // Starts out showing the time of construction in 24-hour yyyy-MM-dd HH:mm:ss form.
        clockLabel = new Label
        {
            Text = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            AutoSize = true
        };

        // Captions go in column 0 and their values in column 1: service and running state, pipe
        // connection and waiting text, last activity and time.
        serviceStatusTable.Controls.Add(serviceCaptionLabel, 0, 0);
        serviceStatusTable.Controls.Add(serviceStateLabel, 1, 0);
        serviceStatusTable.Controls.Add(pipeCaptionLabel, 0, 1);
        serviceStatusTable.Controls.Add(connectionLabel, 1, 1);
        serviceStatusTable.Controls.Add(lastActivityCaptionLabel, 0, 2);
        serviceStatusTable.Controls.Add(clockLabel, 1, 2);

        serviceStatusGroup.Controls.Add(serviceStatusTable);

        scannerGroup = new GroupBox
        {
            Text = LanguageResourceManager.LBL_SCANNER,
            Dock = DockStyle.Top,
            Height = 170,
            Padding = new Padding(10)
        };

        // The scanner controls sit at fixed pixel positions in this plain panel rather than in a
        // layout table, so their spacing does not adapt to caption length.
        var scannerControlPanel = new Panel
        {
            Dock = DockStyle.Fill
        };

        // MaximumSize of 140 wide and 0 high caps the width but not the height, so a long caption
        // wraps onto more lines before reaching the combo box at x = 150.
        var selectScannerLabel = new Label
        {
            Text = LanguageResourceManager.LBL_SELECT_SCANNER + ":",
            Location = new Point(10, 10),
            AutoSize = true,
            MaximumSize = new Size(140, 0)
        };

        // DropDownList allows only the listed entries to be picked, with no free text.
        scannerComboBox = new ComboBox
        {
            Location = new Point(150, 8),
            Width = 200,
            DropDownStyle = ComboBoxStyle.DropDownList
        };

        refreshButton = new Button
        {
            Text = LanguageResourceManager.LBL_REFRESH,
            Location = new Point(375, 8),
            Width = 100,
            Height = 35
        };

        // Open, Close and the test-scan button start disabled, while Refresh and quick scan are
        // usable from the start.
        openButton = new Button
        {
            Text = LanguageResourceManager.LBL_OPEN,
            Location = new Point(485, 8),
            Width = 90,
            Height = 35,
            Enabled = false
        };

        closeButton = new Button
        {
            Text = LanguageResourceManager.LBL_CLOSE,
            Location = new Point(580, 8),
            Width = 90,
            Height = 35,
            Enabled = false
        };

        messageLabel = new Label
        {
            Text = LanguageResourceManager.LBL_NO_SCANNER_SELECTED,
            Location = new Point(10, 58),
            AutoSize = true,
            ForeColor = Color.Gray
        };

        // Kept only as a local, so after setup it is reachable only through the Click handler
        // attached below; it auto-sizes between 120 and 200 px wide at a fixed 35 px height.
        var quickScanButton = new Button
        {
            Text = LanguageResourceManager.LBL_QUICK_SCAN + "...",
            Location = new Point(200, 90),
            AutoSize = true,
            MinimumSize = new Size(120, 35),
            MaximumSize = new Size(200, 35)
        };

        testScanButton = new Button
        {
            Text = LanguageResourceManager.LBL_TEST_SCAN,
            Location = new Point(10, 90),
            AutoSize = true,
            MaximumSize = new Size(200, 35),
            MinimumSize = new Size(120, 35),
            Enabled = false
        };

        scannerControlPanel.Controls.AddRange(new Control[]
        {
            selectScannerLabel,
            scannerComboBox,
            refreshButton,
            openButton,
            closeButton,
            messageLabel,
            testScanButton,
            quickScanButton
        });

        scannerGroup.Controls.Add(scannerControlPanel);

        logGroup = new GroupBox
        {
            Text = LanguageResourceManager.LBL_ACTIVITY_LOG,
            Dock = DockStyle.Fill,
            Padding = new Padding(10)
        };

        // A monospaced font with wrapping off keeps each log entry on one line, and longer lines
        // scroll sideways.
        logBox = new RichTextBox
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            BackColor = Color.White,
            Font = new Font("Consolas", 9),
            WordWrap = false
        };

        clearButton = new Button
        {
            Text = LanguageResourceManager.LBL_CLEAR,
            Dock = DockStyle.Bottom,
            Height = 30
        };
        clearButton.Click += ClearLog;

        logGroup.Controls.Add(clearButton);
        logGroup.Controls.Add(logBox);

        scannerComboBox.SelectedIndexChanged += OnScannerSelectionChanged;
        refreshButton.Click += OnRefreshScannersClick;
        openButton.Click += OnOpenScannerClick;
        closeButton.Click += OnCloseScannerClick;
        quickScanButton.Click += OnQuickScanClick;
        testScanButton.Click += OnTestScanClick;

        // Docked siblings are laid out from the last added to the first, so serviceStatusGroup takes the
        // top, scannerGroup and the license group stack beneath it, and logGroup, added
        // first, fills whatever height remains.
        contentPanel.Controls.Add(logGroup);
        contentPanel.Controls.Add(BuildLicenseGroup());
        contentPanel.Controls.Add(scannerGroup);
        contentPanel.Controls.Add(serviceStatusGroup);
        Controls.Add(contentPanel);
    }

    private GroupBox BuildLicenseGroup()
    {
        // Builds a 170 px group with the feature tiles in layoutPanel on top and the key label
        // plus action button in a bottom strip.
        licenseGroup = new GroupBox
        {
            Text = LanguageResourceManager.LBL_LICENSE_STATUS,
            Dock = DockStyle.Top,
            Height = 170,
            Padding = new Padding(15)
        };

        var enterLicensePanel = new Panel()
        {
            Dock = DockStyle.Fill
        };

        // One row of three roughly equal columns, one per licensed feature; its contents are
        // replaced on every CreateAndUpdateLicenseUI call.
        layoutPanel = new TableLayoutPanel()
        {
            ColumnCount = 3,
            RowCount = 1,
            Dock = DockStyle.Top,
            Height = 60,
            Width = 800
        };

        layoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33F));
        layoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33F));
        layoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33F));
        layoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));


        licenseStatusLabel = new Label
        {
            Text = LanguageResourceManager.LBL_NO_LICENSE_KEY_ENTERED,
            AutoSize = true,
            ForeColor = Color.Gray,
            Location = new Point(10, 70),
            TextAlign = ContentAlignment.MiddleCenter,
        };

        actionButton = new Button()
        {
            Text = LanguageResourceManager.LBL_ENTER_LICENSE_KEY,
            AutoSize = true,
            MaximumSize = new Size(250, 50),
            BackColor = Color.FromArgb(33, 120, 210),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            TextAlign = ContentAlignment.MiddleCenter,
        };
        // A flat style with no border leaves only the blue fill and white text.
        actionButton.FlatAppearance.BorderSize = 0;
        actionButton.Click += OnLicenseActivate;
        // Must come after layoutPanel, licenseStatusLabel and actionButton exist, because the call
        // writes to all three; it seeds them from the current LicenseHelper values.
        CreateAndUpdateLicenseUI(LicenseHelper.LicenceDisplay, LicenseHelper.IsLicenseActivated);
        // Column 0 stretches to give the status label all spare width, and column 1 auto-sizes to
        // the button.
        var licensePanel = new TableLayoutPanel
        {
            ColumnCount = 2,
            Dock = DockStyle.Bottom,
            Height = 60,
            Margin = new Padding(0, 10, 0, 0),
            Padding = new Padding(0, 10, 0, 0)
        };
        licensePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        licensePanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        licensePanel.Controls.Add(licenseStatusLabel, 0, 0);
        licensePanel.Controls.Add(actionButton, 1, 0);
        enterLicensePanel.Controls.Add(layoutPanel);
        enterLicensePanel.Controls.Add(licensePanel);
        licenseGroup.Controls.Add(enterLicensePanel);

        return licenseGroup;
    }


    /// <summary>
    /// Goes through RALDANOUiThread.EnsureUiThread first, passing a lambda that re-calls this
    /// method with the same key and status; when that returns false, this call stops there. The
    /// three tiles always come from the LicenseHelper flags, while key and status only drive the
    /// label and button text. Any exception thrown while rebuilding is caught and dropped, so
    /// callers never see it.
    /// </summary>
    public void CreateAndUpdateLicenseUI(string key = "", bool status = false)
    {

        try
        {
            if (!RALDANOUiThread.EnsureUiThread(this, () => CreateAndUpdateLicenseUI(key, status)))
            {
                return;
            }
            // Clearing first stops repeated calls from stacking more tiles; each tile then goes
            // back into its own column. For example, an inactive OCR flag gives "✖ OCR" in red on
            // a pink tile.
            layoutPanel.Controls.Clear();
            layoutPanel.Controls.Add(CreateLicenseRow((LicenseHelper.BarcodeActiveLicenceStatus ? "✔ " : "✖ ") + "Barcode", LicenseHelper.BarcodeActiveLicenceStatus), 0, 0);
            layoutPanel.Controls.Add(CreateLicenseRow((LicenseHelper.OcrActiveLicenceStatus ? "✔ " : "✖ ") + "OCR", LicenseHelper.OcrActiveLicenceStatus), 1, 0);
            layoutPanel.Controls.Add(CreateLicenseRow((LicenseHelper.ThirdPartyScannerActiveLicenceStatus ? "✔ " : "✖ ") + "Third Party Scanner", LicenseHelper.ThirdPartyScannerActiveLicenceStatus), 2, 0);

            // When active, the key text is shown in green and the button offers an upgrade;
            // otherwise the label falls back to the gray no-key text and the button offers key
            // entry.
            if (status)
            {
                licenseStatusLabel.Text = key;
                licenseStatusLabel.ForeColor = Color.Green;
                actionButton.Text = LanguageResourceManager.LBL_UPGRADE_LICENSE;
            }
            else
            {
                licenseStatusLabel.Text = LanguageResourceManager.LBL_NO_LICENSE_KEY_ENTERED;
                actionButton.Text = LanguageResourceManager.LBL_ENTER_LICENSE_KEY;
                licenseStatusLabel.ForeColor = Color.Gray;
                licenseStatusLabel.AutoSize = true;
            }
        }
        catch
        {
        }
    }


    /// <summary>
    /// Returns a filled panel holding one docked label, colored green when activeLicence is true
    /// and red otherwise.
    /// </summary>
    private Panel CreateLicenseRow(string text, bool activeLicence)
    {
        var outer = new Panel
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(5),
            Padding = new Padding(2),
            BackColor = activeLicence
                ? Color.FromArgb(232, 245, 233)
                : Color.FromArgb(255, 235, 235),
            BorderStyle = BorderStyle.None
        };

        // The rectangle is inset so the 1 px line stays inside the panel: for a 200×50 panel it
        // runs from (1,1) to (198,48).
        outer.Paint += (s, e) =>
        {
            var pen = new Pen(Color.Black, 1);
            e.Graphics.DrawRectangle(
                pen,
                1, 1, outer.Width - 3, outer.Height - 3
            );
        };

        var statusLabel = new Label
        {
            Text = text,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = activeLicence
                ? Color.FromArgb(46, 125, 50)
                : Color.FromArgb(198, 40, 40),
            Padding = new Padding(10, 0, 0, 0)
        };

        outer.Controls.Add(statusLabel);
        return outer;
    }

    /// <summary>
    /// Every line adds a handler, so this must run only once; a second call would make each handler
    /// fire twice per event.
    /// </summary>
    private void SubscribeToEvents()
    {
        twainService.ScanProgress += OnScanProgress;
        FormClosing += HandleFormClosing;
        pipeServer.ConnectionStatusChanged += OnPipeConnectionChanged;
        Resize += HandleResize;
        pipeServer.CommandReceived += OnCommandReceived;
        Load += OnFormLoad;
        twainService.ScanCompleted += OnScanCompleted;
        twainService.ScanError += OnScanError;
    }

    private void HandleFormClosing(object? sender, FormClosingEventArgs e)
    {
        // A user close that was not requested as a real exit is cancelled and the window goes to
        // the tray. Other close reasons, or one with exitRequested set, let the form close.
        if (e.CloseReason == CloseReason.UserClosing && !exitRequested)
        {
            e.Cancel = true;
            HideToTray();
        }
        else
        {
            // The tray icon is hidden and disposed so it does not linger in the notification area
            // once the form has closed.
            trayIcon.Visible = false;
            trayIcon.Dispose();
        }
    }

    private void HandleResize(object? sender, EventArgs e)
    {
        // On minimizing, the window leaves the taskbar and a balloon with a 1000 ms timeout says
        // it is still running; isRestoring suppresses this while the window is
        // restored from the tray.
        if (WindowState == FormWindowState.Minimized && !isRestoring)
        {
            ShowInTaskbar = false;
            trayIcon.ShowBalloonTip(1000, "RALDANO Scanner Bridge",
                LanguageResourceManager.MSG_APP_MINIMIZED, ToolTipIcon.Info);
        }
    }
}
