/*
 * Turns an OpenDocument package into plain text by opening it as a ZIP archive, reading only its
 * content.xml entry and streaming that entry through an XmlReader. ExtractText maps each kind of
 * failure to an outcome, and ReadContent walks the XML events. A depth counter admits text only
 * inside p or h elements, and a nesting counter skips notes, annotations and tracked changes.
 * Append and BreakLine send spreadsheet text to a cell buffer and row list, which EndCell and
 * EndRow flush. Other text goes straight to an OpenDocumentTextBuilder, which caps the output and
 * ends the read loop once the cap is hit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;

namespace LorsaNex.Extraction;

/// <summary>Extracts searchable text from OpenDocument text, spreadsheet and presentation packages.</summary>
/// <remarks>
/// For spreadsheets each row of a table is one line with its non-empty cells joined by tab characters, in the order they
/// appear.
/// </remarks>
internal sealed class OpenDocumentTextExtractor : ITextExtractor
{
    /// <summary>
    /// Matched case-insensitively against the extension without its dot, so "Report.ODS" qualifies.
    /// </summary>
    private static readonly HashSet<string> SupportedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        "odt", "ods", "odp"
    };

    private const string ContentPart = "content.xml";
    private const string SpreadsheetExtension = "ods";
    /// <summary>
    /// Upper bound on the spaces one text:s element can expand to (see RepeatedSpaces).
    /// </summary>
    private const int MaxRepeatedSpaces = 64;
    private const string TableNamespace = "urn:oasis:names:tc:opendocument:xmlns:table:1.0";
    private const string TextNamespace = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";

    /// <summary>
    /// Local names whose whole subtree is skipped; only the local name is compared, so an element
    /// with one of these names is skipped whatever its namespace.
    /// </summary>
    private static readonly HashSet<string> DiscardedParts = new(StringComparer.Ordinal)
    {
        "note", "annotation", "tracked-changes"
    };

    private readonly int _maxCharacters;
    private readonly long _maxEntryBytes;

    /// <summary>
    /// The defaults cap output at one million characters and refuse a content.xml whose
    /// uncompressed size is over 32 MiB.
    /// </summary>
    internal OpenDocumentTextExtractor(int maxCharacters = 1_000_000, long maxEntryBytes = 32L * 1024 * 1024)
    {
        _maxCharacters = maxCharacters;
        _maxEntryBytes = maxEntryBytes;
    }

    public bool CanExtract(string path) =>
        Path.GetExtension(path) is { Length: > 1 } extension && SupportedExtensions.Contains(extension[1..]);

    public TextExtraction ExtractText(string path)
    {
        // Only .ods switches on cell and row handling; .odt and .odp share the flowing-text path.
        var spreadsheet = Path.GetExtension(path) is { Length: > 1 } extension
            && extension[1..].Equals(SpreadsheetExtension, StringComparison.OrdinalIgnoreCase);
        try
        {
            // The wide share flags let other processes keep the file open for writing or deleting
            // while it is read.
            using var file = new FileStream(path, new FileStreamOptions
            {
                Mode = FileMode.Open,
                Access = FileAccess.Read,
                Share = FileShare.Read | FileShare.Write | FileShare.Delete,
                Options = FileOptions.SequentialScan
            });
            using var archive = new ZipArchive(file, ZipArchiveMode.Read);
            var entry = archive.GetEntry(ContentPart);
            // An absent part or an implausible size is a format trait, not a fault: settle it as no text.
            if (entry is null || entry.Length > _maxEntryBytes)
            {
                return TextExtraction.NoText;
            }
            using var part = entry.Open();
            // The result is already trimmed, so content that is only whitespace ends as NoText.
            var text = ReadContent(part, spreadsheet, _maxCharacters);
            return text.Length == 0 ? TextExtraction.NoText : TextExtraction.FromText(text);
        }
        // A package or part the format rules out is a fact to settle; an unreadable file is retried later.
        catch (Exception ex) when (ex is InvalidDataException or XmlException)
        {
            return TextExtraction.NoText;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return TextExtraction.Unreadable;
        }
    }

    private static string ReadContent(Stream part, bool spreadsheet, int maxCharacters)
    {
        var builder = new OpenDocumentTextBuilder(maxCharacters);
        // Depth of open p/h elements; text events are kept only while it is positive, so text
        // outside any paragraph is dropped.
        var paragraphs = 0;
        // Depth of open discarded elements, so a note nested in a note stays skipped until the
        // outermost one closes.
        var ignored = 0;
        var row = new List<string>();
        var cell = new StringBuilder();
        using var reader = XmlReader.Create(part, OoxmlXml.ReaderSettings);
        // Stops at the end of the part or once the builder hits its limit, so the rest of a huge
        // part is never parsed.
        while (!builder.ReachedLimit && reader.Read())
        {
            switch (reader.NodeType)
            {
                // A self-closing discarded element has no end event, so counting it would leave
                // everything after it skipped.
                case XmlNodeType.Element when DiscardedParts.Contains(reader.LocalName):
                    if (!reader.IsEmptyElement)
                    {
                        ignored++;
                    }
                    continue;
                // Inside a discarded subtree, every element is ignored, including p, tab and
                // table.
                case XmlNodeType.Element when ignored > 0:
                    continue;
                case XmlNodeType.Element:
                    switch (reader.LocalName)
                    {
                        case "p":
                        case "h":
                            paragraphs++;
                            // An empty element has no end event, so its break is spoken here.
                            if (reader.IsEmptyElement)
                            {
                                paragraphs--;
                                BreakLine(builder, cell, spreadsheet);
                            }
                            break;
                        case "tab":
                            Append(builder, cell, spreadsheet, "\t");
                            break;
                        case "line-break":
                            BreakLine(builder, cell, spreadsheet);
                            break;
                        case "s":
                            // Example: c="3" gives three spaces, c="500" gives 64, and a missing,
                            // zero or non-numeric c gives one.
                            Append(builder, cell, spreadsheet, new string(' ', RepeatedSpaces(reader)));
                            break;
                        case "table":
                            // The sheet name becomes its own line ahead of that sheet's rows; in
                            // text documents a table contributes only its paragraphs.
                            if (spreadsheet && reader.GetAttribute("name", TableNamespace) is { } table)
                            {
                                builder.AppendLine(table);
                            }
                            break;
                    }
                    continue;
                case XmlNodeType.EndElement when DiscardedParts.Contains(reader.LocalName):
                    if (ignored > 0)
                    {
                        ignored--;
                    }
                    continue;
                case XmlNodeType.EndElement when ignored > 0:
                    continue;
                case XmlNodeType.EndElement when reader.LocalName is "p" or "h":
                    // The guard keeps an end tag without a matching start from driving the depth
                    // below zero.
                    if (paragraphs > 0)
                    {
                        paragraphs--;
                    }
                    BreakLine(builder, cell, spreadsheet);
                    break;
                // Empty cells are dropped, so cells "a", "" and "b" produce the line "a\tb".
                case XmlNodeType.EndElement when spreadsheet && reader.LocalName == "table-cell":
                    EndCell(builder, row, cell);
                    break;
                case XmlNodeType.EndElement when spreadsheet && reader.LocalName == "table-row":
                    EndRow(builder, row);
                    break;
                // Whitespace nodes are kept so that spaces between inline runs survive.
                case XmlNodeType.Text or XmlNodeType.CDATA or XmlNodeType.Whitespace
                    or XmlNodeType.SignificantWhitespace
                    when paragraphs > 0 && ignored == 0:
                    Append(builder, cell, spreadsheet, reader.Value);
                    break;
            }
        }
        // Once the limit is reached the builder ignores further appends, so this flush adds
        // nothing past the cap.
        if (spreadsheet)
        {
            // Content outside a closed cell still belongs to its row.
            EndCell(builder, row, cell);
            EndRow(builder, row);
        }
        return builder.Finish();
    }

    private static int RepeatedSpaces(XmlReader reader)
    {
        var count = reader.GetAttribute("c", TextNamespace);
        return count is not null && int.TryParse(count, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) && value > 0
            ? Math.Min(value, MaxRepeatedSpaces)
            : 1;
    }

    private static void Append(OpenDocumentTextBuilder builder, StringBuilder cell, bool spreadsheet, string fragment)
    {
        if (spreadsheet)
        {
            // Spreadsheet text waits in the cell buffer until the enclosing cell ends or the read
            // finishes.
            cell.Append(fragment);
            return;
        }
        builder.Append(fragment);
    }

    private static void BreakLine(OpenDocumentTextBuilder builder, StringBuilder cell, bool spreadsheet)
    {
        if (spreadsheet)
        {
            // An embedded break inside a cell is readable content; it must not split the row.
            if (cell.Length > 0 && cell[^1] != ' ')
            {
                cell.Append(' ');
            }
            return;
        }
        // No-op at the very start or after a newline, so runs of empty paragraphs leave one line
        // break.
        builder.AppendLineBreak();
    }

    private static void EndCell(OpenDocumentTextBuilder builder, List<string> row, StringBuilder cell)
    {
        var value = cell.ToString().Trim();
        cell.Clear();
        if (value.Length > 0)
        {
            row.Add(value);
        }
    }

    private static void EndRow(OpenDocumentTextBuilder builder, List<string> row)
    {
        if (row.Count == 0)
        {
            return;
        }
        // AppendLine starts a new line first unless the text is empty or already ends in a
        // newline.
        builder.AppendLine(string.Join('\t', row));
        row.Clear();
    }

    private sealed class OpenDocumentTextBuilder
    {
        private readonly int _maxCharacters;
        private readonly StringBuilder _text;

        public OpenDocumentTextBuilder(int maxCharacters)
        {
            _maxCharacters = maxCharacters;
            _text = new StringBuilder();
        }

        internal bool ReachedLimit { get; private set; }

        /// <summary>
        /// Trimming removes the leading or trailing newlines that paragraph breaks leave behind.
        /// </summary>
        internal string Finish() => _text.ToString().Trim();

        internal void AppendLine(string line)
        {
            if (line.Length == 0)
            {
                return;
            }
            AppendLineBreak();
            Append(line);
        }

        internal void AppendLineBreak()
        {
            if (_text.Length > 0 && _text[^1] != '\n')
            {
                Append("\n");
            }
        }

        internal void Append(string fragment)
        {
            if (ReachedLimit || fragment.Length == 0)
            {
                return;
            }
            var available = _maxCharacters - _text.Length;
            // Reached when an earlier fragment filled the buffer exactly; the flag is set on the
            // next attempt.
            if (available <= 0)
            {
                ReachedLimit = true;
                return;
            }
            if (fragment.Length <= available)
            {
                _text.Append(fragment);
                return;
            }
            // Example: limit 10, 8 characters held, fragment "abc" gives available 2, so "ab" is
            // kept and the limit is marked reached.
            var length = available;
            // Stepping back over a high surrogate keeps a pair from being split; the limit is
            // still marked reached although one slot stays free.
            if (char.IsHighSurrogate(fragment[length - 1]))
            {
                length--;
            }
            _text.Append(fragment, 0, length);
            ReachedLimit = true;
        }
    }
}
