/*
 * Recognizes decimal digits from any script and folds them to ASCII '0' to '9'. Both TryGetValue
 * overloads accept ASCII digits at once; any other character must have the DecimalDigitNumber
 * category and a whole numeric value from 0 to 9. TryMapAscii and Only build on the Rune overload.
 */
using System;
using System.Text;

namespace KiFilter;

internal static class UnicodeDigits
{
    public static bool TryGetValue(char c, out int digit)
    {
        if (c is >= '0' and <= '9')
        {
            digit = c - '0';
            return true;
        }

        if (char.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.DecimalDigitNumber)
        {
            digit = -1;
            return false;
        }

        // The category check alone is not enough, so the numeric value must also be a whole number
        // from 0 to 9; on failure, digit is -1.
        double numeric = (double)char.GetNumericValue(c);
        if (numeric is >= 0 and <= 9 && numeric == Math.Floor(numeric))
        {
            digit = (int)numeric;
            return true;
        }

        digit = -1;
        return false;
    }

    public static bool TryGetValue(Rune rune, out int digit)
    {
        // Non-decimal numeric characters can have multi-character decompositions
        // (for example vulgar fractions), so require a decimal-digit category.
        if (rune.Value is >= '0' and <= '9')
        {
            digit = rune.Value - '0';
            return true;
        }

        if (System.Text.Rune.GetUnicodeCategory(rune) != System.Globalization.UnicodeCategory.DecimalDigitNumber)
        {
            digit = -1;
            return false;
        }

        // A two-unit rune cannot be cast to char, so the string overload reads the whole surrogate
        // pair at index 0.
        double numeric = rune.Utf16SequenceLength == 1
            ? char.GetNumericValue((char)rune.Value)
            : System.Globalization.CharUnicodeInfo.GetNumericValue(rune.ToString(), 0);
        if (numeric is >= 0 and <= 9 && numeric == Math.Floor(numeric))
        {
            digit = (int)numeric;
            return true;
        }

        digit = -1;
        return false;
    }

    public static bool TryMapAscii(Rune rune, out char ascii)
    {
        if (TryGetValue(rune, out int digit))
        {
            // Digit 7 becomes '0' + 7, which is '7'.
            ascii = (char)('0' + digit);
            return true;
        }

        ascii = '\0';
        return false;
    }

    /// <summary>
    /// Keeps only digits and drops everything else, so "4-1 1" becomes "411"; an empty value gives
    /// an empty string.
    /// </summary>
    public static string Only(string value)
    {
        var result = new System.Text.StringBuilder(value.Length);
        foreach (Rune element in value.EnumerateRunes())
        {
            if (TryGetValue(element, out int digit))
                result.Append((char)('0' + digit));
        }
        return result.ToString();
    }
}
