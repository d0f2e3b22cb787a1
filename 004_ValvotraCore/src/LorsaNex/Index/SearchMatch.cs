namespace LorsaNex.Index;

/// <summary>Onde o termo foi achado: no nome do arquivo ou no texto dele.</summary>
internal enum SearchMatch
{
    Name,

    /// <summary>O mesmo que <see cref="Name"/>, no nome que o store usa.</summary>
    Title = Name,

    Content,
}

/// <summary>
/// O que o FTS5 deste SQLite sabe fazer: existir e ignorar acento.
/// </summary>
internal readonly record struct Fts5Probe(bool Available, bool Works)
{
    internal bool IsAvailable => Available;

    internal bool IgnoresDiacritics => Works;
}
