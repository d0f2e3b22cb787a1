using System.IO.Compression;
using System.Xml;

namespace LorsaNex.Extraction;

/// <summary>
/// Descobre os slides de uma apresentação OOXML. Os pacotes mantêm a ordem e o texto em um
/// grafo de relações, não em nomes de arquivo. O PowerPoint geralmente grava slide1.xml e
/// slide2.xml nessa ordem, mas outros geradores gravam card.xml, S7.xml ou gaps numéricos. A
/// busca pode citar e indexar todas essas partes somente se o mesmo catálogo também descobrir
/// todas elas. Os nomes sintéticos são mantidos como recurso de recuperação para pacotes que não
/// têm sldIdLst/rels utilizáveis.
/// </summary>
internal static class PptxPresentationIndex
{
    private const string PresentationPath = "ppt/presentation.xml";
    private const string PresentationRelationshipsPath = "ppt/_rels/presentation.xml.rels";
    private const string PresentationBaseDirectory = "ppt/";
    private const string RelationshipsNamespace = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private const int MaxProbedSlides = 512;

    internal static IReadOnlyList<string> SlidePaths(ZipArchive archive)
    {
        var declared = DeclaredSlides(archive);
        // The declared list is used only when it resolves to at least one path. Otherwise the
        // fallback probes slide1 to slide512.
        return declared.Count > 0 ? declared : ProbedSlideCandidates();
    }

    private static IReadOnlyList<string> DeclaredSlides(ZipArchive archive)
    {
        var presentationEntry = archive.GetEntry(PresentationPath);
        var relationshipsEntry = archive.GetEntry(PresentationRelationshipsPath);
        // Both parts are needed to map sldIdLst entries to paths. Without either one, the caller
        // falls back to probing.
        if (presentationEntry is null || relationshipsEntry is null) return [];

        List<string> declaredIds;
        Dictionary<string, string> targetsById;
        try
        {
            declaredIds = ReadDeclaredSlideIds(presentationEntry);
            targetsById = ReadRelationshipTargets(relationshipsEntry);
        }
        catch (Exception exception) when (exception is InvalidDataException or XmlException)
        {
            // Malformed XML in either part also means probing, rather than failing the whole file.
            return [];
        }

        var slides = new List<string>(declaredIds.Count);
        foreach (var id in declaredIds)
        {
            // Ids with no internal relationship are skipped. The rest keep the order of sldIdLst,
            // which is the presentation order.
            if (!targetsById.TryGetValue(id, out var target)) continue;
            var path = Resolve(target);
            if (path is not null) slides.Add(path);
        }
        return slides;
    }

    private static List<string> ReadDeclaredSlideIds(ZipArchiveEntry entry)
    {
        var ids = new List<string>();
        var insideSequence = false;
        using var stream = entry.Open();
        using var reader = XmlReader.Create(stream, OoxmlXml.ReaderSettings);
        while (reader.Read())
        {
            if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "sldIdLst")
                insideSequence = !reader.IsEmptyElement;
            else if (reader.NodeType == XmlNodeType.EndElement && reader.LocalName == "sldIdLst")
                insideSequence = false;
            else if (insideSequence && reader.NodeType == XmlNodeType.Element
                                    && reader.LocalName == "sldId")
            {
                // The relationship id is the namespaced r:id attribute. The unqualified id
                // attribute of sldId is ignored.
                var relationshipId = reader.GetAttribute("id", RelationshipsNamespace);
                if (relationshipId is not null) ids.Add(relationshipId);
            }
        }
        return ids;
    }

    private static Dictionary<string, string> ReadRelationshipTargets(ZipArchiveEntry entry)
    {
        var targets = new Dictionary<string, string>(StringComparer.Ordinal);
        using var stream = entry.Open();
        using var reader = XmlReader.Create(stream, OoxmlXml.ReaderSettings);
        while (reader.Read())
        {
            if (reader.NodeType != XmlNodeType.Element || reader.LocalName != "Relationship" ||
                reader.GetAttribute("TargetMode") == "External")
                continue;

            var relationshipId = reader.GetAttribute("Id");
            var target = reader.GetAttribute("Target");
            if (relationshipId is not null && target is not null)
                targets[relationshipId] = target;
        }
        return targets;
    }

    private static List<string> ProbedSlideCandidates()
    {
        // The list is the same whatever the archive holds. Names that are not present are skipped
        // by the caller when GetEntry returns null.
        var candidates = new List<string>(MaxProbedSlides);
        for (var slideNumber = 1; slideNumber <= MaxProbedSlides; slideNumber++)
            candidates.Add($"{PresentationBaseDirectory}slides/slide{slideNumber}.xml");
        return candidates;
    }

    /// <summary>
    /// Examples: "/ppt/slides/a.xml" and "slides/a.xml" both give "ppt/slides/a.xml", and "" gives
    /// null.
    /// </summary>
    private static string? Resolve(string target)
    {
        // The presentation part is parsed and extracted from the package root. OPC relationship
        // targets are package-absolute when they start with '/', otherwise relative to /ppt/.
        return target switch
        {
            "" => null,
            ['/', ..] => target[1..],
            _ => PresentationBaseDirectory + target,
        };
    }
}

/// <summary>
/// Extrai texto de .pptx/.pptm lendo apenas os parágrafos dos slides, na ordem declarada pela
/// apresentação. Abre o arquivo com FileShare.Read|Write|Delete (porque o PowerPoint pode tê-lo
/// aberto) e lê o zip. Ignora imagens, gráficos e notas.
/// </summary>
internal sealed class PptxTextExtractor(int maxCharacters = 1_000_000,
    long maxEntryBytes = 32L * 1024 * 1024) : ITextExtractor
{
    private static readonly HashSet<string> SupportedExtensions =
        new(StringComparer.OrdinalIgnoreCase) { "pptx", "pptm" };

    /// <summary>
    /// The extension is compared without its dot and ignoring case, so "x.PPTX" is accepted. A bare
    /// "." has length 1 and is refused.
    /// </summary>
    public bool CanExtract(string path) =>
        Path.GetExtension(path) is { Length: > 1 } extension && SupportedExtensions.Contains(extension[1..]);

    public TextExtraction ExtractText(string path)
    {
        try
        {
            using var file = new FileStream(path, new FileStreamOptions
            {
                Mode = FileMode.Open,
                Access = FileAccess.Read,
                Share = FileShare.Read | FileShare.Write | FileShare.Delete, // incl. "arquivo em uso"
                Options = FileOptions.SequentialScan,
            });
            using var archive = new ZipArchive(file, ZipArchiveMode.Read);
            var buffer = new PptxTextBuilder(maxCharacters);

            foreach (var slidePath in PptxPresentationIndex.SlidePaths(archive))
            {
                // Once the total cap is reached, later slides are not even opened.
                if (buffer.ReachedLimit) break;

                var entry = archive.GetEntry(slidePath);
                // Length is the entry's uncompressed size. A slide above the limit is skipped
                // whole rather than cut short.
                if (entry is null || entry.Length > maxEntryBytes) continue;

                try
                {
                    using var part = entry.Open();
                    // Each slide goes into its own builder, capped at what is left. A slide that
                    // throws midway therefore adds nothing to buffer, because AppendBlock is never
                    // reached.
                    var slideText = new PptxTextBuilder(buffer.RemainingCapacity);
                    ReadSlideText(part, slideText);
                    // AppendBlock puts a single newline between the text of consecutive slides.
                    buffer.AppendBlock(slideText.Finish());
                }
                // A slide that does not follow the expected XML shape is data corruption, not a
                // reason to discard other slides. Continue and report an empty result if nothing
                // could be read from the presentation.
                catch (Exception exception) when (exception is InvalidDataException or XmlException)
                {
                }
            }

            var text = buffer.Finish();
            // Finish trims, so a presentation with only whitespace gives NoText.
            return text.Length == 0 ? TextExtraction.NoText : TextExtraction.FromText(text);
        }
        catch (Exception exception) when (exception is InvalidDataException or XmlException)
        {
            // A corrupt package is a per-file data fault, not a read failure.
            return TextExtraction.NoText;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return TextExtraction.Unreadable;
        }
    }

    private static void ReadSlideText(Stream part, PptxTextBuilder builder)
    {
        var inParagraph = false;
        using var reader = XmlReader.Create(part, OoxmlXml.ReaderSettings);
        // Reading stops as soon as the cap is hit, without walking the rest of the slide XML.
        while (!builder.ReachedLimit && reader.Read())
        {
            switch (reader.NodeType)
            {
                case XmlNodeType.Element when reader.LocalName == "t":
                    // Despite the flag's name, only text inside a t element is collected. A
                    // self-closing t leaves the flag false.
                    inParagraph = !reader.IsEmptyElement;
                    break;
                // A break and the end of a paragraph both add at most one newline, because
                // AppendLineBreak never doubles one.
                case XmlNodeType.Element when reader.LocalName == "br":
                    builder.AppendLineBreak();
                    break;
                case XmlNodeType.EndElement when reader.LocalName == "t":
                    inParagraph = false;
                    break;
                case XmlNodeType.EndElement when reader.LocalName == "p":
                    builder.AppendLineBreak();
                    break;
                case XmlNodeType.Text or XmlNodeType.CDATA or XmlNodeType.Whitespace
                            or XmlNodeType.SignificantWhitespace
                            when inParagraph:
                    builder.Append(reader.Value);
                    break;
            }
        }
    }

    /// <summary>Buffer com teto de caracteres.</summary>
    private sealed class PptxTextBuilder(int maxCharacters)
    {
        private readonly System.Text.StringBuilder _text = new();
        internal bool ReachedLimit { get; private set; }
        /// <summary>
        /// This never goes negative, so it is always a valid cap for a new builder.
        /// </summary>
        internal int RemainingCapacity => Math.Max(0, maxCharacters - _text.Length);

        internal string Finish() => _text.ToString().Trim();

        internal void AppendBlock(string block)
        {
            if (block.Length == 0) return;
            AppendLineBreak();
            Append(block);
            // A block that fills the cap exactly also marks the limit, so the caller stops before
            // the next slide.
            if (_text.Length >= maxCharacters) ReachedLimit = true;
        }

        internal void AppendLineBreak()
        {
            // Examples: "a\n" stays "a\n" after a break, and an empty builder stays empty, so no
            // text starts with a newline.
            if (_text.Length > 0 && _text[^1] != '\n') Append("\n");
        }

        internal void Append(string fragment)
        {
            if (ReachedLimit) return;

            var remainingCapacity = maxCharacters - _text.Length;
            if (remainingCapacity <= 0) { ReachedLimit = true; return; }
            if (fragment.Length <= remainingCapacity) { _text.Append(fragment); return; }
            var length = remainingCapacity;
            // A cut never leaves a lone high surrogate. With 3 characters left and "ab" followed
            // by a surrogate pair, only "ab" goes in.
            if (char.IsHighSurrogate(fragment[length - 1])) length--;
            _text.Append(fragment, 0, length);
            ReachedLimit = true;
        }
    }
}

/// <summary>
/// Extrai texto de RTF lendo apenas delimitadores e palavras de controle, sem converter o
/// arquivo para outro tipo de documento e sem hospedar uma engine rica. Caracteres \uN viram
/// Unicode; bytes soltos e \'hh são lidos na página de código cp1252, historicamente usada por
/// RTF. Grupos de destino cujo conteúdo não é prosa, como tabelas de fonte/cor, cabeçalhos,
/// notas, anotações e objetos incorporados, são descartados.
/// </summary>
internal sealed class RtfTextExtractor(int maxCharacters = 1_000_000,
    int maxBytes = 16 * 1024 * 1024) : ITextExtractor
{
    // RTF destination names whose contents are not document prose.
    private static readonly HashSet<string> DiscardedDestinations =
        new(StringComparer.Ordinal)
        {
            "fonttbl", "colortbl", "stylesheet", "listtable", "listoverridetable", "rsidtbl",
            "generator", "info", "pict", "object", "objdata", "themedata", "datastore",
            "colorschememapping", "latentstyles", "filetbl", "xmlnstbl", "shppict", "nonshppict",
            "header", "headerl", "headerr", "headerf", "footer", "footerl", "footerr", "footerf",
            "footnote", "annotation", "atnid", "atnauthor", "atrfstart", "atrfend", "xe", "tc",
            "bkmkstart", "bkmkend", "wgrffmtfilter",
        };

    public bool CanExtract(string path) =>
        Path.GetExtension(path) is { Length: > 1 } extension && extension[1..].Equals("rtf", StringComparison.OrdinalIgnoreCase);

    public TextExtraction ExtractText(string path)
    {
        try
        {
            using var file = new FileStream(path, new FileStreamOptions
        {
            Mode = FileMode.Open,
            Access = FileAccess.Read,
            Share = FileShare.Read | FileShare.Write | FileShare.Delete,
            Options = FileOptions.SequentialScan,
        });
            var length = file.Length;
            // An empty file, or one above maxBytes (16 MiB by default), is NoText without being
            // read.
            if (length <= 0 || length > maxBytes) return TextExtraction.NoText;

            var data = new byte[(int)length];
            // If the file shrinks while it is read, fewer bytes arrive. Only the bytes actually
            // read are parsed.
            var actual = file.ReadAtLeast(data, data.Length, throwOnEndOfStream: false);
            if (actual == 0) return TextExtraction.NoText;

            var content = data.AsSpan(0, actual);
            if (!StartsWithRtfSignature(content)) return TextExtraction.NoText;

            var decoded = ReadDocumentText(content, maxCharacters);
            var normalized = PlainTextNormalizer.Finish(decoded, maxCharacters);
            return normalized is null ? TextExtraction.NoText : TextExtraction.FromText(normalized);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return TextExtraction.Unreadable;
        }
    }

    /// <summary>
    /// Accepts RTF only when the content, after an optional UTF-8 BOM and leading whitespace,
    /// starts with {\rtf.
    /// </summary>
    private static bool StartsWithRtfSignature(ReadOnlySpan<byte> data)
    {
        var start = 0;
        if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF) start = 3;
        while (start < data.Length && char.IsWhiteSpace((char)data[start])) start++;
        ReadOnlySpan<byte> signature = "{\\rtf"u8;
        return data.Length - start >= signature.Length &&
               data.Slice(start, signature.Length).SequenceEqual(signature);
    }

    private static string ReadDocumentText(ReadOnlySpan<byte> data, int maxCharacters)
    {
        var text = new System.Text.StringBuilder();
        var states = new Stack<GroupState>();
        var current = new GroupState { UnicodeSkip = 1, Discarded = false };
        var pendingSkip = 0;
        var index = 0;

        // Parsing stops once maxCharacters is reached. The rest of the file is never scanned.
        while (index < data.Length && text.Length < maxCharacters)
        {
            var value = data[index];
            switch (value)
            {
                case (byte)'{':
                    // GroupState is a struct, so this pushes a copy. Changes inside the group are
                    // undone at its '}'.
                    states.Push(current);
                    index++;
                    break;
                case (byte)'}':
                    // An unbalanced '}' resets to the top-level state instead of failing.
                    current = states.Count > 0 ? states.Pop() : new GroupState { UnicodeSkip = 1, Discarded = false };
                    pendingSkip = 0;
                    index++;
                    break;
                case (byte)'\\':
                    index = ReadControl(data, index, ref current, ref pendingSkip, text, maxCharacters);
                    break;
                case (byte)'\r':
                case (byte)'\n':
                    // Raw RTF line breaks only separate source text; paragraph boundaries are
                    // explicit control words. Including these bytes injects artificial space.
                    index++;
                    break;
                default:
                    if (pendingSkip > 0)
                    {
                        pendingSkip--;
                    }
                    else if (!current.Discarded)
                    {
                        text.Append(FromWindows1252(value));
                    }
                    index++;
                    break;
            }
        }

        return text.ToString();
    }

    private static int ReadControl(
        ReadOnlySpan<byte> data,
        int start,
        ref GroupState state,
        ref int pendingSkip,
        System.Text.StringBuilder text,
        int maxCharacters)
    {
        var index = start + 1;
        if (index >= data.Length) return data.Length;

        var next = data[index];
        switch (next)
        {
            case (byte)'\\':
            case (byte)'{':
            case (byte)'}':
                Emit(text, maxCharacters, state.Discarded, ((char)next).ToString());
                return index + 1;
            case (byte)'~':
                Emit(text, maxCharacters, state.Discarded, " ");
                return index + 1;
            case (byte)'_':
                Emit(text, maxCharacters, state.Discarded, "-");
                return index + 1;
            case (byte)'-':
                // \- is an optional hyphen and produces no text.
                return index + 1;
            case (byte)'\r':
            case (byte)'\n':
                // A backslash before a raw line break is a paragraph break.
                Emit(text, maxCharacters, state.Discarded, "\n");
                return index + 1;
            case (byte)'\'':
                // \'hh is one byte in the document code page. An incomplete or non-hexadecimal \'
                // is dropped and the following bytes are read as ordinary text.
                return ReadHexByte(data, index, ref pendingSkip, text, state, maxCharacters);
            case (byte)'*':
                // \* marks an optional destination; its group is discarded as non-prose.
                state.Discarded = true;
                return index + 1;
        }

        // RTF letters are ASCII regardless of the current document codepage. Reading bytes as
        // letters preserves high cp1252 text after a control word such as \ansicpg1252.
        if (!char.IsAsciiLetter((char)next)) return index + 1;

        var keywordStart = index;
        while (index < data.Length && char.IsAsciiLetter((char)data[index])) index++;

        var keyword = Ascii(data[keywordStart..index]);
        var hasNegativeSign = index < data.Length && data[index] == (byte)'-';
        if (hasNegativeSign) index++;

        var digitStart = index;
        long parameter = 0;
        while (index < data.Length && char.IsAsciiDigit((char)data[index]))
        {
            // The value stops growing past 100,000,000, so a long run of digits cannot overflow.
            // All of the digits are still consumed.
            if (parameter < 100_000_000) parameter = parameter * 10 + (data[index] - (byte)'0');
            index++;
        }

        var hasParameter = index > digitStart;
        if (hasNegativeSign) parameter = -parameter;
        // One space after a control word is its delimiter, not text.
        if (index < data.Length && data[index] == (byte)' ') index++;

        switch (keyword)
        {
            case "par" or "line" or "sect" or "row":
                Emit(text, maxCharacters, state.Discarded, "\n");
                break;
            case "tab" or "cell":
                Emit(text, maxCharacters, state.Discarded, "\t");
                break;
            case "bullet":
                Emit(text, maxCharacters, state.Discarded, "•");
                break;
            case "endash":
                Emit(text, maxCharacters, state.Discarded, "–");
                break;
            case "emdash":
                Emit(text, maxCharacters, state.Discarded, "—");
                break;
            case "lquote":
                Emit(text, maxCharacters, state.Discarded, "‘");
                break;
            case "rquote":
                Emit(text, maxCharacters, state.Discarded, "’");
                break;
            case "ldblquote":
                Emit(text, maxCharacters, state.Discarded, "“");
                break;
            case "rdblquote":
                Emit(text, maxCharacters, state.Discarded, "”");
                break;
            case "emspace" or "enspace":
                Emit(text, maxCharacters, state.Discarded, " ");
                break;
            case "uc":
                if (hasParameter && parameter >= 0) state.UnicodeSkip = (int)Math.Min(parameter, 32);
                break;
            case "u":
                if (hasParameter)
                {
                    Emit(text, maxCharacters, state.Discarded, FromUtf16Unit(parameter));
                    // The skip count is set even inside a discarded group, so the fallback is
                    // still consumed there.
                    pendingSkip = state.UnicodeSkip;
                }
                break;
            case "bin":
                // \binN is followed by N raw bytes; skipping them keeps a '{' or '}' byte in the
                // payload from changing group depth.
                if (hasParameter && parameter > 0) index = (int)Math.Min(data.Length, index + parameter);
                break;
        }

        // Discarding changes only this group's copy of the state, so it ends at the group's '}'.
        if (DiscardedDestinations.Contains(keyword))
            state.Discarded = true;
        return index;
    }

    private static void Emit(System.Text.StringBuilder text, int maxCharacters, bool discarded, string fragment)
    {
        if (!discarded && text.Length < maxCharacters) text.Append(fragment);
    }

    private static int ReadHexByte(
        ReadOnlySpan<byte> data,
        int apostrophe,
        ref int pendingSkip,
        System.Text.StringBuilder text,
        GroupState state,
        int maxCharacters)
    {
        var index = apostrophe + 1;
        if (index + 1 >= data.Length || !TryHex(data[index], out var high) || !TryHex(data[index + 1], out var low))
            return Math.Min(data.Length, index);
        if (pendingSkip > 0)
        {
            pendingSkip--;
        }
        else if (!state.Discarded && text.Length < maxCharacters)
        {
            // For example, \'e9 becomes 0xE9, which is é in cp1252.
            text.Append(FromWindows1252((byte)((high << 4) | low)));
        }
        return index + 2;
    }

    private static bool TryHex(byte value, out int result)
    {
        result = value switch
        {
            >= (byte)'0' and <= (byte)'9' => value - '0',
            >= (byte)'a' and <= (byte)'f' => value - 'a' + 10,
            >= (byte)'A' and <= (byte)'F' => value - 'A' + 10,
            _ => -1,
        };
        return result >= 0;
    }

    private static string FromUtf16Unit(long parameter)
    {
        var unsigned = parameter < 0 ? parameter + 65_536 : parameter;
        // Values outside one UTF-16 unit produce no text.
        return unsigned is < 0 or > 0xFFFF ? string.Empty : ((char)unsigned).ToString();
    }

    private static string Ascii(ReadOnlySpan<byte> bytes)
    {
        var text = new System.Text.StringBuilder(bytes.Length);
        // Only ASCII letters reach this point, so one byte maps to one char.
        foreach (var value in bytes) text.Append((char)value);
        return text.ToString();
    }

    /// <summary>
    /// Old RTF defaults to Windows code page 1252 rather than ISO-8859-1, so respect its C1 punctuation and symbol assignments. Undefined cp1252
    /// positions remain Unicode C1
    /// controls, matching Windows MultiByteToWideChar.
    /// </summary>
    private static char FromWindows1252(byte value) => value switch
    {
        0x80 => '€', 0x82 => '‚', 0x83 => 'ƒ', 0x84 => '„', 0x85 => '…', 0x86 => '†',
        0x87 => '‡', 0x88 => 'ˆ', 0x89 => '‰', 0x8A => 'Š', 0x8B => '‹', 0x8C => 'Œ',
        0x8E => 'Ž', 0x91 => '‘', 0x92 => '’', 0x93 => '“', 0x94 => '”', 0x95 => '•',
        0x96 => '–', 0x97 => '—', 0x98 => '˜', 0x99 => '™', 0x9A => 'š', 0x9B => '›',
        0x9C => 'œ', 0x9E => 'ž', 0x9F => 'Ÿ',
        _ => (char)value,
    };

    /// <summary>
    /// State of an RTF group: how many fallback characters follow a \uN and whether the group's
    /// content is discarded.
    /// </summary>
    private struct GroupState
    {
        internal int UnicodeSkip;
        internal bool Discarded;
    }
}

/// <summary>
/// Extrator combinado por extensão. A ORDEM da lista é a precedência: o primeiro extrator que
/// devolver texto para o arquivo vence.
/// </summary>
internal sealed class TextExtractionService(
    IReadOnlyList<ITextExtractor>? extractors = null,
    IReadOnlyList<ITextExtractor>? opticalRecognition = null)
{
    // Os extratores de OCR entram logo depois do PDF; os demais formatos vêm em seguida.
    private readonly IReadOnlyList<ITextExtractor> _extractors = extractors ??
        new List<ITextExtractor>(new ITextExtractor[]
        {
            new PdfTextExtractor(),
        }.Concat(opticalRecognition ?? Array.Empty<ITextExtractor>())
          .Concat(new ITextExtractor[]
        {
            new DocxTextExtractor(),
            new XlsxTextExtractor(),
            new PptxTextExtractor(),
            new OpenDocumentTextExtractor(),
            new HtmlTextExtractor(),
            new PlainTextExtractor(),
            new RtfTextExtractor(),
        }));

    /// <summary>
    /// True quando algum extrator aceita o arquivo.
    /// </summary>
    internal bool CanExtractText(string path) =>
        _extractors.Any(extractor => extractor.CanExtract(path));

    /// <summary>
    /// Custo relativo das tentativas de texto disponíveis para um arquivo, SEM extrair nada:
    /// 0 — todos os extratores que servem a ele são baratos (ou nenhum serve);
    /// 2 — apenas caros (OCR); 1 — mistura de caros e baratos. O custo é declarado pela
    /// composição do serviço, nunca presumido pela extensão do arquivo.
    /// </summary>
    internal int CustoEstimado(string path)
    {
        var caro = false;
        var barato = false;
        foreach (var extrator in _extractors)
        {
            if (!extrator.CanExtract(path)) continue;
            // An extractor counts as expensive only when it is in opticalRecognition. With an
            // explicit extractors list, that means the very same instances.
            if (_caros.Contains(extrator)) caro = true; else barato = true;
        }
        // Examples: a file served by PDF and OCR gives 1, one served only by OCR gives 2, and one
        // served by nothing gives 0.
        return !caro ? 0 : !barato ? 2 : 1;
    }

    // Os extratores de OCR, declarados caros pela composição.
    private readonly HashSet<ITextExtractor> _caros =
        opticalRecognition is null ? [] : [.. opticalRecognition];

    /// <summary>
    /// Quando nenhum extrator consegue: se alguma tentativa falhou por I/O, a causa não é "sem
    /// texto" e o estado deve dizer isso. Com adiarCaros, os extratores caros não rodam e, se
    /// algum servia ao arquivo, o resultado é Adiado.
    /// </summary>
    internal TextExtraction ExtractText(string path, bool adiarCaros = false)
    {
        var anyUnreadable = false;
        var anySkipped = false;
        foreach (var extractor in _extractors)
        {
            if (!extractor.CanExtract(path)) continue;

            // Adiado ANTES do cronômetro: a tentativa não acontece e nada entra no
            // diagnóstico fino.
            if (adiarCaros && _caros.Contains(extractor))
            {
                anySkipped = true;
                continue;
            }

            // Custo real medido por extrator, somente com o diagnóstico ligado.
            var rodou = DiagnosticoDeExtracao.Ligado ? System.Diagnostics.Stopwatch.GetTimestamp() : 0L;
            var result = extractor.ExtractText(path);
            if (DiagnosticoDeExtracao.Ligado)
                DiagnosticoDeExtracao.Registrar(extractor.GetType().Name, path,
                    System.Diagnostics.Stopwatch.GetElapsedTime(rodou).TotalMilliseconds,
                    result.Outcome == TextExtractionOutcome.Success && !string.IsNullOrEmpty(result.Text));
            // Sucesso SOMENTE com texto: um extrator devolver Success("") NÃO fecha — o próximo
            // extrator do mesmo arquivo ainda pode conter texto. Um NoText mais adiante também
            // não rebaixa um Unreadable anterior.
            if (result.Outcome == TextExtractionOutcome.Success && !string.IsNullOrEmpty(result.Text))
            {
                DiagnosticoDeExtracao.ContarTentativa(algumExtratorAchouTexto: true);

                return result;
            }
            // An Unreadable is remembered, so a later NoText cannot hide it.
            if (result.Outcome == TextExtractionOutcome.Unreadable)
                anyUnreadable = true;
        }

        // Algum extrator caro foi adiado: o arquivo fica para a leva cara.
        if (anySkipped)
            return TextExtraction.Adiado;

        // This point is reached only when nothing was deferred, so a deferred file is not counted
        // as an attempt. Adiado takes precedence over Unreadable.
        DiagnosticoDeExtracao.ContarTentativa(algumExtratorAchouTexto: false);

        // If any extractor could not read the file, the result is Unreadable rather than NoText.
        return anyUnreadable ? TextExtraction.Unreadable : TextExtraction.NoText;
    }
}
