using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace LorsaNex.Extraction;

/// <summary>
/// Extracts the visible text of an HTML page (<c>.html</c>, <c>.htm</c>).
/// </summary>
internal sealed class HtmlTextExtractor : ITextExtractor
{
    private static readonly HashSet<string> SupportedExtensions = new(StringComparer.OrdinalIgnoreCase) { "html", "htm" };

    // Elements whose contents are code or styling rather than text; they are shed whole.
    private static readonly HashSet<string> DiscardedTags = new(StringComparer.Ordinal) { "script", "style" };
    
    private readonly int _maxCharacters;
    private readonly int _maxBytes;

    internal HtmlTextExtractor(int maxCharacters = 1_000_000, int maxBytes = 8 * 1024 * 1024)
    {
        _maxCharacters = maxCharacters;
        _maxBytes = maxBytes;
    }

    public bool CanExtract(string path)
    {
        var extension = Path.GetExtension(path);
        // Same extension rule as the other extractors: compared without the dot,
        // case-insensitively.
        return extension.Length > 1 && SupportedExtensions.Contains(extension[1..]);
    }

    public TextExtraction ExtractText(string path)
    {
        // Only the first _maxBytes bytes are read. A null result maps to Unreadable and an empty
        // file to NoText.
        var data = PlainTextExtractor.ReadPrefix(path, _maxBytes);
        if (data is null) return TextExtraction.Unreadable;
        if (data.Length == 0) return TextExtraction.NoText;

        var page = PlainTextDecoder.Decode(data);
        if (page is null) return TextExtraction.NoText;

        var visible = ReadVisibleText(page, _maxCharacters);
        return visible.Length == 0 ? TextExtraction.NoText : TextExtraction.FromText(visible);
    }

    /// <summary>
    /// Walks the markup once, keeping the text a reader would see and throwing the rest away. The markup
    /// is never handed to a parser as a tree: a page with hundreds of thousands of elements would only be
    /// materialised to be discarded.
    /// </summary>
    private static string ReadVisibleText(string page, int maxCharacters)
    {
        var builder = new HtmlTextBuilder(maxCharacters);
        var position = 0;

        // Scanning stops once the builder reaches the character limit, so the rest of a large page
        // is skipped.
        while (position < page.Length && !builder.ReachedLimit)
        {
            var character = page[position];

            if (character == '<')
            {
                position = ReadMarkup(page, position, builder);
                continue;
            }

            if (character == '&')
            {
                position = ReadEntity(page, position, builder);
                continue;
            }

            if (char.IsWhiteSpace(character))
            {
                // Whitespace in running text collapses into a single pending space.
                builder.MarkPendingSpace();
                position++;
                continue;
            }

            builder.Append(character);
            position++;
        }

        return builder.Finish();
    }

    /// <summary>Reads a comment, a declaration, or one tag attributes and all.</summary>
    private static int ReadMarkup(string page, int start, HtmlTextBuilder builder)
    {
        if (Matches(page, start, "<!--"))
        {
            var end = page.IndexOf("-->", start + 4, StringComparison.Ordinal);
            // An unclosed comment swallows the rest of the page.
            return end < 0 ? page.Length : end + 3;
        }

        if (start + 1 < page.Length && (page[start + 1] == '!' || page[start + 1] == '?'))
        {
            // <!DOCTYPE ...> and processing instructions carry nothing a user would search.
            var end = page.IndexOf('>', start + 1);
            // Skips to the first '>', without regard to quotes.
            return end < 0 ? page.Length : end + 1;
        }

        var closing = start + 1 < page.Length && page[start + 1] == '/';
        var nameStart = start + (closing ? 2 : 1);

        // E.g. "a < b" or "<3" writes '<' as text and resumes just after it.
        if (nameStart >= page.Length || !char.IsAsciiLetter(page[nameStart]))
        {
            // A bare "<" in running text, which the author did not escape: write it out.
            builder.Append('<');
            return start + 1;
        }

        var nameEnd = nameStart;
        while (nameEnd < page.Length && (char.IsAsciiLetterOrDigit(page[nameEnd]) || page[nameEnd] == '-')) nameEnd++;
        // Lowercased so "SCRIPT" or "Style" match the lists.
        var name = page[nameStart..nameEnd].ToLowerInvariant();

        // The open tag always ends, even on a page whose markup never closes it.
        var tagEnd = SkipToTagEnd(page, nameEnd);

        if (!closing && DiscardedTags.Contains(name))
        {
            // A <script> whose source contains a literal "<p>" must not end up in the indexed text.
            var contentEnd = page.IndexOf("</" + name, tagEnd, StringComparison.OrdinalIgnoreCase);
            // The close tag is found case-insensitively and skipped past its '>'. A script with no
            // close tag discards everything after it.
            return contentEnd < 0 ? page.Length : SkipToTagEnd(page, contentEnd + 2 + name.Length);
        }

        // Anything not listed is treated as a paragraph break, so a tag introduced after this list closes does not run two paragraphs together.
        if (!InlineTags.Contains(name)) builder.AppendLineBreak();

        return tagEnd;
    }

    /// <summary>One past the > that ends a tag, skipping anything quoted so a ">" inside an attribute value is not taken for the end of the tag.</summary>
    private static int SkipToTagEnd(string page, int from)
    {
        // '\0' means outside quotes. An unbalanced quote runs to the end of the page.
        char quote = '\0';
        for (var position = from; position < page.Length; position++)
        {
            var character = page[position];

            if (quote != '\0')
            {
                if (character == quote) quote = '\0';
                continue;
            }

            if (character is '"' or '\'')
            {
                quote = character;
                continue;
            }

            if (character == '>') return position + 1;
        }

        return page.Length;
    }

    /// <summary>
    /// Copies a character reference through. An unrecognised name is left exactly as the markup spelled it: a value
    /// containing &amp;foo; indexes as &amp;foo;, not as a space and not as the word vanishing.
    /// </summary>
    private static int ReadEntity(string page, int start, HtmlTextBuilder builder)
    {
        // An entity is short or it is not an entity: a stray "&" must not run the cursor to the end of the file hunting for a ";".
        var limit = Math.Min(page.Length, start + 32);
        var semicolon = -1;
        for (var position = start + 1; position < limit; position++)
        {
            if (page[position] == ';')
            {
                semicolon = position;
                break;
            }

            if (char.IsWhiteSpace(page[position]) || page[position] == '&' || page[position] == '<') break;
        }

        if (semicolon < 0)
        {
            builder.Append('&');
            return start + 1;
        }
        
        // A resolved reference replaces everything from '&' through ';'.
        if (HtmlEntities.Resolve(page[(start + 1)..semicolon]) is { } resolved)
        {
            builder.AppendText(resolved);
            return semicolon + 1;
        }

        // ";" is consumed along with a real named entity; an unknown reference stays put, so
        // text that mentions "&nosuch;" still indexes.
        builder.Append('&');
        return start + 1;
    }

    private static bool Matches(string page, int at, string prefix)
        => at + prefix.Length <= page.Length
           && page.AsSpan(at, prefix.Length).SequenceEqual(prefix);

    /// <summary>
    /// Inline tags: no line break is written for them, so text on either side stays in the same run.
    /// Every tag not listed here is treated as a block boundary and gets a line break.
    /// </summary>
    private static readonly HashSet<string> InlineTags = new(StringComparer.Ordinal)
    {
        "a", "abbr", "acronym", "b", "bdi", "bdo", "big", "cite", "code", "data", "del", "dfn", "em",
        "font", "i", "img", "ins", "kbd", "label", "map", "mark", "meter", "nobr", "output", "picture",
        "q", "rp", "rt", "ruby", "s", "samp", "select", "small", "span", "strike", "strong", "sub", "sup",
        "svg", "time", "tt", "u", "var", "wbr",
    };

    /// <summary>Collects the visible text, collapsing whitespace and stopping at the character limit.</summary>
    private sealed class HtmlTextBuilder
    {
        private readonly int _maxCharacters;
        private readonly StringBuilder _text;
        private bool _pendingSpace;

        public HtmlTextBuilder(int maxCharacters)
        {
            _maxCharacters = maxCharacters;
            _text = new StringBuilder();
        }
        
        /// <summary>Whether the limit was reached.</summary>
        internal bool ReachedLimit { get; private set; }

        /// <summary>
        /// Trim drops a leading or trailing line break left by block tags at either end.
        /// </summary>
        internal string Finish() => _text.ToString().Trim();

        /// <summary>Marks that whitespace was in the markup, so one space is written before the next text that follows, and only one.</summary>
        internal void MarkPendingSpace()
        {
            // Only a flag is set, so any run of whitespace yields at most one space.
            _pendingSpace = true;
        }

        internal void AppendLineBreak()
        {
            // A pending space is dropped at a break, so no line ends or starts with a stray space.
            _pendingSpace = false;
            // Consecutive block tags never produce blank lines.
            if (_text.Length == 0 || _text[^1] == '\n') return;
            AppendRaw("\n");
        }

        /// <summary>Appends one character of running text, joining it to the word already written.</summary>
        internal void Append(char c) => AppendText(c.ToString());

        /// <summary>Appends a fragment of text, preceded by one space if whitespace is pending and the output is not at a line start.</summary>
        internal void AppendText(string fragment)
        {
            if (fragment.Length == 0)
            {
                return;
            }

            if (_pendingSpace)
            {
                _pendingSpace = false;
                // No space is written at the start of the output or right after a newline.
                if (_text.Length > 0 && _text[^1] != '\n') AppendRaw(" ");
            }

            AppendRaw(fragment);
        }

        private void AppendRaw(string fragment)
        {
            // Once the limit is hit, every later append is ignored.
            if (ReachedLimit) return;

            var remaining = _maxCharacters - _text.Length;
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

            var take = remaining;                        // never strand a surrogate half at the cut
            // E.g. 2 chars remain and the second is a high surrogate: only 1 is taken.
            if (char.IsHighSurrogate(fragment[take - 1])) take--;
            _text.Append(fragment, 0, take);
            ReachedLimit = true;
        }
    }
}
