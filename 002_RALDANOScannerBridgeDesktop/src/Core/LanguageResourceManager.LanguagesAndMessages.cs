/*
 * Exposes each localized interface string as a read-only static property of
 * LanguageResourceManager, so callers write LanguageResourceManager.MSG_EXIT_CONFIRM instead of
 * passing key strings around. Every getter forwards a literal key to GetString and returns its
 * result unchanged, with no caching, so each read performs a fresh lookup. No state is held here,
 * and the properties may be read in any order.
 */
using System.Resources;

namespace RALDANO.ScannerBridge.Desktop.Core
{
    public partial class LanguageResourceManager
    {
        /// <summary>
        /// The key literal matches the property name exactly. Renaming the property does not rename
        /// the key, so both must change together or the lookup asks for a key under a different
        /// name.
        /// </summary>
        public static string LBL_LANGUAGE
        {
            get
            {
                return GetString("LBL_LANGUAGE");
            }
        }

        /// <summary>
        /// The language labels, LBL_ENGLISH through LBL_GERMAN, follow the same pattern. Adding a
        /// language means adding a property here and a matching resource entry under the same key.
        /// </summary>
        public static string LBL_ENGLISH
        {
            get
            {
                return GetString("LBL_ENGLISH");
            }
        }

        public static string LBL_SPANISH
        {
            get
            {
                return GetString("LBL_SPANISH");
            }
        }

        public static string LBL_FRENCH
        {
            get
            {
                return GetString("LBL_FRENCH");
            }
        }

        public static string LBL_ITALIAN
        {
            get
            {
                return GetString("LBL_ITALIAN");
            }
        }

        public static string LBL_GERMAN
        {
            get
            {
                return GetString("LBL_GERMAN");
            }
        }

        /// <summary>
        /// Application messages start here. Their keys use the MSG_ prefix while display labels use
        /// LBL_, and the prefix is part of the key string passed on.
        /// </summary>
        public static string MSG_APP_DESCRIPTION
        {
            get
            {
                return GetString("MSG_APP_DESCRIPTION");
            }
        }

        public static string MSG_APP_COMPONENTS
        {
            get
            {
                return GetString("MSG_APP_COMPONENTS");
            }
        }

        public static string MSG_APP_COPYRIGHT
        {
            get
            {
                return GetString("MSG_APP_COPYRIGHT");
            }
        }

        public static string MSG_APP_MINIMIZED
        {
            get
            {
                return GetString("MSG_APP_MINIMIZED");
            }
        }

        /// <summary>
        /// The getter runs again on every access, so a caller that stores the returned string keeps
        /// that text even if a later lookup would return something else.
        /// </summary>
        public static string MSG_ENTER_VALID_LICENSE
        {
            get
            {
                return GetString("MSG_ENTER_VALID_LICENSE");
            }
        }

        public static string MSG_LICENSE_ACTIVATED
        {
            get
            {
                return GetString("MSG_LICENSE_ACTIVATED");
            }
        }

        public static string MSG_SELECT_SCANNER
        {
            get
            {
                return GetString("MSG_SELECT_SCANNER");
            }
        }

        public static string MSG_OPEN_SCANNER_SOURCE
        {
            get
            {
                return GetString("MSG_OPEN_SCANNER_SOURCE");
            }
        }

        public static string MSG_SCANNER_OPEN_FAILED
        {
            get
            {
                return GetString("MSG_SCANNER_OPEN_FAILED");
            }
        }

        public static string MSG_SCANNER_CLOSE_ERROR
        {
            get
            {
                return GetString("MSG_SCANNER_CLOSE_ERROR");
            }
        }

        /// <summary>
        /// Nothing here fixes the wording of MSG_SCAN_CANCEL_CONFIRM or MSG_EXIT_CONFIRM. The text
        /// comes from whatever GetString supplies for the key, so the wording is changed in the
        /// resources.
        /// </summary>
        public static string MSG_SCAN_CANCEL_CONFIRM
        {
            get
            {
                return GetString("MSG_SCAN_CANCEL_CONFIRM");
            }
        }

        public static string MSG_EXIT_CONFIRM
        {
            get
            {
                return GetString("MSG_EXIT_CONFIRM");
            }
        }

        public static string MSG_SCANNER_UI_AVAILABLE
        {
            get
            {
                return GetString("MSG_SCANNER_UI_AVAILABLE");
            }
        }

        public static string MSG_ERROR_LOADING_IMAGE
        {
            get
            {
                return GetString("MSG_ERROR_LOADING_IMAGE");
            }
        }

        public static string MSG_SAVE_IMAGE_ERROR
        {
            get
            {
                return GetString("MSG_SAVE_IMAGE_ERROR");
            }
        }

        /// <summary>
        /// MSG_SAVE_IMAGES_ERROR differs from MSG_SAVE_IMAGE_ERROR above only by the plural S. They
        /// are separate keys, so a slip between them shows the other message without any compile
        /// error.
        /// </summary>
        public static string MSG_SAVE_IMAGES_ERROR
        {
            get
            {
                return GetString("MSG_SAVE_IMAGES_ERROR");
            }
        }

        public static string MSG_SETTINGS_ERROR
        {
            get
            {
                return GetString("MSG_SETTINGS_ERROR");
            }
        }

        public static string MSG_SETTINGS_APPLIED
        {
            get
            {
                return GetString("MSG_SETTINGS_APPLIED");
            }
        }

        /// <summary>
        /// Log messages close the list. As with every property here, a mistyped key literal only
        /// shows up at run time, when GetString is called.
        /// </summary>
        public static string MSG_LOG_FOLDER_NOT_EXIST
        {
            get
            {
                return GetString("MSG_LOG_FOLDER_NOT_EXIST");
            }
        }

        public static string MSG_ERROR_LOADING_LOGS
        {
            get
            {
                return GetString("MSG_ERROR_LOADING_LOGS");
            }
        }
    }
}
