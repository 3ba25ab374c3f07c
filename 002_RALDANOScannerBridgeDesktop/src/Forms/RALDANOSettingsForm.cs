/*
 * Builds a three-tab settings dialog in code, fills its controls from the injected settings
 * object, and on OK or Apply copies the control values back into that same object and writes it as
 * indented JSON. The constructor must call InitializeComponent before LoadSettings, because
 * LoadSettings reads control fields that stay null until then. SaveSettings is the only path that
 * writes the config file. The logging checkbox enables or disables the level, path and browse
 * controls through ToggleLoggingControls. SetStartWithWindows writes or removes a per-user Run
 * registry entry for the running executable.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Forms;
using RALDANO.ScannerBridge.Contracts.Enums;
using RALDANO.ScannerBridge.Contracts.Settings;
using RALDANO.ScannerBridge.Desktop.Core;
using RALDANO.ScannerBridge.Desktop.Interfaces;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Win32;

namespace RALDANO.ScannerBridge.Desktop.Forms;

/// <summary>
/// Settings form for general, scanner and logging options.
/// </summary>
public class RALDANOSettingsForm : Form
{
    private readonly ILogger<RALDANOSettingsForm> _logger;
    /// <summary>
    /// The one settings instance this form reads from in LoadSettings and writes into in
    /// SaveSettings.
    /// </summary>
    private readonly RALDANODesktopSettings _settings;
    private readonly IASWCNTwainService _twainService;

    // Controls
    private CheckBox _chkStartMinimized = null!;
    private CheckBox _chkStartWithWindows = null!;
    private CheckBox _chkShowPreview = null!;
    private ComboBox _cboResolution = null!;
    private ComboBox _cboColorMode = null!;
    private ComboBox _cboPageSize = null!;
    private ComboBox _cboImageFormat = null!;
    private ComboBox _cboTransferMode = null!;
    private CheckBox _chkEnableLogging = null!;
    private ComboBox _cboLogLevel = null!;
    private TextBox _txtLogPath = null!;
    private Button _btnOK = null!;
    private Button _btnCancel = null!;
    private Button _btnApply = null!;
    private Button _btnBrowseLogPath = null!;

    private TabControl _tabControl = null!;

    /// <summary>
    /// Initializes a new instance of the <see cref="RALDANOSettingsForm"/> class.
    /// </summary>
    public RALDANOSettingsForm(
        ILogger<RALDANOSettingsForm> logger,
        IOptions<RALDANODesktopSettings> settings,
        IASWCNTwainService twainService)
    {
        _logger = logger;
        // The value is read once here, so later changes made through the options object are not
        // reflected in the controls.
        _settings = settings.Value;
        _twainService = twainService;

        // Order matters: LoadSettings sets properties on controls that InitializeComponent
        // creates.
        InitializeComponent();
        LoadSettings();
    }

    /// <summary>
    /// Button positions come from ClientSize at this moment, and the border style is fixed. With
    /// client width W, OK spans W-300 to W-200, Cancel spans W-200 to W-110 and Apply spans W-110
    /// to W, so the three sit edge to edge against the right side. The tab control is added before
    /// the bottom panel so that WinForms docks the panel first and the Fill control takes only the
    /// space left above it.
    /// </summary>
    private void InitializeComponent()
    {
        Text = LanguageResourceManager.LBL_SETTINGS;
        Size = new Size(500, 400);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(450, 350);

        // Create tab control
        _tabControl = new TabControl
        {
            Dock = DockStyle.Fill,
            Padding = new Point(10, 5)
        };

        CreateGeneralTab();
        CreateScannerTab();
        CreateLoggingTab();

        // Create buttons panel
        var buttonPanel = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 50
        };

        _btnOK = new Button
        {
            Text = LanguageResourceManager.LBL_OK,
            DialogResult = DialogResult.OK,
            Size = new Size(100, 33),
            Location = new Point(ClientSize.Width - 300, 10)
        };
        _btnOK.Click += OnOKClick;

        _btnCancel = new Button
        {
            Text = LanguageResourceManager.LBL_CANCEL,
            DialogResult = DialogResult.Cancel,
            Size = new Size(90, 33),
            Location = new Point(ClientSize.Width - 200, 10)
        };

        _btnApply = new Button
        {
            Text = LanguageResourceManager.LBL_APPLY,
            Size = new Size(110, 33),
            Location = new Point(ClientSize.Width - 110, 10)
        };
        _btnApply.Click += OnApplyClick;

        buttonPanel.Controls.AddRange(new Control[] { _btnOK, _btnCancel, _btnApply });
        Controls.Add(_tabControl);
        Controls.Add(buttonPanel);

        AcceptButton = _btnOK;
        CancelButton = _btnCancel;
    }

    /// <summary>
    /// Uses absolute positions inside two group boxes; the checkboxes get their values later in
    /// LoadSettings.
    /// </summary>
    private void CreateGeneralTab()
    {
        var tabPage = new TabPage(LanguageResourceManager.LBL_GENERAL)
        {
            Padding = new Padding(15)
        };

        var mainPanel = new Panel
        {
            Dock = DockStyle.Fill
        };

        // Startup group
        var groupStartup = new GroupBox
        {
            Text = LanguageResourceManager.LBL_STARTUP_OPTIONS,
            Location = new Point(10, 10),
            Size = new Size(430, 100)
        };

        _chkStartMinimized = new CheckBox
        {
            Text = LanguageResourceManager.LBL_START_MINIMIZED,
            Location = new Point(15, 25),
            AutoSize = true
        };

        _chkStartWithWindows = new CheckBox
        {
            Text = LanguageResourceManager.LBL_START_WITH_WINDOWS,
            Location = new Point(15, 50),
            AutoSize = true
        };

        groupStartup.Controls.Add(_chkStartMinimized);
        groupStartup.Controls.Add(_chkStartWithWindows);

        // Behavior group
        var groupBehavior = new GroupBox
        {
            Text = LanguageResourceManager.LBL_BEHAVIOR,
            Location = new Point(10, 120),
            Size = new Size(430, 100)
        };

        _chkShowPreview = new CheckBox
        {
            Text = LanguageResourceManager.LBL_SHOW_PREVIEW,
            Location = new Point(15, 25),
            AutoSize = true
        };

        groupBehavior.Controls.Add(_chkShowPreview);

        mainPanel.Controls.Add(groupStartup);
        mainPanel.Controls.Add(groupBehavior);

        tabPage.Controls.Add(mainPanel);
        _tabControl.TabPages.Add(tabPage);
    }

    private void CreateScannerTab()
    {
        var tabPage = new TabPage(LanguageResourceManager.LBL_SCANNER_DEFAULTS)
        {
            Padding = new Padding(15)
        };

        var mainPanel = new Panel
        {
            Dock = DockStyle.Fill
        };

        // Create a simple layout with labels and controls
        var tableLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 260,
            ColumnCount = 2,
            RowCount = 5
        };
        // The label column takes all remaining width, and the combo column is fixed at 230 pixels,
        // enough for the 150-pixel combos.
        tableLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        tableLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 230));

        // Resolution
        tableLayout.Controls.Add(new Label
        {
            Text = LanguageResourceManager.LBL_DEFAULT_RESOLUTION + "\uff1a",
            Anchor = AnchorStyles.Left,
            AutoSize = true
        }, 0, 0);
        _cboResolution = new ComboBox
        {
            Width = 150,
            DropDownStyle = ComboBoxStyle.DropDownList
        };
        // Items are boxed ints, so LoadSettings can match them by assigning an int to
        // SelectedItem, and SaveSettings can unbox SelectedItem straight back to int.
        _cboResolution.Items.AddRange(new object[] { 75, 100, 150, 200, 300, 400, 600 });
        tableLayout.Controls.Add(_cboResolution, 1, 0);

        // Color Mode
        tableLayout.Controls.Add(new Label
        {
            Text = LanguageResourceManager.LBL_DEFAULT_COLOR_MODE + "\uff1a",
            Anchor = AnchorStyles.Left,
            AutoSize = true
        }, 0, 1);
        _cboColorMode = new ComboBox
        {
            Width = 150,
            DropDownStyle = ComboBoxStyle.DropDownList
        };
        // Enum.GetValues lists members in order of their underlying values, and each item is a
        // boxed enum, so assigning an enum value to SelectedItem selects the matching entry.
        foreach (RALDANOColorMode mode in System.Enum.GetValues(typeof(RALDANOColorMode)))
            _cboColorMode.Items.Add(mode);
        tableLayout.Controls.Add(_cboColorMode, 1, 1);

        // Page Size
        tableLayout.Controls.Add(new Label
        {
            Text = LanguageResourceManager.LBL_DEFAULT_PAGE_SIZE + "\uff1a",
            Anchor = AnchorStyles.Left,
            AutoSize = true
        }, 0, 2);
        _cboPageSize = new ComboBox
        {
            Width = 150,
            DropDownStyle = ComboBoxStyle.DropDownList
        };
        foreach (RALDANOPageSize size in System.Enum.GetValues(typeof(RALDANOPageSize)))
            _cboPageSize.Items.Add(size);
        tableLayout.Controls.Add(_cboPageSize, 1, 2);

        // Image Format
        tableLayout.Controls.Add(new Label
        {
            Text = LanguageResourceManager.LBL_DEFAULT_FORMAT + "\uff1a",
            Anchor = AnchorStyles.Left,
            AutoSize = true
        }, 0, 3);
        _cboImageFormat = new ComboBox
        {
            Width = 150,
            DropDownStyle = ComboBoxStyle.DropDownList
        };
        foreach (RALDANOImageFormat format in System.Enum.GetValues(typeof(RALDANOImageFormat)))
            _cboImageFormat.Items.Add(format);
        tableLayout.Controls.Add(_cboImageFormat, 1, 3);

        // Transfer Mode
        tableLayout.Controls.Add(new Label
        {
            Text = LanguageResourceManager.LBL_TRANSFER_MODE + "\uff1a",
            Anchor = AnchorStyles.Left,
            AutoSize = true
        }, 0, 4);
        _cboTransferMode = new ComboBox
        {
            Width = 150,
            DropDownStyle = ComboBoxStyle.DropDownList
        };
        foreach (RALDANOTransferMode mode in System.Enum.GetValues(typeof(RALDANOTransferMode)))
            _cboTransferMode.Items.Add(mode);
        tableLayout.Controls.Add(_cboTransferMode, 1, 4);

        mainPanel.Controls.Add(tableLayout);
        tabPage.Controls.Add(mainPanel);
        _tabControl.TabPages.Add(tabPage);
    }

    private void CreateLoggingTab()
    {
        var tabPage = new TabPage(LanguageResourceManager.LBL_LOGGING)
        {
            Padding = new Padding(15)
        };

        var mainPanel = new Panel
        {
            Dock = DockStyle.Fill
        };

        // Enable logging
        _chkEnableLogging = new CheckBox
        {
            Text = LanguageResourceManager.LBL_ENABLE_LOGGING,
            Location = new Point(10, 10),
            AutoSize = true
        };
        // Keeps the dependent logging controls in step whenever the checkbox changes, whether the
        // user or LoadSettings changes it.
        _chkEnableLogging.CheckedChanged += (_, _) => ToggleLoggingControls();
        mainPanel.Controls.Add(_chkEnableLogging);

        // Log level
        var ypos = 65;
        // The label sits 3 pixels below the combo's top so its text lines up with the combo text.
        var lblLogLevel = new Label
        {
            Text = LanguageResourceManager.LBL_LOG_LEVEL + "\uff1a",
            Location = new Point(10, ypos + 3),
            AutoSize = true
        };
        mainPanel.Controls.Add(lblLogLevel);

        _cboLogLevel = new ComboBox
        {
            Location = new Point(180, ypos),
            Width = 150,
            DropDownStyle = ComboBoxStyle.DropDownList
        };
        // Stored and compared as plain strings, so a saved level must match one of these exactly,
        // including case, to be selected.
        _cboLogLevel.Items.AddRange(new object[] { "Trace", "Debug", "Information", "Warning", "Error" });
        mainPanel.Controls.Add(_cboLogLevel);

        // Log path
        ypos += 55;
        var lblLogPath = new Label
        {
            Text = LanguageResourceManager.LBL_LOG_PATH + "\uff1a",
            Location = new Point(10, ypos + 3),
            AutoSize = true,
            MaximumSize = new Size(100, 0)
        };
        mainPanel.Controls.Add(lblLogPath);

        // Read-only, so the path changes only through the folder browser; the text is saved as-is
        // in SaveSettings.
        _txtLogPath = new TextBox
        {
            Location = new Point(110, ypos),
            Width = 270,
            ReadOnly = true
        };
        mainPanel.Controls.Add(_txtLogPath);

        _btnBrowseLogPath = new Button
        {
            Text = "...",
            Location = new Point(385, ypos - 1),
            Size = new Size(30, 40)
        };
        _btnBrowseLogPath.Click += OnBrowseLogPathClick;
        mainPanel.Controls.Add(_btnBrowseLogPath);

        // Open log folder button
        ypos += 62;
        var btnOpenLogFolder = new Button
        {
            Text = LanguageResourceManager.LBL_OPEN_LOG_FOLDER,
            Location = new Point(10, ypos),
            Size = new Size(160, 40)
        };
        btnOpenLogFolder.Click += OnOpenLogFolderClick;
        mainPanel.Controls.Add(btnOpenLogFolder);

        tabPage.Controls.Add(mainPanel);
        _tabControl.TabPages.Add(tabPage);
    }

    /// <summary>
    /// Assigning a value that is not in a combo's items leaves SelectedIndex at -1. For example, a
    /// saved DefaultResolution of 250 selects nothing, and the fallback below then selects 300.
    /// Enum combos get no fallback here; an unmatched value stays unselected until SaveSettings
    /// applies its own defaults.
    /// </summary>
    private void LoadSettings()
    {
        // General
        _chkStartMinimized.Checked = _settings.StartMinimized;
        _chkStartWithWindows.Checked = _settings.StartWithWindows;
        _chkShowPreview.Checked = _settings.ShowScanPreview;

        // Scanner defaults
        _cboResolution.SelectedItem = _settings.DefaultResolution;
        _cboColorMode.SelectedItem = _settings.DefaultColorMode;
        _cboPageSize.SelectedItem = _settings.DefaultPageSize;
        _cboImageFormat.SelectedItem = _settings.DefaultImageFormat;
        _cboTransferMode.SelectedItem = _settings.TransferMode;

        // Logging
        _chkEnableLogging.Checked = _settings.EnableLogging;
        _cboLogLevel.SelectedItem = _settings.LogLevel;
        _txtLogPath.Text = _settings.LogFilePath;

        // Set defaults if not set
        if (_cboResolution.SelectedIndex < 0)
            _cboResolution.SelectedItem = 300;
        // A saved level such as "information" or "Critical" matches no item, so "Information" is
        // selected instead.
        if (_cboLogLevel.SelectedIndex < 0)
            _cboLogLevel.SelectedItem = "Information";

        // Setting Checked raises CheckedChanged only when the value changes. If EnableLogging is
        // false, the checkbox is already unchecked and no event fires, so this explicit call is
        // needed to disable the logging controls.
        ToggleLoggingControls();
    }

    /// <summary>
    /// Copies every control value into _settings, then serializes it. Any exception, from a cast,
    /// directory creation or the file write, is logged and shown in an error box rather than thrown
    /// to the click handler, which gets false.
    /// </summary>
    private bool SaveSettings()
    {
        try
        {
            // General
            _settings.StartMinimized = _chkStartMinimized.Checked;
            _settings.StartWithWindows = _chkStartWithWindows.Checked;
            SetStartWithWindows(_settings.StartWithWindows);
            _settings.ShowScanPreview = _chkShowPreview.Checked;

            // Scanner defaults
            _settings.DefaultResolution = (int)(_cboResolution.SelectedItem ?? 300);
            // Each `??` fallback applies only when a combo has no selection. When an item is
            // selected, the cast unboxes the stored enum value.
            _settings.DefaultColorMode = (RALDANOColorMode)(_cboColorMode.SelectedItem ?? RALDANOColorMode.Color);
            _settings.DefaultPageSize = (RALDANOPageSize)(_cboPageSize.SelectedItem ?? RALDANOPageSize.A4);
            _settings.DefaultImageFormat = (RALDANOImageFormat)(_cboImageFormat.SelectedItem ?? RALDANOImageFormat.BMP);
            _settings.TransferMode = (RALDANOTransferMode)(_cboTransferMode.SelectedItem ?? RALDANOTransferMode.Native);

            // Logging
            _settings.EnableLogging = _chkEnableLogging.Checked;
            // Uses ToString on the selected string item, so the saved text is exactly one of the
            // five listed levels.
            _settings.LogLevel = _cboLogLevel.SelectedItem?.ToString() ?? "Information";
            _settings.LogFilePath = _txtLogPath.Text;

            // This folder is fixed under the machine-wide application data folder and does not
            // depend on the log path chosen in the dialog.
            var logPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "FenmeRia",
                "config");

            // CreateDirectory also creates any missing parent folders, so the first save works
            // even if the FenmeRia folder is absent.
            if (!Directory.Exists(logPath))
                Directory.CreateDirectory(logPath);

            // Save to config file
            var configPath = Path.Combine(logPath, "scannerbridge.json");
            // The whole settings object is wrapped in SettingsBox before serializing, so the JSON
            // shape follows that wrapper rather than the bare settings type.
            var config = new SettingsBox<RALDANODesktopSettings>(_settings);
            var json = System.Text.Json.JsonSerializer.Serialize(config, new System.Text.Json.JsonSerializerOptions
            {
                WriteIndented = true
            });
            // Overwrites any existing config file in full on every save.
            File.WriteAllText(configPath, json);

            _logger.LogInformation("Settings saved");
            return true;
        }
        catch (Exception ex)
        {
            // The form stays usable after a failure, and the user sees the exception message
            // appended to the localized error text.
            _logger.LogError(ex, "Error saving settings");
            MessageBox.Show(LanguageResourceManager.MSG_SETTINGS_ERROR + " " + ex.Message, "Error",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
    }

    /// <summary>
    /// Writes to the current user's Run key, which needs no elevation. The executable path is
    /// wrapped in quotes so a path that contains spaces stays one command.
    /// </summary>
    private void SetStartWithWindows(bool enable)
    {
        try
        {
            var keyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
            var appName = "RALDANO Scanner Bridge";

            // OpenSubKey returns null when the key is missing, and in that case nothing is written
            // or removed.
            using var key = Registry.CurrentUser.OpenSubKey(keyPath, true);
            if (key != null)
            {
                if (enable)
                {
                    var exePath = Application.ExecutablePath;
                    key.SetValue(appName, $"\"{exePath}\"");
                }
                else
                {
                    // Passing false means a missing value is ignored instead of throwing.
                    key.DeleteValue(appName, false);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not set start with Windows registry");
        }
    }

    /// <summary>
    /// The checkbox value alone decides the state; the current log level and path are kept, not
    /// cleared.
    /// </summary>
    private void ToggleLoggingControls()
    {
        var enabled = _chkEnableLogging.Checked;
        _cboLogLevel.Enabled = enabled;
        _btnBrowseLogPath.Enabled = enabled;
        _txtLogPath.Enabled = enabled;
    }

    /// <summary>
    /// The dialog opens at the current path; cancelling leaves the text box unchanged.
    /// </summary>
    private void OnBrowseLogPathClick(object? sender, EventArgs e)
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = LanguageResourceManager.LBL_SELECT_LOG_FOLDER,
            SelectedPath = _txtLogPath.Text
        };

        if (dialog.ShowDialog() == DialogResult.OK)
        {
            _txtLogPath.Text = dialog.SelectedPath;
        }
    }

    private void OnOpenLogFolderClick(object? sender, EventArgs e)
    {
        try
        {
            var logPath = _txtLogPath.Text;

            // Uses the path shown in the text box, which may not be saved yet. An empty or missing
            // folder gets an information message instead of starting Explorer.
            if (!string.IsNullOrEmpty(logPath) && Directory.Exists(logPath))
            {
                Process.Start("explorer.exe", logPath);
            }
            else
            {
                MessageBox.Show(LanguageResourceManager.MSG_LOG_FOLDER_NOT_EXIST, LanguageResourceManager.LBL_INFORMATION,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error opening log folder");
        }
    }

    /// <summary>
    /// The button's DialogResult closes the dialog after this handler returns; SaveSettings reports
    /// any error itself.
    /// </summary>
    private void OnOKClick(object? sender, EventArgs e)
    {
        SaveSettings();
    }

    private void OnApplyClick(object? sender, EventArgs e)
    {
        // Saves without closing the dialog, then confirms a save that worked with a message box.
        if (!SaveSettings())
            return;
        MessageBox.Show(LanguageResourceManager.MSG_SETTINGS_APPLIED, LanguageResourceManager.LBL_SETTINGS,
            MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
}
