/*
 * Lets concurrent callers asking for the same peer share one dial attempt. ObterAsync first
 * returns a ready connection or hands off to the release wait; otherwise, under the lock, it joins
 * the peer's existing Voo or starts one whose task runs DiscarAsync. DiscarAsync dials with a
 * token tied to the shared lifetime source and the optional deadline. It then prefers whatever
 * connection won arbitration over its own result. Invalidar aborts one flight, Limpar aborts all
 * of them by swapping the lifetime source, and Dispose also blocks new flights.
 */
namespace LorsaNex.Par;


internal sealed class DiscagemCompartilhadaDoPar : IDisposable
{
    private readonly Func<string, ITransporteDoPar?> _vencedora;
    private readonly Func<string, string, CancellationToken, Task<ITransporteDoPar>> _discar;
    private readonly Action<string>? _registrar;
    private readonly TimeSpan? _prazo;
    private readonly Func<string, bool>? _precisaAguardar;
    private readonly Func<string, CancellationToken, Task<ITransporteDoPar>>? _aguardarLiberacao;
    private readonly Lock _trava = new();
    /// <summary>
    /// Holds at most one flight per canonical peer key, compared ordinally.
    /// </summary>
    private readonly Dictionary<string, Voo> _voos = new(StringComparer.Ordinal);
    /// <summary>
    /// Not readonly because Limpar replaces it; each flight keeps the token that was current when
    /// it started.
    /// </summary>
    private CancellationTokenSource _vida = new();
    private bool _descartada;

    internal DiscagemCompartilhadaDoPar(
        Func<string, ITransporteDoPar?> vencedora,
        Func<string, string, CancellationToken, Task<ITransporteDoPar>> discar,
        Action<string>? registrar = null,
        TimeSpan? prazo = null,
        Func<string, bool>? precisaAguardar = null,
        Func<string, CancellationToken, Task<ITransporteDoPar>>? aguardarLiberacao = null)
    {
        _vencedora = vencedora;
        _discar = discar;
        _registrar = registrar;
        _prazo = prazo;
        _precisaAguardar = precisaAguardar;
        _aguardarLiberacao = aguardarLiberacao;
    }

    internal int DiscagensEmCurso
    {
        get { using (_trava.EnterScope()) { return _voos.Count; } }
    }

    internal Task<ITransporteDoPar> ObterAsync(
        string alvo, string motivo, CancellationToken consumidor)
    {
        string par = IdDoFio.Canonico(alvo);
        // Checked without the lock first, then again under it at 60, because a flight may finish
        // in between.
        var conexao = Pronta(par);
        if (conexao is not null)
        {
            Registrar(par, conexao.Sid, "conexao-reusada", motivo);
            return Task.FromResult(conexao);
        }

        // Only when both callbacks are set and precisaAguardar returns true is dialing skipped,
        // and the caller's own token is passed through.
        if (_aguardarLiberacao is not null && (_precisaAguardar?.Invoke(par) ?? false))
            return _aguardarLiberacao(par, consumidor);

        Task<ITransporteDoPar> tarefa;
        string evento;
        using (_trava.EnterScope())
        {
            if (_descartada)
                return Task.FromException<ITransporteDoPar>(
                    new ObjectDisposedException(nameof(DiscagemCompartilhadaDoPar)));
            conexao = Pronta(par);
            if (conexao is not null)
            {
                Registrar(par, conexao.Sid, "conexao-reusada", motivo);
                return Task.FromResult(conexao);
            }
            if (_voos.TryGetValue(par, out Voo? voo))
            {
                evento = "discagem-compartilhada";
            }
            else
            {
                // Linked to the lifetime token so Limpar and Dispose cancel the dial; for example,
                // with prazo of 5 seconds the dial is also cancelled 5 seconds after starting.
                var cancelar = CancellationTokenSource.CreateLinkedTokenSource(_vida.Token);
                if (_prazo is { } prazo) cancelar.CancelAfter(prazo);
                voo = new Voo(cancelar);
                Voo esteVoo = voo;
                CancellationToken vida = _vida.Token;
                voo.Tarefa = Task.Run(
                    () => DiscarAsync(par, motivo, esteVoo, vida),
                    CancellationToken.None);
                _voos[par] = voo;
                evento = "discagem-iniciada";
            }
            tarefa = voo.Tarefa!;
        }

        Registrar(par, null, evento, motivo);
        Registrar(par, null, "aguardando-discagem", motivo);
        // WaitAsync lets one caller stop waiting without cancelling the shared dial that others
        // still await.
        return consumidor.CanBeCanceled ? tarefa.WaitAsync(consumidor) : tarefa;
    }

    private async Task<ITransporteDoPar?> DiscarAsync(
        string par, string motivo, Voo voo, CancellationToken vida)
    {
        try
        {
            ITransporteDoPar? propria = null;
            Exception? falha = null;
            try
            {
                propria = await _discar(par, motivo, voo.Cancelar.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (!vida.IsCancellationRequested)
            {
                // Um prazo estourado vira TimeoutException.
                falha = ex is OperationCanceledException
                    ? new TimeoutException("a discagem compartilhada venceu o prazo", ex)
                    : ex;
            }
            // After Limpar or Dispose the flight ends cancelled even if the dial succeeded,
            // because the filter above let lifetime cancellation escape unwrapped.
            vida.ThrowIfCancellationRequested();

            // A refusal from Invalidar wins over both success and failure; its cancellation would
            // otherwise surface as a TimeoutException.
            if (voo.Invalidada is { } motivoRecusa)
            {
                Registrar(par, propria?.Sid, "discagem-recusada", motivoRecusa);
                throw new ErroDeAutorizacaoDoPar(motivoRecusa, falha);
            }

            // The arbitration winner is returned even when this dial failed or produced a
            // different connection.
            var vencedora = Pronta(par);
            if (vencedora is not null)
            {
                if (!ReferenceEquals(vencedora, propria))
                    Registrar(par, vencedora.Sid, "conexao-escolhida", "vencedora-da-arbitragem");
                return vencedora;
            }
            if (_aguardarLiberacao is not null && (_precisaAguardar?.Invoke(par) ?? false))
                return await _aguardarLiberacao(par, voo.Cancelar.Token).ConfigureAwait(false);
            if (falha is not null)
            {
                Registrar(par, propria?.Sid, "conexao-descartada",
                    "discagem-falhou-" + falha.GetType().Name);
                // Rethrows the original failure, keeping its stack trace.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(falha);
            }
            if (propria is not null)
            {
                Registrar(par, propria.Sid, "conexao-descartada", "sem-vencedora");
                throw new InvalidOperationException("a conexão discada não venceu a arbitragem e não há vencedora");
            }
            return null;
        }
        finally
        {
            // Removes only this same flight, since Invalidar or Limpar may already have removed it
            // and a newer flight may hold the key.
            using (_trava.EnterScope())
                if (_voos.TryGetValue(par, out Voo? atual) && ReferenceEquals(atual, voo))
                    _voos.Remove(par);
            voo.Cancelar.Dispose();
        }
    }

    /// <summary>
    /// Recusa o voo do par, abortando todo consumidor dele.
    /// </summary>
    internal bool Invalidar(string alvo, string motivo)
    {
        string par = IdDoFio.Canonico(alvo);
        Voo? voo;
        using (_trava.EnterScope())
        {
            // Returns false when the peer has no flight; removal lets the next caller start a
            // fresh one.
            if (!_voos.Remove(par, out voo)) return false;
            // Set before Cancel so DiscarAsync sees the reason when its dial is cancelled.
            voo.Invalidada = motivo;
        }
        Registrar(par, null, "discagem-recusada", motivo);
        // The flight's finally may already have disposed the source.
        try { voo.Cancelar.Cancel(); }
        catch (ObjectDisposedException) { }
        return true;
    }

    internal void Limpar()
    {
        CancellationTokenSource viva;
        using (_trava.EnterScope())
        {
            viva = _vida;
            _vida = new CancellationTokenSource();
            // Cleared flights still dispose their own token sources in DiscarAsync's finally.
            _voos.Clear();
        }
        // Cancelled outside the lock so callbacks triggered by cancellation do not run while
        // holding it.
        try { viva.Cancel(); }
        catch (ObjectDisposedException) { }
        viva.Dispose();
    }

    public void Dispose()
    {
        // Set first so ObterAsync rejects new flights before Limpar cancels the existing ones.
        using (_trava.EnterScope()) _descartada = true;
        Limpar();
    }

    private ITransporteDoPar? Pronta(string par)
    {
        try
        {
            var conexao = _vencedora(par);
            // Only usable connections count as ready, and an InvalidOperationException from the
            // lookup is treated as no connection.
            return conexao is { Utilizavel: true } ? conexao : null;
        }
        catch (InvalidOperationException) { return null; }
    }

    private void Registrar(string par, string? sid, string evento, string motivo)
        => _registrar?.Invoke(DiagnosticoDoPar.Linha(par, sid, evento, motivo));

    private sealed class Voo
    {
        public Voo(CancellationTokenSource cancelar)
        {
            Cancelar = cancelar;
            // A placeholder; ObterAsync replaces it with the dial task before publishing the
            // flight.
            Tarefa = Task.FromResult<ITransporteDoPar?>(null);
        }

        internal CancellationTokenSource Cancelar { get; }
        internal Task<ITransporteDoPar?> Tarefa { get; set; }
        /// <summary>
        /// Written by Invalidar under the lock but read by DiscarAsync without it.
        /// </summary>
        internal volatile string? Invalidada;
    }
}
