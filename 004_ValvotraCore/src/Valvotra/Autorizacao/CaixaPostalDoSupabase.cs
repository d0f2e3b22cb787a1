/*
 * Routes each ICaixaPostal operation to one of two REST mailboxes: events and dismissals go
 * through CorreioDeEventos, and entry requests go through CorreioDeSolicitacoes. Every call first
 * reads the current session token through Token. A missing session therefore fails as a book
 * network error before any request is sent.
 */
namespace Valvotra.Autorizacao;

/// <summary>
/// A caixa postal da conta no Supabase: eventos e dispensas em
/// <c>eventos_de_autorizacao</c> pelo <see cref="CorreioDeEventos"/>, pedidos em
/// <c>solicitacoes_de_autorizacao</c> pelo <see cref="CorreioDeSolicitacoes"/>.
/// Sem sessão não há caixa: falha como rede do livro, nada é decidido.
/// </summary>
public sealed class CaixaPostalDoSupabase : ICaixaPostal
{
    private readonly CorreioDeEventos _eventos;
    private readonly CorreioDeSolicitacoes _solicitacoes;
    /// <summary>
    /// Called on every operation rather than once at construction, so a session that starts or ends
    /// later is seen by the next call.
    /// </summary>
    private readonly Func<string?> _token;

    public CaixaPostalDoSupabase(CorreioDeEventos eventos, CorreioDeSolicitacoes solicitacoes, Func<string?> token)
    {
        _eventos = eventos;
        _solicitacoes = solicitacoes;
        _token = token;
    }

    /// <summary>
    /// A null token throws ErroDeRedeDoLivro naming the operation, for example "recolher pedidos:
    /// sem sessao". In the non-async members this throw happens while the arguments are built, so
    /// it escapes the call itself rather than coming back as a faulted task.
    /// </summary>
    private string Token(string operacao) => _token() ?? throw new ErroDeRedeDoLivro(operacao + ": sem sessao");

    public Task DepositarEventoAsync(EventoP3 e, string contaId, string userId, CancellationToken t = default) =>
        _eventos.DepositarAsync(e, contaId, userId, Token("depositar evento"), t);

    public Task<List<EventoP3>> RecolherEventosAsync(string contaId, CancellationToken t = default) =>
        _eventos.RecolherAsync(contaId, Token("recolher eventos"), t);

    public Task DepositarPedidoAsync(SolicitacaoDeEntrada p, string contaId, string userId, CancellationToken t = default) =>
        _solicitacoes.DepositarAsync(p, contaId, userId, Token("depositar pedido"), null, t);

    /// <summary>
    /// Drops the raw presentation of each collected request; RecolherPedidosComApresentacaoAsync
    /// returns the same rows with it kept.
    /// </summary>
    public async Task<List<SolicitacaoDeEntrada>> RecolherPedidosAsync(string contaId, CancellationToken t = default) =>
        (await _solicitacoes.RecolherAsync(contaId, Token("recolher pedidos"), t)).Select(p => p.Pedido).ToList();

    public Task DepositarDispensaAsync(DispensaDePedido d, string contaId, string userId, CancellationToken t = default) =>
        _eventos.DepositarAsync(d, contaId, userId, Token("depositar dispensa"), t);

    public async Task<(List<EventoP3>, List<DispensaDePedido>)> RecolherEventosEDispensasAsync(
        string contaId, CancellationToken t = default)
    {
        var (eventos, dispensas) = await _eventos.RecolherComDispensasAsync(contaId, Token("recolher eventos"), t);
        return (eventos, dispensas);
    }

    public Task DepositarPedidoApresentadoAsync(SolicitacaoDeEntrada p, string apresentacao, string contaId, string userId,
        CancellationToken t = default) =>
        _solicitacoes.DepositarAsync(p, contaId, userId, Token("depositar pedido"), apresentacao, t);

    public Task<List<PedidoRecolhido>> RecolherPedidosComApresentacaoAsync(string contaId, CancellationToken t = default) =>
        _solicitacoes.RecolherAsync(contaId, Token("recolher pedidos"), t);

    /// <summary>
    /// Passes a delegate rather than a token read now, so building the transport does not need a
    /// session at this moment.
    /// </summary>
    public ITransporteDoLivro TransporteDoLivro(string contaId, string userId) =>
        _eventos.Transporte(contaId, userId, () => Token("transporte do livro"));
}
