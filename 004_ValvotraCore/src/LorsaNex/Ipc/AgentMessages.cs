/*
 * Immutable positional records describing received and in-progress items and a print configuration
 * that pairs the chosen printer names with every available printer and its eligibility flags.
 */
using System.Collections.Generic;

namespace LorsaNex.Ipc;

/// <summary>
/// Temporario defaults to false, so callers may omit it.
/// </summary>
internal sealed record AgentRecebidoItem(string Id, string Origem, string RemetenteNome, string Nome, string Caminho, long Tamanho, long RecebidoEm, bool Visualizado, bool Temporario = false);
internal sealed record AgentRecebendoItem(string Id, string Nome, string RemetenteNome, long Recebidos, long Total);
internal sealed record AgentImpressaoConfiguracaoPayload(bool Ligada, IReadOnlyList<string> Escolhidas, IReadOnlyList<AgentImpressoraDoDestino> Todas, string Procedencia);
internal sealed record AgentImpressoraDoDestino(string Nome, bool EhPadraoDoWindows, bool EstadoDuvidoso, bool PodeSerEscolhida, string PorQueNao);
internal sealed record AgentDestinoDeImpressao(string ValvotraId, string Nome);
