/*
 * Exposes interface labels as static read-only properties on the partial LanguageResourceManager
 * class. They are grouped for licence handling, image viewing, saving, scan progress and scan
 * settings. Each property has an expression body, so every read calls
 * ResourceStrings.GetStringById with a fixed numeric id to get the lookup key, then passes that
 * key to GetString. Nothing is stored here, so two reads of the same label repeat both calls.
 */
using System.Resources;
using RALDANO.ScannerBridge.Desktop.Forms;
using RALDANO.ScannerBridge.Desktop.Interfaces;
using RALDANO.ScannerBridge.Desktop.Services;

namespace RALDANO.ScannerBridge.Desktop.Core
{
    public partial class LanguageResourceManager { public static string LBL_ACTIVATE_LICENSE => GetString(ResourceStrings.GetStringById(24471));public static string LBL_DEACTIVATE_LICENSE => GetString(ResourceStrings.GetStringById(24480));public static string LBL_LICENSE_STATUS => GetString(ResourceStrings.GetStringById(24507));public static string LBL_LICENSE_KEY => GetString(ResourceStrings.GetStringById(24534)); public static string LBL_LICENSE_INFO => GetString(ResourceStrings.GetStringById(24550));
        /// <summary>
        /// LBL_ACTIVATE and LBL_INVALID_KEY use adjacent ids, 24567 and 24568. Each id must match
        /// an entry that GetStringById knows, because none of these properties has a fallback of
        /// its own.
        /// </summary>
        public static string LBL_ACTIVATE => GetString(ResourceStrings.GetStringById(24567)); public static string LBL_INVALID_KEY => GetString(ResourceStrings.GetStringById(24568)); public static string LBL_ZOOM_IN => GetString(ResourceStrings.GetStringById(24328));public static string LBL_ZOOM_OUT => GetString(ResourceStrings.GetStringById(24348)); public static string LBL_FIT => GetString(ResourceStrings.GetStringById(24353)); public static string LBL_ROTATE_LEFT => GetString(ResourceStrings.GetStringById(24361)); public static string LBL_ROTATE_RIGHT => GetString(ResourceStrings.GetStringById(24427));
        /// <summary>
        /// Each access does a new lookup, so text already copied into a control stays the same
        /// until the property is read again.
        /// </summary>
        public static string LBL_SAVE_CURRENT => GetString(ResourceStrings.GetStringById(24213)); public static string LBL_SAVE_ALL => GetString(ResourceStrings.GetStringById(24269)); public static string LBL_SAVE_COMPLETE => GetString(ResourceStrings.GetStringById(24286)); public static string LBL_SAVE_ERROR => GetString(ResourceStrings.GetStringById(24305));
        public static string LBL_NO_IMAGES => GetString(ResourceStrings.GetStringById(24064));
        public static string LBL_INITIALIZING => GetString(ResourceStrings.GetStringById(24107));public static string LBL_PROCESSING => GetString(ResourceStrings.GetStringById(24120)); public static string LBL_TRANSFERRING => GetString(ResourceStrings.GetStringById(24139));
        public static string LBL_COMPLETE => GetString(ResourceStrings.GetStringById(24152));
        /// <summary>
        /// LBL_CANCELLING uses id 23940, which is lower than the ids of the progress labels before
        /// it, so the ids do not follow the order of the properties.
        /// </summary>
        public static string LBL_CANCELLED => GetString(ResourceStrings.GetStringById(24173)); public static string LBL_CANCELLING => GetString(ResourceStrings.GetStringById(23940));
        /// <summary>
        /// These return only the label text; any page number or time value must be added by the
        /// caller.
        /// </summary>
        public static string LBL_PAGE => GetString(ResourceStrings.GetStringById(23955));public static string LBL_ELAPSED => GetString(ResourceStrings.GetStringById(23985));
        public static string LBL_RESOLUTION => GetString(ResourceStrings.GetStringById(24010));
        /// <summary>
        /// A new label follows the same pattern: a fixed id passed to GetStringById, with the
        /// result passed to GetString.
        /// </summary>
        public static string LBL_COLOR_MODE => GetString(ResourceStrings.GetStringById(24029));
    }
}
