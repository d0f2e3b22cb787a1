using System.Xml;

namespace LorsaNex.Extraction;

/// <summary>
/// Configuração única dos leitores de XML interno de OOXML: nunca DTD, nunca resolução de
/// entidade externa, ignora comentário e processing instruction, e deixa o fluxo do ZIP
/// para o chamador fechar.
/// </summary>
internal static class OoxmlXml
{
    /// <summary>
    /// CloseInput is false so disposing the reader leaves the entry stream open for the caller's
    /// own using to close.
    /// </summary>
    internal static XmlReaderSettings ReaderSettings { get; } = new()
    {
        DtdProcessing = DtdProcessing.Prohibit,
        XmlResolver = null,
        IgnoreComments = true,
        IgnoreProcessingInstructions = true,
        CloseInput = false,
    };
}
