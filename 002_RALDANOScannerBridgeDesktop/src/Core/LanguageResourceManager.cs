/*
 * Sets the calling thread's UI culture from a language choice and returns label text by key, so
 * captions follow the culture set last. Call SetCurrentUICulture before reading labels, because
 * each label is looked up again on every read. Failures are absorbed, so callers always get a
 * string, possibly empty, and never an exception.
 */
using System;
using System.Globalization;
using System.Resources;
using System.Text;
using System.Threading;
using RALDANO.ScannerBridge.Contracts.Enums;

namespace RALDANO.ScannerBridge.Desktop.Core
{
    public partial class LanguageResourceManager
    {
        /// <summary>
        /// Only the current thread's UI culture changes, so call this on the thread that builds the
        /// forms. If GetCultureInfo throws, the catch keeps the previous culture.
        /// </summary>
        public static void SetCurrentUICulture(RALDANOLanguage language)
        {
            try
            {
                switch (language)
                {
                    case RALDANOLanguage.EN:
                        Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo("en-US");
                        break;
                    case RALDANOLanguage.FR:
                        Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo("fr-FR");
                        break;
                    case RALDANOLanguage.DE:
                        // German and Italian map to Swiss cultures while French maps to France, so
                        // DE selects de-CH rather than de-DE.
                        Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo("de-CH");
                        break;
                    case RALDANOLanguage.IT:
                        Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo("it-CH");
                        break;
                    case RALDANOLanguage.RM:
                        Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo("rm-CH");
                        break;
                    // Any value outside the five named members, such as a cast integer, falls back
                    // to en-US.
                    default:
                        Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo("en-US");
                        break;

                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Both a missing key (null from resourceManager) and a thrown exception become
        /// string.Empty, so the two cases can't be told apart.
        /// </summary>
        public static string GetString(string key)
        {
            try
            {
                return resourceManager.GetString(key) ?? string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Each label reads its fixed key on every access, so text read before a culture switch
        /// stays in the old language.
        /// </summary>
        public static string LBL_OK { get { return GetString("lbl_OkText"); } }
        public static string LBL_CANCEL { get { return GetString("lbl_CancelText"); } }
        public static string LBL_APPLY { get { return GetString("lbl_ApplyText"); } }
        public static string LBL_OPEN { get { return GetString("lbl_OpenText"); } }
        public static string LBL_CLOSE { get { return GetString("lbl_CloseText"); } }
        public static string LBL_REFRESH { get { return GetString("lbl_RefreshText"); } }
        public static string LBL_CLEAR { get { return GetString("lbl_ClearText"); } }
        public static string LBL_READY { get { return GetString("lbl_Ready"); } }
        public static string LBL_ERROR { get { return GetString("lbl_Error"); } }
        public static string LBL_FILE { get { return GetString("lbl_File"); } }
        public static string LBL_SCANNER { get { return GetString("lbl_Scanner"); } }
        public static string LBL_SCANNER_DEFAULTS { get { return GetString("lbl_ScannerDefaults"); } }
        public static string LBL_LICENSE { get { return GetString("lbl_License"); } }
        public static string LBL_HELP { get { return GetString("lbl_Help"); } }
        //Settings
        public static string LBL_SETTINGS { get { return GetString("lbl_Settings"); } }
        public static string LBL_BASIC_SETTINGS { get { return GetString("lbl_BasicSettings"); } }
        public static string LBL_ADVANCED_SETTINGS { get { return GetString("lbl_AdvanceSettings"); } }
        public static string LBL_GENERAL { get { return GetString("lbl_General"); } }
        public static string LBL_LOGGING { get { return GetString("lbl_Logging"); } }
        public static string LBL_ENABLE_LOGGING { get { return GetString("lbl_EnableLogging"); } }
        public static string LBL_MINIMIZE_TO_TRAY { get { return GetString("lbl_MinimizeToTray"); } }
        /// <summary>
        /// As with every label, a blank Exit caption means the key was missing or the lookup
        /// failed.
        /// </summary>
        public static string LBL_EXIT { get { return GetString("lbl_Exit"); } }
        public static string LBL_VIEW_LOGS { get { return GetString("lbl_ViewLogs"); } }
    }
}
