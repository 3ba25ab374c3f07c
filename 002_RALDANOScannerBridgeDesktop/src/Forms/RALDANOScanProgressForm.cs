/*
 * Builds a fixed-size dialog in code, which a scanning caller then drives through UpdateProgress
 * and finally Complete. Both methods re-enter themselves on the UI thread when called from another
 * thread. A one-second timer started on Load refreshes the elapsed-time label from startTime until
 * Complete or closing stops it. The cancel button sets isCancelled and cancels the token source,
 * which the caller sees through CancellationToken. Complete then rewires the same button to set
 * DialogResult, which ends the modal dialog.
 */
namespace RALDANO.ScannerBridge.Desktop.Forms;

/// <summary>
/// スキャン進捗表示ダイアログ
/// </summary>
public class RALDANOScanProgressForm : Form
{
    private ProgressBar? progressBar = null;
    private Label? lblStatus = null;
    private Label? lblPage = null;
    private Label? lblElapsed = null;
    private Button? btnCancel = null;
    private PictureBox? picIcon = null;
    private System.Windows.Forms.Timer? updateTimer = null;
    private DateTime startTime;
    private bool isCancelled = false;
    /// <summary>
    /// Created in the constructor and disposed in Dispose, so the CancellationToken property
    /// returns CancellationToken.None only while this is null.
    /// </summary>
    private CancellationTokenSource? cancellationTokenSource;

    /// <summary>
    /// キャンセルされたかどうか
    /// </summary>
    public bool IsCancelled => isCancelled;

    /// <summary>
    /// キャンセルトークン
    /// </summary>
    public CancellationToken CancellationToken =>
        cancellationTokenSource?.Token ?? CancellationToken.None;

    public RALDANOScanProgressForm()
    {
        InitializeComponent();
        InitializeUI();
        cancellationTokenSource = new CancellationTokenSource();
    }

    /// <summary>
    /// コンポーネントを初期化
    /// </summary>
    private void InitializeComponent()
    {
        Text = Core.LanguageResourceManager.LBL_SCANNING + "...";
        Size = new Size(400, 200);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ControlBox = false;
        ShowInTaskbar = false;

        Panel contentPanel = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(20)
        };

        picIcon = new PictureBox
        {
            Size = new Size(48, 48),
            Location = new Point(20, 20),
            SizeMode = PictureBoxSizeMode.StretchImage,
            Image = SystemIcons.Information.ToBitmap()
        };

        lblStatus = new Label
        {
            Text = Core.LanguageResourceManager.LBL_INITIALIZING + "...",
            Location = new Point(80, 20),
            Size = new Size(280, 20),
            Font = new Font(Font.FontFamily, 10, FontStyle.Bold)
        };

        lblPage = new Label
        {
            Text = Core.LanguageResourceManager.LBL_PAGE + " 0",
            Location = new Point(80, 45),
            Size = new Size(280, 20)
        };

        progressBar = new ProgressBar
        {
            Location = new Point(20, 80),
            Size = new Size(340, 25),
            Style = ProgressBarStyle.Marquee,
            MarqueeAnimationSpeed = 30
        };

        lblElapsed = new Label
        {
            Text = Core.LanguageResourceManager.LBL_ELAPSED + ": 0:00:00",
            Location = new Point(20, 110),
            Size = new Size(150, 20),
            ForeColor = Color.Gray
        };

        btnCancel = new Button
        {
            Text = Core.LanguageResourceManager.LBL_CANCEL,
            Size = new Size(80, 28),
            Location = new Point(280, 110)
        };
        btnCancel.Click += BtnCancel_Click;

        contentPanel.Controls.Add(picIcon);
        contentPanel.Controls.Add(lblStatus);
        contentPanel.Controls.Add(lblPage);
        contentPanel.Controls.Add(progressBar);
        contentPanel.Controls.Add(lblElapsed);
        contentPanel.Controls.Add(btnCancel);

        Controls.Add(contentPanel);
    }

    /// <summary>
    /// UIを初期化
    /// </summary>
    private void InitializeUI()
    {
        // Interval is in milliseconds, so the label changes once per second. The timer starts on
        // Load rather than here, so time counts from when the dialog is shown, not from when it is
        // constructed.
        updateTimer = new System.Windows.Forms.Timer
        {
            Interval = 1000
        };

        updateTimer.Tick += UpdateTimer_Tick;
        Load += RALDANOScanProgressForm_Load;
        FormClosing += RALDANOScanProgressForm_FormClosing;
    }

    /// <summary>
    /// フォームが読み込まれたときの処理
    /// </summary>
    private void RALDANOScanProgressForm_Load(object? sender, EventArgs e)
    {
        startTime = DateTime.Now;
        updateTimer?.Start();
    }

    /// <summary>
    /// フォームが閉じられるときの処理
    /// </summary>
    private void RALDANOScanProgressForm_FormClosing(object? sender, FormClosingEventArgs e)
    {
        // Stopping here keeps Tick from writing to lblElapsed while the form closes.
        updateTimer?.Stop();
    }

    /// <summary>
    /// 更新タイマーのティック
    /// </summary>
    private void UpdateTimer_Tick(object? sender, EventArgs e)
    {
        TimeSpan elapsed = DateTime.Now - startTime;
        if (lblElapsed != null)
        {
            // The colons are escaped because TimeSpan custom formats treat them as non-literal. hh
            // shows only the hours part, so 1 day 2 h 3 min 4 s prints 02:03:04.
            lblElapsed.Text = $"{Core.LanguageResourceManager.LBL_ELAPSED}: {elapsed:hh\\:mm\\:ss}";
        }
    }

    /// <summary>
    /// 取り消しボタンがクリックされたときの処理
    /// </summary>
    private void BtnCancel_Click(object? sender, EventArgs e)
    {
        // Nothing changes unless the user answers Yes. On No the scan continues and the button
        // stays enabled.
        if (MessageBox.Show(
            Core.LanguageResourceManager.MSG_SCAN_CANCEL_CONFIRM,
            Core.LanguageResourceManager.LBL_CANCEL_SCAN,
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question) == DialogResult.Yes)
        {
            isCancelled = true;
            // The dialog stays open after this. Disabling the button means cancellation can be
            // requested only once, and only Complete enables the button again.
            cancellationTokenSource?.Cancel();
            if (lblStatus != null)
            {
                lblStatus.Text = Core.LanguageResourceManager.LBL_CANCELLING + "...";
            }
            if (btnCancel != null)
            {
                btnCancel.Enabled = false;
            }
        }
    }

    /// <summary>
    /// 進捗を更新
    /// </summary>
    /// <param name="progress">進捗率（0-100）</param>
    /// <param name="message">メッセージ</param>
    /// <param name="currentPage">現在のページ</param>
    /// <param name="status">ステータス</param>
    public void UpdateProgress(int progress, string message, int currentPage, Contracts.Enums.RALDANOScanStatus status)
    {
        // When EnsureUiThread returns false, the rest is skipped and the lambda it received
        // repeats this call with the same arguments. Only a true result goes on to touch controls.
        bool onUiThread = Core.RALDANOUiThread.EnsureUiThread(this, () =>
            UpdateProgress(progress, message, currentPage, status));
        if (!onUiThread) return;

        if (lblStatus != null)
        {
            lblStatus.Text = message;
        }

        if (lblPage != null)
        {
            lblPage.Text = $"{Core.LanguageResourceManager.LBL_PAGE} {currentPage}";
        }

        if (progressBar != null)
        {
            // Only 0 to 100 fits the bar's default Minimum and Maximum, and setting Value outside
            // that range throws. A value such as -1 therefore switches the bar back to marquee
            // instead.
            if (progress >= 0 && progress <= 100)
            {
                progressBar.Style = ProgressBarStyle.Continuous;
                progressBar.Value = progress;
            }
            else
            {
                progressBar.Style = ProgressBarStyle.Marquee;
            }
        }

        // ステータスに応じてタイトルを更新
        string title;
        // Only the window title depends on status, while the status label always shows message.
        // Values without a case get the generic scanning title.
        switch (status)
        {
            case Contracts.Enums.RALDANOScanStatus.Initializing:
                title = Core.LanguageResourceManager.LBL_INITIALIZING + "...";
                break;
            case Contracts.Enums.RALDANOScanStatus.Scanning:
                // With currentPage 3, the title is the scanning label, then the page label, then
                // 3.
                title = $"{Core.LanguageResourceManager.LBL_SCANNING} {Core.LanguageResourceManager.LBL_PAGE} {currentPage}";
                break;
            case Contracts.Enums.RALDANOScanStatus.Processing:
                title = Core.LanguageResourceManager.LBL_PROCESSING + "...";
                break;
            case Contracts.Enums.RALDANOScanStatus.Transferring:
                title = Core.LanguageResourceManager.LBL_TRANSFERRING + "...";
                break;
            case Contracts.Enums.RALDANOScanStatus.Completed:
                title = Core.LanguageResourceManager.LBL_COMPLETE;
                break;
            case Contracts.Enums.RALDANOScanStatus.Error:
                title = Core.LanguageResourceManager.LBL_ERROR;
                break;
            case Contracts.Enums.RALDANOScanStatus.Cancelled:
                title = Core.LanguageResourceManager.LBL_CANCELLED;
                break;
            default:
                title = Core.LanguageResourceManager.LBL_SCANNING + "...";
                break;
        }

        Text = title;
    }

    /// <summary>
    /// スキャン完了を通知
    /// </summary>
    /// <param name="success">成功したかどうか</param>
    /// <param name="message">メッセージ</param>
    public void Complete(bool success, string message)
    {
        bool onUiThread = Core.RALDANOUiThread.EnsureUiThread(this, () => Complete(success, message));
        if (!onUiThread) return;

        // Stopping first freezes the elapsed label at the finish time.
        updateTimer?.Stop();

        if (lblStatus != null)
        {
            lblStatus.Text = message;
        }

        if (progressBar != null)
        {
            progressBar.Style = ProgressBarStyle.Continuous;
            // Style is set before Value so a bar in marquee mode shows as full, on failure as well
            // as on success.
            progressBar.Value = 100;
        }

        if (btnCancel != null)
        {
            btnCancel.Text = Core.LanguageResourceManager.LBL_CLOSE;
            btnCancel.Enabled = true;
            // Removing the original handler stops a click from asking for cancel confirmation. The
            // new handler sets DialogResult, which closes the modal dialog with OK on success and
            // Cancel on failure.
            btnCancel.Click -= BtnCancel_Click;
            btnCancel.Click += (_, _) =>
            {
                DialogResult = success ? DialogResult.OK : DialogResult.Cancel;
            };
        }

        // Only the failure title gets an exclamation mark.
        Text = success ? Core.LanguageResourceManager.LBL_SCAN_COMPLETE : Core.LanguageResourceManager.LBL_SCAN_FAILED + "!";
        if (picIcon != null)
        {
            picIcon.Image = success ? SystemIcons.Information.ToBitmap() : SystemIcons.Error.ToBitmap();
        }
    }

    /// <summary>
    /// リソースを解放
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        // The timer and token source are disposed only on explicit disposal, not on the finalizer
        // path.
        if (disposing)
        {
            updateTimer?.Dispose();
            cancellationTokenSource?.Dispose();
        }
        base.Dispose(disposing);
    }
}
