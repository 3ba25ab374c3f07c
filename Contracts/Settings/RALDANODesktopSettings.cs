/*
 * The desktop program's settings, bound from the RALDANODesktopSettings section of
 * scannerbridge.json, and the wrapper that writes them back under that section name.
 */
using System.Collections.Generic;
using RALDANO.ScannerBridge.Contracts.Enums;

namespace RALDANO.ScannerBridge.Contracts.Settings
{
    public class RALDANODesktopSettings
    {
        public const string SectionName = "RALDANODesktopSettings";

        /// <summary>Name of the named pipe the service connects to.</summary>
        public string PipeName { get; set; } = "RALDANOScannerBridge";
        public RALDANOLanguage AppLanguage { get; set; } = RALDANOLanguage.EN;
        public bool StartMinimized { get; set; }
        public bool StartWithWindows { get; set; }
        public bool ShowScanPreview { get; set; } = true;
        public int DefaultResolution { get; set; } = 300;
        public RALDANOColorMode DefaultColorMode { get; set; } = RALDANOColorMode.Color;
        public RALDANOPageSize DefaultPageSize { get; set; } = RALDANOPageSize.A4;
        public RALDANOImageFormat DefaultImageFormat { get; set; } = RALDANOImageFormat.Jpeg;
        public RALDANOTransferMode TransferMode { get; set; } = RALDANOTransferMode.Native;
        public bool EnableLogging { get; set; } = true;
        public string LogLevel { get; set; } = "Information";
        public string LogFilePath { get; set; } = string.Empty;
        public RALDANOOcrSettings Ocr { get; set; } = new RALDANOOcrSettings();
    }

    public class RALDANOOcrSettings
    {
        /// <summary>The trained data the OCR engine starts with.</summary>
        public string EngineMode { get; set; } = "eng";

        public string GetOcrEngineMode() => EngineMode;
    }

    /// <summary>
    /// Serializes as { "SectionName": settings }, the shape the configuration binds back.
    /// </summary>
    public class SettingsBox<T> : Dictionary<string, T>
    {
        public SettingsBox(T settings)
        {
            Add(typeof(T).GetField("SectionName")?.GetValue(null) as string ?? typeof(T).Name, settings);
        }
    }
}
