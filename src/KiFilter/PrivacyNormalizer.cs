using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace KiFilter;

/// <summary>
/// Internal Unicode normalization layer shared by secret and PII detection.
/// Decomposes compatibility forms before folding, so "💳 4️⃣1️⃣1️⃣1️⃣ …"- and
/// "Мoney"-style evasions collapse to a canonical Latin/ASCII view. Original
/// string positions are tracked per normalized code unit for redaction.
/// </summary>
public static class PrivacyNormalizer
{
    /// <summary>
    /// Drop or replace lone surrogates and noncharacters before any
    /// <see cref="string.Normalize"/> call. On .NET builds whose ICU tables
    /// are older than the Unicode version used to assign a noncharacter,
    /// <c>Normalize</c> throws <c>ArgumentException: Value is not a valid
    /// Unicode scalar value</c>. Those code points cannot appear in real
    /// text and cannot match any keyword or detector pattern, so replacing
    /// them with U+FFFD (dropped later in the fold pipeline)
    /// preserves detection behavior while making normalization safe on
    /// every supported runtime.
    /// </summary>
    public static string SanitizeUtf16(string text)
    {
        if (string.IsNullOrEmpty(text))
            return text ?? "";
        if (IsUtf16Clean(text))
            return text;

        char[] chars = text.ToCharArray();
        for (int i = 0; i < chars.Length; i++)
        {
            char c = chars[i];
            if (char.IsHighSurrogate(c))
            {
                if (i + 1 < chars.Length && char.IsLowSurrogate(chars[i + 1]))
                {
                    int cp = char.ConvertToUtf32(c, chars[i + 1]);
                    if (IsNonCharacter(cp))
                    {
                        chars[i] = '\uFFFD';
                        chars[i + 1] = '\uFFFD';
                    }
                    i++; // skip low surrogate in the valid-pair case
                    continue;
                }
                chars[i] = '\uFFFD'; // lone high surrogate
                continue;
            }
            if (char.IsLowSurrogate(c) || IsNonCharacter(c))
                chars[i] = '\uFFFD'; // lone low surrogate or non-pair noncharacter
        }
        return new string(chars);
    }

    // Fast path: the vast majority of secret-scan inputs are clean ASCII or
    // already-valid UTF-16 with no noncharacters, so skip the char[] copy and
    // character replacement in the common case.
    private static bool IsUtf16Clean(string text)
    {
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (char.IsHighSurrogate(c))
            {
                if (i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
                {
                    if (IsNonCharacter(char.ConvertToUtf32(c, text[i + 1])))
                        return false;
                    i++;
                    continue;
                }
                return false;
            }
            if (char.IsLowSurrogate(c) || IsNonCharacter(c))
                return false;
        }
        return true;
    }

    private static bool IsNonCharacter(int cp)
    {
        // U+FDD0..U+FDEF, or any code point whose low 16 bits are 0xFFFE/0xFFFF
        // (in every plane).
        if (cp is >= 0xFDD0 and <= 0xFDEF)
            return true;
        int low = cp & 0xFFFF;
        return low is 0xFFFE or 0xFFFF;
    }

    private static string NormalizeSafe(string s, NormalizationForm form)
    {
        s = SanitizeUtf16(s);
        return s.Normalize(form);
    }

    /// <summary>Canonical "fold" used for keyword matching (Latin-1 friendly).</summary>
    public static string Fold(string text) => Prepare(text).Normalized;

    public static View Prepare(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Sanitizing once up front means every index recorded below is an offset into this
        // sanitized copy, which has the same length as the input because each replaced unit stays
        // one char wide.
        text = SanitizeUtf16(text);
        if (text.Length == 0)
            return new View(text, text, [], []);

        // First pass: NFKD decomposition, per decomposed code unit origin index.
        var nkd = new StringBuilder(text.Length + 8);
        var nkdStart = new List<int>(text.Length + 8);
        var nkdEnd = new List<int>(text.Length + 8);
        for (int i = 0; i < text.Length;)
        {
            // A low surrogate here can only be the tail of a pair already consumed, or an orphan
            // the sanitizer would have replaced, so skipping it keeps each rune visited once.
            if (char.IsLowSurrogate(text[i]) || !Rune.TryGetRuneAt(text, i, out var rune))
            {
                i++;
                continue;
            }

            int origStart = i;
            int runeLen = rune.Utf16SequenceLength;
            i += runeLen;

            // Each rune is decomposed on its own so every output unit can be tied back to exactly
            // one source rune; decomposing the whole string at once would lose that link.
            string decomposed = NormalizeSafe(rune.ToString(), NormalizationForm.FormKD);
            if (decomposed.Length == 0)
                continue;
            foreach (char c in decomposed)
            {
                // Every unit of a decomposition inherits the full source range of its rune, so a
                // ligature that expands to two letters maps both letters back to the same original
                // span.
                nkdStart.Add(origStart);
                nkdEnd.Add(origStart + runeLen);
                nkd.Append(c);
            }
        }

        string nkdText = nkd.ToString();

        // Second pass: fold runes to the destination view (joiner-aware).
        var norm = new StringBuilder(nkdText.Length);
        var normStart = new List<int>(nkdText.Length);
        var normEnd = new List<int>(nkdText.Length);
        for (int i = 0; i < nkdText.Length;)
        {
            if (char.IsLowSurrogate(nkdText[i]) || !Rune.TryGetRuneAt(nkdText, i, out var rune))
            {
                i++;
                continue;
            }

            int nkdLen = rune.Utf16SequenceLength;
            // Start is taken from the first unit and end from the last unit of the rune, so a
            // surrogate pair produced by decomposition still reports one contiguous original
            // range.
            int origStart = nkdStart[i];
            int origEnd = nkdEnd[i + nkdLen - 1];

            if (rune.Value == 0xAD)
            {
                if (IsLetterOrDigitRuneBefore(nkdText, i) && IsLetterOrDigitRuneAfter(nkdText, i + nkdLen))
                    AppendMapped(norm, normStart, normEnd, " ", origStart, origEnd);
                i += nkdLen;
                continue;
            }

            // A marker only becomes a word gap when it separates letter from letter, letter from
            // digit, or digit from letter; digit-marker-digit is dropped so a broken number stays
            // one run of digits.
            if (rune.Value is 0xFFFD or 0xFFFE or 0xFFFF)
            {
                bool leftLetter = IsLetterRuneBefore(nkdText, i);
                bool leftDigit = !leftLetter && IsDigitRuneBefore(nkdText, i);
                bool rightLetter = IsLetterRuneAfter(nkdText, i + nkdLen);
                bool rightDigit = !rightLetter && IsDigitRuneAfter(nkdText, i + nkdLen);
                if ((leftLetter && rightLetter)
                    || (leftLetter && rightDigit)
                    || (leftDigit && rightLetter))
                {
                    AppendMapped(norm, normStart, normEnd, " ", origStart, origEnd);
                }
                i += nkdLen;
                continue;
            }

            // This check must come before the drop and digit steps, because a lookalike letter
            // glued to a marker is removed here before it could be folded into a Latin letter.
            if (IsLookalikeJoinerContext(nkdText, i, nkdLen))
            {
                i += nkdLen;
                continue;
            }

            if (IsDroppedRune(rune))
            {
                i += nkdLen;
                continue;
            }

            // Foreign decimal digits become ASCII before the skeleton step, so, for example, an
            // Arabic-Indic five always ends up as '5' and never as a confusable letter.
            if (UnicodeDigits.TryMapAscii(rune, out char folded))
            {
                AppendMapped(norm, normStart, normEnd, folded.ToString(), origStart, origEnd);
                i += nkdLen;
                continue;
            }

            string destination = rune.ToString();
            AppendMapped(norm, normStart, normEnd, destination, origStart, origEnd);
            i += nkdLen;
        }

        // Order matters: the skeleton runs first, then lookalike targets are folded again, and
        // punctuation is folded last so dash and apostrophe variants that the skeleton leaves
        // behind are still unified.
        ApplySkeleton(norm, normStart, normEnd);
        FoldLatinLookalikeTargets(norm, normStart, normEnd);
        FoldPunctuation(norm, normStart, normEnd);
        return new View(text, norm.ToString(), normStart.ToArray(), normEnd.ToArray());
    }

    /// <summary>
    /// Collapse mode: soft hyphens and replacement markers are dropped without
    /// leaving a word gap, and syllable-break spaces between letters next to
    /// such markers are erased.
    /// </summary>
    public static View PrepareCollapsed(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        text = SanitizeUtf16(text);
        if (text.Length == 0)
            return new View(text, text, [], []);

        // The decomposition pass is the same as in Prepare; only the second pass differs.
        var nkd = new StringBuilder(text.Length + 8);
        var nkdStart = new List<int>(text.Length + 8);
        var nkdEnd = new List<int>(text.Length + 8);
        for (int i = 0; i < text.Length;)
        {
            if (char.IsLowSurrogate(text[i]) || !Rune.TryGetRuneAt(text, i, out var rune))
            {
                i++;
                continue;
            }

            int origStart = i;
            int runeLen = rune.Utf16SequenceLength;
            i += runeLen;

            string decomposed = NormalizeSafe(rune.ToString(), NormalizationForm.FormKD);
            if (decomposed.Length == 0)
                continue;
            foreach (char c in decomposed)
            {
                nkdStart.Add(origStart);
                nkdEnd.Add(origStart + runeLen);
                nkd.Append(c);
            }
        }

        string nkdText = nkd.ToString();

        var norm = new StringBuilder(nkdText.Length);
        var normStart = new List<int>(nkdText.Length);
        var normEnd = new List<int>(nkdText.Length);
        for (int i = 0; i < nkdText.Length;)
        {
            if (char.IsLowSurrogate(nkdText[i]) || !Rune.TryGetRuneAt(nkdText, i, out var rune))
            {
                i++;
                continue;
            }

            int nkdLen = rune.Utf16SequenceLength;
            int origStart = nkdStart[i];
            int origEnd = nkdEnd[i + nkdLen - 1];

            if (rune.Value == 0xAD)
            {
                i += nkdLen;
                continue;
            }

            if (rune.Value is 0xFFFD or 0xFFFE or 0xFFFF)
            {
                i += nkdLen;
                continue;
            }

            if (IsLookalikeJoinerContextCollapsed(nkdText, i, nkdLen))
            {
                i += nkdLen;
                continue;
            }

            if (IsDroppedRune(rune))
            {
                i += nkdLen;
                continue;
            }

            if (rune.Value == 0x20 && IsCollapsedSyllableBreakSpace(nkdText, i, nkdLen))
            {
                i += nkdLen;
                continue;
            }

            if (UnicodeDigits.TryMapAscii(rune, out char folded))
            {
                AppendMapped(norm, normStart, normEnd, folded.ToString(), origStart, origEnd);
                i += nkdLen;
                continue;
            }

            AppendMapped(norm, normStart, normEnd, rune.ToString(), origStart, origEnd);
            i += nkdLen;
        }

        ApplySkeleton(norm, normStart, normEnd);
        FoldLatinLookalikeTargets(norm, normStart, normEnd);
        FoldPunctuation(norm, normStart, normEnd);
        return new View(text, norm.ToString(), normStart.ToArray(), normEnd.ToArray());
    }

    /// <summary>
    /// Digits and Latin letters are never confusable-mapped: Basic Latin through
    /// Latin Extended-B, Latin Extended Additional and Latin Extended-C/D/E keep
    /// their identity so ordinary Latin text is not rewritten by the skeleton step.
    /// </summary>
    private static bool IsProtectedFromSkeleton(Rune rune)
    {
        int cp = rune.Value;
        // Foreign decimal digits are protected too, so the confusable table can never turn a digit
        // into a letter.
        if ((cp is >= '0' and <= '9') || Rune.GetUnicodeCategory(rune) == UnicodeCategory.DecimalDigitNumber)
            return true; // never let a digit become Latin via the skeleton step

        // Basic Latin through Latin Extended-B.
        if (cp <= 0x024F)
            return true;

        // Latin Extended Additional.
        if (cp is >= 0x1E00 and <= 0x1EFF)
            return true;

        // Latin Extended-C.
        if (cp is >= 0x2C60 and <= 0x2C7F)
            return true;

        // Latin Extended-D.
        if (cp is >= 0xA720 and <= 0xA7FF)
            return true;

        // Latin Extended-E.
        if (cp is >= 0xAB30 and <= 0xAB6F)
            return true;

        return false;
    }

    private static void ApplySkeleton(StringBuilder norm, List<int> starts, List<int> ends)
    {
        // A single TR39 skeleton pass can produce output that maps further.
        // Repeat until the normalized view stabilizes.
        const int maxPasses = 8;
        // The loop is capped at eight passes so a chain of mappings that never settles still ends.
        for (int pass = 0; pass < maxPasses; pass++)
        {
            string prev = norm.ToString();
            var next = new StringBuilder(prev.Length);
            var nextStarts = new List<int>(prev.Length);
            var nextEnds = new List<int>(prev.Length);
            bool changed = false;

            for (int i = 0; i < prev.Length;)
            {
                // Index lists always stay parallel to the builder, one entry per code unit, so
                // indexing by i is valid here and in every later pass.
                if (char.IsLowSurrogate(prev[i]) || !Rune.TryGetRuneAt(prev, i, out var rune))
                {
                    i++;
                    continue;
                }

                int runeLen = rune.Utf16SequenceLength;
                int origS = starts[i];
                int origE = ends[i + runeLen - 1];

                // Skip TR39 for protected identities; lookalike targets are still folded.
                string replacement;
                if (IsProtectedFromSkeleton(rune))
                    replacement = rune.ToString();
                else if (Tr39Confusables.TryMap(rune.Value, out string? mapped))
                {
                    // Confusable targets may carry marks or styled digits, so they are decomposed
                    // and stripped to keep output in the same plain form as the first pass.
                    replacement = StripMarksAndDigits(NormalizeSafe(mapped, NormalizationForm.FormKD));
                    if (replacement != rune.ToString())
                        changed = true;
                }
                else
                    replacement = rune.ToString();

                string adjusted = MapLookalikeTargetString(replacement);
                if (adjusted != replacement)
                    changed = true;
                replacement = adjusted;

                // An empty result drops the rune along with its position entries; the pass counts
                // as changed so the loop runs again.
                if (replacement.Length == 0)
                {
                    changed = true;
                }
                else
                {
                    AppendMapped(next, nextStarts, nextEnds, replacement, origS, origE);
                }

                i += runeLen;
            }

            // The rebuilt text and index lists replace the caller's objects in place, because
            // Prepare keeps using the same builder and lists.
            norm.Clear();
            norm.Append(next);
            starts.Clear();
            starts.AddRange(nextStarts);
            ends.Clear();
            ends.AddRange(nextEnds);

            if (!changed)
                break;
        }
    }

    /// <summary>
    /// Final pass: every rune is run through the lookalike-target folding once more
    /// so compatibility forms left behind by the skeleton step end up as plain text.
    /// </summary>
    private static void FoldLatinLookalikeTargets(StringBuilder norm, List<int> starts, List<int> ends)
    {
        string prev = norm.ToString();
        var next = new StringBuilder(prev.Length);
        var nextStarts = new List<int>(prev.Length);
        var nextEnds = new List<int>(prev.Length);
        for (int i = 0; i < prev.Length;)
        {
            if (char.IsLowSurrogate(prev[i]) || !Rune.TryGetRuneAt(prev, i, out var rune))
            {
                i++;
                continue;
            }

            int runeLen = rune.Utf16SequenceLength;
            int origS = starts[i];
            int origE = ends[i + runeLen - 1];
            string replacement = MapLookalikeTargetString(rune.ToString());
            if (replacement.Length > 0)
                AppendMapped(next, nextStarts, nextEnds, replacement, origS, origE);
            i += runeLen;
        }

        norm.Clear();
        norm.Append(next);
        starts.Clear();
        starts.AddRange(nextStarts);
        ends.Clear();
        ends.AddRange(nextEnds);
    }

    internal static string MapLookalikeTargetString(string dest)
    {
        if (string.IsNullOrEmpty(dest))
            return dest;

        string current = dest;
        // A mapped target can itself map further; iterate (at most four passes)
        // until the string is stable.
        for (int pass = 0; pass < 4; pass++)
        {
            var next = new StringBuilder(current.Length);
            bool changed = false;
            foreach (Rune element in current.EnumerateRunes())
            {
                string mapped = MapLookalikeTarget(element);
                if (mapped != element.ToString())
                    changed = true;
                next.Append(mapped);
            }
            current = next.ToString();
            if (!changed)
                break;
        }

        return current;
    }

    private static string MapLookalikeTarget(Rune rune)
    {
        int cp = rune.Value;
        // Cherokee small letters: upper-case to the Cherokee capital, then take
        // its TR39 skeleton.
        if (cp is >= 0xAB70 and <= 0xABBF)
        {
            // Capitals are taken invariantly so the result does not depend on the thread culture.
            string upper = rune.ToString().ToUpperInvariant();
            if (upper.Length > 0
                && Rune.TryGetRuneAt(upper, 0, out var first)
                && Tr39Confusables.TryMap(first.Value, out string? skeleton))
            {
                return StripMarksAndDigits(NormalizeSafe(skeleton, NormalizationForm.FormKD));
            }

            return upper;
        }

        // Fullwidth, mathematical, enclosed and other compatibility forms fold
        // through NFKC.
        string nfkc = NormalizeSafe(rune.ToString(), NormalizationForm.FormKC);
        if (nfkc != rune.ToString())
            return nfkc;

        if (TryMapSmallCapital(cp, out var latin))
            return latin;

        return rune.ToString();
    }

    /// <summary>
    /// Maps small-capital phonetic letters to their ASCII capital.
    /// NFKC leaves these intact.
    /// </summary>
    private static bool TryMapSmallCapital(int cp, out string latin)
    {
        // An empty string means the code point is not listed, and the false result follows from
        // its length.
        latin = cp switch
        {
            0x1D00 => "A", // ᴀ
            0x1D01 => "AE", // ᴁ
            0x1D03 => "B", // ᴃ
            0x1D04 => "C", // ᴄ
            0x1D05 => "D", // ᴅ
            0x1D06 => "D", // ᴆ
            0x1D07 => "E", // ᴇ
            0x1D0A => "J", // ᴊ
            0x1D0B => "K", // ᴋ
            0x1D0C => "L", // ᴌ
            0x1D0D => "M", // ᴍ
            0x1D0E => "N", // ᴎ
            0x1D0F => "O", // ᴏ
            0x1D18 => "P", // ᴘ
            0x1D19 => "R", // ᴙ
            0x1D1A => "R", // ᴚ
            0x1D1B => "T", // ᴛ
            0x1D1C => "U", // ᴜ
            0x1D20 => "V", // ᴠ
            0x1D21 => "W", // ᴡ
            0x1D22 => "Z", // ᴢ
            0x262 => "G", // ɢ
            0x274 => "N", // ɴ
            0x280 => "R", // ʀ
            0x299 => "B", // ʙ
            0x29C => "H", // ʜ
            0x29F => "L", // ʟ
            _ => "",
        };
        return latin.Length > 0;
    }

    private static void FoldPunctuation(StringBuilder norm, List<int> starts, List<int> ends)
    {
        string prev = norm.ToString();
        var next = new StringBuilder(prev.Length);
        var nextStarts = new List<int>(prev.Length);
        var nextEnds = new List<int>(prev.Length);
        for (int i = 0; i < prev.Length;)
        {
            if (char.IsLowSurrogate(prev[i]) || !Rune.TryGetRuneAt(prev, i, out var rune))
            {
                i++;
                continue;
            }

            int runeLen = rune.Utf16SequenceLength;
            int origS = starts[i];
            int origE = ends[i + runeLen - 1];
            // Each mapped punctuation rune is one char, so the output length changes only where a
            // source rune was a surrogate pair.
            string value = TryMapPunctuation(rune, out char mapped)
                ? mapped.ToString()
                : rune.ToString();
            AppendMapped(next, nextStarts, nextEnds, value, origS, origE);
            i += runeLen;
        }

        norm.Clear();
        norm.Append(next);
        starts.Clear();
        starts.AddRange(nextStarts);
        ends.Clear();
        ends.AddRange(nextEnds);
    }

    private static string StripMarksAndDigits(string text)
    {
        if (text.Length == 0)
            return text;
        var sb = new StringBuilder(text.Length);
        foreach (Rune r in text.EnumerateRunes())
        {
            // Marks dropped here follow the same rule as the main fold, so a skeleton target
            // compares equal to text folded directly.
            if (IsDroppedRune(r))
                continue; // strip combining marks, joiners, variation selectors
            if (UnicodeDigits.TryMapAscii(r, out char d))
                sb.Append(d);
            else
                sb.Append(r.ToString());
        }

        return sb.ToString();
    }

    private static void AppendMapped(StringBuilder norm, List<int> starts, List<int> ends, string value, int origS, int origE)
    {
        string v = value;
        // Every appended code unit gets the same origin range, which keeps starts, ends and the
        // builder the same length.
        for (int l = 0; l < v.Length; l++)
        {
            char c = v[l];
            starts.Add(origS);
            ends.Add(origE);
            norm.Append(c);
        }
    }

    /// <summary>
    /// Only format characters count here; that is a narrower set than IsDroppedRune.
    /// </summary>
    public static bool IsStrippedRune(Rune rune) => Rune.GetUnicodeCategory(rune) == UnicodeCategory.Format;

    /// <summary>
    /// Runes that vanish from the normalized view: replacement markers, the
    /// combining grapheme joiner, variation selectors, and every non-spacing,
    /// enclosing or format character.
    /// </summary>
    public static bool IsDroppedRune(Rune rune)
    {
        int cp = rune.Value;
        if (cp is 0xFFFD or 0xFFFE or 0xFFFF)
            return true;
        if (cp == 0x034F)
            return true; // COMBINING GRAPHEME JOINER

        if (cp is >= 0xFE00 and <= 0xFE0F)
            return true; // VS1-16
        if (cp is >= 0xE0100 and <= 0xE01EF)
            return true; // VS17-256
        UnicodeCategory cat = Rune.GetUnicodeCategory(rune);
        return cat is UnicodeCategory.NonSpacingMark or UnicodeCategory.EnclosingMark || cat == UnicodeCategory.Format;
    }

    private static bool IsLetterRune(Rune rune)
        => Rune.GetUnicodeCategory(rune) is UnicodeCategory.UppercaseLetter
            or UnicodeCategory.LowercaseLetter
            or UnicodeCategory.TitlecaseLetter
            or UnicodeCategory.ModifierLetter
            or UnicodeCategory.OtherLetter;

    private static bool IsDigitRune(Rune rune)
        => Rune.GetUnicodeCategory(rune) == UnicodeCategory.DecimalDigitNumber;

    /// <summary>Same droppable set the fold uses, minus the soft hyphen.</summary>
    private static bool IsSkipForLetterNeighbor(Rune rune)
        => rune.Value != 0xAD && IsDroppedRune(rune);

    private static bool IsLetterRuneBefore(string text, int index)
    {
        int cursor = index;
        while (cursor > 0)
        {
            int low = cursor - 1;
            // Stepping back over a whole surrogate pair makes the rune read at low the character
            // that ends right before the cursor.
            if (char.IsLowSurrogate(text[low]) && low > 0 && char.IsHighSurrogate(text[low - 1]))
                low--;
            if (!Rune.TryGetRuneAt(text, low, out var rune))
                return false;
            if (IsSkipForLetterNeighbor(rune))
            {
                cursor = low;
                continue;
            }

            return IsLetterRune(rune);
        }

        return false;
    }

    private static bool IsLetterRuneAfter(string text, int index)
    {
        int cursor = index;
        while (cursor < text.Length)
        {
            if (!Rune.TryGetRuneAt(text, cursor, out var rune))
                return false;
            if (IsSkipForLetterNeighbor(rune))
            {
                cursor += rune.Utf16SequenceLength;
                continue;
            }

            return IsLetterRune(rune);
        }

        return false;
    }

    private static bool IsDigitRuneBefore(string text, int index)
    {
        int cursor = index;
        while (cursor > 0)
        {
            int low = cursor - 1;
            if (char.IsLowSurrogate(text[low]) && low > 0 && char.IsHighSurrogate(text[low - 1]))
                low--;
            if (!Rune.TryGetRuneAt(text, low, out var rune))
                return false;
            if (IsSkipForLetterNeighbor(rune))
            {
                cursor = low;
                continue;
            }

            return IsDigitRune(rune);
        }

        return false;
    }

    private static bool IsDigitRuneAfter(string text, int index)
    {
        int cursor = index;
        while (cursor < text.Length)
        {
            if (!Rune.TryGetRuneAt(text, cursor, out var rune))
                return false;
            if (IsSkipForLetterNeighbor(rune))
            {
                cursor += rune.Utf16SequenceLength;
                continue;
            }

            return IsDigitRune(rune);
        }

        return false;
    }

    private static bool IsLetterOrDigitRuneBefore(string text, int index)
        => IsLetterRuneBefore(text, index) || IsDigitRuneBefore(text, index);

    private static bool IsLetterOrDigitRuneAfter(string text, int index)
        => IsLetterRuneAfter(text, index) || IsDigitRuneAfter(text, index);

    private static bool IsLookalikeJoinerContext(string text, int index, int len)
    {
        if (!Rune.TryGetRuneAt(text, index, out var rune))
            return false;

        // Droppable chars (marks, variation selectors) are handled by IsDroppedRune.
        if (IsDroppedRune(rune))
            return false;
        if (UnicodeDigits.TryMapAscii(rune, out _))
            return false;

        // Only lookalike runes directly next to a replacement marker are dropped.
        if (!IsLookalikeByFold(rune))
            return false;

        // Only the rune directly next to the lookalike is checked, so an intervening soft hyphen
        // hides the marker; the collapsed variant skips soft hyphens.
        if (index > 0)
        {
            int low = index - 1;
            if (char.IsLowSurrogate(text[low]) && low > 0 && char.IsHighSurrogate(text[low - 1]))
                low--;
            if (Rune.TryGetRuneAt(text, low, out var left)
                && (left.Value == 0xFFFD || left.Value == 0xFFFE || left.Value == 0xFFFF))
                return true;
        }

        int after = index + len;
        if (after < text.Length && Rune.TryGetRuneAt(text, after, out var right)
            && (right.Value == 0xFFFD || right.Value == 0xFFFE || right.Value == 0xFFFF))
            return true;

        return false;
    }

    /// <summary>
    /// Detects a space inserted to break up a word: a replacement marker must sit
    /// somewhere in the skipped run on either side, and the nearest remaining runes
    /// on both sides must be letters. Soft hyphens, dropped runes and lookalikes
    /// bound to a marker are skipped while searching for those letters.
    /// </summary>
    private static bool IsCollapsedSyllableBreakSpace(string text, int index, int len)
    {
        bool leftLookalike = false;
        bool leftLetter = false;
        int cursor = index;
        while (cursor > 0)
        {
            int low = cursor - 1;
            if (char.IsLowSurrogate(text[low]) && low > 0 && char.IsHighSurrogate(text[low - 1]))
                low--;
            if (!Rune.TryGetRuneAt(text, low, out var rune))
                return false;

            int cp = rune.Value;
            if (cp == 0xFFFD || cp == 0xFFFE || cp == 0xFFFF)
            {
                leftLookalike = true;
                cursor = low;
                continue;
            }
            if (rune.Value == 0xAD || IsDroppedRune(rune) || IsLookalikeJoinerContextCollapsed(text, low, rune.Utf16SequenceLength))
            {
                cursor = low;
                continue;
            }

            leftLetter = IsLetterRune(rune);
            break;
        }

        bool rightLetter = false;
        cursor = index + len;
        while (cursor < text.Length)
        {
            if (!Rune.TryGetRuneAt(text, cursor, out var rune))
                return false;

            int cp = rune.Value;
            if (cp == 0xFFFD || cp == 0xFFFE || cp == 0xFFFF)
            {
                // A marker on the right side also sets this flag, so despite its name the flag
                // means a marker was seen on either side.
                leftLookalike = true;
                cursor += rune.Utf16SequenceLength;
                continue;
            }
            if (rune.Value == 0xAD || IsDroppedRune(rune) || IsLookalikeJoinerContextCollapsed(text, cursor, rune.Utf16SequenceLength))
            {
                cursor += rune.Utf16SequenceLength;
                continue;
            }

            rightLetter = IsLetterRune(rune);
            break;
        }

        // Both sides must be letters, so a space between digits is kept even when a marker is
        // nearby.
        return leftLookalike && leftLetter && rightLetter;
    }

    private static bool IsLookalikeJoinerContextCollapsed(string text, int index, int len)
    {
        if (!Rune.TryGetRuneAt(text, index, out var rune))
            return false;

        // Like IsLookalikeJoinerContext, but soft hyphens between the lookalike
        // rune and the replacement marker are skipped.
        if (IsDroppedRune(rune))
            return false;
        if (UnicodeDigits.TryMapAscii(rune, out _))
            return false;
        if (!IsLookalikeByFold(rune))
            return false;

        int after = index + len;
        while (after < text.Length)
        {
            if (!Rune.TryGetRuneAt(text, after, out var rune2))
                return false;
            int cp2 = rune2.Value;
            if (cp2 == 0xFFFD || cp2 == 0xFFFE || cp2 == 0xFFFF)
                return true;
            if (rune2.Value != 0xAD)
                break;
            after += rune2.Utf16SequenceLength;
        }

        int cursor = index;
        while (cursor > 0)
        {
            int low = cursor - 1;
            if (char.IsLowSurrogate(text[low]) && low > 0 && char.IsHighSurrogate(text[low - 1]))
                low--;
            if (!Rune.TryGetRuneAt(text, low, out var rune2))
                return false;
            int cp2 = rune2.Value;
            if (cp2 == 0xFFFD || cp2 == 0xFFFE || cp2 == 0xFFFF)
                return true;
            if (rune2.Value != 0xAD)
                break;
            cursor = low;
        }

        return false;
    }

    private static bool IsLookalikeByFold(Rune rune)
    {
        int cp = rune.Value;

        // Cherokee small letters and phonetic small capitals are confusable but
        // never NFKC-folded, so treat them as lookalikes explicitly.
        if (cp is >= 0xAB70 and <= 0xABBF
            || cp is >= 0x1D00 and <= 0x1D22)
            return true;

        if (!IsProtectedFromSkeleton(rune) && Tr39Confusables.TryMap(rune.Value, out string? mapped))
        {
            string stripped = StripMarksAndDigits(NormalizeSafe(mapped, NormalizationForm.FormKD));
            // A confusable counts as a lookalike only if it folds to something non-empty that
            // differs from itself.
            if (stripped.Length > 0 && stripped != rune.ToString())
                return true;
        }

        return false;
    }

    private static bool IsDroppedAt(string text, int index, int direction, out int len)
    {
        len = 0;
        if (direction < 0)
        {
            if (index <= 0)
                return false;
            int low = index - 1;
            if (char.IsLowSurrogate(text[low]) && low > 0 && char.IsHighSurrogate(text[low - 1]))
                low--;
            if (!Rune.TryGetRuneAt(text, low, out var rune))
                return false;
            if (!IsDroppedRune(rune))
                return false;
            len = rune.Utf16SequenceLength;
            return true;
        }

        // In the forward direction index is the first unit of the rune being tested, while in the
        // backward direction it is one past the rune.
        if (index < 0 || index >= text.Length)
            return false;
        if (!Rune.TryGetRuneAt(text, index, out var rune2))
            return false;
        if (!IsDroppedRune(rune2))
            return false;
        len = rune2.Utf16SequenceLength;
        return true;
    }

    private static bool TryMapPunctuation(Rune r, out char mapped)
    {
        mapped = '\0';
        switch (r.Value)
        {
            // Apostrophe lookalikes: MODIFIER LETTER TURNED COMMA, MODIFIER LETTER APOSTROPHE,
            // LEFT/RIGHT SINGLE QUOTATION MARK, SINGLE HIGH-REVERSED-9 QUOTATION MARK, PRIME, FULLWIDTH APOSTROPHE.
            case 0x02BB:
            case 0x02BC:
            case 0x2019:
            case 0x2018:
            case 0x201B:
            case 0x2032:
            case 0xFF07:
                mapped = '\'';
                return true;
            // Dash lookalikes: HYPHEN, NON-BREAKING HYPHEN, FIGURE/EN/EM DASH, HORIZONTAL BAR, MINUS SIGN, FULLWIDTH HYPHEN-MINUS.
            case 0x2010:
            case 0x2011:
            case 0x2012:
            case 0x2013:
            case 0x2014:
            case 0x2015:
            case 0x2212:
            case 0xFF0D:
                mapped = '-';
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Downstream detection view: <see cref="Normalized"/> plus a per-normalized-code-unit origin
    /// map into <see cref="Original"/> so redaction can emit original-source spans.
    /// </summary>
    public readonly struct View
    {
        public View(string original, string normalized, int[] origStart, int[] origEnd)
        {
            Original = original;
            Normalized = normalized;
            OrigStart = origStart;
            OrigEnd = origEnd;
        }

        public string Original { get; }
        public string Normalized { get; }
        internal int[] OrigStart { get; }
        internal int[] OrigEnd { get; }

        /// <summary>
        /// Maps a span in <see cref="Normalized"/> (start, length in UTF-16 units) to [start, length)
        /// in <see cref="Original"/>, expanding to enclosing combining-mark / joiner / variation-selector
        /// clusters so redaction removes stacked evasion bytes such as "calĺ̶̏̐l me".
        /// </summary>
        public (int Start, int Length) MapSpan(int normStart, int normLength)
        {
            // An empty original maps every span to (0, 0).
            if (string.IsNullOrEmpty(Original))
                return (0, 0);
            // If every character was dropped, the whole original is returned, so a redaction
            // covers everything.
            if (string.IsNullOrEmpty(Normalized) || OrigStart.Length == 0)
                return (0, Original.Length);

            if (normLength <= 0)
            {
                // For an empty span the start is clamped, and a position at or past the end maps
                // to the end of the original.
                int pos = Math.Clamp(normStart, 0, OrigStart.Length);
                return (pos < OrigStart.Length ? OrigStart[pos] : Original.Length, 0);
            }

            int s = normStart < 0 ? 0 : normStart;
            if (s >= OrigStart.Length)
                return (Original.Length, 0);

            // The inclusive end is clamped to the last unit, so an overlong length covers the rest
            // of the text.
            int e = Math.Min(s + normLength, OrigEnd.Length) - 1;
            if (e < s)
                e = s;

            int start = OrigStart[s];
            int end = OrigEnd[e];

            // The span is widened over neighbouring dropped runes such as marks and joiners, so
            // stacked marks around a match are redacted with it.
            while (start > 0 && IsDroppedAt(Original, start, -1, out var prevLen))
                start -= prevLen;
            while (end < Original.Length && IsDroppedAt(Original, end, 0, out var nextLen))
                end += nextLen;

            return (start, Math.Max(0, end - start));
        }
    }
}
