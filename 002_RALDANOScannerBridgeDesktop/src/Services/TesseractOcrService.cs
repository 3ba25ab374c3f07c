/*
 * Turns a bitmap into recognised text with one process-wide Tesseract engine. Initialize records
 * the data path and language and builds the engine. Each ReadText call retries creation while no
 * engine exists, and returns an empty string when none can be made.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using TesseractOCR;
using TesseractOCR.Enums;

namespace RALDANO.ScannerBridge.Desktop.Services;

public static class TesseractOcrService
{
    private static readonly object Lock = new();

    private static Engine? _engine;
    private static string _tessDataPath = "";
    private static string _language = "eng";

    public static void Initialize(string tessDataPath, string language = "eng")
    {
        // Fast path that skips the lock; the second null check inside the lock stops two
        // concurrent first calls from both building an engine.
        if (_engine != null)
            return;

        lock (Lock)
        {
            if (_engine == null)
            {
                // Stored before the engine is built, so if construction throws, EnsureEngine can
                // retry later with these same values.
                _tessDataPath = tessDataPath;
                _language = language;

                _engine = new Engine(
                    _tessDataPath,
                    _language,
                    EngineMode.Default
                );
            }
        }
    }

    public static string ReadText(Bitmap bitmap)
    {
        if (bitmap == null) return string.Empty;

        EnsureEngine();

        if (_engine == null) return string.Empty;

        using MemoryStream ms = new();
        bitmap.Save(ms, ImageFormat.Png);
        // Rewound because Save leaves the stream at its end, and the loader must read from the
        // start.
        ms.Position = 0;

        using Pix.Image img = Pix.Image.LoadFromMemory(ms);
        using Page page = _engine.Process(img);

        return page.Text?.Trim() ?? string.Empty;
    }

    // SELF-HEALING: recreate engine if currently unavailable
    private static void EnsureEngine()
    {
        try
        {
            if (_engine != null)
                return;

            if (string.IsNullOrWhiteSpace(_tessDataPath))
                throw new InvalidOperationException("Tesseract path not initialized");

            Initialize(_tessDataPath, _language);
        }
        catch
        {
            // silent fail: Tesseract is optional
        }
    }
}
