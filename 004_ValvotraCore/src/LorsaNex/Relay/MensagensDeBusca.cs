/*
 * Holds a status code and the Portuguese user-facing texts shown when a search or a connection to
 * another device fails.
 */
namespace LorsaNex.Relay;

internal static class MensagensDeBusca
{
    /// <summary>
    /// Machine-readable status, kept apart from the display texts below.
    /// </summary>
    internal const string StatusIndisponivel = "indisponivel";

    internal const string TextoIndisponivel =
        "O aparelho não conseguiu buscar: ele não está conseguindo atender buscas protegidas agora. Tente novamente em instantes.";

    internal const string TextoRecusaMuda =
        "O aparelho não conseguiu buscar: ele não aceitou a busca protegida e não informou o motivo.";

    /// <summary>
    /// A short banner-style text, unlike the full sentences of the other messages.
    /// </summary>
    internal const string TextoAtualizacaoObrigatoria =
        "Atualização obrigatória pendente — uso entre aparelhos desligado";

    internal const string TextoSemConexaoDireta =
        "Não foi possível conectar ao aparelho: nem a conexão direta nem o servidor de retransmissão ficaram disponíveis. Tente novamente.";
}
