/*
 * Extracts PDF text with PdfPig. The file is opened first, so a sharing or permission failure
 * returns Unreadable, and ReadPages then parses leniently, takes each page's text in content order
 * and joins the non-blank pages with newlines. Other parser exceptions become NoText, a page whose
 * extraction throws is skipped, and Append caps the total at the configured character count.
 */
using System;
using System.IO;
using System.Text;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace LorsaNex.Extraction;

internal sealed class PdfTextExtractor : ITextExtractor
{
    private readonly int _maxCharacters;

    internal PdfTextExtractor(int maxCharacters = 1_000_000)
    {
        _maxCharacters = maxCharacters;
    }

    public bool CanExtract(string path) =>
        Path.GetExtension(path) is { Length: > 1 } extension && extension[1..].Equals("pdf", StringComparison.OrdinalIgnoreCase);

    public TextExtraction ExtractText(string path)
    {
        // Opening sits outside the parsing try so that only open failures reach the Unreadable
        // path before the catch-all below can settle them as NoText.
        FileStream file;
        try
        {
            file = new FileStream(path, new FileStreamOptions
            {
                Mode = FileMode.Open,
                Access = FileAccess.Read,
                Share = FileShare.Read | FileShare.Write | FileShare.Delete
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return TextExtraction.Unreadable;
        }

        using (file)
        {
            // IO and permission errors during parsing are still treated as retryable; every other
            // exception settles as NoText.
            try
            {
                return ReadPages(file);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return TextExtraction.Unreadable;
            }
            catch (Exception)
            {
                // A document the parser cannot read is a format fact, not a fault worth retrying.
                return TextExtraction.NoText;
            }
        }
    }

    private TextExtraction ReadPages(Stream file)
    {
        // Lenient parsing and skipping missing fonts let damaged documents and documents with
        // missing fonts still yield text.
        var options = new ParsingOptions { UseLenientParsing = true, SkipMissingFonts = true };
        var text = new StringBuilder();
        using var document = PdfDocument.Open(file, options);
        foreach (var page in document.GetPages())
        {
            // Checked before each page, so no further page is extracted once the cap is filled.
            if (text.Length >= _maxCharacters)
            {
                break;
            }
            string pageText;
            try
            {
                pageText = ContentOrderTextExtractor.GetText(page);
            }
            catch (Exception)
            {
                continue;
            }
            if (string.IsNullOrWhiteSpace(pageText))
            {
                continue;
            }
            // The separator goes only between pages, never before the first.
            if (text.Length > 0)
            {
                text.Append('\n');
            }
            Append(text, pageText);
        }
        var value = text.ToString().Trim();
        return value.Length == 0 ? TextExtraction.NoText : TextExtraction.FromText(value);
    }

    private void Append(StringBuilder text, string fragment)
    {
        var available = _maxCharacters - text.Length;
        if (available <= 0)
        {
            return;
        }
        if (fragment.Length <= available)
        {
            text.Append(fragment);
            return;
        }
        // Example: limit 10, 9 characters held, fragment "xy" keeps "x"; if that "x" were a high
        // surrogate, nothing would be appended.
        var length = available;
        if (char.IsHighSurrogate(fragment[length - 1]))
        {
            length--;
        }
        text.Append(fragment, 0, length);
    }
}
