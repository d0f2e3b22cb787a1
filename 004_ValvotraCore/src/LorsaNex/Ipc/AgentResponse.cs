/*
 * Describes one reply as an immutable record: a required Ok flag, an optional error code and
 * message, and many optional payload slots that all default to null, so a reply fills only the
 * slots it needs. Failure gives a short form for error replies.
 */
using System.Collections.Generic;
using LorsaNex.Indexing;

namespace LorsaNex.Ipc;

/// <summary>
/// Removed and Favorito are nullable, so a null can mean "not set", which differs from zero or
/// false.
/// </summary>
internal sealed record AgentResponse(
    bool Ok,
    string? Code = null,
    string? Error = null,
    IndexingReport? Report = null,
    WalkPayload? Walk = null,
    AgentStatePayload? State = null,
    AgentProgressPayload? Progress = null,
    AgentDownloadPayload? Download = null,
    IReadOnlyList<AgentCopiaRecebida>? Recebidos = null,
    int? Removed = null,
    AgentVisualEstadoPayload? Visual = null,
    AgentVisualBuscaPayload? VisualBusca = null,
    AgentVisualMiniaturaPayload? VisualMiniatura = null,
    AgentMiniaturaRemotaPayload? MiniaturaRemota = null,
    AgentImpressaoConfiguracaoPayload? ImpressaoConfiguracao = null,
    IReadOnlyList<AgentDestinoDeImpressao>? DestinosDeImpressao = null,
    AgentImpressorasDoParPayload? ImpressorasDoPar = null,
    AgentImpressaoTrabalhoPayload? Trabalho = null,
    string? Livro = null,
    AgentArquivosRecebidosPayload? ArquivosRecebidos = null,
    AgentEnvioPayload? Envio = null,
    bool? Favorito = null,
    AgentBuscaPeloParPayload? BuscaPeloPar = null,
    AgentAtualizacaoPayload? Atualizacao = null,
    AgentUsoRemotoPayload? UsoRemoto = null)
{
    /// <summary>
    /// Sets Ok to false with the given code and message, leaving every payload null.
    /// </summary>
    internal static AgentResponse Failure(string code, string error) =>
        new(Ok: false, Code: code, Error: error);
}
