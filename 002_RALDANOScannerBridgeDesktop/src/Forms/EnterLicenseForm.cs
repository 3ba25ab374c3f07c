/*
 * Shows a borderless modal dialog that collects a licence key, checks its trimmed length, awaits
 * activation and then either closes with OK or warns the user and stays open for another try. The
 * constructor builds every control in code and wires three exits: the header close label, the
 * cancel button and a successful activation. OnActivateClick is the only path to an OK result. The
 * button fields are kept so that the click handler can disable and re-enable activation around the
 * awaited call.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using RALDANO.ScannerBridge.Desktop.Core;
using RALDANO.ScannerBridge.Desktop.Services;
namespace RALDANO.ScannerBridge.Desktop.Forms;
public class EnterLicenseForm:Form
{
    private MaskedTextBox licenseKeyBox;
    private Button activateButton;
    private Button cancelButton;
    public EnterLicenseForm()
    {
        Text=LanguageResourceManager.LBL_ENTER_LICENSE_KEY;
        // With no border there is no system title bar or close box, so the header panel supplies
        // the title and the close label, and the Paint handler draws the outline.
        FormBorderStyle=
        FormBorderStyle.None;
        Size=new Size(500,330);
        StartPosition=
        FormStartPosition.CenterParent;
        BackColor=Color.White;
        Panel headerPanel=
        new Panel{
            Dock=DockStyle.Top,
            Height=70,
            BackColor=
            Color.FromArgb(33,120,210)
        };
        Label titleLabel=new Label{
            Text=
            LanguageResourceManager
            .LBL_ENTER_LICENSE_KEY,
            ForeColor=
            Color.White,
            Font=new Font(
                ResourceStrings.GetStringById(24191),
                14,
                FontStyle.Bold),
            AutoSize=true,
            Location=
            new Point(20,20)
        };
        Label closeLabel=new Label{
            Text=ResourceStrings.GetStringById(23959),
            ForeColor=
            Color.White,
            Font=new Font(
                ResourceStrings.GetStringById(24191),
                14,
                FontStyle.Bold),
            AutoSize=true,
            Cursor=
            Cursors.Hand,
            Location=
            new Point(450,20)
        };
        // Calling Close on a form shown with ShowDialog ends it with DialogResult.Cancel, the same
        // result the cancel button gives.
        closeLabel.Click+=
        delegate {
            Close();
        };
        headerPanel.Controls.Add(titleLabel);
        headerPanel.Controls.Add(closeLabel);
        Controls.Add(headerPanel);
        Label keyLabel=
        new Label{
            Text=LanguageResourceManager.LBL_LICENSE_KEY,
            Font=
            new Font(ResourceStrings.GetStringById(24191),
            11),
            Location=
            new Point(40,90),
            AutoSize=true
        };
        Controls.Add(keyLabel);
        licenseKeyBox=new MaskedTextBox{
            Location=
            new Point(40,140),
            Width=400,
            Height=50,
            Mask=
            ResourceStrings.GetStringById(23960),
            Font=new Font(
                ResourceStrings.GetStringById(24005),
                14)
        };
        // The value 24 matches the minimum length that OnActivateClick requires before it tries
        // activation.
        licenseKeyBox.MaxLength=24;
        Controls.Add(licenseKeyBox);
        Label infoLabel=new Label{
            Text=
            LanguageResourceManager
            .LBL_LICENSE_INFO,
            ForeColor=Color.Gray,
            Location=
            new Point(40,185),
            AutoSize=true,
            MaximumSize=
            new Size(400,0)
        };
        Controls.Add(infoLabel);
        activateButton=
        new Button{
            Text=
            LanguageResourceManager
            .LBL_ACTIVATE,
            Width=140,
            Height=40,
            Location=
            new Point(300,250),
            BackColor=
            Color.FromArgb(76,175,80),
            ForeColor=Color.White
        };
        activateButton.FlatStyle=
        FlatStyle.Flat;
        activateButton.FlatAppearance.BorderSize=0;
        activateButton.Click+=
        OnActivateClick;
        cancelButton=
        new Button{
            Text=
            LanguageResourceManager
            .LBL_CANCEL,
            Width=120,
            Height=40,
            Location=
            new Point(160,250),
            BackColor=
            Color.Gainsboro
        };
        cancelButton.FlatStyle=
        FlatStyle.Flat;
        cancelButton.FlatAppearance.BorderSize=0;
        cancelButton.Click+=
        delegate {
            // Setting DialogResult on a modal form closes it, so no explicit Close call is needed.
            DialogResult=
            DialogResult.Cancel;
        };
        Controls.Add(cancelButton);
        Controls.Add(activateButton);
        // DrawRectangle with a one-pixel pen covers both its start and end coordinates, so
        // subtracting 1 keeps the frame inside the client area. On a 500 by 330 form it runs from
        // (0,0) to (499,329).
        Paint+=
        delegate(object sender,
        PaintEventArgs e) {
            using Pen pen=
            new Pen(
                Color.LightGray,
                1);
            e.Graphics.DrawRectangle(
                pen,
                0,
                0,
                Width-1,
                Height-1);
        };
    }
    /// <summary>
    /// Validates the key, awaits activation and sets DialogResult to OK only when activation
    /// succeeds. A failed activation leaves the dialog open for a retry.
    /// </summary>
    private async void OnActivateClick(object sender,EventArgs e)
    {
        try
        {
            // Disabling the button during the await stops a second click from starting a parallel
            // activation.
            activateButton.Enabled=false;
            // Trimming strips surrounding spaces, so an entry of 20 characters padded with spaces
            // counts as 20 and is rejected.
            string key=licenseKeyBox?.Text.Trim()??string.Empty;
            if(key.Length<24)
            {
                MessageBox.Show(
                    LanguageResourceManager.MSG_ENTER_VALID_LICENSE,
                    LanguageResourceManager.LBL_INVALID_KEY,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                // The early return leaves the try block and skips the re-enable at the end of the
                // method, so the button has to be turned back on here.
                activateButton.Enabled=true;
                return;
            }
            bool activated=await LicenseHelper.ActivateLicense(key);
            if(activated)
            {
                DialogResult=DialogResult.OK;
            }
            else
            {
                // A rejected activation shows the same warning as a short key.
                MessageBox.Show(
                    LanguageResourceManager.MSG_ENTER_VALID_LICENSE,
                    LanguageResourceManager.LBL_INVALID_KEY,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }
        catch
        {
        }
        // This is reached after a rejected activation, so the user can correct the key and try
        // again.
        activateButton.Enabled=true;
    }
}
