namespace Valvotra.Autorizacao;

// A caixa postal da conta: guarda eventos e pedidos para os aparelhos recolherem.
// Os membros com corpo são o comportamento padrão de quem não os suporta.
public interface ICaixaPostal
{
    Task DepositarEventoAsync(EventoP3 e, string contaId, string userId, CancellationToken t = default);
    Task<List<EventoP3>> RecolherEventosAsync(string contaId, CancellationToken t = default);
    Task DepositarPedidoAsync(SolicitacaoDeEntrada p, string contaId, string userId, CancellationToken t = default);
    Task<List<SolicitacaoDeEntrada>> RecolherPedidosAsync(string contaId, CancellationToken t = default);

    public Task DepositarDispensaAsync(DispensaDePedido d, string contaId, string userId, CancellationToken t = default) =>
        Task.CompletedTask;

    public async Task<(List<EventoP3>, List<DispensaDePedido>)> RecolherEventosEDispensasAsync(
        string contaId, CancellationToken t = default)
    {
        List<EventoP3> eventos = await RecolherEventosAsync(contaId, t);
        return (eventos, new List<DispensaDePedido>());
    }

    public Task DepositarPedidoApresentadoAsync(SolicitacaoDeEntrada p, string apresentacao, string contaId, string userId, CancellationToken t = default) =>
        DepositarPedidoAsync(p, contaId, userId, t);

    public Task DepositarGemeoApresentadoAsync(SolicitacaoDeEntrada p, string apresentacao, string contaId, string userId, CancellationToken t = default) =>
        Task.CompletedTask;

    public async Task<List<PedidoRecolhido>> RecolherPedidosComApresentacaoAsync(string contaId, CancellationToken t = default) =>
        (await RecolherPedidosAsync(contaId, t)).Select(p => new PedidoRecolhido(p, null)).ToList();

    public ITransporteDoLivro TransporteDoLivro(string contaId, string userId) =>
        new TransporteDaCaixa(this, contaId, userId);
}
