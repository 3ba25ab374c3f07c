/*
 * Shows a list of scanned pages as a column of clickable thumbnails and one large preview, with a
 * details line and a status line. The constructor builds every control first and then fills the
 * thumbnail column, which selects the first page. Selection, saving and the details line all read
 * the shared image list and the current index. Each page's Base64 data is decoded every time it is
 * drawn or saved. Zoom, fit and rotate change only the on-screen picture, so saved files always
 * hold the page's original bytes.
 */
using RALDANO.ScannerBridge.Contracts.DTOs;
using RALDANO.ScannerBridge.Contracts.Enums;
using RALDANO.ScannerBridge.Desktop.Core;

namespace RALDANO.ScannerBridge.Desktop.Forms;

/// <summary>
/// RALDANO - فرم معاینه تصاویر اسکن
/// </summary>
public class RALDANOScanPreviewForm : Form
{
    /// <summary>
    /// Pages in display order; a thumbnail's Tag holds its index into this list.
    /// </summary>
    private readonly List<RALDANOScannedImage> images;
    private PictureBox? previewBox = null;
    private Panel? thumbnailPanel = null;
    private Label? detailsLabel = null;
    private Button? saveCurrentButton = null;
    private Button? saveAllButton = null;
    private Button? closeButton = null;
    private ToolStrip? toolStrip = null;
    private StatusStrip? statusStrip = null;
    private ToolStripStatusLabel? statusLabel = null;
    /// <summary>
    /// Index of the page shown in the large view; it starts at 0 even when the list is empty, so
    /// readers check the range before using it.
    /// </summary>
    private int currentIndex = 0;
    
    public RALDANOScanPreviewForm(List<RALDANOScannedImage> images)
    {
        // A null list becomes empty, so later code can rely on Count without null checks.
        this.images = images ?? new List<RALDANOScannedImage>();
        // Must run before filling the thumbnails, because that step needs the thumbnail panel,
        // preview box and labels that are created here.
        RALDANO_BuildUI();
        RALDANO_DisplayImages();
    }
    
    private void RALDANO_BuildUI()
    {
        Text = LanguageResourceManager.LBL_SCAN_PREVIEW;
        Size = new Size(900, 700);
        StartPosition = FormStartPosition.CenterParent;
        
        toolStrip = new ToolStrip();
        var zoomInButton = new ToolStripButton(LanguageResourceManager.LBL_ZOOM_IN, null, (s, e) => RALDANO_Zoom(1.25));
        zoomInButton.DisplayStyle = ToolStripItemDisplayStyle.Text;
        var zoomOutButton = new ToolStripButton(LanguageResourceManager.LBL_ZOOM_OUT, null, (s, e) => RALDANO_Zoom(0.8));
        zoomOutButton.DisplayStyle = ToolStripItemDisplayStyle.Text;
        var fitButton = new ToolStripButton(LanguageResourceManager.LBL_FIT, null, (s, e) => RALDANO_Fit());
        fitButton.DisplayStyle = ToolStripItemDisplayStyle.Text;
        // Gives this button a text-only look, like the other toolbar buttons.
        var actualSizeButton = new ToolStripButton("اندازه واقعی", null, (s, e) => RALDANO_ActualSize());
        actualSizeButton.DisplayStyle = ToolStripItemDisplayStyle.Text;
        var rotateLeftButton = new ToolStripButton(LanguageResourceManager.LBL_ROTATE_LEFT, null, (s, e) => RALDANO_Rotate(-90));
        rotateLeftButton.DisplayStyle = ToolStripItemDisplayStyle.Text;
        var rotateRightButton = new ToolStripButton(LanguageResourceManager.LBL_ROTATE_RIGHT, null, (s, e) => RALDANO_Rotate(90));
        rotateRightButton.DisplayStyle = ToolStripItemDisplayStyle.Text;
        // Zoom buttons come first, then fit and actual size, then the two rotation buttons, with
        // separators between the groups.
        toolStrip.Items.AddRange([zoomInButton, zoomOutButton, new ToolStripSeparator(), fitButton, actualSizeButton, new ToolStripSeparator(), rotateLeftButton, rotateRightButton]);
        
        // Panel1 holds the thumbnails and stays 150 pixels wide when the form is resized, so only
        // the preview grows.
        var splitContainer = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Vertical, SplitterDistance = 150, FixedPanel = FixedPanel.Panel1 };
        
        thumbnailPanel = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.FromArgb(45, 45, 48) };
        splitContainer.Panel1.Controls.Add(thumbnailPanel);
        
        var previewPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(30, 30, 30) };
        
        previewBox = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.FromArgb(30, 30, 30) };
        previewPanel.Controls.Add(previewBox);
        splitContainer.Panel2.Controls.Add(previewPanel);

        var buttonPanel = new Panel { Dock = DockStyle.Bottom, Height = 50, Padding = new Padding(10) };
        
        saveCurrentButton = new Button { Text = LanguageResourceManager.LBL_SAVE_CURRENT, Size = new Size(100, 30), Location = new Point(10, 10) };
        saveCurrentButton.Click += RALDANO_SaveCurrent;
        
        saveAllButton = new Button { Text = LanguageResourceManager.LBL_SAVE_ALL, Size = new Size(100, 30), Location = new Point(120, 10) };
        saveAllButton.Click += RALDANO_SaveAll;
        
        // The position is worked out from the client width at build time, and the right anchor
        // keeps the button's distance from the right edge when the window is resized.
        closeButton = new Button { Text = LanguageResourceManager.LBL_CLOSE, Size = new Size(80, 30), Location = new Point(ClientSize.Width - 100, 10), Anchor = AnchorStyles.Top | AnchorStyles.Right };
        closeButton.Click += (s, e) => Close();
        
        buttonPanel.Controls.AddRange([saveCurrentButton, saveAllButton, closeButton]);
        
        detailsLabel = new Label { Dock = DockStyle.Top, Height = 30, TextAlign = ContentAlignment.MiddleLeft, BackColor = Color.FromArgb(45, 45, 48), ForeColor = Color.White, Padding = new Padding(10, 0, 0, 0) };
        
        statusStrip = new StatusStrip();
        statusLabel = new ToolStripStatusLabel(LanguageResourceManager.LBL_READY) { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
        statusStrip.Items.Add(statusLabel);
        
        // Windows Forms docks controls in reverse order of adding, so the status strip, toolbar,
        // button bar and details label claim their edges first and the Fill container added here
        // gets the space left over.
        Controls.Add(splitContainer);
        Controls.Add(detailsLabel);
        Controls.Add(buttonPanel);
        Controls.Add(toolStrip);
        Controls.Add(statusStrip);
        
        MinimumSize = new Size(600, 400);
    }
    
    private void RALDANO_DisplayImages()
    {
        if (thumbnailPanel == null) return;
        // With no pages the method returns before clearing or selecting anything, so the details
        // label keeps the no-images text.
        if (images.Count == 0) { if (detailsLabel != null) detailsLabel.Text = LanguageResourceManager.LBL_NO_IMAGES; return; }
        
        thumbnailPanel.Controls.Clear();
        
        // Thumbnails are 100 pixels tall with a 5 pixel gap, so they sit at y = 5, 110, 215 and so
        // on; AutoScroll on the panel handles long lists.
        int top = 5;
        for (int index = 0; index < images.Count; index++)
        {
            var thumbnail = RALDANO_CreateThumbnail(images[index], index);
            thumbnail.Location = new Point(5, top);
            thumbnailPanel.Controls.Add(thumbnail);
            top += thumbnail.Height + 5;
        }
        
        // Selects the first page, which also sets the highlight and status text.
        RALDANO_SelectImage(0);
    }
    
    private Panel RALDANO_CreateThumbnail(RALDANOScannedImage image, int index)
    {
        // Tag stores the page index so the selection pass can match this panel against the chosen
        // index.
        var panel = new Panel { Size = new Size(130, 100), BackColor = Color.FromArgb(60, 60, 60), Cursor = Cursors.Hand, Tag = index };
        
        var picture = new PictureBox { Size = new Size(80, 80), Location = new Point(5, 5), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White };
        // A page whose data won't decode still gets a thumbnail, shown as a gray square, so the
        // indices stay in line with the list.
        try
        {
            var data = Convert.FromBase64String(image.Base64Data);
            picture.Image = RALDANO_CreateOptimizedImage(data);
        }
        catch
        {
            picture.BackColor = Color.Gray;
        }
        
        var pageLabel = new Label { Text = $"پ-{image.PageNumber}", Location = new Point(90, 35), Size = new Size(35, 30), ForeColor = Color.White, Font = new Font(Font.FontFamily, 8f) };
        
        // The panel and the picture both handle clicks, because clicks on the child picture do not
        // reach the parent panel.
        panel.Click += (s, e) => RALDANO_SelectImage(index);
        picture.Click += (s, e) => RALDANO_SelectImage(index);
        
        panel.Controls.Add(picture);
        panel.Controls.Add(pageLabel);
        return panel;
    }
    
    /// <summary>
    /// Redraws the decoded image into a new 32bpp ARGB bitmap, so both the stream and the source
    /// image can be disposed; a GDI+ image loaded from a stream otherwise needs that stream to stay
    /// open. The DPI is copied so the new bitmap keeps the source's resolution.
    /// </summary>
    private static Image RALDANO_CreateOptimizedImage(byte[] data)
    {
        using var stream = new MemoryStream(data);
        using var source = Image.FromStream(stream);
        var bitmap = new Bitmap(source.Width, source.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        bitmap.SetResolution(source.HorizontalResolution, source.VerticalResolution);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
        graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
        graphics.DrawImage(source, 0, 0, source.Width, source.Height);
        return bitmap;
    }
    
    private void RALDANO_SelectImage(int index)
    {
        // Indices outside the list are ignored, so an empty list leaves the view unchanged.
        if (index < 0 || index >= images.Count) return;
        currentIndex = index;
        var image = images[index];
        string? loadError = null;
        
        try
        {
            // Decoding and loading come before disposing the old picture, so a page that does not
            // load leaves the previous page on screen.
            var data = Convert.FromBase64String(image.Base64Data);
            var loaded = RALDANO_CreateOptimizedImage(data);
            previewBox?.Image?.Dispose();
            previewBox!.Image = loaded;
        }
        catch (Exception ex)
        {
            loadError = LanguageResourceManager.MSG_ERROR_LOADING_IMAGE + $": {ex.Message}";
        }
        
        if (detailsLabel != null) detailsLabel.Text = $"صفحه {image.PageNumber} - {image.Width}×{image.Height} - {image.Resolution}DPI - {image.ColorMode} - {RALDANO_FormatSize(image.FileSizeBytes)}";
        
        if (thumbnailPanel != null)
        {
            foreach (Control control in thumbnailPanel.Controls)
            {
                if (control is Panel thumbnail)
                {
                    // Highlights the selected thumbnail in blue and resets all the others, so only
                    // one stays marked.
                    thumbnail.BackColor = (int)thumbnail.Tag == index ? Color.FromArgb(0, 122, 204) : Color.FromArgb(60, 60, 60);
                }
            }
        }
        
        // The status shows a load error, else a 1-based position, for example index 2 of 5 shows
        // as 3 of 5.
        if (statusLabel != null) statusLabel.Text = loadError ?? $"{index + 1} از {images.Count}";
    }
    
    private void RALDANO_Zoom(double factor)
    {
        // Does nothing when no image is loaded.
        if (previewBox?.Image == null) return;
        // The box leaves Fill and AutoSize, which would override its size, and scales the picture.
        previewBox.SizeMode = PictureBoxSizeMode.Zoom;
        previewBox.Dock = DockStyle.None;
        // The two zoom factors are reciprocal (1.25 × 0.8 = 1), but the int casts truncate, so
        // repeated zooming can drift by a pixel.
        previewBox.Width = (int)(previewBox.Width * factor);
        previewBox.Height = (int)(previewBox.Height * factor);
    }
    
    private void RALDANO_Fit()
    {
        if (previewBox == null) return;
        previewBox.SizeMode = PictureBoxSizeMode.Zoom;
        // Docking again to Fill restores the layout that actual size turned off.
        previewBox.Dock = DockStyle.Fill;
    }
    
    private void RALDANO_ActualSize()
    {
        if (previewBox == null) return;
        previewBox.SizeMode = PictureBoxSizeMode.AutoSize;
        previewBox.Dock = DockStyle.None;
    }
    
    private void RALDANO_Rotate(int degrees)
    {
        if (previewBox?.Image == null) return;
        // -90 maps to a 270-degree clockwise turn; any value other than -90, 90 or 180 leaves the
        // image unchanged.
        var rotation = (degrees == -90) ? RotateFlipType.Rotate270FlipNone : (degrees == 90) ? RotateFlipType.Rotate90FlipNone : (degrees == 180) ? RotateFlipType.Rotate180FlipNone : RotateFlipType.RotateNoneFlipNone;
        // Rotates the displayed bitmap in place; the page's Base64 data is never changed, so saved
        // files are not rotated.
        previewBox.Image.RotateFlip(rotation);
        previewBox.Refresh();
    }
    
    private void RALDANO_SaveCurrent(object? sender, EventArgs? e)
    {
        // Guards against the current index being outside an empty list.
        if (currentIndex < 0 || currentIndex >= images.Count) return;
        RALDANO_SaveImage(images[currentIndex]);
    }
    
    private void RALDANO_SaveAll(object? sender, EventArgs? e)
    {
        using var dialog = new FolderBrowserDialog { Description = LanguageResourceManager.LBL_SELECT_FOLDER };
        if (dialog.ShowDialog() != DialogResult.OK) return;
        
        try
        {
            int savedCount = 0;
            // Writes each page's raw decoded bytes named by page number; pages with the same
            // number overwrite each other, and existing files are replaced.
            foreach (var image in images)
            {
                var data = Convert.FromBase64String(image.Base64Data);
                var extension = RALDANO_GetExtension(image.Format);
                var path = Path.Combine(dialog.SelectedPath, $"RALDANO_P{image.PageNumber}{extension}");
                File.WriteAllBytes(path, data);
                savedCount++;
            }
            // The count covers only files written; if a write fails, the catch reports it and
            // files already written stay on disk.
            MessageBox.Show($"{savedCount} تصویر در {dialog.SelectedPath} ذخیره شد", LanguageResourceManager.LBL_SAVE_COMPLETE, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(LanguageResourceManager.MSG_SAVE_IMAGES_ERROR + $": {ex.Message}", LanguageResourceManager.LBL_SAVE_ERROR, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
    
    private void RALDANO_SaveImage(RALDANOScannedImage image)
    {
        var extension = RALDANO_GetExtension(image.Format);
        // The suggested name and the filter match the page's format; DefaultExt drops the leading
        // dot because the dialog expects a bare extension.
        using var dialog = new SaveFileDialog { FileName = $"RALDANO_P{image.PageNumber}{extension}", Filter = RALDANO_GetFilter(image.Format), DefaultExt = extension.TrimStart('.') };
        if (dialog.ShowDialog() != DialogResult.OK) return;
        
        try
        {
            var data = Convert.FromBase64String(image.Base64Data);
            File.WriteAllBytes(dialog.FileName, data);
            if (statusLabel != null) statusLabel.Text = LanguageResourceManager.LBL_SAVED + $": {dialog.FileName}";
        }
        catch (Exception ex)
        {
            MessageBox.Show(LanguageResourceManager.MSG_SAVE_IMAGE_ERROR + $": {ex.Message}", LanguageResourceManager.LBL_SAVE_ERROR, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
    
    /// <summary>
    /// Formats with no listed case fall back to .jpg, and the filter below falls back to JPEG the
    /// same way.
    /// </summary>
    private static string RALDANO_GetExtension(RALDANOImageFormat format) => format switch { RALDANOImageFormat.Pdf => ".pdf", RALDANOImageFormat.Png => ".png", RALDANOImageFormat.Bmp => ".bmp", _ => ".jpg" };
    private static string RALDANO_GetFilter(RALDANOImageFormat format) => format switch { RALDANOImageFormat.Pdf => "PDF (*.pdf)|*.pdf", RALDANOImageFormat.Png => "PNG (*.png)|*.png", RALDANOImageFormat.Bmp => "BMP (*.bmp)|*.bmp", _ => "JPEG (*.jpg)|*.jpg" };
    private static string RALDANO_FormatSize(long bytes)
    {
        string[] units = { "B", "KB", "MB", "GB" };
        int unit = 0;
        double size = bytes;
        // Divides by 1024 until the value is below 1024 or the unit reaches GB; for example 1536
        // gives 1.50 KB and 0 gives 0.00 B.
        while (size >= 1024 && unit < units.Length - 1) { unit++; size /= 1024; }
        return $"{size:F2} {units[unit]}";
    }
    
    /// <summary>
    /// The preview's current bitmap and the thumbnails are disposed here, because PictureBox does
    /// not dispose an image that was assigned to it.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing) { previewBox?.Image?.Dispose(); foreach (var thumbnail in thumbnailPanel?.Controls.OfType<Panel>().SelectMany(p => p.Controls.OfType<PictureBox>()) ?? []) thumbnail.Image?.Dispose(); } base.Dispose(disposing); }
}
