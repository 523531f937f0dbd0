/*
 * Decodes a raw archive entry name several ways and keeps the candidate with the highest character
 * score. Each decoder returns null when its result holds a replacement character, so only clean
 * decodings compete. If none survives, the result is an empty string.
 */
using SharpCompress.Common;

namespace ALNEVEX;

public static class EntryNameDecoder {
    /// <summary>
    /// Throws on malformed byte sequences instead of substituting them, which lets DecodeStrictUtf8
    /// reject invalid input.
    /// </summary>
    private static readonly System.Text.UTF8Encoding StrictUtf8 = new(false, throwOnInvalidBytes: true);

    public static string Decode(byte[] data, int offset, int length, EncodingType encodingType) {
        if (length <= 0) return string.Empty;
        // The bytes are copied only when the slice is not the whole array.
        byte[] slice = length == data.Length && offset == 0
            ? data
            : data.AsSpan(offset, length).ToArray();

        if (encodingType == EncodingType.UTF8)
            return PickBest(DecodeStrictUtf8(slice), DecodeLenientUtf8(slice));

        // Order matters on ties: PickBest keeps the first of equal scores, so strict UTF-8 beats
        // code page 932 when both score the same.
        string? strict = DecodeStrictUtf8(slice);
        string? cp932 = DecodeCp932(slice);
        string? lenient = DecodeLenientUtf8(slice);
        return PickBest(strict, cp932, lenient);
    }

    private static string PickBest(params string?[] candidates) {
        string? best = null;
        var bestScore = int.MinValue;
        foreach (var candidate in candidates) {
            if (string.IsNullOrEmpty(candidate)) continue;
            var score = Score(candidate);
            if (score > bestScore) {
                bestScore = score;
                best = candidate;
            }
        }

        return best ?? string.Empty;
    }

    private static int Score(string text) {
        var score = 0;
        foreach (var c in text) {
            // Worked example: "日本.zip" scores 4+4 for the kanji, 1 for '.', and 3 for the letters,
            // giving 12. Each replacement character costs 100 and each control character other
            // than tab costs 50.
            if (c == '\uFFFD') score -= 100;
            else if (char.IsControl(c) && c != '\t') score -= 50;
            else if (c is >= '\u3040' and <= '\u9FFF') score += 4; // CJK kanji/kana
            else if (c is >= '\uFF61' and <= '\uFF9F') score += 3; // half-width kana
            else if (char.IsLetterOrDigit(c) || c is ' ' or '-' or '_' or '.' or '(' or ')') score += 1;
            else if (c == '/' || c == '\\') score += 1;
            else if (c > 127) score += 2;
        }

        return score;
    }

    private static string? DecodeStrictUtf8(byte[] bytes) {
        try {
            var value = StrictUtf8.GetString(bytes);
            return ContainsReplacementChar(value) ? null : value;
        } catch (System.Text.DecoderFallbackException) {
            return null;
        }
    }

    private static string? DecodeLenientUtf8(byte[] bytes) {
        try {
            var value = System.Text.Encoding.UTF8.GetString(bytes);
            return ContainsReplacementChar(value) ? null : value;
        } catch {
            return null;
        }
    }

    private static string? DecodeCp932(byte[] bytes) {
        try {
            var value = ArchivePathEncoding.JapaneseWindows.GetString(bytes);
            return ContainsReplacementChar(value) ? null : value;
        } catch {
            return null;
        }
    }

    private static bool ContainsReplacementChar(string text) => text.IndexOf('\uFFFD') >= 0;
}
