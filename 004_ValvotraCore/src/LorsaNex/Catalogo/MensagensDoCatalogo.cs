/*
 * Defines the JSON wire records for catalog exchange: a request, and a response that carries
 * batches of changes. Each property has a fixed JSON name through JsonPropertyName, so the
 * serialized bytes use the same keys on both sides. Instants travel as long Unix milliseconds
 * rather than date text. Optional trailing parameters get defaults, so a missing field
 * deserializes to a known value.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace LorsaNex.Catalogo;

/// <summary>
/// Pedido de catálogo. Cabe inteiro em um envelope e nunca é fragmentado.
/// </summary>
internal sealed record PedidoDeCatalogo(
    [property: JsonPropertyName("request_id")] string RequestId,
    [property: JsonPropertyName("target")] string Target,
    [property: JsonPropertyName("desde")] long Desde,
    [property: JsonPropertyName("de")] string De = "");

// "modificado" viaja em milissegundos Unix (ver Instante).

internal sealed record AlteracaoNoFio(
    [property: JsonPropertyName("seq")] int Sequencia,
    [property: JsonPropertyName("op")] int Operacao,
    [property: JsonPropertyName("chave")] string RowKey,
    [property: JsonPropertyName("titulo")] string Titulo,
    [property: JsonPropertyName("caminho")] string Caminho,
    [property: JsonPropertyName("assinatura")] string Assinatura,
    [property: JsonPropertyName("origem")] string Origem,
    [property: JsonPropertyName("loc_id")] string LocalizacaoId,
    [property: JsonPropertyName("loc_nome")] string LocalizacaoNome,
    [property: JsonPropertyName("tamanho")] long Tamanho,
    [property: JsonPropertyName("modificado")] long ModificadoEm,
    [property: JsonPropertyName("corpo")] int Corpo = 0,
    [property: JsonPropertyName("texto")] string? Texto = null);

/// <summary>
/// A batch ties one version number to its list of changes, and the changes are serialized in the
/// order the list holds them.
/// </summary>
internal sealed record LoteNoFio(
    [property: JsonPropertyName("versao")] long Versao,
    [property: JsonPropertyName("alteracoes")] IReadOnlyList<AlteracaoNoFio> Alteracoes);

/// <summary>
/// The response has the same request_id field as the request, and From names the sender. Status is
/// free text, and VersaoFinal is one number stored apart from each batch's own version.
/// </summary>
internal sealed record RespostaDeCatalogo(
    [property: JsonPropertyName("request_id")] string RequestId,
    [property: JsonPropertyName("from")] string From,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("lotes")] IReadOnlyList<LoteNoFio> Lotes,
    [property: JsonPropertyName("versao_final")] long VersaoFinal,
    // "" = sem geração informada.
    [property: JsonPropertyName("geracao")] string Geracao = "");
