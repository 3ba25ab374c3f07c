/*
 * Stand-in for the DTWAIN native library (a TWAIN scanner). Each sub-folder of the folder named by
 * the DTWAIN_STANDIN_DIR environment variable is a source; the image files in it are the pages in
 * its feeder, fed in name order. Opening a source loads its feeder, and each acquired page leaves
 * it, so a file added while the source is open is paper newly fed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace Dynarithmic;

public partial class TwainAPI
{
    private static readonly string[] PageExtensions = { ".png", ".jpg", ".jpeg", ".bmp", ".tif", ".tiff", ".gif" };
    private static readonly Dictionary<nint, string> OpenSources = new();
    private static readonly Dictionary<nint, HashSet<string>> FedPages = new();
    private static readonly object Sync = new();

    private static string StandInDirectory => Environment.GetEnvironmentVariable("DTWAIN_STANDIN_DIR") ?? string.Empty;

    /// <summary>Starts the TWAIN session; nonzero when the stand-in folder exists.</summary>
    public static int DTWAIN_SysInitialize() => Directory.Exists(StandInDirectory) ? 1 : 0;

    /// <summary>Names of the available sources, in name order.</summary>
    public static string[] DTWAIN_EnumSourceNames() =>
        Directory.Exists(StandInDirectory)
            ? Directory.GetDirectories(StandInDirectory).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray()
            : new string[0];

    /// <summary>A handle for the named source, or 0 when there is no such source.</summary>
    public static nint DTWAIN_SelectSourceByName(string name)
    {
        int index = Array.IndexOf(DTWAIN_EnumSourceNames(), name);
        return index < 0 ? 0 : index + 1;
    }

    public static bool DTWAIN_OpenSource(nint source)
    {
        var names = DTWAIN_EnumSourceNames();
        if (source <= 0 || source > names.Length)
            return false;

        lock (Sync)
        {
            OpenSources[source] = Path.Combine(StandInDirectory, names[source - 1]);
            FedPages[source] = new HashSet<string>(StringComparer.Ordinal);
        }
        return true;
    }

    public static bool DTWAIN_CloseSource(nint source)
    {
        lock (Sync)
        {
            FedPages.Remove(source);
            return OpenSources.Remove(source);
        }
    }

    public static bool DTWAIN_IsSourceOpen(nint source)
    {
        lock (Sync)
            return OpenSources.ContainsKey(source);
    }

    /// <summary>True while a source is open and its folder still exists.</summary>
    public static bool DTWAIN_IsDeviceOnLine(nint source)
    {
        lock (Sync)
            return OpenSources.TryGetValue(source, out var folder) && Directory.Exists(folder);
    }

    /// <summary>True while the open source's feeder holds a page not yet acquired.</summary>
    public static bool DTWAIN_IsFeederLoaded(nint source) => NextPage(source) != null;

    /// <summary>
    /// Feeds the next page and returns it as a bitmap with its own resolution, or null when the
    /// feeder is empty.
    /// </summary>
    public static Bitmap DTWAIN_AcquireNextPage(nint source)
    {
        string page = NextPage(source);
        if (page == null)
            return null;

        lock (Sync)
            FedPages[source].Add(page);

        using var image = Image.FromStream(new MemoryStream(File.ReadAllBytes(page)));
        var bitmap = new Bitmap(image);
        bitmap.SetResolution(image.HorizontalResolution, image.VerticalResolution);
        return bitmap;
    }

    private static string NextPage(nint source)
    {
        lock (Sync)
        {
            if (!OpenSources.TryGetValue(source, out var folder) || !Directory.Exists(folder))
                return null;

            return Directory.GetFiles(folder)
                .Where(f => PageExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
                .OrderBy(f => f, StringComparer.Ordinal)
                .FirstOrDefault(f => !FedPages[source].Contains(f));
        }
    }
}
