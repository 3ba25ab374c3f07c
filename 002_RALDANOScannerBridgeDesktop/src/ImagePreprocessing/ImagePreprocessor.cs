/*
 * Turns one input image into a list of separately allocated grayscale or binary Mats, each a
 * different attempt at making a barcode readable. PreprocessForBarcodeDetection picks a per-family
 * routine by BarcodeType. PreprocessForAllTypes instead concatenates the generic, PDF417 and 1D
 * sets after an untouched copy of the input. Every routine first builds its own grayscale copy and
 * feeds it to small OpenCV helpers, each of which allocates and returns a new Mat; the copy is
 * disposed on exit. The caller owns every returned Mat and must dispose them, and the instance
 * keeps no image state between calls.
 */
using System;
using System.Collections.Generic;
using OpenCvSharp;
using Size = OpenCvSharp.Size;

namespace RALDANO.ScannerBridge.Desktop.ImagePreprocessing
{
    public class ImagePreprocessor : IDisposable
    {
        /// <summary>
        /// Smallest bounding box in pixels, width then height, that DetectBarcodeRegion accepts as
        /// a candidate; both constants are used only there.
        /// </summary>
        private const int MinRegionWidth = 100;
        private const int MinRegionHeight = 30;
        /// <summary>
        /// Read only by Dispose, so a second Dispose call does nothing.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Builds a fresh list on every call from the variant set of the requested family; any
        /// BarcodeType value not listed below falls to the generic set. The input Mat is only read,
        /// never modified.
        /// </summary>
        public List<Mat> PreprocessForBarcodeDetection(Mat source, BarcodeType barcodeType)
        {
            var results = new List<Mat>();

            switch (barcodeType)
            {
                case BarcodeType.PDF417:
                    results.AddRange(PreprocessForPDF417(source));
                    break;
                case BarcodeType.QRCode:
                    results.AddRange(PreprocessForQRCode(source));
                    break;
                case BarcodeType.DataMatrix:
                    results.AddRange(PreprocessForDataMatrix(source));
                    break;
                case BarcodeType.Linear1D:
                    results.AddRange(PreprocessForLinear1D(source));
                    break;
                case BarcodeType.Aztec:
                    results.AddRange(PreprocessForAztec(source));
                    break;
                default:
                    results.AddRange(PreprocessGeneric(source));
                    break;
            }

            return results;
        }

        /// <summary>
        /// Returns 19 to 22 Mats: the input clone, 6 generic variants, 6 PDF417 variants (plus 2
        /// when a region is found) and 6 1D variants (plus 1 when a deskew applies). The first
        /// entry keeps the input's channel layout and is the only one that may not be grayscale.
        /// </summary>
        public List<Mat> PreprocessForAllTypes(Mat source)
        {
            var results = new List<Mat>();

            results.Add(source.Clone());
            results.AddRange(PreprocessGeneric(source));
            results.AddRange(PreprocessForPDF417(source));
            results.AddRange(PreprocessForLinear1D(source));

            return results;
        }

        /// <summary>
        /// Builds six variants for stacked codes, plus a crop and its binarised copy when
        /// DetectBarcodeRegion finds a candidate. The adaptive block of 21 matches QR, Aztec and
        /// generic; DataMatrix uses 11 and 1D uses 15.
        /// </summary>
        private List<Mat> PreprocessForPDF417(Mat source)
        {
            var results = new List<Mat>();
            using var gray = ConvertToGray(source);

            results.Add(EnhanceContrast(gray));
            results.Add(ApplyAdaptiveThreshold(gray, 21));
            results.Add(EnhanceLinearContrast(gray));

            // Second CLAHE result kept inside this block, so the adaptive threshold runs on the
            // equalized image and the temporary is disposed before returning.
            using (var equalized = EnhanceLinearContrast(gray))
            {
                results.Add(ApplyAdaptiveThreshold(equalized, 21));
                results.Add(ApplyOtsuThreshold(gray));
                results.Add(ApplyMorphology(gray, MorphTypes.Close));

                // The region search runs on the unequalized gray image; the crop is a deep copy,
                // so it survives gray being disposed at method exit.
                var region = DetectBarcodeRegion(gray);
                if (region != null)
                {
                    results.Add(region);
                    // Otsu on the crop picks its threshold from the crop's histogram alone, which
                    // can differ from the whole-image Otsu variant added above.
                    var regionBinary = ApplyOtsuThreshold(region);
                    results.Add(regionBinary);
                }
            }

            return results;
        }

        /// <summary>
        /// Six variants: plain gray, 1.5x gain, Gaussian adaptive threshold, global Otsu, CLAHE and
        /// non-local-means denoising, in that list order.
        /// </summary>
        private List<Mat> PreprocessForQRCode(Mat source)
        {
            var results = new List<Mat>();
            using var gray = ConvertToGray(source);

            results.Add(gray.Clone());

            var enhanced = EnhanceContrast(gray);
            results.Add(enhanced);

            var adaptive = ApplyAdaptiveThreshold(gray, 21);
            results.Add(adaptive);

            var otsu = ApplyOtsuThreshold(gray);
            results.Add(otsu);

            var equalized = EnhanceLinearContrast(gray);
            results.Add(equalized);

            var denoised = DenoiseImage(gray);
            results.Add(denoised);

            return results;
        }

        /// <summary>
        /// Uses the smallest adaptive block (11) and swaps Otsu and denoising for unsharp masking
        /// and an Otsu image opened with a 3x3 kernel, which strips white specks smaller than the
        /// kernel.
        /// </summary>
        private List<Mat> PreprocessForDataMatrix(Mat source)
        {
            var results = new List<Mat>();
            using var gray = ConvertToGray(source);

            results.Add(gray.Clone());

            var enhanced = EnhanceContrast(gray);
            results.Add(enhanced);

            var adaptive = ApplyAdaptiveThreshold(gray, 11);
            results.Add(adaptive);

            var equalized = EnhanceLinearContrast(gray);
            results.Add(equalized);

            var sharpened = SharpenImage(gray);
            results.Add(sharpened);

            var opened = ApplyMorphology(gray, MorphTypes.Open);
            results.Add(opened);

            return results;
        }

        /// <summary>
        /// Adds outputs aimed at vertical bars, an x-gradient edge map and a vertical closing. A
        /// rotated copy is appended only when DeskewImage measures a tilt between 0.5 and 15
        /// degrees; otherwise six Mats are returned.
        /// </summary>
        private List<Mat> PreprocessForLinear1D(Mat source)
        {
            var results = new List<Mat>();
            using var gray = ConvertToGray(source);

            results.Add(gray.Clone());

            var enhanced = EnhanceContrast(gray);
            results.Add(enhanced);

            var edges = DetectVerticalEdges(gray);
            results.Add(edges);

            var adaptive = ApplyAdaptiveThreshold(gray, 15);
            results.Add(adaptive);

            var otsu = ApplyOtsuThreshold(gray);
            results.Add(otsu);

            var morphed = CloseVerticalGaps(gray);
            results.Add(morphed);

            var deskewed = DeskewImage(gray);
            if (deskewed != null)
            {
                results.Add(deskewed);
            }

            return results;
        }

        /// <summary>
        /// Same steps as the generic set except denoising, giving five Mats.
        /// </summary>
        private List<Mat> PreprocessForAztec(Mat source)
        {
            var results = new List<Mat>();
            using var gray = ConvertToGray(source);

            results.Add(gray.Clone());

            var enhanced = EnhanceContrast(gray);
            results.Add(enhanced);

            var adaptive = ApplyAdaptiveThreshold(gray, 21);
            results.Add(adaptive);

            var equalized = EnhanceLinearContrast(gray);
            results.Add(equalized);

            var otsu = ApplyOtsuThreshold(gray);
            results.Add(otsu);

            return results;
        }

        /// <summary>
        /// Same six variants as the QR set, in a slightly different order; used for unmatched
        /// BarcodeType values and inside PreprocessForAllTypes.
        /// </summary>
        private List<Mat> PreprocessGeneric(Mat source)
        {
            var results = new List<Mat>();
            using var gray = ConvertToGray(source);

            results.Add(gray.Clone());

            var enhanced = EnhanceContrast(gray);
            results.Add(enhanced);

            var adaptive = ApplyAdaptiveThreshold(gray, 21);
            results.Add(adaptive);

            var otsu = ApplyOtsuThreshold(gray);
            results.Add(otsu);

            var equalized = EnhanceLinearContrast(gray);
            results.Add(equalized);

            var denoised = DenoiseImage(gray);
            results.Add(denoised);

            return results;
        }

        #region Specific Preprocessing Methods

        /// <summary>
        /// Resizes by a factor, using cubic interpolation when enlarging and area averaging when
        /// shrinking. Returns null when either new side is under 100 pixels (800x600 at 0.15 gives
        /// 120x90, which passes; at 0.1 it gives 80x60, which does not) or when OpenCV throws.
        /// </summary>
        private Mat? ScaleImage(Mat source, double scale)
        {
            try
            {
                // The int casts truncate toward zero: 333 x 1.5 = 499.5 becomes 499.
                var newSize = new Size((int)(source.Width * scale), (int)(source.Height * scale));
                if (newSize.Width < 100 || newSize.Height < 100) return null;

                var scaled = new Mat();
                Cv2.Resize(source, scaled, newSize, 0, 0, scale > 1.0 ? InterpolationFlags.Cubic : InterpolationFlags.Area);
                return scaled;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Finds the best barcode-shaped blob and returns a padded deep copy of it, or null when
        /// nothing qualifies or any step throws. Expects a single-channel 8-bit image, as Otsu
        /// requires.
        /// </summary>
        private Mat? DetectBarcodeRegion(Mat source)
        {
            try
            {
                using var binary = new Mat();
                // BinaryInv makes dark ink white, so the closings and dilation below grow the
                // marks rather than the paper.
                Cv2.Threshold(source, binary, 0, 255, ThresholdTypes.BinaryInv | ThresholdTypes.Otsu);

                using var horizontalKernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(21, 1));
                using var closedHorizontal = new Mat();
                // A 21x1 closing joins marks separated by horizontal gaps narrower than the
                // kernel, merging neighbouring bars into one blob; the 1x11 closing below then
                // joins rows.
                Cv2.MorphologyEx(binary, closedHorizontal, MorphTypes.Close, horizontalKernel);

                using var verticalKernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(1, 11));
                using var closed = new Mat();
                Cv2.MorphologyEx(closedHorizontal, closed, MorphTypes.Close, verticalKernel);

                using var dilateKernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(15, 15));
                using var dilated = new Mat();
                // A 15x15 dilation grows each blob by about 7 pixels per side, so bounding boxes
                // carry a margin around the ink.
                Cv2.Dilate(closed, dilated, dilateKernel);

                // External mode keeps only outer contours, so holes inside a merged blob do not
                // become extra candidates.
                Cv2.FindContours(dilated, out var contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
                if (contours.Length == 0) return null;

                double imageArea = source.Width * source.Height;
                Rect? bestRect = null;
                double bestScore = 0;

                foreach (var contour in contours)
                {
                    var rect = Cv2.BoundingRect(contour);
                    // Rejects boxes under 100x30, boxes covering more than 80% of the image, and
                    // shapes with width/height outside 1.5 to 15.
                    if (rect.Width < MinRegionWidth || rect.Height < MinRegionHeight) continue;

                    double area = rect.Width * rect.Height;
                    if (area > imageArea * 0.8) continue;

                    double aspectRatio = (double)rect.Width / rect.Height;
                    if (aspectRatio < 1.5 || aspectRatio > 15) continue;

                    // Ratios strictly between 2 and 10 get a 1.5 bonus. A 300x60 box (ratio 5,
                    // area 18000) scores 27000 and beats a 600x44 box (ratio 13.6, area 26400,
                    // score 26400). On equal scores the first contour wins.
                    double score = area * (aspectRatio > 2 && aspectRatio < 10 ? 1.5 : 1.0);
                    if (score > bestScore)
                    {
                        bestScore = score;
                        bestRect = rect;
                    }
                }

                if (!bestRect.HasValue) return null;

                // Pads 20 pixels on each side and clamps the left and top edges at zero. A box
                // X=10, Y=50, W=300, H=60 in a 640x480 image gives Rect(0, 30, 340, 100).
                int padding = 20;
                var region = bestRect.Value;
                var roi = new Rect(
                    Math.Max(0, region.X - padding),
                    Math.Max(0, region.Y - padding),
                    Math.Min(source.Width - Math.Max(0, region.X - padding), region.Width + padding * 2),
                    Math.Min(source.Height - Math.Max(0, region.Y - padding), region.Height + padding * 2));

                // new Mat(source, roi) shares the source memory; Clone makes the result
                // independent of the gray image the caller disposes.
                using var view = new Mat(source, roi);
                return view.Clone();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Evens out lighting by subtracting a 31x31 Gaussian estimate of the background and
        /// stretching the remainder to 0..255. For 8-bit input the subtraction saturates at 0, so
        /// every pixel darker than its surroundings becomes 0 before the stretch. Returns null if
        /// OpenCV throws.
        /// </summary>
        private Mat? NormalizeIllumination(Mat source)
        {
            try
            {
                var normalized = new Mat();
                using var background = new Mat();

                Cv2.GaussianBlur(source, background, new Size(31, 31), 0);
                Cv2.Subtract(source, background, normalized);
                Cv2.Normalize(normalized, normalized, 0, 255, NormTypes.MinMax);
                normalized.ConvertTo(normalized, MatType.CV_8U);

                return normalized;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Dilation minus erosion over 3x3 is nonzero only near intensity changes, giving outlines
        /// of bars and modules.
        /// </summary>
        private Mat ApplyMorphologicalGradient(Mat source)
        {
            var result = new Mat();
            using var kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(3, 3));
            Cv2.MorphologyEx(source, result, MorphTypes.Gradient, kernel);

            return result;
        }

        /// <summary>
        /// Black-hat (closing minus input) keeps dark details smaller than 15x15 on a lighter
        /// background, so dark ink ends up bright before Otsu binarises it.
        /// </summary>
        private Mat ApplyBlackHat(Mat source)
        {
            var result = new Mat();
            using var kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(15, 15));
            Cv2.MorphologyEx(source, result, MorphTypes.BlackHat, kernel);
            // Otsu with no explicit type combines with Binary, whose value is zero; Otsu's choice
            // replaces the 0 threshold argument.
            Cv2.Threshold(result, result, 0, 255, ThresholdTypes.Otsu);

            return result;
        }

        /// <summary>
        /// Per-pixel threshold T = m * (1 + k * (s / r - 1)), where m and s are the mean and
        /// standard deviation over a windowSize square. With m = 150, s = 64, k = 0.5 and r = 128,
        /// T = 150 * 0.75 = 112.5, so a pixel of 120 becomes 255. A flat area (s = 0) gets T = m *
        /// (1 - k).
        /// </summary>
        private Mat? ApplySauvolaThreshold(Mat source, int windowSize = 25, double k = 0.5, double r = 128.0)
        {
            try
            {
                // Even sizes are bumped by one (24 becomes 25), giving a window symmetric around
                // each pixel.
                if (windowSize % 2 == 0) windowSize++;

                var result = new Mat(source.Size(), MatType.CV_8UC1);
                using var mean = new Mat();
                // The mean is computed in double precision with normalisation on, so each value is
                // the window average; borders use the default reflection.
                Cv2.BoxFilter(source, mean, MatType.CV_64FC1, new Size(windowSize, windowSize), null, true, BorderTypes.Default);

                using var squared = new Mat();
                using var meanOfSquares = new Mat();
                source.ConvertTo(squared, MatType.CV_64FC1);
                Cv2.Multiply(squared, squared, squared);
                Cv2.BoxFilter(squared, meanOfSquares, MatType.CV_64FC1, new Size(windowSize, windowSize), null, true, BorderTypes.Default);

                using var squaredMean = new Mat();
                Cv2.Multiply(mean, mean, squaredMean);
                using var variance = new Mat();
                // Variance comes from E[x²] - E[x]² using the two box filters, so no per-window
                // loop is needed.
                Cv2.Subtract(meanOfSquares, squaredMean, variance);
                using var stdDev = new Mat();
                Cv2.Sqrt(variance, stdDev);

                // Reads the source as byte, so the input must be 8-bit single channel; every pixel
                // is visited once.
                for (int y = 0; y < source.Rows; y++)
                {
                    for (int x = 0; x < source.Cols; x++)
                    {
                        double localMean = mean.At<double>(y, x);
                        double localStd = stdDev.At<double>(y, x);
                        double threshold = localMean * (1.0 + k * (localStd / r - 1.0));
                        byte pixel = source.At<byte>(y, x);
                        result.Set<byte>(y, x, pixel > threshold ? (byte)255 : (byte)0);
                    }
                }

                return result;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Threshold T = m + k * s, using the same mean and deviation steps as Sauvola. With the
        /// default k = -0.2, m = 150 and s = 50 give T = 140, so only pixels above 140 turn white.
        /// </summary>
        private Mat? ApplyNiblackThreshold(Mat source, int windowSize = 25, double k = -0.2)
        {
            try
            {
                if (windowSize % 2 == 0) windowSize++;

                var result = new Mat(source.Size(), MatType.CV_8UC1);
                using var mean = new Mat();
                Cv2.BoxFilter(source, mean, MatType.CV_64FC1, new Size(windowSize, windowSize), null, true, BorderTypes.Default);

                using var squared = new Mat();
                using var meanOfSquares = new Mat();
                source.ConvertTo(squared, MatType.CV_64FC1);
                Cv2.Multiply(squared, squared, squared);
                Cv2.BoxFilter(squared, meanOfSquares, MatType.CV_64FC1, new Size(windowSize, windowSize), null, true, BorderTypes.Default);

                using var squaredMean = new Mat();
                Cv2.Multiply(mean, mean, squaredMean);
                using var variance = new Mat();
                Cv2.Subtract(meanOfSquares, squaredMean, variance);
                using var stdDev = new Mat();
                Cv2.Sqrt(variance, stdDev);

                for (int y = 0; y < source.Rows; y++)
                {
                    for (int x = 0; x < source.Cols; x++)
                    {
                        double localMean = mean.At<double>(y, x);
                        double localStd = stdDev.At<double>(y, x);
                        double threshold = localMean + k * localStd;
                        byte pixel = source.At<byte>(y, x);
                        result.Set<byte>(y, x, pixel > threshold ? (byte)255 : (byte)0);
                    }
                }

                return result;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Threshold T = m - k * (1 - s / maxStd) * (m - minValue), where maxStd is the largest
        /// local deviation and minValue the darkest pixel. With m = 150, s = 20, maxStd = 80,
        /// minValue = 10 and k = 0.5: T = 150 - 0.5 * 0.75 * 140 = 97.5.
        /// </summary>
        private Mat? ApplyWolfThreshold(Mat source, int windowSize = 25, double k = 0.5)
        {
            try
            {
                if (windowSize % 2 == 0) windowSize++;

                var result = new Mat(source.Size(), MatType.CV_8UC1);
                using var mean = new Mat();
                Cv2.BoxFilter(source, mean, MatType.CV_64FC1, new Size(windowSize, windowSize), null, true, BorderTypes.Default);

                using var squared = new Mat();
                using var meanOfSquares = new Mat();
                source.ConvertTo(squared, MatType.CV_64FC1);
                Cv2.Multiply(squared, squared, squared);
                Cv2.BoxFilter(squared, meanOfSquares, MatType.CV_64FC1, new Size(windowSize, windowSize), null, true, BorderTypes.Default);

                using var squaredMean = new Mat();
                Cv2.Multiply(mean, mean, squaredMean);
                using var variance = new Mat();
                Cv2.Subtract(meanOfSquares, squaredMean, variance);
                using var stdDev = new Mat();
                Cv2.Sqrt(variance, stdDev);

                // Both global extremes must be known before the loop, because every pixel's
                // threshold depends on them.
                Cv2.MinMaxLoc(stdDev, out _, out double maxStd);
                Cv2.MinMaxLoc(source, out double minValue, out _);

                for (int y = 0; y < source.Rows; y++)
                {
                    for (int x = 0; x < source.Cols; x++)
                    {
                        double localMean = mean.At<double>(y, x);
                        double localStd = stdDev.At<double>(y, x);
                        double threshold = localMean - k * (1.0 - localStd / maxStd) * (localMean - minValue);
                        byte pixel = source.At<byte>(y, x);
                        result.Set<byte>(y, x, pixel > threshold ? (byte)255 : (byte)0);
                    }
                }

                return result;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Sobel in 16-bit signed keeps negative gradients, and ConvertScaleAbs folds them into
        /// 8-bit magnitudes. The two axes are averaged, then blended as 80% original and 20% edge
        /// strength: a pixel of 100 with magnitude 200 becomes 80 + 40 = 120.
        /// </summary>
        private Mat EnhanceEdges(Mat source)
        {
            var result = new Mat();
            using var sobelX = new Mat();
            using var sobelY = new Mat();
            using var magnitude = new Mat();

            Cv2.Sobel(source, sobelX, MatType.CV_16S, 1, 0, 3);
            Cv2.Sobel(source, sobelY, MatType.CV_16S, 0, 1, 3);

            Cv2.ConvertScaleAbs(sobelX, sobelX);
            Cv2.ConvertScaleAbs(sobelY, sobelY);

            Cv2.AddWeighted(sobelX, 0.5, sobelY, 0.5, 0, magnitude);

            using var magnitude8U = new Mat();
            magnitude.ConvertTo(magnitude8U, MatType.CV_8U);
            Cv2.AddWeighted(source, 0.8, magnitude8U, 0.2, 0, result);

            return result;
        }

        /// <summary>
        /// The x-derivative responds to vertical edges such as the sides of 1D bars; Otsu then
        /// keeps only the stronger responses as white.
        /// </summary>
        private Mat DetectVerticalEdges(Mat source)
        {
            var result = new Mat();
            using var sobelX = new Mat();

            Cv2.Sobel(source, sobelX, MatType.CV_16S, 1, 0, 3);
            Cv2.ConvertScaleAbs(sobelX, result);
            Cv2.Threshold(result, result, 0, 255, ThresholdTypes.Otsu);

            return result;
        }

        /// <summary>
        /// Otsu binarises, then a 1x5 closing fills black gaps shorter than five pixels between
        /// white pixels in the same column.
        /// </summary>
        private Mat CloseVerticalGaps(Mat source)
        {
            var result = new Mat();
            Cv2.Threshold(source, result, 0, 255, ThresholdTypes.Otsu);

            using var kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(1, 5));
            Cv2.MorphologyEx(result, result, MorphTypes.Close, kernel);

            return result;
        }

        /// <summary>
        /// A bilateral filter (diameter 9, both sigmas 75) smooths flat areas while keeping strong
        /// edges, so the Otsu split below sees less noise.
        /// </summary>
        private Mat ApplyBilateralBinarization(Mat source)
        {
            var filtered = new Mat();
            Cv2.BilateralFilter(source, filtered, 9, 75, 75);

            var binary = new Mat();
            Cv2.Threshold(filtered, binary, 0, 255, ThresholdTypes.Otsu);

            return binary;
        }

        /// <summary>
        /// Estimates tilt from near-horizontal straight segments and rotates to cancel it. Returns
        /// null when no segment is found, none lies within 45 degrees of horizontal, the mean angle
        /// is under 0.5 or over 15 degrees, or OpenCV throws.
        /// </summary>
        private Mat? DeskewImage(Mat source)
        {
            try
            {
                using var edges = new Mat();
                Cv2.Canny(source, edges, 50, 200, 3, false);

                // Probabilistic Hough with 1-pixel and 1-degree resolution, 100 votes, segments of
                // at least 100 pixels, and gaps of up to 10 pixels bridged.
                var lines = Cv2.HoughLinesP(edges, 1, Math.PI / 180, 100, 100, 10);
                if (lines.Length == 0) return null;

                double totalAngle = 0;
                int count = 0;

                foreach (var line in lines)
                {
                    // Image y grows downward, so a positive angle is a segment falling to the
                    // right; segments at 3, 4 and 5 degrees average to 4.
                    double angle = Math.Atan2(line.P2.Y - line.P1.Y, line.P2.X - line.P1.X) * 180 / Math.PI;
                    if (Math.Abs(angle) < 45)
                    {
                        totalAngle += angle;
                        count++;
                    }
                }

                if (count == 0) return null;

                double avgAngle = totalAngle / count;
                if (Math.Abs(avgAngle) < 0.5 || Math.Abs(avgAngle) > 15) return null;

                var center = new Point2f(source.Width / 2f, source.Height / 2f);
                // A positive angle rotates counter-clockwise about the centre in image
                // coordinates, which levels segments falling to the right; scale stays 1 and the
                // output keeps the input size.
                using var rotationMatrix = Cv2.GetRotationMatrix2D(center, avgAngle, 1.0);
                var deskewed = new Mat();
                // Replicate fills uncovered corners with edge pixels rather than a constant border
                // colour.
                Cv2.WarpAffine(source, deskewed, rotationMatrix, source.Size(), InterpolationFlags.Linear, BorderTypes.Replicate);

                return deskewed;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Builds a 256-entry table out = 255 * (i / 255)^gamma and applies it per pixel; gamma
        /// below 1 brightens. With gamma 0.5, input 64 maps to about 127.8, which the cast
        /// truncates to 127.
        /// </summary>
        private Mat ApplyGammaCorrection(Mat source, double gamma)
        {
            var lut = new byte[256];
            for (int i = 0; i < 256; i++)
            {
                lut[i] = (byte)Math.Min(255, Math.Max(0, Math.Pow(i / 255.0, gamma) * 255.0));
            }

            var result = new Mat();
            using (var lutMat = Mat.FromPixelData(1, 256, MatType.CV_8UC1, lut))
            {
                Cv2.LUT(source, lutMat, result);
            }

            return result;
        }

        #endregion

        #region Common Processing Methods

        /// <summary>
        /// Single-channel input is cloned, so callers can always dispose the result without
        /// affecting the source; other input is read as BGR.
        /// </summary>
        private Mat ConvertToGray(Mat source)
        {
            if (source.Channels() == 1)
            {
                return source.Clone();
            }

            var gray = new Mat();
            Cv2.CvtColor(source, gray, ColorConversionCodes.BGR2GRAY);
            return gray;
        }

        /// <summary>
        /// Multiplies by 1.5 with saturation: 100 becomes 150, and anything above 170 clips to 255,
        /// flattening bright detail.
        /// </summary>
        private Mat EnhanceContrast(Mat source)
        {
            var enhanced = new Mat();
            Cv2.ConvertScaleAbs(source, enhanced, 1.5, 0);
            return enhanced;
        }

        /// <summary>
        /// Forces an odd block size (20 would become 21), as AdaptiveThreshold requires. A pixel
        /// turns white when it exceeds the Gaussian-weighted local mean minus 2.
        /// </summary>
        private Mat ApplyAdaptiveThreshold(Mat source, int blockSize)
        {
            var result = new Mat();
            blockSize = blockSize % 2 != 0 ? blockSize : blockSize + 1;
            Cv2.AdaptiveThreshold(source, result, 255, AdaptiveThresholdTypes.GaussianC, ThresholdTypes.Binary, blockSize, 2);
            return result;
        }

        private Mat ApplyOtsuThreshold(Mat source)
        {
            var result = new Mat();
            Cv2.Threshold(source, result, 0, 255, ThresholdTypes.Otsu);
            return result;
        }

        /// <summary>
        /// Contrast-limited adaptive histogram equalization over an 8x8 grid of tiles; the 2.0 clip
        /// limit caps how far any tile's histogram can be stretched.
        /// </summary>
        private Mat EnhanceLinearContrast(Mat source)
        {
            var equalized = new Mat();
            using var clahe = Cv2.CreateCLAHE(clipLimit: 2.0, tileGridSize: new Size(8, 8));
            clahe.Apply(source, equalized);

            return equalized;
        }

        /// <summary>
        /// Otsu binarises first, so the 3x3 operation acts on a two-level image: Close fills black
        /// specks and gaps smaller than the kernel, and Open removes white ones.
        /// </summary>
        private Mat ApplyMorphology(Mat source, MorphTypes operation)
        {
            var result = new Mat();
            Cv2.Threshold(source, result, 0, 255, ThresholdTypes.Otsu);

            using var kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(3, 3));
            Cv2.MorphologyEx(result, result, operation, kernel);

            return result;
        }

        /// <summary>
        /// Non-local means with strength 10, 7x7 patches and a 21x21 search area; a higher strength
        /// removes more noise along with more fine detail.
        /// </summary>
        private Mat DenoiseImage(Mat source)
        {
            var denoised = new Mat();
            Cv2.FastNlMeansDenoising(source, denoised, 10, 7, 21);
            return denoised;
        }

        /// <summary>
        /// Unsharp mask computed as 1.5 * source - 0.5 * blurred, with sigma 3 and the kernel size
        /// derived from it. A pixel of 100 whose blurred value is 80 becomes 150 - 40 = 110.
        /// </summary>
        private Mat SharpenImage(Mat source)
        {
            var result = new Mat();
            using var blurred = new Mat();
            Cv2.GaussianBlur(source, blurred, new Size(0, 0), 3);
            Cv2.AddWeighted(source, 1.5, blurred, -0.5, 0, result);

            return result;
        }

        /// <summary>
        /// Marks the instance disposed and suppresses finalization. The preprocessor does not track
        /// the Mats it returns, so disposing it releases none of them.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                _disposed = true;
                GC.SuppressFinalize(this);
            }
        }

        #endregion
    }
}
