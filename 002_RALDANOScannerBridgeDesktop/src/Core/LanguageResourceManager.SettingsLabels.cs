/*
 * Exposes interface texts as static read-only properties on the partial LanguageResourceManager
 * class. Every getter passes a fixed numeric id to ResourceStrings.GetStringById and returns
 * whatever GetString makes of that result. No value is stored in these properties, so each read
 * repeats both calls. The calling order rests only on what those two methods need.
 */
namespace RALDANO.ScannerBridge.Desktop.Core;

public partial class LanguageResourceManager
{
    /// <summary>
    /// Holds no state: the text comes from the lookup on every read, never from a stored field.
    /// </summary>
    public static string LBL_SCAN_ERROR
    {
        get
        {
            // The two calls are nested: the id is resolved first, and GetString receives the
            // result. Each property here uses a different id, so changing a number points the
            // property at another entry.
            return GetString(ResourceStrings.GetStringById(23506));
        }
    }

    public static string LBL_OPEN_ERROR
    {
        get
        {
            return GetString(ResourceStrings.GetStringById(23525));
        }
    }

    public static string LBL_CLOSE_ERROR
    {
        get
        {
            return GetString(ResourceStrings.GetStringById(23540));
        }
    }

    public static string LBL_SCANNER_UI
    {
        get
        {
            return GetString(ResourceStrings.GetStringById(23300));
        }
    }

    /// <summary>
    /// Uses the same id-then-GetString pattern as the error labels above. Only the id differs.
    /// </summary>
    public static string LBL_EXIT_APPLICATION
    {
        get
        {
            return GetString(ResourceStrings.GetStringById(23319));
        }
    }

    public static string LBL_VERSION
    {
        get
        {
            return GetString(ResourceStrings.GetStringById(23328));
        }
    }

    public static string LBL_SAVED
    {
        get
        {
            return GetString(ResourceStrings.GetStringById(23348));
        }
    }

    public static string LBL_PAPER_SOURCE
    {
        get
        {
            return GetString(ResourceStrings.GetStringById(23354));
        }
    }

    public static string LBL_DUPLEX
    {
        get
        {
            return GetString(ResourceStrings.GetStringById(23371));
        }
    }

    public static string LBL_MAX_PAGES
    {
        get
        {
            return GetString(ResourceStrings.GetStringById(23390));
        }
    }

    /// <summary>
    /// Has its own id, 23392, separate from LBL_MAX_PAGES at 23390, so the label and its hint
    /// resolve to distinct entries.
    /// </summary>
    public static string LBL_MAX_PAGES_HINT
    {
        get
        {
            return GetString(ResourceStrings.GetStringById(23392));
        }
    }

    public static string LBL_AUTO_ROTATE_PAGES
    {
        get
        {
            return GetString(ResourceStrings.GetStringById(23423));
        }
    }

    /// <summary>
    /// The ids are not in declaration order. This getter's 23177 is lower than those above it, so
    /// the ids cannot be worked out from position.
    /// </summary>
    public static string LBL_AUTO_DESKEW
    {
        get
        {
            return GetString(ResourceStrings.GetStringById(23177));
        }
    }

    public static string LBL_AUTO_CROP
    {
        get
        {
            return GetString(ResourceStrings.GetStringById(23193));
        }
    }

    public static string LBL_REMOVE_BLANK_PAGES
    {
        get
        {
            return GetString(ResourceStrings.GetStringById(23211));
        }
    }

    public static string LBL_SHOW_SCANNER_INTERFACE
    {
        get
        {
            return GetString(ResourceStrings.GetStringById(23234));
        }
    }

    public static string LBL_STARTUP_OPTIONS
    {
        get
        {
            return GetString(ResourceStrings.GetStringById(23257));
        }
    }

    public static string LBL_BEHAVIOR
    {
        get
        {
            return GetString(ResourceStrings.GetStringById(23285));
        }
    }

    /// <summary>
    /// Each default-setting label below follows the same lookup. Adding a label means adding a
    /// property with a new id in this form.
    /// </summary>
    public static string LBL_DEFAULT_RESOLUTION
    {
        get
        {
            return GetString(ResourceStrings.GetStringById(23046));
        }
    }

    public static string LBL_DEFAULT_COLOR_MODE
    {
        get
        {
            return GetString(ResourceStrings.GetStringById(23057));
        }
    }

    public static string LBL_DEFAULT_PAGE_SIZE
    {
        get
        {
            return GetString(ResourceStrings.GetStringById(23080));
        }
    }

    public static string LBL_DEFAULT_FORMAT
    {
        get
        {
            return GetString(ResourceStrings.GetStringById(23106));
        }
    }

    public static string LBL_TRANSFER_MODE
    {
        get
        {
            return GetString(ResourceStrings.GetStringById(23121));
        }
    }

    public static string LBL_START_MINIMIZED
    {
        get
        {
            return GetString(ResourceStrings.GetStringById(23151));
        }
    }

    public static string LBL_START_WITH_WINDOWS
    {
        get
        {
            return GetString(ResourceStrings.GetStringById(23163));
        }
    }

    /// <summary>
    /// Its id, 22930, is the lowest in the class. It still resolves through the same two calls as
    /// every other property.
    /// </summary>
    public static string LBL_SHOW_PREVIEW
    {
        get
        {
            return GetString(ResourceStrings.GetStringById(22930));
        }
    }
}
