/*
 * Decides whether a decoded barcode result is a real detection or a false one and records why it
 * was rejected. Validate runs checks in a fixed order and stops at the first failure: text length,
 * anchor point count, bounding box area and aspect ratio, then rules for each format, then a
 * confidence score. ValidateByFormat relies on ValidateEanCheckDigit for EAN symbols.
 * CalculateConfidence adds fixed bonuses, using HasPlausibleContent and IsPrintable along the way.
 * The thresholds are static settable properties, so changing one affects every later call from any
 * caller.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using ZXing;

namespace RALDANO.ScannerBridge.Desktop.Services;

/// <summary>
/// Результат проверки штрихкода.
/// </summary>
public class BarcodeValidationResult
{
    public bool IsValid { get; set; }
    public string? Reason { get; set; }
    /// <summary>
    /// This keeps its default of 1.0 on every early rejection and is overwritten only when all
    /// checks before the confidence step have passed.
    /// </summary>
    public float Confidence { get; set; } = 1.0f;
}

/// <summary>
/// Валидатор штрихкодов. Проверяет формат, контент и геометрию
/// для отсечения ложных срабатываний ZXing.
/// </summary>
public static class BarcodeValidator
{
    /// <summary>Минимальная площадь баундинг-бокса в пикселях.</summary>
    public static int MinBoundingBoxArea { get; set; } = 500;

    /// <summary>Минимальное количество контрольных точек для 1D штрихкодов.</summary>
    public static int MinResultPoints { get; set; } = 2;

    /// <summary>Минимальная длина текстового содержимого штрихкода.</summary>
    public static int MinContentLength { get; set; } = 1;

    /// <summary>
    /// Returns the first failing check's result, so the Reason always names only one problem. The
    /// geometry checks run before the format checks, so a tiny box is reported even when its text
    /// would also fail the format rules.
    /// </summary>
    public static BarcodeValidationResult Validate(BarcodeResult result)
    {
        var validation = new BarcodeValidationResult { IsValid = true };

        // 1. Проверка пустоты и минимальной длины
        if (string.IsNullOrWhiteSpace(result.Text) || result.Text.Length < MinContentLength)
        {
            validation.IsValid = false;
            validation.Reason = "Пустое содержимое штрихкода";
            return validation;
        }

        // 2. Проверка количества контрольных точек
        if (result.ResultPoints == null || result.ResultPoints.Length < MinResultPoints)
        {
            validation.IsValid = false;
            // The null-conditional form reports 0 when ResultPoints is null rather than throwing.
            validation.Reason = $"Недостаточно контрольных точек: {result.ResultPoints?.Length ?? 0}, требуется >= {MinResultPoints}";
            return validation;
        }

        // 3. Проверка размера баундинг-бокса
        var bbox = result.BoundingBox;
        // An empty bounding box skips both the area check and the ratio check, so a result without
        // geometry passes this stage.
        if (!bbox.IsEmpty)
        {
            // With the default threshold of 500, a 20 by 24 box (area 480) is rejected and a 20 by
            // 25 box (area 500) passes.
            var area = bbox.Width * bbox.Height;
            if (area < MinBoundingBoxArea)
            {
                validation.IsValid = false;
                validation.Reason = $"Баундинг-бокс слишком мал: {area:F0} px, требуется >= {MinBoundingBoxArea}";
                return validation;
            }

            // Штрихкоды обычно имеют определённое соотношение сторон
            if (bbox.Width > 0 && bbox.Height > 0)
            {
                // This is the longer side over the shorter, so it is at least 1 whatever the
                // orientation. A 300 by 5 box gives 60, which is rejected even under the linear
                // limit of 50.
                var ratio = Math.Max(bbox.Width, bbox.Height) / Math.Min(bbox.Width, bbox.Height);
                // Linear symbologies may be much more elongated than two-dimensional ones, so they
                // get a limit of 50 instead of 20.
                var maxRatio = IsLinear(result.Format) ? 50f : 20f;
                if (ratio > maxRatio)
                {
                    validation.IsValid = false;
                    validation.Reason = $"Аномальное соотношение сторон: {ratio:F1}, допустимо <= {maxRatio}";
                    return validation;
                }
            }
        }

        // 4. Специфичная валидация по формату
        var formatValidation = ValidateByFormat(result);
        if (!formatValidation.IsValid)
        {
            // The format result is returned as it is, so its Confidence is the default 1.0 rather
            // than a computed score.
            return formatValidation;
        }

        // 5. Вычисление confidence для прохождения фильтра threshold
        validation.Confidence = CalculateConfidence(result);
        if (validation.Confidence < 0.3f) // минимальный порог уверенности
        {
            validation.IsValid = false;
            validation.Reason = $"Низкая уверенность детекции: {validation.Confidence:F2}";
        }

        return validation;
    }

    /// <summary>
    /// Formats with no case here, such as CODE_93, always pass. For UPC-A and UPC-E only the digit
    /// count is checked, not a check digit.
    /// </summary>
    private static BarcodeValidationResult ValidateByFormat(BarcodeResult result)
    {
        var validation = new BarcodeValidationResult { IsValid = true };
        var text = result.Text;
        var format = result.Format;

        // For EAN, the regex runs before the check digit, so ValidateEanCheckDigit always receives
        // a string of exactly 8 or 13 ASCII digits.
        switch (format)
        {
            case BarcodeFormat.EAN_13:
                if (!Regex.IsMatch(text, @"^\d{13}$"))
                {
                    validation.IsValid = false;
                    validation.Reason = "EAN-13 должен содержать ровно 13 цифр";
                }
                else if (!ValidateEanCheckDigit(text))
                {
                    validation.IsValid = false;
                    validation.Reason = "Неверная контрольная сумма EAN-13";
                }
                break;

            case BarcodeFormat.EAN_8:
                if (!Regex.IsMatch(text, @"^\d{8}$"))
                {
                    validation.IsValid = false;
                    validation.Reason = "EAN-8 должен содержать ровно 8 цифр";
                }
                else if (!ValidateEanCheckDigit(text))
                {
                    validation.IsValid = false;
                    validation.Reason = "Неверная контрольная сумма EAN-8";
                }
                break;

            case BarcodeFormat.UPC_A:
                if (!Regex.IsMatch(text, @"^\d{12}$"))
                {
                    validation.IsValid = false;
                    validation.Reason = "UPC-A должен содержать ровно 12 цифр";
                }
                break;

            case BarcodeFormat.UPC_E:
                if (!Regex.IsMatch(text, @"^\d{8}$"))
                {
                    validation.IsValid = false;
                    validation.Reason = "UPC-E должен содержать ровно 8 цифр";
                }
                break;

            case BarcodeFormat.CODE_128:
                if (text.Length < 1)
                {
                    validation.IsValid = false;
                    validation.Reason = "Пустой Code 128";
                }
                break;

            case BarcodeFormat.CODE_39:
                // Allows only uppercase letters, digits, space and the symbols - . $ / + % *. Any
                // lowercase letter makes the match fail.
                if (!Regex.IsMatch(text, @"^[0-9A-Z\-\. \$/\+%\*]+$"))
                {
                    validation.IsValid = false;
                    validation.Reason = "Недопустимые символы в Code 39";
                }
                break;

            case BarcodeFormat.CODABAR:
                // An optional start letter and stop letter A to D in either case may surround a
                // body that has at least one digit or one of - $ : / . +.
                if (!Regex.IsMatch(text, @"^[A-Da-d]?[0-9\-\$:/\.\+]+[A-Da-d]?$"))
                {
                    validation.IsValid = false;
                    validation.Reason = "Недопустимые символы в Codabar";
                }
                break;

            case BarcodeFormat.QR_CODE:
                // QR-код может содержать любой UTF-8 текст
                if (text.Length < 1)
                {
                    validation.IsValid = false;
                    validation.Reason = "Пустой QR-код";
                }
                break;

            case BarcodeFormat.DATA_MATRIX:
                if (text.Length < 1)
                {
                    validation.IsValid = false;
                    validation.Reason = "Пустой Data Matrix";
                }
                break;

            case BarcodeFormat.PDF_417:
                if (text.Length < 1)
                {
                    validation.IsValid = false;
                    validation.Reason = "Пустой PDF417";
                }
                break;

            // Under this rule "1234" passes, while "123" and "12a4" fail.
            case BarcodeFormat.ITF:
                // Только чётное количество цифр
                if (!Regex.IsMatch(text, @"^\d+$") || text.Length % 2 != 0)
                {
                    validation.IsValid = false;
                    validation.Reason = "ITF должен содержать цифры и чётное количество символов";
                }
                break;
        }

        return validation;
    }

    /// <summary>
    /// Проверка контрольной суммы EAN-13 / EAN-8.
    /// </summary>
    private static bool ValidateEanCheckDigit(string ean)
    {
        // This guard is redundant after the regex in ValidateByFormat, but it keeps the digit
        // arithmetic below within 0 to 9.
        if (!ean.All(char.IsDigit))
        {
            return false;
        }

        int sum = 0;
        // Starts at true because the digit next to the check digit is weighted 3.
        bool isOdd = true;

        // Веса считаются справа налево, начиная с предпоследней цифры: 3, 1, 3, 1, ...
        for (int i = ean.Length - 2; i >= 0; i--)
        {
            int digit = ean[i] - '0';
            sum += isOdd ? digit * 3 : digit;
            isOdd = !isOdd;
        }

        // For example, with "96385074" the weighted sum of 9638507 from the right is
        // 7*3+0+5*3+8+3*3+6+9*3 = 86. Then (10 - 6) % 10 = 4, which matches the last digit. The
        // outer modulo turns a sum ending in 0 into 0 instead of 10.
        int calculatedCheckDigit = (10 - (sum % 10)) % 10;
        int actualCheckDigit = ean[ean.Length - 1] - '0';

        return calculatedCheckDigit == actualCheckDigit;
    }

    /// <summary>
    /// Вычисление уверенности детекции на основе контрольных точек,
    /// баундинг-бокса, формата и содержимого.
    /// </summary>
    private static float CalculateConfidence(BarcodeResult result)
    {
        // The bonuses are fixed and added on top of this base. For example, a QR result with 4
        // points, an area of 12000 and plausible text reaches 0.5+0.15+0.15+0.1+0.1+0.1 = 1.1,
        // which is then clamped.
        float confidence = 0.5f; // базовая уверенность

        // Проверка контрольных точек
        if (result.ResultPoints != null)
        {
            // В идеале 4 точки для линейных штрихкодов, 3 для QR
            if (result.ResultPoints.Length >= 4)
                confidence += 0.15f;
            else if (result.ResultPoints.Length >= 3)
                confidence += 0.1f;
            else if (result.ResultPoints.Length >= 2)
                confidence += 0.05f;
        }

        // Проверка баундинг-бокса
        var bbox = result.BoundingBox;
        if (!bbox.IsEmpty)
        {
            // An empty box adds nothing here, and so does an area below 1000.
            var area = bbox.Width * bbox.Height;

            // Чем больше area, тем выше confidence
            if (area >= 10000)
                confidence += 0.15f;
            else if (area >= 5000)
                confidence += 0.1f;
            else if (area >= 1000)
                confidence += 0.05f;
        }

        // This bonus is added to every result, whatever its points, box or format.
        confidence += 0.1f;

        // Дополнительная уверенность для двумерных форматов
        if (result.Format == BarcodeFormat.QR_CODE
            || result.Format == BarcodeFormat.DATA_MATRIX
            || result.Format == BarcodeFormat.PDF_417)
        {
            confidence += 0.1f;
        }

        // Содержимое выглядит правдоподобно для формата
        if (HasPlausibleContent(result.Text, result.Format))
        {
            confidence += 0.1f;
        }

        // This clamps the sum to at most 1.0, since the bonuses together can go above it.
        return Math.Min(1.0f, confidence);
    }

    private static bool HasPlausibleContent(string text, BarcodeFormat format)
    {
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        // A string counts as plausible only if at least 90% of its characters are printable. For
        // example, 9 printable characters out of 10 give 0.9, which passes.
        int printableCount = text.Count(IsPrintable);
        float printableRatio = (float)printableCount / text.Length;
        if (printableRatio < 0.9f)
        {
            return false;
        }

        // For numeric symbologies every character must also be a digit, or the content bonus is
        // withheld.
        if (format == BarcodeFormat.EAN_13
            || format == BarcodeFormat.EAN_8
            || format == BarcodeFormat.UPC_A
            || format == BarcodeFormat.UPC_E
            || format == BarcodeFormat.ITF)
        {
            int digitCount = text.Count(char.IsDigit);
            return digitCount == text.Length;
        }

        return true;
    }

    private static bool IsPrintable(char c)
    {
        // Every non-control character counts as printable, and so do the control characters
        // newline, carriage return and tab. Any other control character does not count.
        return !(char.IsControl(c) && c != '\n' && c != '\r') || c == '\t';
    }

    private static bool IsLinear(BarcodeFormat format)
    {
        // Only these formats get the more permissive aspect ratio limit of 50 in Validate.
        return format == BarcodeFormat.EAN_13
            || format == BarcodeFormat.EAN_8
            || format == BarcodeFormat.UPC_A
            || format == BarcodeFormat.UPC_E
            || format == BarcodeFormat.CODE_128
            || format == BarcodeFormat.CODE_39
            || format == BarcodeFormat.CODE_93
            || format == BarcodeFormat.CODABAR
            || format == BarcodeFormat.ITF;
    }
}
