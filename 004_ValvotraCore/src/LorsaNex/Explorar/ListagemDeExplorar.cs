/*
 * Describes a local-disk listing response serialized to JSON, carrying items, a paging cursor,
 * truncation and error fields, plus a shortcut for failures.
 */
using System.Text.Json.Serialization;

namespace LorsaNex.Explorar;

/// <summary>Resposta de uma listagem no disco local.</summary>
internal sealed record RespostaDeExplorar(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("itens")] IReadOnlyList<ItemDoExplorar>? Itens = null,
    [property: JsonPropertyName("haMais")] bool HaMais = false,
    [property: JsonPropertyName("cursor")] string? Cursor = null,
    [property: JsonPropertyName("truncado")] bool Truncado = false,
    [property: JsonPropertyName("erro")] string? Erro = null)
{
    /// <summary>
    /// Serialized as "v"; defaults to 1 unless set at initialization.
    /// </summary>
    [JsonPropertyName("v")]
    public int V { get; init; } = 1;

    /// <summary>Itens em lista não-nula, vazia na ausência.</summary>
    [JsonIgnore]
    internal IReadOnlyList<ItemDoExplorar> Lista => Itens ?? Array.Empty<ItemDoExplorar>();

    /// <summary>
    /// Failures carry an empty item array rather than null, so "itens" serializes as an empty list,
    /// with HaMais and Truncado false and Cursor null.
    /// </summary>
    internal static RespostaDeExplorar Falha(string status, string? erro = null) =>
        new(status, Array.Empty<ItemDoExplorar>(), Erro: erro);
}
