/*
 * Declares managed shapes for calls into the DTWAIN native library and Win32. It holds callback
 * delegates that native code invokes, and structures whose layout attributes fix field order,
 * packing and inline string buffers to match native memory. None of it holds state.
 */
using System;
using System.Runtime.InteropServices;

namespace Dynarithmic;

public partial class TwainAPI
{
    public delegate nint DTwainDIBUpdateProc(nint source, int currentImage, nint DibData);

    /// <summary>
    /// The A and W variants force ANSI or UTF-16 marshaling of the callback string, while this one
    /// follows the platform default for LPTStr.
    /// </summary>
    public delegate int DTwainLoggerProc([MarshalAs(UnmanagedType.LPTStr)] string lpszName, long UserData);

    public delegate int DTwainLoggerProcA([MarshalAs(UnmanagedType.LPStr)] string lpszName, long UserData);

    public delegate int DTwainLoggerProcW([MarshalAs(UnmanagedType.LPWStr)] string lpszName, long UserData);

    public delegate int DTwainCallback(int wParam, int lParam, int UserData);

    /// <summary>
    /// The 64 forms widen UserData to a long so a 64-bit value fits.
    /// </summary>
    public delegate int DTwainCallback64(int wParam, int lParam, long UserData);

    public delegate int DTwainErrorProc(int param1, int param2);

    public delegate int DTwainErrorProc64(int param1, long param2);

    /// <summary>
    /// Pack = 2 aligns members on at most two-byte boundaries; being a class, it is passed to
    /// native calls as a pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    public class TW_IDENTITY
    {
        public uint Id;

        public TW_VERSION Version;

        public ushort ProtocolMajor;

        public ushort ProtocolMinor;

        public uint SupportedGroups;

        /// <summary>
        /// ByValTStr with SizeConst 34 embeds a fixed 34-character buffer, the same length as
        /// TWSTR.STR32, and text longer than the buffer is cut when marshaled.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 34)]
        public string Manufacturer = string.Empty;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 34)]
        public string ProductFamily = string.Empty;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 34)]
        public string ProductName = string.Empty;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        public int x;

        public int Y;
    }

    /// <summary>
    /// wParam and lParam are UIntPtr, so their size follows the process bitness.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct MSG
    {
        public IntPtr hwnd;

        public uint message;

        public UIntPtr wParam;

        public UIntPtr lParam;

        public uint time;

        public POINT pt;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    public struct TW_VERSION
    {
        public ushort MajorNum;

        public ushort MinorNum;

        public ushort Language;

        public ushort Country;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 34)]
        public string Info;
    }

    public enum TWSTR
    {
        STR32 = 34,
        STR64 = 66,
        STR128 = 130,
        STR255 = 256,
        STR1024 = 1026,
        UNI512 = 512
    }

    /// <summary>
    /// CharSet.Auto marshals the string fields as UTF-16 on Windows.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public class OpenFileName
    {
        public int structSize;

        public IntPtr dlgOwner = IntPtr.Zero;

        public IntPtr instance = IntPtr.Zero;

        public string filter = string.Empty;

        public string customFilter = string.Empty;

        public int maxCustFilter;

        public int filterIndex;

        public string file = string.Empty;

        public int maxFile;

        public string fileTitle = string.Empty;

        public int maxFileTitle;

        public string initialDir = string.Empty;

        public string title = string.Empty;

        public int flags;

        public short fileOffset;

        public short fileExtension;

        public string defExt = string.Empty;

        public IntPtr custData = IntPtr.Zero;

        public IntPtr hook = IntPtr.Zero;

        public string templateName = string.Empty;

        public IntPtr reservedPtr = IntPtr.Zero;

        public int reservedInt;

        public int flagsEx;
    }
}
