/*
 * Stand-in for OpenCvSharp.Extensions (not served here): copies pixels between a System.Drawing
 * Bitmap and an OpenCV Mat (8-bit BGR or BGRA), row by row.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace OpenCvSharp.Extensions
{
    public static class BitmapConverter
    {
        /// <summary>Copies the bitmap into a new 3-channel BGR Mat (4-channel BGRA when it has alpha).</summary>
        public static Mat ToMat(this Bitmap bitmap)
        {
            bool alpha = Image.IsAlphaPixelFormat(bitmap.PixelFormat);
            // Any pixel format becomes 24- or 32-bit here, so an 8-bit indexed bitmap gives a
            // 3-channel Mat, while OpenCvSharp gives it one channel.
            var format = alpha ? PixelFormat.Format32bppArgb : PixelFormat.Format24bppRgb;
            int channels = alpha ? 4 : 3;
            var mat = new Mat(new OpenCvSharp.Size(bitmap.Width, bitmap.Height), alpha ? MatType.CV_8UC4 : MatType.CV_8UC3);
            var data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadOnly, format);
            try
            {
                var row = new byte[bitmap.Width * channels];
                for (int y = 0; y < bitmap.Height; y++)
                {
                    Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), row, 0, row.Length);
                    Marshal.Copy(row, 0, mat.Ptr(y), row.Length);
                }
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
            return mat;
        }

        /// <summary>Copies an 8-bit BGR, BGRA or single-channel Mat into a new bitmap.</summary>
        public static Bitmap ToBitmap(this Mat mat)
        {
            int channels = mat.Channels();
            // A gray Mat comes back as a 24-bit bitmap here, while OpenCvSharp returns an 8-bit
            // indexed one.
            Mat source = channels == 1 ? mat.CvtColor(ColorConversionCodes.GRAY2BGR) : mat;
            try
            {
                channels = source.Channels();
                var format = channels == 4 ? PixelFormat.Format32bppArgb : PixelFormat.Format24bppRgb;
                var bitmap = new Bitmap(source.Width, source.Height, format);
                var data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.WriteOnly, format);
                try
                {
                    var row = new byte[source.Width * channels];
                    for (int y = 0; y < source.Height; y++)
                    {
                        Marshal.Copy(source.Ptr(y), row, 0, row.Length);
                        Marshal.Copy(row, 0, IntPtr.Add(data.Scan0, y * data.Stride), row.Length);
                    }
                }
                finally
                {
                    bitmap.UnlockBits(data);
                }
                return bitmap;
            }
            finally
            {
                if (!ReferenceEquals(source, mat))
                    source.Dispose();
            }
        }
    }
}
