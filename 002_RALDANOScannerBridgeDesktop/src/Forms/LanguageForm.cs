/*
 * Shows a borderless dialog listing five interface languages, with the stored language
 * preselected. On Apply, the chosen item is compared with SelectedLanguage. If it differs, the new
 * value goes into the shared settings object, which is wrapped in SettingsBox and written to
 * FenmeRia/config/scannerbridge.json under the common application data folder, and then the process restarts. Choosing
 * the current language just closes with OK, and Cancel closes with Cancel.
 */
using RALDANO.ScannerBridge.Contracts.Enums;
using RALDANO.ScannerBridge.Contracts.Settings;
using Microsoft.Extensions.Options;
using System.Text.Json;

namespace RALDANO.ScannerBridge.Desktop.Forms;

public class LanguageForm : Form
{
    private ComboBox cboLanguage;
    private Button btnApply;
    private Button btnCancel;
    private IOptions<RALDANODesktopSettings> _settings;
    /// <summary>
    /// Starts as the stored language and changes only when Apply sees a different choice; it also
    /// decides which combo item is preselected.
    /// </summary>
    public RALDANOLanguage SelectedLanguage {  get;private set; }
    public LanguageForm(IOptions<RALDANODesktopSettings> settings)
    {
        _settings = settings;
        SelectedLanguage = settings.Value.AppLanguage;
        InitializeUI();
    }

    private void InitializeUI()
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;

        Size = new Size(500, 240);
        BackColor = Color.White;

        // The form has no system border, so this handler draws a one-pixel light gray outline
        // instead.
        Paint += OnFormPaint!;

        Panel topHeader = new Panel
        {
            Dock = DockStyle.Top,
            Height = 50,
            BackColor = Color.FromArgb(33, 120, 210)
        };

        Label lblTitle = new Label
        {
            Text = Core.LanguageResourceManager.LBL_LANGUAGE,
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 12, FontStyle.Bold),
            AutoSize = false,
            Dock = DockStyle.Left,
            Width = 200,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(15, 0, 0, 0)
        };
        Text = Core.LanguageResourceManager.LBL_LANGUAGE;
        topHeader.Controls.Add(lblTitle);

        List<LanguageItem> languages = new()
        {
            new LanguageItem { Value= RALDANOLanguage.English, Display = Core.LanguageResourceManager.LBL_ENGLISH },
            new LanguageItem { Value= RALDANOLanguage.Spanish, Display = Core.LanguageResourceManager.LBL_SPANISH },
            new LanguageItem { Value= RALDANOLanguage.French, Display = Core.LanguageResourceManager.LBL_FRENCH },
            new LanguageItem { Value= RALDANOLanguage.Italian, Display = Core.LanguageResourceManager.LBL_ITALIAN },
            new LanguageItem { Value= RALDANOLanguage.German, Display = Core.LanguageResourceManager.LBL_GERMAN }
        };


        // Runs after the constructor has set SelectedLanguage; if the stored value matches none of
        // the five, this is null and the combo opens with nothing selected.
        LanguageItem? selectedLanguage = languages.FirstOrDefault(MatchesCurrentLanguage);

        cboLanguage = new ComboBox
        {
            Location = new Point(40, 80),
            Width = 400,
            DropDownStyle = ComboBoxStyle.DropDownList,
            Font = new Font("Segoe UI", 11)
        };

        foreach (var lang in languages)
            cboLanguage.Items.Add(lang);

        // The items are the LanguageItem objects themselves, so BtnApply_Click can cast
        // SelectedItem back to LanguageItem.
        cboLanguage.DisplayMember = nameof(LanguageItem.Display);
        cboLanguage.ValueMember = nameof(LanguageItem.Value);
        cboLanguage.SelectedItem = selectedLanguage;
        btnApply = new Button
        {
            Text = Core.LanguageResourceManager.LBL_APPLY,
            Width = 140,
            Height = 40,
            Location = new Point(300, 150),
            BackColor = Color.FromArgb(33, 150, 243),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat
        };

        btnCancel = new Button
        {
            Text = Core.LanguageResourceManager.LBL_CANCEL,
            Width = 120,
            Height = 40,
            Location = new Point(160, 150),
            BackColor = Color.Gainsboro,
            FlatStyle = FlatStyle.Flat,
        };
        btnApply.FlatAppearance.BorderSize = 0;
        btnCancel.FlatAppearance.BorderSize = 0;
        btnApply.Click += BtnApply_Click;
        btnCancel.Click += BtnCancel_Click;

        Controls.Add(topHeader);
        Controls.Add(cboLanguage);
        Controls.Add(btnCancel);
        Controls.Add(btnApply);
    }
    private void BtnApply_Click(object? sender, EventArgs e)
    {
        var selected = cboLanguage.SelectedItem as LanguageItem;

        if (selected is not null)
        {
       

        if(SelectedLanguage!= selected.Value)
                {
                SelectedLanguage = selected.Value;
                // Assigned before serializing because the file is written from _settings.Value,
                // not from SelectedLanguage.
                _settings.Value.AppLanguage = SelectedLanguage;

                    var basePath = Path.Combine(
    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
    "FenmeRia", "config");

                    // The folder is created when absent so WriteAllText does not fail on a first
                    // run; an existing scannerbridge.json is overwritten whole.
                    if (!Directory.Exists(basePath))
                        Directory.CreateDirectory(basePath);

                   var settingsPath = Path.Combine(basePath, "scannerbridge.json");
                    var wrapped = new SettingsBox<RALDANODesktopSettings>(_settings.Value);
                    var json = JsonSerializer.Serialize(wrapped, new JsonSerializerOptions { WriteIndented = true });
                    File.WriteAllText(settingsPath, json);


                    // Restart launches a new instance and Exit(0) ends this one at once, so the
                    // return and the OK result are never reached on this path.
                    Application.Restart();
                    Environment.Exit(0);
                    return;


                }

            // Setting DialogResult on a modal form closes it; with nothing selected, neither this
            // nor a restart happens and the dialog stays open.
            DialogResult = DialogResult.OK;

        }
    }

    private void OnFormPaint(object sender, PaintEventArgs e)
    {
        using var pen = new Pen(Color.LightGray, 1);
        e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
    }
    /// <summary>
    /// Predicate for FirstOrDefault when preselecting; it compares enum values, not display text.
    /// </summary>
    private bool MatchesCurrentLanguage(LanguageItem lang)
         => lang.Value == SelectedLanguage;
    private void BtnCancel_Click(object? sender, EventArgs e)
    {
        // Leaves the settings and SelectedLanguage unchanged.
        DialogResult = DialogResult.Cancel;
       
    }
}

/// <summary>
/// Pairs an enum value with its localized label; Display is read both through DisplayMember and
/// through ToString.
/// </summary>
public class LanguageItem
{
    public RALDANOLanguage Value { get; set; }
    public string Display { get; set; }

    public override string ToString() => Display;
}
