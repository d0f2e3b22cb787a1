/*
 * Defines the JSON wire records for replies to a remote search. ResultadoRemoto turns one local
 * index hit into a result with Portuguese property names, and RespostaDeBusca wraps a list of
 * those with the request id, sender, status and optional error, truncation flag and E2EE marker.
 */
using System.Text.Json.Serialization;

namespace LorsaNex.Relay;

internal sealed record ResultadoRemoto(
    [property: JsonPropertyName("titulo")] string Titulo,
    [property: JsonPropertyName("caminho")] string Caminho,
    [property: JsonPropertyName("pasta")] string Pasta,
    [property: JsonPropertyName("trecho")] string Trecho,
    [property: JsonPropertyName("achadoEm")] string AchadoEm,
    [property: JsonPropertyName("localizacao")] string? Localizacao = null,
    [property: JsonPropertyName("chave")] string? Chave = null,
    [property: JsonPropertyName("assinatura")] string? Assinatura = null)
{
    /// <summary>
    /// Indica se o resultado carrega a <c>chave</c> de identidade estável.
    /// </summary>
    internal bool TemIdentidade => !string.IsNullOrWhiteSpace(Chave);

    /// <summary>
    /// A match type other than Content is reported as "titulo". Chave comes from RowKey, so
    /// TemIdentidade is false when the row key is blank. Assinatura is always left null here.
    /// </summary>
    internal static ResultadoRemoto De(Index.SearchHit acerto) =>
        new(acerto.Title,
            acerto.RelativePath,
            acerto.FolderName,
            acerto.Snippet,
            acerto.MatchedIn == Index.SearchMatch.Content ? "conteudo" : "titulo",
            Localizacao: PastaDe(acerto.AbsolutePath),
            Chave: acerto.RowKey);

    /// <summary>
    /// Returns the directory part of the path, for example "/docs/a.txt" gives "/docs". A blank
    /// path, a path with no directory (such as a root), or an ArgumentException from
    /// GetDirectoryName gives null instead.
    /// </summary>
    private static string? PastaDe(string caminhoAbsoluto)
    {
        if (string.IsNullOrWhiteSpace(caminhoAbsoluto))
        {
            return null;
        }

        try
        {
            var dir = System.IO.Path.GetDirectoryName(caminhoAbsoluto);
            return string.IsNullOrWhiteSpace(dir) ? null : dir;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }
}

internal sealed record RespostaDeBusca(
    [property: JsonPropertyName("request_id")] string RequestId,
    [property: JsonPropertyName("from")] string From,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("resultados")] IReadOnlyList<ResultadoRemoto> Resultados,
    [property: JsonPropertyName("truncado")] bool Truncado = false,
    [property: JsonPropertyName("erro")] string? Erro = null,
    // Marcador E2EE da resposta.
    [property: JsonPropertyName("e2ee")] string? Selado = null,
    // Continuação paginada do visual (defaults, sem JsonPropertyName). Nunca
    // serializados.
    [property: JsonIgnore] bool? VisualExecutada = null,
    [property: JsonIgnore] bool? VisualHaMais = null,
    [property: JsonIgnore] string? VisualCursor = null,
    [property: JsonIgnore] string? VisualMotivo = null);
