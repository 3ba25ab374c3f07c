/*
 * Exposes each localized label as a static read-only property whose name matches the resource key
 * it passes to GetString. Callers write LanguageResourceManager.LBL_SCANNING instead of repeating
 * a key string.
 */
using System.Resources;

namespace RALDANO.ScannerBridge.Desktop.Core
{
    public partial class LanguageResourceManager
    {
        /// <summary>
        /// The key string must stay identical to the property name, because renaming only one of
        /// them silently changes which resource entry is read. Every property is expression-bodied,
        /// so each read calls GetString again and nothing is cached here.
        /// </summary>
        public static string LBL_PAGE_SIZE => GetString("LBL_PAGE_SIZE");
        public static string LBL_FORMAT => GetString("LBL_FORMAT");
        public static string LBL_PIPE_CONNECTION => GetString("LBL_PIPE_CONNECTION");
        public static string LBL_LAST_ACTIVITY => GetString("LBL_LAST_ACTIVITY");
        public static string LBL_SELECT_SCANNER => GetString("LBL_SELECT_SCANNER");
        public static string LBL_OPENING_SCANNER => GetString("LBL_OPENING_SCANNER");
        public static string LBL_NO_SCANNER_SELECTED => GetString("LBL_NO_SCANNER_SELECTED");
        public static string LBL_NO_SCANNERS_AVAILABLE => GetString("LBL_NO_SCANNERS_AVAILABLE");
        public static string LBL_NO_LICENSE_KEY_ENTERED => GetString("LBL_NO_LICENSE_KEY_ENTERED");
        public static string LBL_WAITING_FOR_CONNECTION => GetString("LBL_WAITING_FOR_CONNECTION");
        public static string LBL_SERVICE => GetString("LBL_SERVICE");
        public static string LBL_SERVICE_STATUS => GetString("LBL_SERVICE_STATUS");
        public static string LBL_SERVICE_WAITING => GetString("LBL_SERVICE_WAITING");
        public static string LBL_SERVICE_CONNECTED => GetString("LBL_SERVICE_CONNECTED");
        public static string LBL_SERVICE_DISCONNECTED => GetString("LBL_SERVICE_DISCONNECTED");
        public static string LBL_SCANNER_NONE => GetString("LBL_SCANNER_NONE");
        public static string LBL_CONNECTED => GetString("LBL_CONNECTED");
        public static string LBL_DISCONNECTED => GetString("LBL_DISCONNECTED");
        /// <summary>
        /// This key is separate from LBL_NO_SCANNERS, LBL_SCANNER_NONE and LBL_NO_SCANNER_SELECTED,
        /// so editing one of these similar texts leaves the others unchanged.
        /// </summary>
        public static string LBL_NO_SCANNER => GetString("LBL_NO_SCANNER");
        public static string LBL_NO_SCANNERS => GetString("LBL_NO_SCANNERS");
        public static string LBL_SOURCE_NOT_OPEN => GetString("LBL_SOURCE_NOT_OPEN");
        public static string LBL_SCANNING => GetString("LBL_SCANNING");
        public static string LBL_SCANNER_OPENED => GetString("LBL_SCANNER_OPENED");
        public static string LBL_CLOSING_SCANNER => GetString("LBL_CLOSING_SCANNER");
        public static string LBL_SCANNER_CLOSED => GetString("LBL_SCANNER_CLOSED");
        /// <summary>
        /// A new label follows the same one-line pattern, with a resource entry of the same key for
        /// GetString to find.
        /// </summary>
        public static string LBL_SCAN_FAILED => GetString("LBL_SCAN_FAILED");
    }
}
