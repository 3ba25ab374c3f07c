/*
 * Exposes user-interface text as static read-only properties. Each property looks up a string
 * through GetString, using a key spelled exactly like the property's name. Because every property
 * is expression-bodied, the lookup runs again on each read. Callers therefore get text for
 * whatever language is current at that moment, not a value fixed at startup.
 */
namespace RALDANO.ScannerBridge.Desktop.Core
{
    /// <summary>
    /// Manages multi-language resource strings for the application
    /// </summary>
    public partial class LanguageResourceManager
    {
        /// <summary>
        /// GetString receives the literal, not the property name, so renaming a property leaves its
        /// lookup key unchanged.
        /// </summary>
        public static string LBL_FORM_TITLE => GetString("LBL_FORM_TITLE");
        public static string LBL_ABOUT => GetString("LBL_ABOUT");
        public static string LBL_SCAN => GetString("LBL_SCAN");
        public static string LBL_SCAN_PREVIEW => GetString("LBL_SCAN_PREVIEW");
        public static string LBL_SCAN_COMPLETE => GetString("LBL_SCAN_COMPLETE");
        public static string LBL_CANCEL_SCAN => GetString("LBL_CANCEL_SCAN");
        public static string LBL_QUICK_SCAN => GetString("LBL_QUICK_SCAN");
        public static string LBL_TEST_SCAN => GetString("LBL_TEST_SCAN");
        public static string LBL_REFRESH_SCANNERS => GetString("LBL_REFRESH_SCANNERS");
        public static string LBL_SHOW_SCANNER_UI => GetString("LBL_SHOW_SCANNER_UI");
        public static string LBL_RUNNING => GetString("LBL_RUNNING");
        public static string LBL_ACTIVITY_LOG => GetString("LBL_ACTIVITY_LOG");
        public static string LBL_INFORMATION => GetString("LBL_INFORMATION");
        /// <summary>
        /// Read these labels again whenever a dialog is built, rather than storing them once, so
        /// they follow a later language switch.
        /// </summary>
        public static string LBL_CONFIRMATION => GetString("LBL_CONFIRMATION");
        public static string LBL_LOG_FILE => GetString("LBL_LOG_FILE");
        public static string LBL_LOG_LEVEL => GetString("LBL_LOG_LEVEL");
        public static string LBL_LOG_PATH => GetString("LBL_LOG_PATH");
        public static string LBL_LOG_VIEWER => GetString("LBL_LOG_VIEWER");
        public static string LBL_SELECT_FOLDER => GetString("LBL_SELECT_FOLDER");
        public static string LBL_SELECT_LOG_FOLDER => GetString("LBL_SELECT_LOG_FOLDER");
        public static string LBL_OPEN_FOLDER => GetString("LBL_OPEN_FOLDER");
        public static string LBL_OPEN_LOG_FOLDER => GetString("LBL_OPEN_LOG_FOLDER");
        public static string LBL_CLEAR_OLD_LOGS => GetString("LBL_CLEAR_OLD_LOGS");
        public static string LBL_SIZE => GetString("LBL_SIZE");
        public static string LBL_MODIFIED => GetString("LBL_MODIFIED");
        public static string LBL_ENTER_LICENSE_KEY => GetString("LBL_ENTER_LICENSE_KEY");
        /// <summary>
        /// To add a label, add a property in this same form with its own literal key.
        /// </summary>
        public static string LBL_UPGRADE_LICENSE => GetString("LBL_UPGRADE_LICENSE");
    }
}
