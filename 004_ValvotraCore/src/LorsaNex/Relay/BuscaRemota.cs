/*
 * Defines the JSON wire shapes for a remote search: a request naming a target and query, a
 * response with a status and result list, and the result items. JsonPropertyName attributes fix
 * each field name, and the source-generated context below serializes all three records while
 * omitting null properties.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorsaNex.Relay;

/// <summary>
/// Limit defaults to 50 for callers that omit it, and a null e2ee value is left out of written
/// JSON.
/// </summary>
public sealed record PedidoDeBusca(
    [property: JsonPropertyName("request_id")] string RequestId,
    [property: JsonPropertyName("target")] string Target,
    [property: JsonPropertyName("query")] string Query,
    [property: JsonPropertyName("limit")] int Limit = 50,
    [property: JsonPropertyName("e2ee")] string? Selado = null);

/// <summary>
/// The four Visual properties are JsonIgnore, so they never travel on the wire and exist only on
/// the local object.
/// </summary>
public sealed record RespostaDeBusca(
    [property: JsonPropertyName("request_id")] string RequestId,
    [property: JsonPropertyName("from")] string From,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("resultados")] IReadOnlyList<ResultadoRemoto> Resultados,
    [property: JsonPropertyName("truncado")] bool Truncado = false,
    [property: JsonPropertyName("erro")] string? Erro = null,
    [property: JsonPropertyName("e2ee")] string? Selado = null,
    [property: JsonIgnore] bool? VisualExecutada = null,
    [property: JsonIgnore] bool? VisualHaMais = null,
    [property: JsonIgnore] string? VisualCursor = null,
    [property: JsonIgnore] string? VisualMotivo = null);

/// <summary>
/// Localizacao, Chave and Assinatura default to null and are then dropped from written output by
/// the WhenWritingNull setting.
/// </summary>
public sealed record ResultadoRemoto(
    [property: JsonPropertyName("titulo")] string Titulo,
    [property: JsonPropertyName("caminho")] string Caminho,
    [property: JsonPropertyName("pasta")] string Pasta,
    [property: JsonPropertyName("trecho")] string Trecho,
    [property: JsonPropertyName("achadoEm")] string AchadoEm,
    [property: JsonPropertyName("localizacao")] string? Localizacao = null,
    [property: JsonPropertyName("chave")] string? Chave = null,
    [property: JsonPropertyName("assinatura")] string? Assinatura = null);

[JsonSerializable(typeof(PedidoDeBusca))]
[JsonSerializable(typeof(RespostaDeBusca))]
[JsonSerializable(typeof(ResultadoRemoto))]
[JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
internal sealed partial class BuscaRemotaJson : JsonSerializerContext
{
}
