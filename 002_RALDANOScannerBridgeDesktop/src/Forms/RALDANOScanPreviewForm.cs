/*
 * Shows a list of scanned pages as a column of clickable thumbnails and one large preview, with a
 * details line and a status line. The constructor builds every control first and then fills the
 * thumbnail column, which selects the first page. Selection, saving and the details line all read
 * the shared image list and the current index. Each page's Base64 data is decoded every time it is
 * drawn or saved. Zoom, fit and rotate change only the on-screen picture, so saved files always
 * hold the page's original bytes.
 */
using RALDANO.ScannerBridge.Contracts.DTOs;

namespace RALDANO.ScannerBridge.Desktop.Forms;

/// <summary>
/// RALDANO - فرم معاینه تصاویر اسکن
/// </summary>
public class RALDANOScanPreviewForm : Form
{
    /// <summary>
    /// Pages in display order; a thumbnail's Tag holds its index into this list.
    /// </summary>
    private readonly List<RALDANOScannedImage> nc;
    private PictureBox? mt = null;
    private Panel? mu = null;
    private Label? mv = null;
    private Button? mw = null;
    private Button? mx = null;
    private Button? my = null;
    private ToolStrip? mz = null;
    private StatusStrip? na = null;
    private ToolStripStatusLabel? nb = null;
    /// <summary>
    /// Index of the page shown in the large view; it starts at 0 even when the list is empty, so
    /// readers check the range before using it.
    /// </summary>
    private int nd = 0;
    
    public RALDANOScanPreviewForm(List<RALDANOScannedImage> images)
    {
        // A null list becomes empty, so later code can rely on Count without null checks.
        nc = images ?? new List<RALDANOScannedImage>();
        // Must run before filling the thumbnails, because that step needs the thumbnail panel,
        // preview box and labels that are created here.
        RALDANO_BuildUI();
        RALDANO_DisplayImages();
    }
    
    private void RALDANO_BuildUI()
    {
        Text = RALDANO.ScannerBridge.Desktop.Core.LanguageResourceManager.LBL_SCAN_PREVIEW;
        Size = new Size(900, 700);
        StartPosition = FormStartPosition.CenterParent;
        
        mz = new ToolStrip();
        var x = new ToolStripButton(RALDANO.ScannerBridge.Desktop.Core.LanguageResourceManager.LBL_ZOOM_IN, null, (s, e) => RALDANO_Zoom(1.25));
        x.DisplayStyle = ToolStripItemDisplayStyle.Text;
        var y = new ToolStripButton(RALDANO.ScannerBridge.Desktop.Core.LanguageResourceManager.LBL_ZOOM_OUT, null, (s, e) => RALDANO_Zoom(0.8));
        y.DisplayStyle = ToolStripItemDisplayStyle.Text;
        var z = new ToolStripButton(RALDANO.ScannerBridge.Desktop.Core.LanguageResourceManager.LBL_FIT, null, (s, e) => RALDANO_Fit());
        z.DisplayStyle = ToolStripItemDisplayStyle.Text;
        // Gives this button a text-only look, like the other toolbar buttons.
        var aa = new ToolStripButton("اندازه واقعی", null, (s, e) => RALDANO_ActualSize());
        aa.DisplayStyle = ToolStripItemDisplayStyle.Text;
        var ab = new ToolStripButton(RALDANO.ScannerBridge.Desktop.Core.LanguageResourceManager.LBL_ROTATE_LEFT, null, (s, e) => RALDANO_Rotate(-90));
        ab.DisplayStyle = ToolStripItemDisplayStyle.Text;
        var ad = new ToolStripButton(RALDANO.ScannerBridge.Desktop.Core.LanguageResourceManager.LBL_ROTATE_RIGHT, null, (s, e) => RALDANO_Rotate(90));
        ad.DisplayStyle = ToolStripItemDisplayStyle.Text;
        // Zoom buttons come first, then fit and actual size, then the two rotation buttons, with
        // separators between the groups.
        mz.Items.AddRange([x, y, new ToolStripSeparator(), z, aa, new ToolStripSeparator(), ab, ad]);
        
        // Panel1 holds the thumbnails and stays 150 pixels wide when the form is resized, so only
        // the preview grows.
        var ac = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Vertical, SplitterDistance = 150, FixedPanel = FixedPanel.Panel1 };
        
        mu = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.FromArgb(45, 45, 48) };
        ac.Panel1.Controls.Add(mu);
        
        var ae = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(30, 30, 30) };
        
        mt = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.FromArgb(30, 30, 30) };
        ae.Controls.Add(mt);
        ac.Panel2.Controls.Add(ae);

        var af = new Panel { Dock = DockStyle.Bottom, Height = 50, Padding = new Padding(10) };
        
        mw = new Button { Text = RALDANO.ScannerBridge.Desktop.Core.LanguageResourceManager.LBL_SAVE_CURRENT, Size = new Size(100, 30), Location = new Point(10, 10) };
        mw.Click += RALDANO_SaveCurrent;
        
        mx = new Button { Text = RALDANO.ScannerBridge.Desktop.Core.LanguageResourceManager.LBL_SAVE_ALL, Size = new Size(100, 30), Location = new Point(120, 10) };
        mx.Click += RALDANO_SaveAll;
        
        // The position is worked out from the client width at build time, and the right anchor
        // keeps the button's distance from the right edge when the window is resized.
        my = new Button { Text = RALDANO.ScannerBridge.Desktop.Core.LanguageResourceManager.LBL_CLOSE, Size = new Size(80, 30), Location = new Point(ClientSize.Width - 100, 10), Anchor = AnchorStyles.Top | AnchorStyles.Right };
        my.Click += (s, e) => Close();
        
        af.Controls.AddRange([mw, mx, my]);
        
        mv = new Label { Dock = DockStyle.Top, Height = 30, TextAlign = ContentAlignment.MiddleLeft, BackColor = Color.FromArgb(45, 45, 48), ForeColor = Color.White, Padding = new Padding(10, 0, 0, 0) };
        
        na = new StatusStrip();
        nb = new ToolStripStatusLabel(RALDANO.ScannerBridge.Desktop.Core.LanguageResourceManager.LBL_READY) { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
        na.Items.Add(nb);
        
        // Windows Forms docks controls in reverse order of adding, so the status strip, toolbar,
        // button bar and details label claim their edges first and the Fill container added here
        // gets the space left over.
        Controls.Add(ac);
        Controls.Add(mv);
        Controls.Add(af);
        Controls.Add(mz);
        Controls.Add(na);
        
        MinimumSize = new Size(600, 400);
    }
    
    private void RALDANO_DisplayImages()
    {
        if (mu == null) return;
        // With no pages the method returns before clearing or selecting anything, so the details
        // label keeps the no-images text.
        if (nc.Count == 0) { if (mv != null) mv.Text = RALDANO.ScannerBridge.Desktop.Core.LanguageResourceManager.LBL_NO_IMAGES; return; }
        
        mu.Controls.Clear();
        
        // Thumbnails are 100 pixels tall with a 5 pixel gap, so they sit at y = 5, 110, 215 and so
        // on; AutoScroll on the panel handles long lists.
        int y = 5;
        for (int x = 0; x < nc.Count; x++)
        {
            var z = RALDANO_CreateThumbnail(nc[x], x);
            z.Location = new Point(5, y);
            mu.Controls.Add(z);
            y += z.Height + 5;
        }
        
        // Selects the first page, which also sets the highlight and status text.
        RALDANO_SelectImage(0);
    }
    
    private Panel RALDANO_CreateThumbnail(RALDANOScannedImage a, int b)
    {
        // Tag stores the page index so the selection pass can match this panel against the chosen
        // index.
        var y = new Panel { Size = new Size(130, 100), BackColor = Color.FromArgb(60, 60, 60), Cursor = Cursors.Hand, Tag = b };
        
        var z = new PictureBox { Size = new Size(80, 80), Location = new Point(5, 5), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White };
        // A page whose data won't decode still gets a thumbnail, shown as a gray square, so the
        // indices stay in line with the list.
        try
        {
            var ab = Convert.FromBase64String(a.Base64Data);
            z.Image = RALDANO_CreateOptimizedImage(ab);
        }
        catch
        {
            z.BackColor = Color.Gray;
        }
        
        var aa = new Label { Text = $"پ-{a.PageNumber}", Location = new Point(90, 35), Size = new Size(35, 30), ForeColor = Color.White, Font = new Font(Font.FontFamily, 8f) };
        
        // The panel and the picture both handle clicks, because clicks on the child picture do not
        // reach the parent panel.
        y.Click += (s, e) => RALDANO_SelectImage(b);
        z.Click += (s, e) => RALDANO_SelectImage(b);
        
        y.Controls.Add(z);
        y.Controls.Add(aa);
        return y;
    }
    
    /// <summary>
    /// Redraws the decoded image into a new 32bpp ARGB bitmap, so both the stream and the source
    /// image can be disposed; a GDI+ image loaded from a stream otherwise needs that stream to stay
    /// open. The DPI is copied so the new bitmap keeps the source's resolution.
    /// </summary>
    private static Image RALDANO_CreateOptimizedImage(byte[] a)
    {
        using var w = new MemoryStream(a);
        using var x = Image.FromStream(w);
        var y = new Bitmap(x.Width, x.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        y.SetResolution(x.HorizontalResolution, x.VerticalResolution);
        using var z = Graphics.FromImage(y);
        z.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
        z.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        z.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
        z.DrawImage(x, 0, 0, x.Width, x.Height);
        return y;
    }
    
    private void RALDANO_SelectImage(int a)
    {
        // Indices outside the list are ignored, so an empty list leaves the view unchanged.
        if (a < 0 || a >= nc.Count) return;
        nd = a;
        var x = nc[a];
        string? loadError = null;
        
        try
        {
            // Decoding and loading come before disposing the old picture, so a page that does not
            // load leaves the previous page on screen.
            var z = Convert.FromBase64String(x.Base64Data);
            var loaded = RALDANO_CreateOptimizedImage(z);
            mt?.Image?.Dispose();
            mt!.Image = loaded;
        }
        catch (Exception y)
        {
            loadError = RALDANO.ScannerBridge.Desktop.Core.LanguageResourceManager.MSG_ERROR_LOADING_IMAGE + $": {y.Message}";
        }
        
        if (mv != null) mv.Text = $"صفحه {x.PageNumber} - {x.Width}×{x.Height} - {x.Resolution}DPI - {x.ColorMode} - {RALDANO_FormatSize(x.FileSizeBytes)}";
        
        if (mu != null)
        {
            foreach (Control z in mu.Controls)
            {
                if (z is Panel aa)
                {
                    // Highlights the selected thumbnail in blue and resets all the others, so only
                    // one stays marked.
                    aa.BackColor = (int)aa.Tag == a ? Color.FromArgb(0, 122, 204) : Color.FromArgb(60, 60, 60);
                }
            }
        }
        
        // The status shows a load error, else a 1-based position, for example index 2 of 5 shows
        // as 3 of 5.
        if (nb != null) nb.Text = loadError ?? $"{a + 1} از {nc.Count}";
    }
    
    private void RALDANO_Zoom(double a)
    {
        // Does nothing when no image is loaded.
        if (mt?.Image == null) return;
        // The box leaves Fill and AutoSize, which would override its size, and scales the picture.
        mt.SizeMode = PictureBoxSizeMode.Zoom;
        mt.Dock = DockStyle.None;
        // The two zoom factors are reciprocal (1.25 × 0.8 = 1), but the int casts truncate, so
        // repeated zooming can drift by a pixel.
        mt.Width = (int)(mt.Width * a);
        mt.Height = (int)(mt.Height * a);
    }
    
    private void RALDANO_Fit()
    {
        if (mt == null) return;
        mt.SizeMode = PictureBoxSizeMode.Zoom;
        // Docking again to Fill restores the layout that actual size turned off.
        mt.Dock = DockStyle.Fill;
    }
    
    private void RALDANO_ActualSize()
    {
        if (mt == null) return;
        mt.SizeMode = PictureBoxSizeMode.AutoSize;
        mt.Dock = DockStyle.None;
    }
    
    private void RALDANO_Rotate(int a)
    {
        if (mt?.Image == null) return;
        // -90 maps to a 270-degree clockwise turn; any value other than -90, 90 or 180 leaves the
        // image unchanged.
        var x = (a == -90) ? RotateFlipType.Rotate270FlipNone : (a == 90) ? RotateFlipType.Rotate90FlipNone : (a == 180) ? RotateFlipType.Rotate180FlipNone : RotateFlipType.RotateNoneFlipNone;
        // Rotates the displayed bitmap in place; the page's Base64 data is never changed, so saved
        // files are not rotated.
        mt.Image.RotateFlip(x);
        mt.Refresh();
    }
    
    private void RALDANO_SaveCurrent(object? a, EventArgs? b)
    {
        // Guards against the current index being outside an empty list.
        if (nd < 0 || nd >= nc.Count) return;
        var x = nc[nd];
        RALDANO_SaveImage(x);
    }
    
    private void RALDANO_SaveAll(object? a, EventArgs? b)
    {
        using var x = new FolderBrowserDialog { Description = RALDANO.ScannerBridge.Desktop.Core.LanguageResourceManager.LBL_SELECT_FOLDER };
        if (x.ShowDialog() != DialogResult.OK) return;
        
        try
        {
            int y = 0;
            // Writes each page's raw decoded bytes named by page number; pages with the same
            // number overwrite each other, and existing files are replaced.
            foreach (var a1 in nc)
            {
                var b1 = Convert.FromBase64String(a1.Base64Data);
                var x1 = RALDANO_GetExtension(a1.Format);
                var y1 = System.IO.Path.Combine(x.SelectedPath, $"RALDANO_P{a1.PageNumber}{x1}");
                System.IO.File.WriteAllBytes(y1, b1);
                y++;
            }
            // The count covers only files written; if a write fails, the catch reports it and
            // files already written stay on disk.
            MessageBox.Show($"{y} تصویر در {x.SelectedPath} ذخیره شد", RALDANO.ScannerBridge.Desktop.Core.LanguageResourceManager.LBL_SAVE_COMPLETE, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception a1)
        {
            MessageBox.Show(RALDANO.ScannerBridge.Desktop.Core.LanguageResourceManager.MSG_SAVE_IMAGES_ERROR + $": {a1.Message}", RALDANO.ScannerBridge.Desktop.Core.LanguageResourceManager.LBL_SAVE_ERROR, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
    
    private void RALDANO_SaveImage(RALDANOScannedImage a)
    {
        var x = RALDANO_GetExtension(a.Format);
        // The suggested name and the filter match the page's format; DefaultExt drops the leading
        // dot because the dialog expects a bare extension.
        using var y = new SaveFileDialog { FileName = $"RALDANO_P{a.PageNumber}{x}", Filter = RALDANO_GetFilter(a.Format), DefaultExt = x.TrimStart('.') };
        if (y.ShowDialog() != DialogResult.OK) return;
        
        try
        {
            var z = Convert.FromBase64String(a.Base64Data);
            System.IO.File.WriteAllBytes(y.FileName, z);
            if (nb != null) nb.Text = RALDANO.ScannerBridge.Desktop.Core.LanguageResourceManager.LBL_SAVED + $": {y.FileName}";
        }
        catch (Exception a1)
        {
            MessageBox.Show(RALDANO.ScannerBridge.Desktop.Core.LanguageResourceManager.MSG_SAVE_IMAGE_ERROR + $": {a1.Message}", RALDANO.ScannerBridge.Desktop.Core.LanguageResourceManager.LBL_SAVE_ERROR, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
    
    /// <summary>
    /// Formats with no listed case fall back to .jpg, and the filter below falls back to JPEG the
    /// same way.
    /// </summary>
    private static string RALDANO_GetExtension(RALDANO.ScannerBridge.Contracts.Enums.RALDANOImageFormat a) => a switch { RALDANO.ScannerBridge.Contracts.Enums.RALDANOImageFormat.Pdf => ".pdf", RALDANO.ScannerBridge.Contracts.Enums.RALDANOImageFormat.Png => ".png", RALDANO.ScannerBridge.Contracts.Enums.RALDANOImageFormat.Bmp => ".bmp", _ => ".jpg" };
    private static string RALDANO_GetFilter(RALDANO.ScannerBridge.Contracts.Enums.RALDANOImageFormat a) => a switch { RALDANO.ScannerBridge.Contracts.Enums.RALDANOImageFormat.Pdf => "PDF (*.pdf)|*.pdf", RALDANO.ScannerBridge.Contracts.Enums.RALDANOImageFormat.Png => "PNG (*.png)|*.png", RALDANO.ScannerBridge.Contracts.Enums.RALDANOImageFormat.Bmp => "BMP (*.bmp)|*.bmp", _ => "JPEG (*.jpg)|*.jpg" };
    private static string RALDANO_FormatSize(long a)
    {
        string[] x = { "B", "KB", "MB", "GB" };
        int y = 0;
        double z = a;
        // Divides by 1024 until the value is below 1024 or the unit reaches GB; for example 1536
        // gives 1.50 KB and 0 gives 0.00 B.
        while (z >= 1024 && y < x.Length - 1) { y++; z /= 1024; }
        return $"{z:F2} {x[y]}";
    }
    
    /// <summary>
    /// The preview's current bitmap and the thumbnails are disposed here, because PictureBox does
    /// not dispose an image that was assigned to it.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing) { mt?.Image?.Dispose(); foreach (var t in mu?.Controls.OfType<Panel>().SelectMany(p => p.Controls.OfType<PictureBox>()) ?? []) t.Image?.Dispose(); } base.Dispose(disposing); }
}
