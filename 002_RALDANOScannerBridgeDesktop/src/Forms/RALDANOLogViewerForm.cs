/*
 * Log viewer: lists the log files of the Serilog folder with size and date, shows the selected
 * file's text, opens the folder, and deletes old logs (every file but the newest).
 */
using System.Diagnostics;
using RALDANO.ScannerBridge.Desktop.Constants;
using RALDANO.ScannerBridge.Desktop.Core;

namespace RALDANO.ScannerBridge.Desktop.Forms;

public class RALDANOLogViewerForm : Form
{
    /// <summary>The folder Program's Serilog file sink writes to.</summary>
    internal static readonly string LogFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenmeRia", "FenmeRia", "logs");

    private readonly ListView _files = new() { View = View.Details, FullRowSelect = true, Dock = DockStyle.Top, Height = 160 };
    private readonly TextBox _content = new() { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill, WordWrap = false };
    private readonly Label _status = new() { Dock = DockStyle.Bottom, Height = 20 };

    public RALDANOLogViewerForm()
    {
        Text = LanguageResourceManager.LBL_LOG_VIEWER;
        Size = new Size(800, 560);
        StartPosition = FormStartPosition.CenterParent;

        _files.Columns.Add(LanguageResourceManager.LBL_LOG_FILE, 380);
        _files.Columns.Add(LanguageResourceManager.LBL_SIZE, 120);
        _files.Columns.Add(LanguageResourceManager.LBL_MODIFIED, 200);
        _files.SelectedIndexChanged += (s, e) => LoadSelectedFile();

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36 };
        var openFolder = new Button { Text = LanguageResourceManager.LBL_OPEN_FOLDER, AutoSize = true };
        openFolder.Click += (s, e) => OpenFolder();
        var clearOld = new Button { Text = LanguageResourceManager.LBL_CLEAR_OLD_LOGS, AutoSize = true };
        clearOld.Click += (s, e) => ClearOldLogs();
        buttons.Controls.Add(openFolder);
        buttons.Controls.Add(clearOld);

        // Docked siblings are laid out from the last added to the first: _status and the buttons
        // take the bottom, _files the top, and _content, added first, fills the rest.
        Controls.Add(_content);
        Controls.Add(_files);
        Controls.Add(buttons);
        Controls.Add(_status);

        LoadFiles();
    }

    /// <summary>
    /// Files come back newest first by LastWriteTime, which ClearOldLogs relies on; every file in
    /// the folder counts, whatever its extension, and a missing folder gives an empty array rather
    /// than an exception.
    /// </summary>
    private FileInfo[] LogFiles() => Directory.Exists(LogFolder)
        ? new DirectoryInfo(LogFolder).GetFiles().OrderByDescending(f => f.LastWriteTime).ToArray()
        : new FileInfo[0];

    private void LoadFiles()
    {
        try
        {
            // Clearing first keeps a reload from appending a second copy of every row.
            _files.Items.Clear();
            var files = LogFiles();
            foreach (var file in files)
            {
                // Length is shown in kilobytes with one decimal, so 1536 bytes reads "1.5 KB". The
                // full path goes into Tag for LoadSelectedFile.
                var item = new ListViewItem(new[] { file.Name, $"{file.Length / 1024.0:F1} KB", file.LastWriteTime.ToString("g") }) { Tag = file.FullName };
                _files.Items.Add(item);
            }
            _status.Text = string.Format(TextConstants.MSG_FOUND_LOG_FILES, files.Length);
        }
        catch (Exception ex)
        {
            _status.Text = LanguageResourceManager.MSG_ERROR_LOADING_LOGS + " " + ex.Message;
        }
    }

    private void LoadSelectedFile()
    {
        // SelectedIndexChanged also fires when the selection is removed, and there is then no item
        // to read.
        if (_files.SelectedItems.Count == 0)
            return;

        var path = (string)_files.SelectedItems[0].Tag;
        try
        {
            // The sink keeps the current file open for writing, so it is read with sharing.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(stream);
            // The whole file is read into memory at once and replaces the previous text.
            _content.Text = reader.ReadToEnd();
            _status.Text = string.Format(TextConstants.MSG_LOADED_FILE, Path.GetFileName(path));
        }
        catch (Exception ex)
        {
            _status.Text = LanguageResourceManager.MSG_ERROR_LOADING_LOG_FILE + " " + ex.Message;
        }
    }

    private void OpenFolder()
    {
        if (!Directory.Exists(LogFolder))
        {
            MessageBox.Show(LanguageResourceManager.MSG_LOG_FOLDER_NOT_EXIST);
            return;
        }
        // UseShellExecute is set so the folder path opens through the shell's file browser instead
        // of being started as an executable.
        Process.Start(new ProcessStartInfo(LogFolder) { UseShellExecute = true });
    }

    private void ClearOldLogs()
    {
        if (MessageBox.Show(LanguageResourceManager.MSG_DELETE_OLD_LOGS, LanguageResourceManager.LBL_CLEAR_OLD_LOGS,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        try
        {
            // Because the list is newest first, skipping one keeps only the newest file: with four
            // files, three are deleted.
            var old = LogFiles().Skip(1).ToArray();
            foreach (var file in old)
                file.Delete();
            // If a delete throws, the files removed before it stay deleted, and this reload is
            // skipped, so the list still shows them until the next load.
            LoadFiles();
            // This runs after LoadFiles so the deleted count replaces the found-files text that
            // LoadFiles just set.
            _status.Text = string.Format(TextConstants.MSG_DELETED_LOG_FILES, old.Length);
        }
        catch (Exception ex)
        {
            _status.Text = LanguageResourceManager.MSG_ERROR_CLEARING_LOGS + " " + ex.Message;
        }
    }
}
