/*
 * Estimates how far a page is tilted by running three detectors on a grayscale copy and taking the
 * median of the ones that succeed. The detectors are Hough line segments, row-profile variance
 * over trial rotations, and minimum-area rectangles around contours. Deskew and
 * GenerateDeskewedVariants rotate by the negated estimate through RotateImage, which enlarges the
 * canvas so the corners stay inside the image. Each detector catches its own exceptions and
 * returns null, so a failing detector simply drops out of the median. Every Mat returned here is
 * new, and the caller must dispose it.
 */
using OpenCvSharp;
using Point = OpenCvSharp.Point;
using Size = OpenCvSharp.Size;

namespace RALDANO.ScannerBridge.Desktop.ImagePreprocessing;

public class ImageDeskewer
{
    /// <summary>
    /// Limit in degrees, applied three ways: detector readings beyond it are discarded, Deskew
    /// refuses to correct beyond it, and variants beyond it are skipped.
    /// </summary>
    public double MaxAngleCorrection { get; set; } = 15.0d;

    public double AngleIncrement { get; set; } = 0.5d;

    /// <summary>
    /// Run 3 detectors and take the median.
    /// </summary>
    public double? DetectSkewAngle(Mat source)
    {
        using Mat gray = ToGrayscale(source);
        List<double> list = new List<double>();
        double? num = DetectHoughAngle(gray);
        if (num.HasValue)
        {
            list.Add(num.Value);
        }
        double? num2 = DetectProjectionAngle(gray);
        if (num2.HasValue)
        {
            list.Add(num2.Value);
        }
        double? num3 = DetectContourAngle(gray);
        if (num3.HasValue)
        {
            list.Add(num3.Value);
        }
        if (list.Count == 0)
        {
            return null;
        }
        // Median of up to three readings: [-1.2, 0.4, 2.0] gives 0.4. With two readings, Count/2
        // is 1, so [1.0, 3.0] gives the larger value, 3.0.
        list.Sort();
        return list[list.Count / 2];
    }

    /// <summary>
    /// Straighten skewed image. Auto-detect angl if nit provided.
    /// </summary>
    public Mat? Deskew(Mat source, double? angle = null)
    {
        if (!angle.HasValue)
        {
            angle = DetectSkewAngle(source);
        }
        // Null has three meanings here: detection failed, the tilt is under 0.3 degrees and
        // treated as already straight, or the tilt exceeds MaxAngleCorrection. In each case the
        // caller should keep the original image.
        if (angle.HasValue && !(Math.Abs(angle.Value) < 0.3))
        {
            if (Math.Abs(angle.Value) > MaxAngleCorrection)
            {
                return null;
            }
            return RotateImage(source, 0.0 - angle.Value);
        }
        return null;
    }

    /// <summary>
    /// Multiple deskewed variants at different angles.
    /// </summary>
    public List<Mat> GenerateDeskewedVariants(Mat source)
    {
        List<Mat> list = new List<Mat>();
        double? num = DetectSkewAngle(source);
        if (!num.HasValue)
        {
            // With no estimate, four blind rotations of ±1 and ±2 degrees are returned, and no
            // unrotated copy is included.
            double[] array = new double[4] { -2.0, -1.0, 1.0, 2.0 };
            foreach (double num2 in array)
            {
                Mat val = RotateImage(source, num2);
                if (val != null)
                {
                    list.Add(val);
                }
            }
        }
        else
        {
            double[] array2 = new double[3] { -1.0, 0.0, 1.0 };
            foreach (double num3 in array2)
            {
                // Tries the estimate and one degree either side. For an estimate of 0.8, the
                // offset -0.2 is dropped by the 0.3 floor, leaving 0.8 and 1.8. The returned list
                // can therefore be empty.
                double num4 = num.Value + num3;
                if (!(Math.Abs(num4) > MaxAngleCorrection) && !(Math.Abs(num4) < 0.3))
                {
                    Mat val2 = RotateImage(source, 0.0 - num4);
                    if (val2 != null)
                    {
                        list.Add(val2);
                    }
                }
            }
        }
        return list;
    }

    /// <summary>
    /// Detect rotation using Hough line transform.
    /// </summary>
    private double? DetectHoughAngle(Mat gray)
    {
        try
        {
            using Mat val = new Mat();
            // Canny edges are dilated with a 3x3 rectangle so that broken strokes join into longer
            // segments.
            Cv2.Canny(InputArray.Create(gray), OutputArray.Create(val), 50.0, 150.0, 3);
            using (Mat val2 = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(3, 3)))
            {
                Cv2.Dilate(InputArray.Create(val), OutputArray.Create(val), val2);
            }
            // Uses 1 px and 1 degree resolution and 80 votes. Segments must be at least one eighth
            // of the shorter image side, and gaps up to 10 px are bridged.
            LineSegmentPoint[] array = Cv2.HoughLinesP(InputArray.Create(val), 1.0, Math.PI / 180.0, 80, Math.Min(gray.Width, gray.Height) / 8, 10.0);
            if (array.Length == 0)
            {
                return null;
            }
            List<double> list = new List<double>();
            LineSegmentPoint[] array2 = array;
            foreach (LineSegmentPoint lineSegmentPoint in array2)
            {
                double num = lineSegmentPoint.P2.X - lineSegmentPoint.P1.X;
                double num2 = lineSegmentPoint.P2.Y - lineSegmentPoint.P1.Y;
                double num3 = Math.Sqrt(num * num + num2 * num2);
                if (!(num3 < 30.0))
                {
                    // Image rows grow downwards, so the y difference is negated: a line rising to
                    // the right is a positive (counter-clockwise) tilt, as in the other detectors.
                    double num4 = Math.Atan2(0.0 - num2, num) * 180.0 / Math.PI;
                    // Folds the angle into [-45, 45] so vertical strokes count like horizontal
                    // ones; 88 degrees becomes -2.
                    while (num4 > 45.0)
                    {
                        num4 -= 90.0;
                    }
                    while (num4 < -45.0)
                    {
                        num4 += 90.0;
                    }
                    if (!(Math.Abs(num4) > MaxAngleCorrection))
                    {
                        // Weights each segment by its length: a 100 px segment adds five entries,
                        // while a 30–39 px segment adds one.
                        for (int j = 0; j < (int)(num3 / 20.0); j++)
                        {
                            list.Add(num4);
                        }
                    }
                }
            }
            // Fewer than three weighted entries is treated as too little evidence.
            if (list.Count < 3)
            {
                return null;
            }
            list.Sort();
            return list[list.Count / 2];
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Detect skew by rotating the binarized image and maximizing the row profile variance.
    /// </summary>
    private double? DetectProjectionAngle(Mat gray)
    {
        try
        {
            using Mat val = new Mat();
            // With the Otsu flag, the 0.0 threshold is ignored and computed from the histogram.
            Cv2.Threshold(InputArray.Create(gray), OutputArray.Create(val), 0.0, 255.0, ThresholdTypes.Otsu);
            double num = 0.0;
            double num2 = 0.0;
            // Tries whole degrees from -5 to 5, so this detector has one-degree resolution and
            // never reports beyond 5.
            for (double num3 = -5.0; num3 <= 5.0; num3++)
            {
                using Mat val2 = RotateImage(val, num3);
                if (val2 != null)
                {
                    double num4 = ComputeRowProfileVariance(val2);
                    // The strict comparison keeps the first of any equal maxima.
                    if (num4 > num2)
                    {
                        num2 = num4;
                        num = num3;
                    }
                }
            }
            if (Math.Abs(num) < 0.3)
            {
                return null;
            }
            // Returns the negation of the trial rotation that produced the sharpest row profile.
            return 0.0 - num;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Detect skew using minimum area rectangle of text contours.
    /// </summary>
    private double? DetectContourAngle(Mat gray)
    {
        try
        {
            using Mat val = new Mat();
            Cv2.Threshold(InputArray.Create(gray), OutputArray.Create(val), 0.0, 255.0, ThresholdTypes.Otsu);
            // Inverts the image so dark text becomes nonzero foreground, which is what
            // FindContours traces.
            Cv2.BitwiseNot(InputArray.Create(val), OutputArray.Create(val));
            Cv2.FindContours(InputArray.Create(val), out var contours, out var _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
            List<double> list = new List<double>();
            double num = gray.Width * gray.Height;
            for (int j = 0; j < contours.Length; j++)
            {
                Point[] array = contours[j];
                double num2 = Cv2.ContourArea(array, oriented: false);
                // Keeps contours covering 1% to 90% of the image, dropping specks and anything
                // near page size.
                if (!(num2 < num * 0.01) && !(num2 > num * 0.9))
                {
                    RotatedRect val2 = Cv2.MinAreaRect(array);
                    double num3 = val2.Angle;
                    // Shifts angles below -45 by 90 degrees; for example, -80 becomes 10.
                    if (num3 < -45.0)
                    {
                        num3 += 90.0;
                    }
                    if (Math.Abs(num3) <= MaxAngleCorrection)
                    {
                        list.Add(num3);
                    }
                }
            }
            if (list.Count == 0)
            {
                return null;
            }
            list.Sort();
            return list[list.Count / 2];
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Variance of horizontal row profile - higher = more aligned text rows.
    /// </summary>
    private double ComputeRowProfileVariance(Mat image)
    {
        // Sums each row's pixel values and returns their population variance. Rows alternating
        // between text and blank gaps give high variance. Reads pixels as bytes, so it expects a
        // single-channel 8-bit image. An empty image makes Average throw, and
        // DetectProjectionAngle catches that.
        double[] array = new double[image.Rows];
        for (int i = 0; i < image.Rows; i++)
        {
            double num = 0.0;
            for (int j = 0; j < image.Cols; j++)
            {
                num += (double)(int)image.At<byte>(i, j);
            }
            array[i] = num;
        }
        double num2 = array.Average();
        return array.Sum((double x) => (x - num2) * (x - num2)) / (double)array.Length;
    }

    /// <summary>
    /// Rotate an image by the specified angle maintaining the content.
    /// </summary>
    public Mat? RotateImage(Mat source, double angleDegrees)
    {
        try
        {
            // Tiny angles still return a clone, so the caller always owns a separate Mat.
            if (Math.Abs(angleDegrees) < 0.1)
            {
                return source.Clone();
            }
            Point2f center = new Point2f((float)source.Width / 2f, (float)source.Height / 2f);
            double num = Math.Abs(angleDegrees) * Math.PI / 180.0;
            // Bounding box of the rotated image, truncated. For 1000x500 at 10 degrees: width is
            // 1000·0.985 + 500·0.174 ≈ 1071, and height is 1000·0.174 + 500·0.985 ≈ 666.
            int width = (int)((double)source.Width * Math.Cos(num) + (double)source.Height * Math.Sin(num));
            int height = (int)((double)source.Width * Math.Sin(num) + (double)source.Height * Math.Cos(num));
            Point2f point2f = new Point2f((float)width / 2f, (float)height / 2f);
            using Mat val = Cv2.GetRotationMatrix2D(center, angleDegrees, 1.0);
            // Adds the offset between the canvas centres to the translation, so the original
            // centre lands at the centre of the enlarged canvas.
            val.At<double>(0, 2) = val.At<double>(0, 2) + ((double)point2f.X - (double)center.X);
            val.At<double>(1, 2) = val.At<double>(1, 2) + ((double)point2f.Y - (double)center.Y);
            Mat val2 = new Mat();
            // Replicate fills the new corners with edge pixels instead of black.
            Cv2.WarpAffine(InputArray.Create(source), OutputArray.Create(val2), InputArray.Create(val), new Size(width, height), InterpolationFlags.Linear, BorderTypes.Replicate);
            return val2;
        }
        catch
        {
            return null;
        }
    }

    private Mat ToGrayscale(Mat image)
    {
        // Clones even when the image is already gray, so the caller's using disposes a copy and
        // never the source.
        if (image.Channels() == 1)
        {
            return image.Clone();
        }
        Mat val = new Mat();
        Cv2.CvtColor(InputArray.Create(image), OutputArray.Create(val), ColorConversionCodes.BGR2GRAY);
        return val;
    }
}
