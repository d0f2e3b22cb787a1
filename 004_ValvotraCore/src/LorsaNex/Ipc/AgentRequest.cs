/*
 * Defines a JSON-mapped request record whose properties bind to fixed camelCase, often Portuguese,
 * keys, with only the command key required, plus a fixed set of cancellation-origin strings.
 * Normalizar folds any incoming origin text onto that set, so code reading a request's
 * OrigemDoCancelamento gets one of six known values.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorsaNex.Ipc;

/// <summary>
/// Every parameter except Command has a default, so a payload that lacks a key deserializes to
/// null, false or 0 instead of failing. The nullable bools and ints let a handler tell an absent
/// key from an explicit false or zero; Lado and Apresentacao cannot, since both read 0.
/// </summary>
internal sealed record AgentRequest(
    [property: JsonPropertyName("command")] string Command,
    [property: JsonPropertyName("path")] string? Path = null,
    [property: JsonPropertyName("valvotraId")] string? ValvotraId = null,
    [property: JsonPropertyName("titulo")] string? Titulo = null,
    [property: JsonPropertyName("caminhoRelativo")] string? CaminhoRelativo = null,
    [property: JsonPropertyName("transferId")] string? TransferId = null,
    [property: JsonPropertyName("identidade")] string? Identidade = null,
    [property: JsonPropertyName("assinatura")] string? Assinatura = null,
    [property: JsonPropertyName("autorizarNuvem")] bool AutorizarNuvem = false,
    [property: JsonPropertyName("consulta")] string? Consulta = null,
    [property: JsonPropertyName("pastas")] IReadOnlyList<string>? Pastas = null,
    [property: JsonPropertyName("folderId")] string? FolderId = null,
    [property: JsonPropertyName("lado")] int Lado = 0,
    [property: JsonPropertyName("apresentacao")] int Apresentacao = 0,
    [property: JsonPropertyName("mostrarMiniaturasRemotas")] bool? MostrarMiniaturasRemotas = null,
    [property: JsonPropertyName("origemDoCancelamento")] string? OrigemDoCancelamento = null,
    [property: JsonPropertyName("destinos")] IReadOnlyList<string>? Destinos = null,
    [property: JsonPropertyName("envioId")] string? EnvioId = null,
    [property: JsonPropertyName("ofertaId")] string? OfertaId = null,
    [property: JsonPropertyName("recebidoId")] string? RecebidoId = null,
    [property: JsonPropertyName("permitirReceber")] bool? PermitirReceber = null,
    [property: JsonPropertyName("permitirImpressao")] bool? PermitirImpressao = null,
    [property: JsonPropertyName("impressorasEscolhidas")] IReadOnlyList<string>? ImpressorasEscolhidas = null,
    [property: JsonPropertyName("impressaoPar")] string? ImpressaoPar = null,
    [property: JsonPropertyName("impressaoCaminho")] string? ImpressaoCaminho = null,
    [property: JsonPropertyName("impressaoChave")] string? ImpressaoChave = null,
    [property: JsonPropertyName("impressaoTamanho")] long? ImpressaoTamanho = null,
    [property: JsonPropertyName("impressaoImpressora")] string? ImpressaoImpressora = null,
    [property: JsonPropertyName("impressaoCopias")] int? ImpressaoCopias = null,
    [property: JsonPropertyName("impressaoNome")] string? ImpressaoNome = null,
    [property: JsonPropertyName("impressaoPrintId")] string? ImpressaoPrintId = null,
    [property: JsonPropertyName("janelaPid")] int? JanelaPid = null,
    [property: JsonPropertyName("visualApos")] string? VisualApos = null,
    [property: JsonPropertyName("favorito")] bool? Favorito = null,
    [property: JsonPropertyName("corpoDaBusca")] string? CorpoDaBusca = null,
    [property: JsonPropertyName("prazoMs")] int? PrazoMs = null,
    [property: JsonPropertyName("gatilho")] string? Gatilho = null);

/// <summary>
/// Each constant is the exact text for one cancellation source, and Outro is also the fallback for
/// anything unrecognized.
/// </summary>
internal static class OrigensDoCancelamento
{
    internal const string BotaoDoCartao = "botao-do-cartao";
    internal const string ComandoDaLinha = "comando-da-linha";
    internal const string NovaBusca = "nova-busca";
    internal const string Fechamento = "fechamento";
    internal const string TrocaDeSelecao = "troca-de-selecao";
    internal const string Outro = "outro";

    /// <summary>
    /// The match is ordinal and case-sensitive: "nova-busca" comes back unchanged, while
    /// "Nova-Busca", an empty string and null all become "outro", so callers only ever see one of
    /// the six constants.
    /// </summary>
    internal static string Normalizar(string? origem)
    {
        return origem is BotaoDoCartao or ComandoDaLinha or NovaBusca
            or Fechamento or TrocaDeSelecao ? origem : Outro;
    }
}
