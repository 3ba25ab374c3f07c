/*
 * Holds one decoded barcode's text, format, raw bytes, metadata and detected corner points, and
 * derives a label and an enclosing rectangle from them.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using ZXing;
using ZXing.Common;
using ZXing.OneD;
using ZXing.QrCode;

namespace RALDANO.ScannerBridge.Desktop.Services
{
    public class BarcodeResult
    {
        public string Text { get; set; } = string.Empty;
        public BarcodeFormat Format { get; set; }
        /// <summary>
        /// Computed from Format on every read, so it always matches the enum name currently stored.
        /// </summary>
        public string FormatName => Format.ToString();
        public byte[]? RawBytes { get; set; }
        public IDictionary<ResultMetadataType, object>? Metadata { get; set; }
        public string PreprocessingMethod { get; set; } = "Normal";
        public float Confidence { get; set; } = 1.0f;

        public PointF[]? ResultPoints { get; set; }

        public RectangleF BoundingBox
        {
            get
            {
                // With no points there is nothing to enclose, so the empty rectangle is returned
                // rather than letting Min throw on an empty sequence.
                if (ResultPoints == null || ResultPoints.Length == 0)
                    return RectangleF.Empty;

                float minX = ResultPoints.Min(p => p.X);
                float minY = ResultPoints.Min(p => p.Y);
                float maxX = ResultPoints.Max(p => p.X);
                float maxY = ResultPoints.Max(p => p.Y);

                // Smallest axis-aligned box around all points; for (2,3) and (10,7) this gives x
                // 2, y 3, width 8, height 4, and a single point gives zero width and height.
                return new RectangleF(minX, minY, maxX - minX, maxY - minY);
            }
        }

        public override string ToString() => $"[{FormatName}] {Text}";
    }

}
