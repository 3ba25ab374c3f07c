/*
 * Builds an About dialog entirely in code: the constructor calls one setup method that sizes the
 * window, creates every control with fixed pixel positions and adds them to a single panel.
 * Visible text comes from LanguageResourceManager, except the product name, which is hard-coded.
 * The window icon and the large picture share one extracted icon, and the version is read from the
 * running assembly. Closing relies on the OK button's dialog result rather than an event handler.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using RALDANO.ScannerBridge.Desktop.Core;

namespace RALDANO.ScannerBridge.Desktop.Forms
{
    /// <summary>
    /// About dialog showing application information and version
    /// </summary>
    public class RALDANOAboutForm : Form
    {
        /// <summary>
        /// All layout happens here, so the form is complete as soon as it is constructed.
        /// </summary>
        public RALDANOAboutForm()
        {
            InitializeComponents();
        }

        private void InitializeComponents()
        {
            this.Text = LanguageResourceManager.LBL_ABOUT + " - RALDANO Scanner Bridge";
            this.Size = new Size(550, 480);
            // A fixed border with no maximize or minimize box keeps the client size constant,
            // which the absolute control positions below depend on.
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.ShowInTaskbar = false;

            // Icon (load from application icon)
            System.Drawing.Icon icon = null;
            // Icon extraction can throw. The empty catch leaves icon null, and the picture box
            // then falls back to the system application icon.
            try
            {
                icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath);
                this.Icon = icon;
            }
            catch { }

            // Main panel
            var mainPanel = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(20)
            };

            // App icon
            var iconBox = new PictureBox
            {
                Size = new Size(64, 64),
                Location = new Point(20, 20),
                SizeMode = PictureBoxSizeMode.StretchImage,
                Image = icon?.ToBitmap() ?? System.Drawing.SystemIcons.Application.ToBitmap()
            };

            // App name and version
            var lblAppName = new Label
            {
                Text = "RALDANO Scanner Bridge",
                Font = new Font(this.Font.FontFamily, 16, FontStyle.Bold),
                Location = new Point(100, 20),
                AutoSize = true
            };

            var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0.0";
            var lblVersion = new Label
            {
                Text = LanguageResourceManager.LBL_VERSION + ": " + version,
                Location = new Point(100, 60),
                AutoSize = true,
                ForeColor = Color.Gray
            };

            // Description
            var lblDesc = new Label
            {
                Text = LanguageResourceManager.MSG_APP_DESCRIPTION,
                Location = new Point(20, 100),
                Size = new Size(450, 80),
                AutoSize = false
            };

            // Technical info
            var lblTech = new Label
            {
                Text = LanguageResourceManager.MSG_APP_COMPONENTS,
                Location = new Point(20, 190),
                Size = new Size(450, 150),
                AutoSize = false
            };

            // OK button
            var btnOk = new Button
            {
                Text = LanguageResourceManager.LBL_OK,
                Size = new Size(80, 32),
                Location = new Point(this.ClientSize.Width - 110, this.ClientSize.Height - 70),
                DialogResult = DialogResult.OK
            };

            // Enter clicks OK, and the button's DialogResult.OK closes the dialog when it is shown
            // modally.
            this.AcceptButton = btnOk;

            // Copyright
            var lblCopyright = new Label
            {
                Text = LanguageResourceManager.MSG_APP_COPYRIGHT,
                Location = new Point(20, 350),
                AutoSize = true,
                ForeColor = Color.Gray
            };

            // Add controls
            mainPanel.Controls.Add(iconBox);
            mainPanel.Controls.Add(lblAppName);
            mainPanel.Controls.Add(lblVersion);
            mainPanel.Controls.Add(lblDesc);
            mainPanel.Controls.Add(lblTech);
            mainPanel.Controls.Add(lblCopyright);
            mainPanel.Controls.Add(btnOk);

            // The panel is docked to fill the form, so it holds every control.
            this.Controls.Add(mainPanel);
        }
    }
}
