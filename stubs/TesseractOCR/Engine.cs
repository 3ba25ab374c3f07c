/*
 * Stand-in for the TesseractOCR package (not served here): the engine hands each image to
 * Debian's tesseract command and returns the text it prints.
 */
using System;
using System.Diagnostics;
using System.IO;
using TesseractOCR.Enums;

namespace TesseractOCR.Enums
{
    public enum EngineMode
    {
        Default
    }
}

namespace TesseractOCR
{
    public static class Pix
    {
    /// <summary>An encoded image held in memory.</summary>
    public sealed class Image : IDisposable
    {
        internal byte[] Data { get; }

        private Image(byte[] data)
        {
            Data = data;
        }

        public static Image LoadFromMemory(MemoryStream stream) => new Image(stream.ToArray());

        public void Dispose()
        {
        }
    }
    }
}

namespace TesseractOCR
{
    /// <summary>The recognised text of one image.</summary>
    public sealed class Page : IDisposable
    {
        public string Text { get; }

        internal Page(string text)
        {
            Text = text;
        }

        public void Dispose()
        {
        }
    }

    public sealed class Engine : IDisposable
    {
        private readonly string _dataPath;
        private readonly string _language;

        /// <summary>
        /// The mode argument is ignored in this stub.
        /// </summary>
        public Engine(string dataPath, string language, EngineMode mode)
        {
            _dataPath = dataPath;
            _language = language;
        }

        /// <summary>Runs tesseract on the image; its tessdata folder is used when it exists.</summary>
        public Page Process(Pix.Image image)
        {
            string input = Path.Combine(Path.GetTempPath(), $"ocr_{Guid.NewGuid():N}.png");
            File.WriteAllBytes(input, image.Data);
            try
            {
                // A missing data folder falls back to the command's own data here, unlike the
                // TesseractOCR engine, which fails when its tessdata cannot be loaded.
                string dataDir = Directory.Exists(_dataPath) ? $" --tessdata-dir \"{_dataPath}\"" : "";
                var start = new ProcessStartInfo("tesseract", $"\"{input}\" stdout -l {_language}{dataDir}")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                using var process = System.Diagnostics.Process.Start(start);
                process.StandardError.ReadToEndAsync();
                string text = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new InvalidOperationException($"tesseract exited with code {process.ExitCode}");
                return new Page(text);
            }
            finally
            {
                File.Delete(input);
            }
        }

        public void Dispose()
        {
        }
    }
}
