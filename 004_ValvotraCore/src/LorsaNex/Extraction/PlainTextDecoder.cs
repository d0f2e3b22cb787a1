using System;
using System.Text;

namespace LorsaNex.Extraction;

/// <summary>
/// Decodes a stored plain-text body without ever throwing. Only unambiguous signals are identified -- an explicit UTF-8,
/// UTF-16 or UTF-32 byte-order mark, or bytes that already form valid UTF-8. Otherwise the body is read as Windows-1252;
/// a byte that has no character there makes the body undecodable.
/// </summary>
internal static class PlainTextDecoder
{
    /// <summary>
    /// U+FFFF is a noncharacter, so it cannot clash with a real entry in the table.
    /// </summary>
    private const char Unassigned = '\uFFFF';
    /// <summary>
    /// Throwing on invalid bytes turns bad input into a DecoderFallbackException, which is mapped
    /// to null rather than to U+FFFD replacements.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
    private static readonly UnicodeEncoding Utf16LittleEndian = new(bigEndian: false, byteOrderMark: false, throwOnInvalidBytes: true);
    private static readonly UnicodeEncoding Utf16BigEndian = new(bigEndian: true, byteOrderMark: false, throwOnInvalidBytes: true);
    private static readonly UTF32Encoding Utf32LittleEndian = new(bigEndian: false, byteOrderMark: false, throwOnInvalidCharacters: true);
    private static readonly UTF32Encoding Utf32BigEndian = new(bigEndian: true, byteOrderMark: false, throwOnInvalidCharacters: true);
    private static readonly byte[] Utf32LittleEndianBom = { 0xFF, 0xFE, 0x00, 0x00 };
    private static readonly byte[] Utf32BigEndianBom = { 0x00, 0x00, 0xFE, 0xFF };
    private static readonly byte[] Utf8Bom = { 0xEF, 0xBB, 0xBF };
    private static readonly byte[] Utf16LittleEndianBom = { 0xFF, 0xFE };
    private static readonly byte[] Utf16BigEndianBom = { 0xFE, 0xFF };

    /// <summary>
    /// The characters of the bytes 0x80 to 0x9F in Windows-1252; the slots that code page leaves undefined are
    /// <see cref="Unassigned"/>.
    /// </summary>
    private static readonly char[] Windows1252HighRange =
    {
        '€', Unassigned, '‚', 'ƒ', '„', '…', '†', '‡', 'ˆ', '‰', 'Š', '‹', 'Œ', Unassigned, 'Ž', Unassigned,
        Unassigned, '‘', '’', '“', '”', '•', '–', '—', '˜', '™', 'š', '›', 'œ', Unassigned, 'ž', 'Ÿ'
    };

    /// <summary>
    /// Decodes the stored body. Null when the body is empty or its bytes will not decode.
    /// </summary>
    internal static string? Decode(ReadOnlySpan<byte> data)
    {
        if (data.IsEmpty)
        {
            return null;
        }
        if (TryReadByteOrderMark(data, out var mark))
        {
            // The mark itself is dropped so it never reaches the text.
            var body = data[mark.Length..];
            if (body.IsEmpty)
            {
                return null;
            }
            // A cut-off UTF-8 tail is removed before strict decoding; fixed-width bodies drop
            // partial units instead.
            return mark.UnitSize == 1
                ? DecodeStrictUtf8(DropIncompleteUtf8Suffix(body))
                : DecodeFixedWidth(body, mark.Encoding, mark.UnitSize);
        }
        // Without a mark, a NUL byte means this is not an 8-bit body.
        if (data.IndexOf((byte)0) >= 0)
        {
            return null;
        }
        // Valid UTF-8 wins over Windows-1252; pure ASCII decodes the same either way.
        var utf8 = DecodeStrictUtf8(DropIncompleteUtf8Suffix(data));
        if (utf8 is not null)
        {
            return utf8;
        }
        return DecodeWindows1252(data);
    }

    private static bool TryReadByteOrderMark(ReadOnlySpan<byte> data, out ByteOrderMark mark)
    {
        // The 32-bit mark is checked first: a UTF-32LE mark's leading FF FE must not be read as a UTF-16 one.
        if (data.StartsWith(Utf32LittleEndianBom))
        {
            mark = new ByteOrderMark(Utf32LittleEndian, Utf32LittleEndianBom.Length, 4);
            return true;
        }
        if (data.StartsWith(Utf32BigEndianBom))
        {
            mark = new ByteOrderMark(Utf32BigEndian, Utf32BigEndianBom.Length, 4);
            return true;
        }
        if (data.StartsWith(Utf8Bom))
        {
            mark = new ByteOrderMark(StrictUtf8, Utf8Bom.Length, 1);
            return true;
        }
        if (data.StartsWith(Utf16LittleEndianBom))
        {
            mark = new ByteOrderMark(Utf16LittleEndian, Utf16LittleEndianBom.Length, 2);
            return true;
        }
        if (data.StartsWith(Utf16BigEndianBom))
        {
            mark = new ByteOrderMark(Utf16BigEndian, Utf16BigEndianBom.Length, 2);
            return true;
        }
        mark = default;
        return false;
    }

    private static string? DecodeStrictUtf8(ReadOnlySpan<byte> data)
    {
        if (data.IsEmpty)
        {
            return string.Empty;
        }
        try
        {
            return StrictUtf8.GetString(data);
        }
        catch (DecoderFallbackException)
        {
            return null;
        }
    }

    /// <summary>
    /// Decodes the whole units of a fixed-width body, retrying once without the last unit when they do not decode.
    /// </summary>
    private static string? DecodeFixedWidth(ReadOnlySpan<byte> body, System.Text.Encoding encoding, int unitSize)
    {
        // Example: a 7-byte UTF-16 body first decodes 6 bytes. If that fails, 4 bytes are tried,
        // so a last unit broken by a byte limit is tolerated.
        var whole = body.Length - body.Length % unitSize;
        for (var unbalanced = 0; unbalanced <= 1; unbalanced++)
        {
            var length = whole - unbalanced * unitSize;
            if (length <= 0)
            {
                break;
            }
            try
            {
                return encoding.GetString(body[..length]);
            }
            catch (DecoderFallbackException) { }
        }
        return null;
    }

    /// <summary>
    /// Drops a multi-byte UTF-8 sequence that is cut off at the end of a body, as a byte limit may leave it; bytes that
    /// break the pattern elsewhere are left for the decoder to reject.
    /// </summary>
    internal static ReadOnlySpan<byte> DropIncompleteUtf8Suffix(ReadOnlySpan<byte> data)
    {
        if (data.IsEmpty)
        {
            return data;
        }
        var removed = 0;
        var index = data.Length - 1;
        // At most three continuation bytes are stepped over, the most that follow a leader in a
        // four-byte sequence.
        while (removed < 3 && (data[index] & 0xC0) == 0x80)
        {
            index--;
            removed++;
            if (index < 0)
            {
                // A body made only of continuation bytes is left whole for the decoder to reject.
                return data;
            }
        }
        var leader = data[index];
        // Example: a body ending E2 82 gives removed 1 and expects 3 bytes, so both bytes are
        // dropped; a body ending E2 82 AC is complete and kept. Leaders of unknown length (0) are
        // left as they are.
        if ((leader & 0x80) == 0 || ExpectedUtf8SequenceLength(leader) <= removed + 1)
        {
            return data;
        }
        return data[..index];
    }

    private static int ExpectedUtf8SequenceLength(byte leader) =>
        (leader & 0xE0) == 0xC0 ? 2 :
        (leader & 0xF0) == 0xE0 ? 3 :
        (leader & 0xF8) == 0xF0 ? 4 :
        0;

    private static string? DecodeWindows1252(ReadOnlySpan<byte> data)
    {
        var characters = new char[data.Length];
        for (var i = 0; i < data.Length; i++)
        {
            var value = data[i];
            if (value is >= 0x80 and <= 0x9F)
            {
                var decoded = Windows1252HighRange[value - 0x80];
                if (decoded == Unassigned)
                {
                    return null;
                }
                characters[i] = decoded;
            }
            else
            {
                // Outside 0x80 to 0x9F each byte maps to the code point of the same value.
                characters[i] = (char)value;
            }
        }
        return new string(characters);
    }

    private readonly record struct ByteOrderMark(System.Text.Encoding Encoding, int Length, int UnitSize);
}
