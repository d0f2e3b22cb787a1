/*
 * Lowercase kebab-case string reasons for a thumbnail outcome, covering busy state, bad requests,
 * closed channels, silence, protocol, integrity, lost connection, seal and authorization changes.
 */
namespace LorsaNex.Par;

internal static class MotivosDeMiniatura
{
    internal const string Ocupado = "ocupado";
    internal const string PedidoInvalido = "pedido-invalido";
    internal const string CanalFechado = "canal-fechado";
    internal const string Silencio = "silencio";
    internal const string Protocolo = "protocolo";
    internal const string Integridade = "integridade";
    internal const string ConexaoPerdida = "conexao-perdida";
    internal const string Selo = "selo";
    internal const string AutorizacaoMudou = "autorizacao-mudou";
}
