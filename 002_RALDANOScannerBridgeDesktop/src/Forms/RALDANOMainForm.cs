/*
 * Builds the scanner helper's main window and its tray presence. The constructor stores the
 * injected services and settings and calls the licence check. It then lays out the window and
 * initializes OCR, and updates the connection status last. ConfigureWindow builds controls, menu,
 * tray icon and status bar in a fixed order, then applies the start-minimized option. The licence
 * submenu is filled by AddLicenceMenu, which can be called again later to match the current
 * activation state. The two licence action items are created once and reused, so their click
 * handlers stay attached across rebuilds.
 */
using RALDANO.ScannerBridge.Contracts.DTOs;
using RALDANO.ScannerBridge.Desktop.Core;
using RALDANO.ScannerBridge.Desktop.Interfaces;
using RALDANO.ScannerBridge.Desktop.Services;
using RALDANO.ScannerBridge.Contracts.Settings;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Drawing;

namespace RALDANO.ScannerBridge.Desktop.Forms
{
    /// <summary>
    /// Main form for RALDANOWebScanHelper
    /// </summary>
    public partial class RALDANOMainForm : Form
    {
        private readonly ILogger<RALDANOMainForm> logger;
        private readonly IASWCNTwainService twainService;
        private readonly IASWCNNamedPipeServer pipeServer;
        private readonly IServiceProvider serviceProvider;
        /// <summary>
        /// Holds the settings object read once from settings.Value in the constructor;
        /// StartMinimized and the OCR options are taken from it.
        /// </summary>
        private readonly RALDANODesktopSettings desktopSettings;
        private GroupBox? licenseGroup;
        private Label? licenseStatusLabel;
        private Button? actionButton;
        private TableLayoutPanel? layoutPanel;
        private bool isRestoring;
        private bool isConnected = false;
        private NotifyIcon? trayIcon = null;
        private ContextMenuStrip? trayMenu = null;
        private StatusStrip? statusStrip = null;
        private ToolStripStatusLabel? statusLabel = null;
        private ToolStripStatusLabel? connectionStatusLabel = null;
        private ToolStripStatusLabel? statusScannerLabel = null;
        private Panel? contentPanel = null;
        private GroupBox? serviceStatusGroup = null;
        private GroupBox? scannerGroup = null;
        private GroupBox? logGroup = null;
        private Label? serviceCaptionLabel = null;
        private Label? serviceStateLabel = null;
        private Label? pipeCaptionLabel = null;
        private Label? connectionLabel = null;
        private Label? lastActivityCaptionLabel = null;
        private Label? clockLabel = null;
        private ComboBox? scannerComboBox = null;
        private Button? refreshButton = null;
        private Button? openButton = null;
        private Button? closeButton = null;
        private Label? messageLabel = null;
        private Button? testScanButton = null;
        private RichTextBox? logBox = null;
        private Button? clearButton = null;
        private MenuStrip? mainMenuStrip = null;
        private bool exitRequested = false;
        private DateTime clockTime = DateTime.Now;
        /// <summary>
        /// Starts as an empty list rather than null.
        /// </summary>
        private List<RALDANOScannerInfo> scanners = new List<RALDANOScannerInfo>();
        private RALDANOScannerCapabilities? scannerCapabilities = null;
        private string? selectedScannerId = null;
        /// <summary>
        /// Created at field initialization and reused by every AddLicenceMenu rebuild, so the Click
        /// handlers wired in BuildMenu are attached only once.
        /// </summary>
        private ToolStripMenuItem licenseActionItem = new ToolStripMenuItem();
        private ToolStripMenuItem deactivateLicenseItem = new ToolStripMenuItem();
        /// <summary>
        /// This initial instance is replaced in BuildMenu before it is ever shown.
        /// </summary>
        private ToolStripMenuItem licenseMenuItem = new ToolStripMenuItem();

        /// <summary>
        /// Initializes a new instance of the <see cref="RALDANOMainForm"/> class
        /// </summary>
        public RALDANOMainForm(
            ILogger<RALDANOMainForm> logger,
            IASWCNTwainService twainService,
            IASWCNNamedPipeServer pipeServer,
            IServiceProvider serviceProvider,
            IOptions<RALDANODesktopSettings> settings)
        {
            this.logger = logger;
            this.twainService = twainService;
            this.pipeServer = pipeServer;
            this.serviceProvider = serviceProvider;
            desktopSettings = settings.Value;

            // The return value is not used here; AddLicenceMenu later reads
            // LicenseHelper.IsLicenseActivated to choose which licence items to show.
            LicenseHelper.IsLicenseValid();

            // Builds the whole UI, so every control exists before the later steps run.
            ConfigureWindow();
            SubscribeToEvents();

            // Initialize Tesseract OCR service on startup
            string tessdataPath = Path.Combine(AppContext.BaseDirectory, "tessdata");
            // The tessdata folder is looked up next to the running application, for example a base
            // directory of C:\App\ gives C:\App\tessdata; the engine mode comes from the Ocr
            // section of the desktop settings.
            TesseractOcrService.Initialize(tessdataPath, desktopSettings.Ocr.GetOcrEngineMode());

            // Runs after ConfigureWindow, so the status bar labels already exist.
            UpdateConnectionStatus();
        }

        /// <summary>
        /// Initializes the form
        /// </summary>
        private void ConfigureWindow()
        {
            Text = LanguageResourceManager.LBL_FORM_TITLE;
            // Opens at 750 by 850 pixels, and the user cannot shrink the window below 600 by 450.
            Size = new Size(750, 850);
            MinimumSize = new Size(600, 450);
            StartPosition = FormStartPosition.CenterScreen;

            // Set icon
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            FormBorderStyle = FormBorderStyle.Sizable;
            AutoScroll = true;

            // The content controls are created first, then the menu, tray icon and status bar are
            // added.
            InitializeControls();
            BuildMenu();
            BuildTrayIcon();
            BuildStatusBar();

            if (desktopSettings.StartMinimized)
            {
                // Minimizing and hiding the taskbar button together leaves only the tray icon
                // visible at startup.
                WindowState = FormWindowState.Minimized;
                ShowInTaskbar = false;
            }
        }

        /// <summary>
        /// Builds the top menu strip with File, Scanner, Licence and Help menus, each item wired to
        /// the handler passed beside its label.
        /// </summary>
        private void BuildMenu()
        {
            // Menu Strip
            mainMenuStrip = new MenuStrip
            {
                Dock = DockStyle.Top
            };
            var fileMenu = new ToolStripMenuItem(LanguageResourceManager.LBL_FILE);
            fileMenu.DropDownItems.Add(LanguageResourceManager.LBL_SETTINGS + "...", null, OnSettingsClick);
            fileMenu.DropDownItems.Add(new ToolStripSeparator());
            fileMenu.DropDownItems.Add(LanguageResourceManager.LBL_MINIMIZE_TO_TRAY, null, OnHideToTrayClick);
            fileMenu.DropDownItems.Add(new ToolStripSeparator());
            fileMenu.DropDownItems.Add(LanguageResourceManager.LBL_EXIT, null, OnExitClick);
            mainMenuStrip.Items.Add(fileMenu);

            var toolsMenu = new ToolStripMenuItem(LanguageResourceManager.LBL_SCANNER);

            toolsMenu.DropDownItems.Add(LanguageResourceManager.LBL_QUICK_SCAN + "...", null, OnQuickScanClick);
            toolsMenu.DropDownItems.Add(LanguageResourceManager.LBL_TEST_SCAN, null, OnTestScanClick);
            toolsMenu.DropDownItems.Add(new ToolStripSeparator());
            toolsMenu.DropDownItems.Add(LanguageResourceManager.LBL_REFRESH_SCANNERS, null, OnRefreshScannersClick);
            toolsMenu.DropDownItems.Add(new ToolStripSeparator());
            toolsMenu.DropDownItems.Add(LanguageResourceManager.LBL_SHOW_SCANNER_UI, null, OnShowScannerUiClick);
            mainMenuStrip.Items.Add(toolsMenu);

            // A fresh licence menu replaces the field instance here, so AddLicenceMenu must run
            // after this line to fill the menu that is actually added to the strip.
            licenseMenuItem = new ToolStripMenuItem(LanguageResourceManager.LBL_LICENSE);
            licenseActionItem.Text = LanguageResourceManager.LBL_ENTER_LICENSE_KEY;
            // Handlers are attached here only, not in AddLicenceMenu, so repeated rebuilds never
            // add duplicate Click subscriptions.
            licenseActionItem.Click += OnActivateLicenseClick;
            deactivateLicenseItem.Text = LanguageResourceManager.LBL_DEACTIVATE_LICENSE;
            deactivateLicenseItem.Click += OnDeactivateLicenseClick;

            // Fills the licence submenu according to the current activation state before the menu
            // is added to the strip.
            AddLicenceMenu();
            mainMenuStrip.Items.Add(licenseMenuItem);

            var helpMenu = new ToolStripMenuItem(LanguageResourceManager.LBL_HELP);
            helpMenu.DropDownItems.Add(LanguageResourceManager.LBL_VIEW_LOGS, null, OnViewLogsClick);
            helpMenu.DropDownItems.Add(new ToolStripSeparator());
            helpMenu.DropDownItems.Add(LanguageResourceManager.LBL_ABOUT + "...", null, OnAboutClick);
            helpMenu.DropDownItems.Add(new ToolStripSeparator());
            helpMenu.DropDownItems.Add(LanguageResourceManager.LBL_LANGUAGE + "...", null, OnLanguageMenuClick);
            mainMenuStrip.Items.Add(helpMenu);

            // Registers the strip as the form's main menu. It still has to be added to Controls to
            // be displayed.
            MainMenuStrip = mainMenuStrip;
            Controls.Add(mainMenuStrip);
        }

        /// <summary>
        /// Public so other code can refresh the licence menu after the activation state changes.
        /// </summary>
        public void AddLicenceMenu()
        {
            // Passes itself as the callback to EnsureUiThread. When that call returns false, this
            // invocation stops without touching the menu.
            if (!RALDANOUiThread.EnsureUiThread(this, AddLicenceMenu))
            {
                return;
            }

            // Clearing first makes each rebuild start from an empty submenu. Calling it twice
            // gives the same items, not doubled ones.
            licenseMenuItem.DropDownItems.Clear();
            // When activated, the menu shows the action item relabelled as upgrade, a separator,
            // and the deactivate item. Otherwise it shows only the action item, labelled as
            // activate.
            if (LicenseHelper.IsLicenseActivated)
            {
                licenseActionItem.Text = LanguageResourceManager.LBL_UPGRADE_LICENSE;
                licenseMenuItem.DropDownItems.Add(licenseActionItem);
                licenseMenuItem.DropDownItems.Add(new ToolStripSeparator());
                licenseMenuItem.DropDownItems.Add(deactivateLicenseItem);
            }
            else
            {
                licenseMenuItem.DropDownItems.Add(licenseActionItem);
                licenseActionItem.Text = LanguageResourceManager.LBL_ACTIVATE_LICENSE;
            }
        }

        /// <summary>
        /// Creates the notification icon (system tray)
        /// </summary>
        private void BuildTrayIcon()
        {
            // Create context menu
            trayMenu = new ContextMenuStrip();
            // The tray context menu offers open, settings and exit, separated by dividers.
            trayMenu.Items.Add(LanguageResourceManager.LBL_OPEN, null, OnRestoreClick);
            trayMenu.Items.Add(new ToolStripSeparator());
            trayMenu.Items.Add(LanguageResourceManager.LBL_SETTINGS + "...", null, OnTraySettingsClick);
            trayMenu.Items.Add(new ToolStripSeparator());
            trayMenu.Items.Add(LanguageResourceManager.LBL_EXIT, null, OnExitClick);

            // Visible is set immediately, so the tray icon shows even while the window is open.
            trayIcon = new NotifyIcon
            {
                Icon = Icon,
                Text = LanguageResourceManager.LBL_FORM_TITLE,
                ContextMenuStrip = trayMenu,
                Visible = true
            };

            // Add double-click event handler
            trayIcon.DoubleClick += OnRestoreClick;
        }

        /// <summary>
        /// Initializes the status strip
        /// </summary>
        private void BuildStatusBar()
        {
            statusStrip = new StatusStrip();

            // Spring makes this label take all leftover width, pushing the connection and scanner
            // labels to the right end of the strip.
            statusLabel = new ToolStripStatusLabel(LanguageResourceManager.LBL_READY)
            {
                Spring = true,
                Dock = DockStyle.Bottom,
                TextAlign = ContentAlignment.MiddleLeft
            };

            // The etched left border visually separates this label from the stretching status
            // text.
            connectionStatusLabel = new ToolStripStatusLabel(LanguageResourceManager.LBL_SERVICE_WAITING)
            {
                BorderSides = ToolStripStatusLabelBorderSides.Left,
                BorderStyle = Border3DStyle.Etched
            };

            statusScannerLabel = new ToolStripStatusLabel(LanguageResourceManager.LBL_SCANNER_NONE)
            {
                BorderSides = ToolStripStatusLabelBorderSides.Left,
                BorderStyle = Border3DStyle.Etched
            };

            // Item order sets the left-to-right order: general status, connection state, then
            // scanner.
            statusStrip.Items.AddRange(new ToolStripItem[] { statusLabel, connectionStatusLabel, statusScannerLabel });
            Controls.Add(statusStrip);
        }
    }
}
