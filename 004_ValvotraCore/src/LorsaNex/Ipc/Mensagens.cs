/*
 * Declares the records exchanged between agents: thumbnail and download requests that another
 * agent must fulfil, a progress report for one transfer identified by TransferId, and the
 * temporary copy handed to the owner for viewing.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorsaNex.Ipc;

/// <summary>Pedido de miniatura que precisa ser entregue por outro agente.</summary>
internal readonly record struct PedidoDeMiniaturaRemota(
    string ValvotraId, string RowKey, string Assinatura, string TransferId);

/// <summary>Pedido de download que precisa ser entregue por outro agente.</summary>
internal readonly record struct PedidoDeDownload(
    string ValvotraId, string Titulo, string CaminhoRelativo,
    string Identidade, string Assinatura, bool AutorizarNuvem = false,
    string? Consulta = null, IReadOnlyList<string>? Pastas = null);

/// <summary>
/// Progress snapshot of one transfer, where Recebidos and Totais count received and total bytes and
/// Estado holds one of the constants below.
/// </summary>
internal sealed record AgentDownloadPayload(
    string TransferId, string Estado, long Recebidos, long Totais,
    string? Nome = null, string? CaminhoFinal = null, string? Motivo = null,
    long DecorridoMs = 0, long BytesPorSegundo = 0, string? Caminho = null)
{
    /// <summary>
    /// Estado values are plain strings, so a payload carrying any other text is still accepted.
    /// </summary>
    internal const string Solicitando = "solicitando";
    internal const string Transferindo = "transferindo";
    internal const string Recebido = "recebido";
    internal const string Falhou = "falhou";
    internal const string Cancelado = "cancelado";
    internal const string SoNaNuvem = "so-na-nuvem";
    internal const string BaixandoDaNuvem = "baixando-do-icloud";

    /// <summary>
    /// Terminal is false for Solicitando, Transferindo, BaixandoDaNuvem and any unknown Estado;
    /// "so-na-nuvem" counts as finished even though nothing was received.
    /// </summary>
    internal bool Terminal => Estado is Recebido or Falhou or Cancelado or SoNaNuvem;
}

/// <summary>A cópia temporária entregue ao dono para visualização.</summary>
internal sealed record AgentCopiaRecebida(
    string ValvotraId, string? Titulo, string CaminhoRelativo,
    string Caminho, string Nome, long Tamanho);
