namespace LorsaNex.Indexing;

/// <summary>O que aconteceu com um arquivo na indexação (e o contador em que ele entra).</summary>
internal enum FileIndexOutcome
{
    Found,
    Extracted,
    MarkedWithoutText,
    Unchanged,
    Unreadable,
    CloudOnly,
    WithoutExtractor,
    NotAllowed,
    Missing,
    Adiado,
}
