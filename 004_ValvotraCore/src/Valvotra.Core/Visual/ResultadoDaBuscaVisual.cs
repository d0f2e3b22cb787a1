using System.Collections.Generic;

namespace Valvotra.Core.Visual;

/// <summary>
/// O que a busca por imagem entrega: os melhores acertos, ou a razão de não entregar nada.
/// </summary>
/// <param name="Indisponivel">
/// Por que não deu para buscar nada. Vazio não é erro — é só a razão, que a página diz.
/// </param>
/// <param name="Cursor">Para onde pedir o próximo pedaço; nulo quando não há mais para onde ir.</param>
/// <param name="HaMais">Há comparações depois deste pedaço.</param>
public sealed record ResultadoDaBuscaVisual(
    IReadOnlyList<AcertoVisual> Acertos,
    int TotalComparado,
    long DuracaoMs,
    string? Indisponivel,
    string? Cursor = null,
    bool HaMais = false)
{
    /// <summary>
    /// Looks only at Acertos, so TotalComparado or HaMais can be set while this is false.
    /// </summary>
    public bool TemResultados => Acertos.Count > 0;

    /// <summary>
    /// Builds a result with no hits and zero counts; Cursor stays null and HaMais false, so paging
    /// ends. A null motivo leaves no reason.
    /// </summary>
    public static ResultadoDaBuscaVisual Vazio(string? motivo = null) =>
        new(System.Array.Empty<AcertoVisual>(), 0, 0, motivo);
}
