namespace Valvotra.Autorizacao;

// A caixa postal da conta: guarda eventos e pedidos para os aparelhos recolherem.
// Os membros com corpo são o comportamento padrão de quem não os suporta.
public interface ICaixaPostal
{
    Task DepositarEventoAsync(EventoP3 e, string contaId, string userId, CancellationToken t = default);
    Task<List<EventoP3>> RecolherEventosAsync(string contaId, CancellationToken t = default);
    Task DepositarPedidoAsync(SolicitacaoDeEntrada p, string contaId, string userId, CancellationToken t = default);
    Task<List<SolicitacaoDeEntrada>> RecolherPedidosAsync(string contaId, CancellationToken t = default);

#if NETFRAMEWORK
    // net48 (Mono): sem corpo em membro de interface. Os quatro que CaixaPostalDoSupabase implementa ficam sem corpo;
    // os dois que nenhuma caixa implementa vão, com o mesmo corpo, para PadroesDaCaixaPostal abaixo.
    Task DepositarDispensaAsync(DispensaDePedido d, string contaId, string userId, CancellationToken t = default);
    Task<(List<EventoP3>, List<DispensaDePedido>)> RecolherEventosEDispensasAsync(string contaId, CancellationToken t = default);
    Task DepositarPedidoApresentadoAsync(SolicitacaoDeEntrada p, string apresentacao, string contaId, string userId, CancellationToken t = default);
    Task<List<PedidoRecolhido>> RecolherPedidosComApresentacaoAsync(string contaId, CancellationToken t = default);
}

public static class PadroesDaCaixaPostal
{
    public static Task DepositarGemeoApresentadoAsync(this ICaixaPostal caixa, SolicitacaoDeEntrada p, string apresentacao, string contaId, string userId, CancellationToken t = default) =>
        Task.CompletedTask;

    public static ITransporteDoLivro TransporteDoLivro(this ICaixaPostal caixa, string contaId, string userId) =>
        new TransporteDaCaixa(caixa, contaId, userId);
}
#else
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
#endif
