using LorsaNex.Par;

namespace LorsaNex.Impressao;

/// <summary>Os códigos de erro do renderizador, da família de <c>ImpressaoRemota.Erro</c>.</summary>
internal static class Codigo
{
    /// <summary>O arquivo sumiu ou não pôde ser lido do disco.</summary>
    internal const byte ProblemaNoArquivo = ImpressaoRemota.Erro.ArquivoNaoEncontrado;

    /// <summary>O arquivo não vira páginas: vazio, grande demais, corrompido.</summary>
    internal const byte PdfInvalido = ImpressaoRemota.Erro.FalhouAoRenderizar;

    /// <summary>O PDF pede senha para abrir.</summary>
    internal const byte PdfProtegido = ImpressaoRemota.Erro.FalhouAoRenderizar;
}
