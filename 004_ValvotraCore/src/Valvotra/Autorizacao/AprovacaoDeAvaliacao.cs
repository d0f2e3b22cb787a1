namespace Valvotra.Autorizacao;

/// <summary>
/// A declaração de isolamento de uma conta de avaliação: o texto canônico que
/// o aparelho pedinte assina para dizer que este pedido é dele, nesta conta.
/// </summary>
public static class DeclaracaoDeIsolamento
{
    public const string Formato = "valvotra-declaracao-de-isolamento-v1";

    public static string Canonico(string contaId, CartaoDoAparelho cartao) => string.Join('\n',
        Formato,
        "conta_id=" + contaId,
        "valvotra_id=" + cartao.ValvotraId,
        "epoca=" + cartao.Epoca,
        "pk_acordo=" + cartao.PkAcordo,
        "pk_assinatura=" + cartao.PkAssinatura);
}

/// <summary>
/// A aprovação de um pedido pela declaração de isolamento conferida: só nasce
/// por <see cref="Conferida"/> e só vale para o pedido de que nasceu.
/// </summary>
public sealed class AprovacaoDeAvaliacao
{
    private readonly string _requestId;
    private readonly CartaoDoAparelho _cartao;

    private AprovacaoDeAvaliacao(string requestId, CartaoDoAparelho cartao)
    {
        _requestId = requestId;
        _cartao = cartao;
    }

    /// <summary>
    /// A aprovação, se a declaração é a canônica deste pedido nesta conta e a
    /// assinatura confere com a chave de assinatura do próprio pedido; senão nulo.
    /// </summary>
    public static AprovacaoDeAvaliacao? Conferida(
        SolicitacaoDeEntrada pedido, string contaId, string canonicoDeclarado, string assinaturaDeclarada)
    {
        if (pedido.ContaId != contaId) return null;
        if (canonicoDeclarado != DeclaracaoDeIsolamento.Canonico(contaId, pedido.Cartao)) return null;
        if (!AssinaturaP3.Confere(canonicoDeclarado, assinaturaDeclarada, pedido.Cartao.PkAssinatura)) return null;
        return new AprovacaoDeAvaliacao(pedido.RequestId, pedido.Cartao);
    }

    public bool EDe(SolicitacaoDeEntrada pedido) => pedido.RequestId == _requestId && pedido.Cartao == _cartao;
}
