/*
 * Exposes localized message texts as static properties. Each getter fetches its resource key by
 * number from ResourceStrings and passes that key to GetString. The shared ResourceManager reads
 * from the executing assembly, under a base name fetched the same way.
 */
using System.Resources;

namespace RALDANO.ScannerBridge.Desktop.Core;

public partial class LanguageResourceManager
{
    /// <summary>
    /// Built in the type initializer, so if this id has no entry, the first use of any member fails
    /// with a type initialization error.
    /// </summary>
    private static ResourceManager? resourceManager = new ResourceManager(ResourceStrings.GetStringById(10236), System.Reflection.Assembly.GetExecutingAssembly());


    /// <summary>
    /// Get the resource string of the error clear logs.
    /// </summary>
    public static string MSG_ERROR_CLEARING_LOGS
    {
        get
        {
            return GetString(ResourceStrings.GetStringById(10139));
        }
    }

    /// <summary>
    /// Obtén la cadena del recurso del error al cargar el archivo de registro.
    /// </summary>
    public static string MSG_ERROR_LOADING_LOG_FILE
    {
        get
        {
            return GetString(ResourceStrings.GetStringById(10163));
        }
    }

    public static string MSG_ERROR_OPEN_FOLDER
    {
        get
        {
            return GetString(ResourceStrings.GetStringById(10198));
        }
    }

    public static string MSG_DELETE_OLD_LOGS
    {
        get
        {
            return GetString(ResourceStrings.GetStringById(10208));
        }
    }
}
