using System;
using System.Collections.Generic;
using System.IO;

namespace LorsaNex.Extraction;

internal sealed class PlainTextExtractor : ITextExtractor
{
    /// <summary>
    /// Matched without the leading dot and ignoring case.
    /// </summary>
    private static readonly HashSet<string> SupportedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        "txt", "md", "csv"
    };

    private readonly int _maxCharacters;
    private readonly int _maxBytes;

    /// <summary>
    /// maxBytes bounds what is read from disk; maxCharacters bounds the decoded text.
    /// </summary>
    internal PlainTextExtractor(int maxCharacters = 1_000_000, int maxBytes = 4 * 1024 * 1024)
    {
        _maxCharacters = maxCharacters;
        _maxBytes = maxBytes;
    }

    public bool CanExtract(string path) =>
        Path.GetExtension(path) is { Length: > 1 } extension && SupportedExtensions.Contains(extension[1..]);

    public TextExtraction ExtractText(string path)
    {
        var bytes = ReadPrefix(path, _maxBytes);
        // A file that cannot be opened is retried later; a file with no readable bytes is settled.
        if (bytes is null)
        {
            return TextExtraction.Unreadable;
        }
        if (bytes.Length == 0)
        {
            return TextExtraction.NoText;
        }

        // Only the prefix is decoded; a character cut at the byte limit is dropped by the decoder.
        // Bytes that will not decode are settled as no text, not retried.
        var decoded = PlainTextDecoder.Decode(bytes);
        if (decoded is null)
        {
            return TextExtraction.NoText;
        }

        if (PlainTextNormalizer.Finish(decoded, _maxCharacters) is { } normalized)
        {
            return TextExtraction.FromText(normalized);
        }

        return TextExtraction.NoText;
    }

    /// <summary>
    /// Reads at most <paramref name="maxBytes"/> from the start of <paramref name="path"/> -- never the whole file. Null
    /// when the file cannot be opened at all.
    /// </summary>
    internal static byte[]? ReadPrefix(string path, int maxBytes)
    {
        try
        {
            using var file = new FileStream(path, new FileStreamOptions
            {
                Mode = FileMode.Open,
                Access = FileAccess.Read,
                Share = FileShare.Read | FileShare.Write | FileShare.Delete,
                Options = FileOptions.SequentialScan
            });
            var length = file.Length;
            if (length <= 0)
            {
                // An empty array means "opened but empty", which the caller settles as no text,
                // unlike null.
                return Array.Empty<byte>();
            }
            // The result fits an int because maxBytes is an int. Example: a 10 MiB file with the 4
            // MiB default reads 4,194,304 bytes.
            var count = (int)Math.Min(length, maxBytes);
            var bytes = new byte[count];
            // Other processes may shrink the file meanwhile, so a short read keeps only the bytes
            // actually read.
            var read = file.ReadAtLeast(bytes, count, throwOnEndOfStream: false);
            if (read == 0)
            {
                return Array.Empty<byte>();
            }
            return read == count ? bytes : bytes.AsSpan(0, read).ToArray();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return null;
        }
    }
}

/// <summary>Normalizes decoded plain text.</summary>
internal static class PlainTextNormalizer
{
    /// <summary>
    /// Unifies line endings, caps the length without splitting a surrogate pair and trims surrounding space. Null when
    /// nothing remains.
    /// </summary>
    internal static string? Finish(string text, int maxCharacters)
    {
        var normalized = text;
        if (normalized.Contains('\r'))
        {
            // CRLF is replaced first; otherwise "a\r\nb" would become "a\n\nb" instead of "a\nb".
            normalized = normalized.Replace("\r\n", "\n", StringComparison.Ordinal).Replace("\r", "\n", StringComparison.Ordinal);
        }
        if (normalized.Length > maxCharacters)
        {
            var length = maxCharacters;
            // A high surrogate at the cut is dropped so no half pair remains.
            if (char.IsHighSurrogate(normalized[length - 1]))
            {
                length--;
            }
            normalized = normalized[..length];
        }
        // Trimming runs after the cap, so the result may be shorter than maxCharacters.
        normalized = normalized.Trim();
        return normalized.Length == 0 ? null : normalized;
    }
}
