/*
 * Holds the fixed user-facing sentences for authorization states as public string constants.
 */
namespace Valvotra.Autorizacao;

/// <summary>
/// Frases estáveis da revelação de estados da autorização.
/// </summary>
public static class TextosDaAutorizacao
{
    /// <summary>
    /// Shown while this PC's entry awaits approval; says the request stays stored and the screen
    /// refreshes itself.
    /// </summary>
    public const string EntradaPendente =
        "Aguardando autorização. O pedido já foi enviado e fica guardado até ser decidido: ele aparece em Aparelhos, em qualquer aparelho já autorizado, assim que o Valvotra estiver aberto nele. Quando for aprovado, este PC entra na conta e esta tela se atualiza sozinha.";

    /// <summary>
    /// Shown once a request to approve this PC's new key has been sent.
    /// </summary>
    public const string ChaveNovaPendente =
        "Pedido enviado. Assim que um aparelho já autorizado aprovar a chave nova, a busca entre eles volta a funcionar. Esta tela se atualiza sozinha.";

    /// <summary>
    /// Explains that the key changed unapproved and cross-device search fails until approval.
    /// </summary>
    public const string ChaveNovaExplicacao =
        "A chave deste PC mudou (por exemplo, depois de uma reinstalação) e ainda não foi aprovada. Até lá, a busca com os outros aparelhos não funciona.";

    /// <summary>
    /// Shown when the server could not confirm whether the account has devices; nothing was
    /// decided.
    /// </summary>
    public const string PrimeiroPorConfirmar =
        "Não foi possível confirmar com o servidor se esta conta já tem aparelhos. Nada foi decidido — o Valvotra tenta de novo sozinho.";

    /// <summary>
    /// Shown after an update request is sent and awaits an authorized device.
    /// </summary>
    public const string AtualizacaoPendente =
        "Pedido de atualização enviado. Assim que um aparelho já autorizado aprovar, a busca entre eles volta a funcionar. Esta tela se atualiza sozinha.";
}
