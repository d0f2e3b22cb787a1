/*
 * Extracts plain text from a spreadsheet package. The file is opened as a ZIP archive and the
 * shared-string table is read once. The sheets that XlsxWorkbookIndex lists are then walked in
 * order, and for each one the sheet name is written, followed by one tab-separated line per row,
 * into a builder with a character cap. The shared strings and the XlsxTextBuilder are the state
 * passed between the steps. The builder's ReachedLimit flag stops both the sheet loop and the XML
 * loop inside a sheet. A damaged sheet is skipped and the remaining sheets are still read; a file
 * that fails to open or read gives Unreadable instead of NoText.
 */
using System.IO.Compression;
using System.Xml;

namespace LorsaNex.Extraction;

internal sealed class XlsxTextExtractor : ITextExtractor
{
    private const string SharedStringsPath = "xl/sharedStrings.xml";

    /// <summary>
    /// CanExtract removes the leading dot before this lookup, and matching ignores case.
    /// </summary>
    private static readonly HashSet<string> SupportedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        "xlsx", "xlsm",
    };

    /// <summary>
    /// A cell value that contains any of these is split on them and rejoined with spaces, so one
    /// sheet row always becomes exactly one text line.
    /// </summary>
    private static readonly char[] NewLineCharacters =
    [
        '\n',   // LF (U+000A)
        '\r',   // CR (U+000D)
        '\v',   // LINE TABULATION (U+000B)
        '\f',   // FORM FEED (U+000C)
        '\u0085', // NEXT LINE (NEL)
        '\u2028', // LINE SEPARATOR
        '\u2029', // PARAGRAPH SEPARATOR
    ];

    /// <summary>
    /// Limits the total output and also serves as the character budget for the shared-string table.
    /// </summary>
    private readonly int _maxCharacters;
    /// <summary>
    /// Compared with each entry's uncompressed Length; a sheet or sharedStrings entry larger than
    /// this is skipped as a whole. The default is 32 MiB.
    /// </summary>
    private readonly long _maxEntryBytes;

    internal XlsxTextExtractor(
        int maxCharacters = 1000000,
        long maxEntryBytes = 33554432L)
    {
        _maxCharacters = maxCharacters;
        _maxEntryBytes = maxEntryBytes;
    }

    /// <summary>
    /// Path.GetExtension keeps the dot, so Length &gt; 1 rejects names with no extension or a bare
    /// trailing dot. For example, "a.XLSM" gives ".XLSM", and [1..] gives "XLSM", which matches.
    /// </summary>
    public bool CanExtract(string path) =>
        Path.GetExtension(path) is { Length: > 1 } extension
        && SupportedExtensions.Contains(extension[1..]);

    public TextExtraction ExtractText(string path)
    {
        try
        {
            // The share flags let other processes keep writing to, or delete, the file while it is
            // being read.
            using var stream = new FileStream(
                path, new FileStreamOptions
                {
                    Mode = FileMode.Open,
                    Access = FileAccess.Read,
                    Share = FileShare.ReadWrite | FileShare.Delete,
                    Options = FileOptions.SequentialScan,
                });
            using var archive = new ZipArchive(stream, ZipArchiveMode.Read);

            // This must come before any sheet is read, because cells of type "s" hold only an
            // index into this list.
            var sharedStrings = ReadSharedStrings(archive, _maxCharacters, _maxEntryBytes);
            var builder = new XlsxTextBuilder(_maxCharacters);

            foreach (var sheet in XlsxWorkbookIndex.Sheets(archive))
            {
                if (builder.ReachedLimit)
                {
                    break;
                }

                // Missing entries are expected here, because the fallback from XlsxWorkbookIndex
                // lists up to 64 guessed paths.
                if (archive.GetEntry(sheet.EntryPath) is not { } entry || entry.Length > _maxEntryBytes)
                {
                    continue;
                }

                // The sheet name is written only after its part opens. A corrupt entry or bad XML
                // ends only this sheet; lines already appended are kept and the loop moves on to
                // the next sheet.
                try
                {
                    using var part = entry.Open();
                    builder.AppendLine(sheet.Name);
                    ReadWorksheet(part, sharedStrings, builder);
                }
                catch (InvalidDataException) { }
                catch (XmlException) { }
            }

            var extractedText = builder.Finish();

            return extractedText.Length == 0
                ? TextExtraction.NoText
                : TextExtraction.FromText(extractedText);
        }
        catch (Exception problem) when (problem is InvalidDataException or XmlException)
        {
            // A file that is not a ZIP archive fails in the ZipArchive constructor and ends here
            // as NoText, not as Unreadable.
            return TextExtraction.NoText;
        }
        catch (Exception problem) when (problem is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Access and I/O failures give Unreadable, so the caller can tell them apart from a
            // readable file that simply has no text.
            return TextExtraction.Unreadable;
        }
    }

    /// <summary>
    /// Cada índice representa a <c>&lt;si&gt;</c> correspondente.
    /// </summary>
    private static IReadOnlyList<string> ReadSharedStrings(ZipArchive archive, int budget, long maxEntryBytes)
    {
        // Without this table, every "s" cell fails the bounds check in FinishCell and produces no
        // text.
        if (archive.GetEntry(SharedStringsPath) is not { } entry || entry.Length > maxEntryBytes)
        {
            return [];
        }

        var strings = new List<string>();
        var item = new System.Text.StringBuilder();
        // Counts the characters already kept across all strings, to compare with the budget.
        var used = 0;

        // Adds exactly one entry for each si, even after the budget is spent, so list positions
        // still match the indices that cells use. For example, with budget 10 and strings
        // "abcdef", "ghijk" and "x": the first makes used 6, the second is kept because 6 < 10 and
        // makes used 11, and the third is stored as empty.
        void StoreString()
        {
            if (used >= budget)
            {
                strings.Add(string.Empty);
            }
            else
            {
                strings.Add(item.ToString());
                used += item.Length;
            }

            item.Clear();
        }

        var insideString = false;
        var insideText = false;
        // Counts open rPh elements; text inside phonetic runs is left out of the string.
        var phoneticDepth = 0;

        try
        {
            using var part = entry.Open();
            using var reader = XmlReader.Create(part, OoxmlXml.ReaderSettings);

            while (reader.Read())
            {
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        {
                            switch (reader.LocalName)
                            {
                                case "si":
                                    insideString = true;
                                    item.Clear();

                                    // A self-closing si has no end element, so it is stored here
                                    // to keep its index slot.
                                    if (reader.IsEmptyElement)
                                    {
                                        StoreString();
                                        insideString = false;
                                    }

                                    break;
                                // A self-closing rPh is not counted, because no end element would
                                // ever decrement it.
                                case "rPh" when !reader.IsEmptyElement:
                                    phoneticDepth++;
                                    break;
                                // Matches both a plain si/t and the t elements of rich-text runs,
                                // so all runs are joined into one string.
                                case "t" when insideString && phoneticDepth == 0:
                                    insideText = !reader.IsEmptyElement; break;
                            }

                            break;
                        }
                    case XmlNodeType.EndElement:
                        {
                            switch (reader.LocalName)
                            {
                                case "si":
                                    insideString = false;
                                    StoreString();
                                    break;
                                case "rPh":
                                    // Math.Max keeps a stray closing rPh from making the depth
                                    // negative.
                                    phoneticDepth = Math.Max(0, phoneticDepth - 1);
                                    break;
                                case "t":
                                    insideText = false;
                                    break;
                            }
                            break;
                        }
                    // Appending stops once this single string reaches the budget.
                    case XmlNodeType.Text or XmlNodeType.CDATA or XmlNodeType.Whitespace or XmlNodeType.SignificantWhitespace
                        when insideText && item.Length < budget:
                        item.Append(reader.Value);
                        break;
                }
            }
        }
        catch (Exception problem) when (problem is InvalidDataException or XmlException)
        {
        }

        // After an XML or ZIP error, the strings read so far are still returned, so earlier
        // indices still resolve.
        return strings;
    }

    /// <summary>
    /// Reads one worksheet part as a stream. Values inside sheetData are collected cell by cell
    /// into the current row, and the row is handed to the builder when its end tag arrives.
    /// </summary>
    private static void ReadWorksheet(
        Stream part,
        IReadOnlyList<string> sharedStrings,
        XlsxTextBuilder builder)
    {
        var insideSheetData = false;
        var insideText = false;
        // Holds the t attribute of the current c element; it is null when that attribute is
        // absent.
        string? cellType = null;
        var cellValue = new System.Text.StringBuilder();
        var row = new List<string>();

        // Resolves one cell. Type "s" looks up a shared string by index, types "b" and "e" are
        // dropped, and any other type is used as literal text. For example, " 3 " with type "s" is
        // trimmed to 3 and gives sharedStrings[3] when the list has more than three entries.
        void FinishCell()
        {
            var value = cellValue.ToString();
            var type = cellType;

            cellValue.Clear();
            cellType = null;

            // A cell with no v or t text adds nothing, not even an empty column.
            if (value.Length == 0)
            {
                return;
            }

            switch (type)
            {
                case "s":
                    // Uma referência quebrada apenas deixa a célula muda; o resto da leitura segue.
                    if (int.TryParse(value.Trim(), System.Globalization.NumberStyles.Integer,
                            System.Globalization.CultureInfo.InvariantCulture, out var index)
                        && index >= 0 && index < sharedStrings.Count)
                    {
                        AppendCell(sharedStrings[index]);
                    }

                    return;
                case "b" or "e":
                    return;
                default:
                    AppendCell(value);
                    return;
            }
        }

        void AppendCell(string value)
        {
            // Shared strings that are empty, including those blanked once the budget ran out, are
            // skipped the same way.
            if (value.Length > 0)
            {
                row.Add(Flatten(value));
            }
        }

        void FinishRow()
        {
            // Rows where no cell produced text do not add a blank line.
            if (row.Count == 0)
            {
                return;
            }

            builder.AppendLine(string.Join('\t', row));
            row.Clear();
        }

        using var reader = XmlReader.Create(part, OoxmlXml.ReaderSettings);

        // The limit is checked before each node is read, so reading stops partway through a sheet
        // once the cap is reached.
        while (!builder.ReachedLimit && reader.Read())
        {
            switch (reader.NodeType)
            {
                case XmlNodeType.Element:
                    switch (reader.LocalName)
                    {
                        case "sheetData":
                            insideSheetData = !reader.IsEmptyElement;
                            break;
                        case "row" when insideSheetData:
                            row.Clear(); break;
                        case "c" when insideSheetData:
                            cellValue.Clear();
                            cellType = reader.GetAttribute("t");
                            break;
                        // v holds stored values and shared-string indices; t holds the text of
                        // inline strings.
                        case "v" or "t" when insideSheetData:
                            insideText = !reader.IsEmptyElement; break;
                    }
                    break;
                case XmlNodeType.EndElement:
                    switch (reader.LocalName)
                    {
                        case "sheetData":
                            insideSheetData = false;
                            break;
                        case "v" or "t":
                            insideText = false;
                            break;
                        case "c" when insideSheetData:
                            FinishCell();
                            break;
                        case "row" when insideSheetData:
                            FinishRow();
                            break;
                    }
                    break;
                // Text outside v or t, such as formula text, is never added to the cell.
                case XmlNodeType.Text or XmlNodeType.CDATA or XmlNodeType.Whitespace or XmlNodeType.SignificantWhitespace
                    when insideText:
                    cellValue.Append(reader.Value);
                    break;
            }
        }
    }

    /// <summary>
    /// Mantém uma linha de planilha em exatamente uma linha de texto ainda que o valor da
    /// célula contenha quebra de linha.
    /// </summary>
    private static string Flatten(string value) =>
        !value.AsSpan().ContainsAny(NewLineCharacters)
            ? value
            : string.Join(' ', value.Split(NewLineCharacters, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Collects lines up to maxCharacters and puts a newline between lines. Once a fragment has to
    /// be cut, ReachedLimit is set and all later appends are ignored.
    /// </summary>
    private sealed class XlsxTextBuilder(int maxCharacters)
    {
        private readonly System.Text.StringBuilder _text = new();
        internal bool ReachedLimit { get; private set; }

        internal void AppendLine(string line)
        {
            if (line.Length == 0)
            {
                return;
            }

            // The break goes before the line, not after it, so the text never ends with a newline.
            // The check in AppendLineBreak stops a second break being added.
            AppendLineBreak();
            Append(line);
        }

        /// <summary>
        /// Trim also removes leading or trailing whitespace that came from the cells.
        /// </summary>
        internal string Finish() => _text.ToString().Trim();

        private void AppendLineBreak()
        {
            if (_text.Length != 0 && _text[^1] != '\n')
            {
                Append("\n");
            }
        }

        private void Append(string fragment)
        {
            if (ReachedLimit)
            {
                return;
            }

            // Newlines count toward the cap. When the text is exactly full, the next append sets
            // ReachedLimit here without adding anything.
            var remaining = maxCharacters - _text.Length;
            if (remaining <= 0)
            {
                ReachedLimit = true;
                return;
            }

            if (fragment.Length <= remaining)
            {
                _text.Append(fragment);
                return;
            }

            // For example, with a cap of 10, 8 characters already stored and a fragment "abcd",
            // take is 2, so "ab" is added and the limit is reached.
            var take = remaining;
            // If the cut would end on a high surrogate, that character is dropped so no lone half
            // of a surrogate pair is kept.
            if (char.IsHighSurrogate(fragment[take - 1]))
            {
                take--;
            }

            _text.Append(fragment, 0, take);

            ReachedLimit = true;
        }
    }
}
