/*
 * Message templates for image position, saving and log cleanup; each numbered placeholder takes
 * one argument, in index order.
 */
namespace RALDANO.ScannerBridge.Desktop.Constants;

/// <summary>
/// 界面文本常量
/// </summary>
public static class TextConstants
{
    public const string MSG_IMAGE_STATUS = "Image {0} of {1}";
    /// <summary>
    /// The newline puts the save path on its own line below the count.
    /// </summary>
    public const string MSG_SAVE_COMPLETE = "Saved {0} image(s) to:\n{1}";
    public const string MSG_FOUND_LOG_FILES = "Found {0} log file(s)";
    public const string MSG_LOADED_FILE = "Loaded: {0}";
    public const string MSG_DELETED_LOG_FILES = "Deleted {0} old log file(s)";
}
