namespace LorsaNex.Relay;

// O RELÓGIO DO PEDIDO PELO RELAY. Dois prazos: o teto, absoluto sobre a operação inteira, e o
// silêncio do par, que cada quadro que anda o pedido reabre. Nada espera além do teto.
internal sealed class RelogioDoPedido : IDisposable
{
    private readonly CancellationTokenSource _teto;
    private readonly CancellationTokenSource _silencio;
    private readonly TimeSpan _prazoDeSilencio;
    private readonly CancellationTokenRegistration _doTeto;
    private readonly CancellationTokenRegistration _deFora;

    internal RelogioDoPedido(CancellationToken token, TimeSpan prazoDeSilencio, TimeSpan teto)
    {
        _prazoDeSilencio = prazoDeSilencio;
        _teto = CancellationTokenSource.CreateLinkedTokenSource(token);
        _teto.CancelAfter(teto);

        // O `_silencio` nasce filho do teto, que é filho do token de fora: quem secar antes vale.
        _silencio = CancellationTokenSource.CreateLinkedTokenSource(_teto.Token);
        _silencio.CancelAfter(prazoDeSilencio);
    }

    internal CancellationToken Token => _silencio.Token;
    internal bool EstourouOTeto => _teto.IsCancellationRequested;

    // Todo quadro do outro aparelho que ANDA o pedido — e só esse.
    internal void Progrediu()
    {
        try { _silencio.CancelAfter(_prazoDeSilencio); }
        catch (ObjectDisposedException) { }
    }

    // O primeiro quadro tem prazo próprio; depois, cada progresso reabre o silêncio. O token de fora
    // cancela o teto, e o teto cancela o silêncio.
    internal RelogioDoPedido(
        CancellationToken token,
        TimeSpan prazoDoPrimeiroQuadro,
        TimeSpan prazoDeSilencio,
        TimeSpan teto,
        TimeProvider relogio)
    {
        _prazoDeSilencio = prazoDeSilencio;
#if NETFRAMEWORK
        // net48: o mesmo construtor, pelo Microsoft.Bcl.TimeProvider.
        _teto = relogio.CreateCancellationTokenSource(teto);
        _silencio = relogio.CreateCancellationTokenSource(prazoDoPrimeiroQuadro);
#else
        _teto = new CancellationTokenSource(teto, relogio);
        _silencio = new CancellationTokenSource(prazoDoPrimeiroQuadro, relogio);
#endif

        CancellationTokenSource silencio = _silencio;
        CancellationTokenSource tetoCts = _teto;
        _doTeto = _teto.Token.Register(() => CancelarSemLancar(silencio));
        _deFora = token.Register(() => CancelarSemLancar(tetoCts));
    }

    // Um cancelamento que chega depois do Dispose não é erro.
    private static void CancelarSemLancar(CancellationTokenSource fonte)
    {
        try { fonte.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    public void Dispose()
    {
        _deFora.Dispose();
        _doTeto.Dispose();
        _silencio.Dispose();
        _teto.Dispose();
    }
}
