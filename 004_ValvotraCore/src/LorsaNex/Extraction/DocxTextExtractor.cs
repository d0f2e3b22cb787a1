using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;

namespace LorsaNex.Extraction;

/// <summary>
/// Extracts the body text from a Word 2007+ document (<c>.docx</c>, <c>.docm</c>).
/// </summary>
/// <remarks>
/// A <c>.docx</c> is a ZIP package whose main document part is <c>word/document.xml</c>.
///
/// Elements are matched on their <c>LocalName</c> only, ignoring the namespace, so both the
/// transitional and the strict OOXML namespaces are accepted.
///
/// Text is taken from <c>w:t</c>, with <c>w:br</c>/<c>w:cr</c> and paragraph ends written as line
/// breaks and <c>w:tab</c> spelled out, so the indexed value keeps sentence and word separation.
/// </remarks>
internal sealed class DocxTextExtractor : ITextExtractor
{
    private const string DocumentPart = "word/document.xml";
    private static readonly HashSet<string> SupportedExtensions =
        new(StringComparer.OrdinalIgnoreCase) { "docx", "docm" };

    private readonly int maxCharacters;
    private readonly long maxEntryBytes;

    internal DocxTextExtractor(int maxCharacters = 1_000_000, long maxEntryBytes = 32L * 1024 * 1024)
    {
        this.maxCharacters = maxCharacters;
        this.maxEntryBytes = maxEntryBytes;
    }

    public bool CanExtract(string path)
    {
        var extension = Path.GetExtension(path);
        // Compared without the leading dot. No extension, or a bare ".", is rejected.
        return extension.Length > 1 && SupportedExtensions.Contains(extension[1..]);
    }

    public TextExtraction ExtractText(string path)
    {
        try
        {
            // Shared read, write and delete, so a document held open by another program can still
            // be read.
            using var file = new FileStream(
                path,
                new FileStreamOptions
                {
                    Mode = FileMode.Open,
                    Access = FileAccess.Read,
                    Share = FileShare.ReadWrite | FileShare.Delete,
                    Options = FileOptions.SequentialScan,
                });
            using var archive = new ZipArchive(file, ZipArchiveMode.Read);

            var entry = archive.GetEntry(DocumentPart);
            // Length is the uncompressed size, checked before inflating. A missing or oversized
            // part is NoText, not Unreadable, so it is not retried.
            if (entry is null || entry.Length > maxEntryBytes) return TextExtraction.NoText;

            using var part = entry.Open();
            var text = ReadDocumentText(part);
            return text is null ? TextExtraction.NoText : TextExtraction.FromText(text);
        }
        catch (Exception exception) when (exception is InvalidDataException or XmlException)
        {
            // A file named .docx that is not a readable document: the same file will produce no text
            // on the next attempt either.
            return TextExtraction.NoText;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // A transient problem (locked by another process, permission) could still succeed later.
            return TextExtraction.Unreadable;
        }
    }

    /// <summary>
    /// Streams <c>document.xml</c>. Nothing is loaded as a DOM, so peak memory is bounded by
    /// <see cref="maxCharacters"/> and not by the document, and a <c>DOCTYPE</c> is rejected outright:
    /// <see cref="DtdProcessing.Prohibit"/> stops a hostile part from declaring the internal entities
    /// that make a billion-laughs expansion possible.
    /// </summary>
    private string? ReadDocumentText(Stream part)
    {
        // No resolver, so nothing external is fetched. CloseInput is false because the part stream
        // is disposed by its own using.
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            IgnoreComments = true,
            IgnoreProcessingInstructions = true,
            CloseInput = false,
        };

        var text = new StringBuilder();
        var reachedLimit = false;
        var inText = false;

        void AppendBreak()
        {
            // Runs of w:p do not become runs of blank lines.
            if (text.Length == 0 || text[^1] == '\n') return;
            Append("\n", ref text, ref reachedLimit);
        }

        using var reader = XmlReader.Create(part, settings);
        while (!reachedLimit && reader.Read())
        {
            switch (reader.NodeType)
            {
                case XmlNodeType.Element:
                    switch (reader.LocalName)
                    {
                        case "t":
                            // A self-closing w:t produces no EndElement, so setting inText for it
                            // would leak into the text that follows.
                            inText = !reader.IsEmptyElement;
                            break;
                        case "tab":
                            Append("\t", ref text, ref reachedLimit);
                            break;
                        case "br":
                        case "cr":
                            AppendBreak();
                            break;
                    }
                    break;
                case XmlNodeType.EndElement:
                    switch (reader.LocalName)
                    {
                        case "t":
                            inText = false;
                            break;
                        case "p":
                            AppendBreak();
                            break;
                    }
                    break;
                case XmlNodeType.Text:
                case XmlNodeType.Whitespace:
                case XmlNodeType.SignificantWhitespace:
                    // Whitespace nodes are kept inside w:t, because a space between words can
                    // arrive as its own node.
                    if (inText) Append(reader.Value, ref text, ref reachedLimit);
                    break;
            }
        }

        // Trim drops the break after the last paragraph. A document that is all whitespace returns
        // null, reported as NoText.
        var value = text.ToString().Trim();
        return value.Length == 0 ? null : value;
    }

    private void Append(string fragment, ref StringBuilder text, ref bool reachedLimit)
    {
        // The limit counts UTF-16 chars. The call that finds no room left is the one that sets
        // reachedLimit.
        var remaining = maxCharacters - text.Length;
        if (remaining <= 0)
        {
            reachedLimit = true;
            return;
        }

        if (fragment.Length <= remaining)
        {
            text.Append(fragment);
            return;
        }

        // Never strand a surrogate half at the cut.
        var take = remaining;
        // E.g. 3 chars remain and the third is a high surrogate: 2 are taken, ending one below the
        // limit.
        if (char.IsHighSurrogate(fragment[take - 1])) take--;
        text.Append(fragment, 0, take);
        reachedLimit = true;
    }
}
