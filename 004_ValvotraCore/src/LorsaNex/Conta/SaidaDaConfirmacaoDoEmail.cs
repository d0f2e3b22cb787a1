namespace LorsaNex.Conta;

/// <summary>
/// O que a tela da confirmação de e-mail desenha, e a sessão obtida.
/// </summary>
/// <param name="Diagnostico">O detalhe técnico do desfecho.</param>
/// <param name="Sessao">A sessão da conta — nula enquanto o e-mail ainda precisa de confirmação.</param>
internal sealed record SaidaDaConfirmacaoDoEmail(
    EtapaDaConfirmacaoDoEmail Etapa,
    string Mensagem,
    bool Erro,
    string Diagnostico = "",
    SessaoValvotra? Sessao = null);
