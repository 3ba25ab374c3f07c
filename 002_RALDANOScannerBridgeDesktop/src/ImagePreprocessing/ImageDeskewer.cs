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
        List<double> readings = new List<double>();
        double? houghAngle = DetectHoughAngle(gray);
        if (houghAngle.HasValue)
        {
            readings.Add(houghAngle.Value);
        }
        double? projectionAngle = DetectProjectionAngle(gray);
        if (projectionAngle.HasValue)
        {
            readings.Add(projectionAngle.Value);
        }
        double? contourAngle = DetectContourAngle(gray);
        if (contourAngle.HasValue)
        {
            readings.Add(contourAngle.Value);
        }
        if (readings.Count == 0)
        {
            return null;
        }
        // Median of up to three readings: [-1.2, 0.4, 2.0] gives 0.4. With two readings, Count/2
        // is 1, so [1.0, 3.0] gives the larger value, 3.0.
        readings.Sort();
        return readings[readings.Count / 2];
    }

    /// <summary>
    /// Straighten skewed image. Auto-detect angle if not provided.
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
            return RotateImage(source, -angle.Value);
        }
        return null;
    }

    /// <summary>
    /// Multiple deskewed variants at different angles.
    /// </summary>
    public List<Mat> GenerateDeskewedVariants(Mat source)
    {
        List<Mat> variants = new List<Mat>();
        double? angle = DetectSkewAngle(source);
        if (!angle.HasValue)
        {
            // With no estimate, four blind rotations of ±1 and ±2 degrees are returned, and no
            // unrotated copy is included.
            foreach (double blindAngle in new[] { -2.0, -1.0, 1.0, 2.0 })
            {
                Mat rotated = RotateImage(source, blindAngle);
                if (rotated != null)
                {
                    variants.Add(rotated);
                }
            }
        }
        else
        {
            foreach (double offset in new[] { -1.0, 0.0, 1.0 })
            {
                // Tries the estimate and one degree either side. For an estimate of 0.8, the
                // offset -0.2 is dropped by the 0.3 floor, leaving 0.8 and 1.8. The returned list
                // can therefore be empty.
                double candidate = angle.Value + offset;
                if (!(Math.Abs(candidate) > MaxAngleCorrection) && !(Math.Abs(candidate) < 0.3))
                {
                    Mat rotated = RotateImage(source, -candidate);
                    if (rotated != null)
                    {
                        variants.Add(rotated);
                    }
                }
            }
        }
        return variants;
    }

    /// <summary>
    /// Detect rotation using Hough line transform.
    /// </summary>
    private double? DetectHoughAngle(Mat gray)
    {
        try
        {
            using Mat edges = new Mat();
            // Canny edges are dilated with a 3x3 rectangle so that broken strokes join into longer
            // segments.
            Cv2.Canny(gray, edges, 50.0, 150.0, 3);
            using (Mat kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(3, 3)))
            {
                Cv2.Dilate(edges, edges, kernel);
            }
            // Uses 1 px and 1 degree resolution and 80 votes. Segments must be at least one eighth
            // of the shorter image side, and gaps up to 10 px are bridged.
            LineSegmentPoint[] segments = Cv2.HoughLinesP(edges, 1.0, Math.PI / 180.0, 80, Math.Min(gray.Width, gray.Height) / 8, 10.0);
            if (segments.Length == 0)
            {
                return null;
            }
            List<double> angles = new List<double>();
            foreach (LineSegmentPoint segment in segments)
            {
                double dx = segment.P2.X - segment.P1.X;
                double dy = segment.P2.Y - segment.P1.Y;
                double length = Math.Sqrt(dx * dx + dy * dy);
                if (!(length < 30.0))
                {
                    // Image rows grow downwards, so the y difference is negated: a line rising to
                    // the right is a positive (counter-clockwise) tilt, as in the other detectors.
                    double segmentAngle = Math.Atan2(-dy, dx) * 180.0 / Math.PI;
                    // Folds the angle into [-45, 45] so vertical strokes count like horizontal
                    // ones; 88 degrees becomes -2.
                    while (segmentAngle > 45.0)
                    {
                        segmentAngle -= 90.0;
                    }
                    while (segmentAngle < -45.0)
                    {
                        segmentAngle += 90.0;
                    }
                    if (!(Math.Abs(segmentAngle) > MaxAngleCorrection))
                    {
                        // Weights each segment by its length: a 100 px segment adds five entries,
                        // while a 30–39 px segment adds one.
                        for (int i = 0; i < (int)(length / 20.0); i++)
                        {
                            angles.Add(segmentAngle);
                        }
                    }
                }
            }
            // Fewer than three weighted entries is treated as too little evidence.
            if (angles.Count < 3)
            {
                return null;
            }
            angles.Sort();
            return angles[angles.Count / 2];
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
            using Mat binary = new Mat();
            // With the Otsu flag, the 0.0 threshold is ignored and computed from the histogram.
            Cv2.Threshold(gray, binary, 0.0, 255.0, ThresholdTypes.Otsu);
            double bestAngle = 0.0;
            double bestVariance = 0.0;
            // Tries whole degrees from -5 to 5, so this detector has one-degree resolution and
            // never reports beyond 5.
            for (double trialAngle = -5.0; trialAngle <= 5.0; trialAngle++)
            {
                using Mat rotated = RotateImage(binary, trialAngle);
                if (rotated != null)
                {
                    double variance = ComputeRowProfileVariance(rotated);
                    // The strict comparison keeps the first of any equal maxima.
                    if (variance > bestVariance)
                    {
                        bestVariance = variance;
                        bestAngle = trialAngle;
                    }
                }
            }
            if (Math.Abs(bestAngle) < 0.3)
            {
                return null;
            }
            // Returns the negation of the trial rotation that produced the sharpest row profile.
            return -bestAngle;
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
            using Mat binary = new Mat();
            Cv2.Threshold(gray, binary, 0.0, 255.0, ThresholdTypes.Otsu);
            // Inverts the image so dark text becomes nonzero foreground, which is what
            // FindContours traces.
            Cv2.BitwiseNot(binary, binary);
            Cv2.FindContours(binary, out var contours, out var _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
            List<double> angles = new List<double>();
            double imageArea = gray.Width * gray.Height;
            foreach (Point[] contour in contours)
            {
                double area = Cv2.ContourArea(contour, oriented: false);
                // Keeps contours covering 1% to 90% of the image, dropping specks and anything
                // near page size.
                if (!(area < imageArea * 0.01) && !(area > imageArea * 0.9))
                {
                    double rectAngle = Cv2.MinAreaRect(contour).Angle;
                    // Shifts angles below -45 by 90 degrees; for example, -80 becomes 10.
                    if (rectAngle < -45.0)
                    {
                        rectAngle += 90.0;
                    }
                    if (Math.Abs(rectAngle) <= MaxAngleCorrection)
                    {
                        angles.Add(rectAngle);
                    }
                }
            }
            if (angles.Count == 0)
            {
                return null;
            }
            angles.Sort();
            return angles[angles.Count / 2];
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
        double[] rowSums = new double[image.Rows];
        for (int i = 0; i < image.Rows; i++)
        {
            double sum = 0.0;
            for (int j = 0; j < image.Cols; j++)
            {
                sum += image.At<byte>(i, j);
            }
            rowSums[i] = sum;
        }
        double mean = rowSums.Average();
        return rowSums.Sum(x => (x - mean) * (x - mean)) / rowSums.Length;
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
            Point2f center = new Point2f(source.Width / 2f, source.Height / 2f);
            double radians = Math.Abs(angleDegrees) * Math.PI / 180.0;
            // Bounding box of the rotated image, truncated. For 1000x500 at 10 degrees: width is
            // 1000·0.985 + 500·0.174 ≈ 1071, and height is 1000·0.174 + 500·0.985 ≈ 666.
            int width = (int)(source.Width * Math.Cos(radians) + source.Height * Math.Sin(radians));
            int height = (int)(source.Width * Math.Sin(radians) + source.Height * Math.Cos(radians));
            Point2f newCenter = new Point2f(width / 2f, height / 2f);
            using Mat matrix = Cv2.GetRotationMatrix2D(center, angleDegrees, 1.0);
            // Adds the offset between the canvas centres to the translation, so the original
            // centre lands at the centre of the enlarged canvas.
            matrix.At<double>(0, 2) += (double)newCenter.X - center.X;
            matrix.At<double>(1, 2) += (double)newCenter.Y - center.Y;
            Mat rotated = new Mat();
            // Replicate fills the new corners with edge pixels instead of black.
            Cv2.WarpAffine(source, rotated, matrix, new Size(width, height), InterpolationFlags.Linear, BorderTypes.Replicate);
            return rotated;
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
        Mat gray = new Mat();
        Cv2.CvtColor(image, gray, ColorConversionCodes.BGR2GRAY);
        return gray;
    }
}
