namespace Valvotra.Core.Visual;

/// <summary>
/// O que volta do agente depois da <b>pesquisa</b>, para a camada viva decidir se aceita.
/// </summary>
/// <param name="Geracao">Selo do pedido, ecoado de volta: quem recebeu aceita ou descarta.</param>
/// <param name="Indisponivel">Preenchido quando o agente não devolve acertos.</param>
/// <param name="Acertos"><c>null</c> = houve erro que merece aviso. Vazio = nenhum parecido (não é aviso).</param>
/// <param name="Cursor">A continuação para o (+ Resultado).</param>
/// <param name="HaMais">O agente tem mais acertos depois deste lote.</param>
public sealed record RespostaDaBuscaVisual(
    long Geracao,
    IReadOnlyList<AcertoVisual>? Acertos,
    string? Indisponivel,
    string? Cursor = null,
    bool HaMais = false);
