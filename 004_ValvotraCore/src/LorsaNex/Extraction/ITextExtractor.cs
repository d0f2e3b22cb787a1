namespace LorsaNex.Extraction;

/// <summary>Um extrator de texto de um formato de arquivo.</summary>
internal interface ITextExtractor
{
    bool CanExtract(string path);

    TextExtraction ExtractText(string path);
}

/// <summary>Como terminou uma extração de texto.</summary>
internal enum TextExtractionOutcome
{
    /// <summary>Texto lido.</summary>
    Text,

    /// <summary>O mesmo que <see cref="Text"/>, no nome que o serviço usa.</summary>
    Success = Text,

    /// <summary>O mesmo que <see cref="Text"/>, no nome que o indexador usa.</summary>
    Extracted = Text,

    /// <summary>O arquivo foi lido e não tem texto.</summary>
    NoText,

    /// <summary>O arquivo não pôde ser lido (será tentado de novo).</summary>
    Unreadable,

    /// <summary>Só extratores caros serviam, e ficaram para depois.</summary>
    Adiado,
}
