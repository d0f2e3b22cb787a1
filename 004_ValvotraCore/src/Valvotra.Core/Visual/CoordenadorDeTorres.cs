using Valvotra.Core.Torre;

namespace Valvotra.Core.Visual;

/// <summary>
/// Decide QUAL torre está residente e quando trocá-la. Obedece duas exigências.
///
/// <para><b>Uma torre de cada vez.</b> As torres não cabem juntas na memória. Por isso o
/// trabalho é FEITO POR TORRE. O residente é trocado a cada mudança de tipo, e a antiga é
/// DESCARREGADA primeiro. Se ainda houver sessão viva depois do descarte, o carregamento
/// não prossegue por cima.</para>
///
/// <para><b>A busca do usuário pede prioridade.</b> Quem pede com prioridade fica marcado
/// em <see cref="PrioridadePedida"/> enquanto espera a vez.</para>
///
/// <para>O coordenador opera sobre <see cref="IFabricaDeTorres"/>. Quem o usa escolhe a
/// fábrica.</para>
/// </summary>
public sealed class CoordenadorDeTorres : IDisposable
{
    private readonly IFabricaDeTorres _fabrica;
    /// <summary>
    /// One permit, so work, releases and tower swaps run one at a time.
    /// </summary>
    private readonly SemaphoreSlim _exclusao = new(1, 1);

    private ITorreVisual? _residente;
    private bool _disposto;
    /// <summary>
    /// Counts priority callers still waiting. It is raised before the wait and lowered once they
    /// get the permit or give up.
    /// </summary>
    private int _prioridadePedida;

    public CoordenadorDeTorres(IFabricaDeTorres fabrica)
        : this(fabrica, OciosidadePadrao)
    {
    }

    /// <summary>Tipo da torre residente, ou <see cref="TipoDeTorre.Nenhuma"/>.</summary>
    public TipoDeTorre Residente => _residente?.Tipo ?? TipoDeTorre.Nenhuma;

    /// <summary>Sessões ONNX vivas agora.</summary>
    public int SessoesVivas => _fabrica.SessoesVivas;

    /// <summary>Há um pedido de prioridade aguardando a vez?</summary>
    public bool PrioridadePedida => Volatile.Read(ref _prioridadePedida) > 0;

    /// <summary>Quantos carregamentos de torre já aconteceram.</summary>
    public int Trocas { get; private set; }

    /// <summary>A última troca.</summary>
    public TrocaDeTorre? UltimaTroca { get; private set; }

    /// <summary>
    /// Roda o trabalho com a torre do tipo pedido residente. Com <b>prioridade</b>, o pedido
    /// fica marcado em <see cref="PrioridadePedida"/> enquanto espera a vez.
    /// </summary>
    public Task<T> UsarAsync<T>(TipoDeTorre tipo, Func<ITorreVisual, T> trabalho, bool prioridade = false, CancellationToken ct = default)
        => UsarNaVezAsync(tipo, trabalho, prioridade, descarregarAoFim: false, ct);

    /// <summary>
    /// Como <see cref="UsarAsync{T}"/>, mas libera a torre residente ao fim do trabalho.
    /// </summary>
    public Task<T> UsarEDescarregarAsync<T>(TipoDeTorre tipo, Func<ITorreVisual, T> trabalho, bool prioridade = false, CancellationToken ct = default)
        => UsarNaVezAsync(tipo, trabalho, prioridade, descarregarAoFim: true, ct);

    /// <summary>
    /// Como <see cref="UsarAsync{T}"/>, mas NÃO libera ao fim do trabalho. A torre fica
    /// <b>em sessão</b>: depois do trabalho, a liberação é agendada para quando a ociosidade
    /// vencer. Um novo uso antes disso cancela o agendamento, e o relógio recomeça. Quando o
    /// tipo muda, o residente é descarregado antes do carregamento.
    /// <para><b>Ociosidade ZERO desliga a sessão</b>: o residente é liberado logo depois do
    /// uso.</para>
    /// </summary>
    public async Task<T> UsarEReterAsync<T>(TipoDeTorre tipo, Func<ITorreVisual, T> trabalho, bool prioridade = false, CancellationToken ct = default, Action? aoObterAVez = null)
    {
        // Cancels first, so a timer from an earlier use cannot free the tower just after this work
        // gets its turn.
        CancelarLiberacaoAgendada();
        var resultado = await UsarNaVezAsync(tipo, trabalho, prioridade, descarregarAoFim: false, ct, aoObterAVez).ConfigureAwait(false);
        // The idle clock restarts from the end of this use.
        AgendarLiberacaoPorOciosidade();
        return resultado;
    }

    /// <summary>
    /// O agendamento de liberação em curso, se houver. Um uso novo o cancela.
    /// </summary>
    private CancellationTokenSource? _liberacaoAgendada;

    /// <summary>Há uma liberação por ociosidade agendada?</summary>
    internal bool LiberacaoAgendada => _liberacaoAgendada is not null;

    private void CancelarLiberacaoAgendada()
    {
        var anterior = Interlocked.Exchange(ref _liberacaoAgendada, null);
        if (anterior is null) return;
        try { anterior.Cancel(); } catch (ObjectDisposedException) { }
        anterior.Dispose();
    }

    /// <summary>
    /// O LIMBO do modo "torre em sessão". Espera a ociosidade e, ao vencer, confere se este
    /// agendamento ainda é o atual antes de liberar o residente. Com ociosidade zero, nada é
    /// agendado e a torre é liberada logo.
    /// </summary>
    private void AgendarLiberacaoPorOciosidade()
    {
        if (_disposto) return;
        // With zero idle time there is no timer. The release is queued behind the same permit and
        // is not awaited.
        if (_ociosidade <= TimeSpan.Zero)
        {
            // Zero desliga a torre em sessão.
            _ = LiberarAsync();
            return;
        }
        // This source is disposed by its own task, or by whoever replaces or cancels it. Cancel
        // catches ObjectDisposedException for that race.
        var cts = new CancellationTokenSource();
        // Replaces any earlier schedule and cancels it, so only the latest timer can fire.
        var anterior = Interlocked.Exchange(ref _liberacaoAgendada, cts);
        if (anterior is not null) { try { anterior.Cancel(); } catch (ObjectDisposedException) { } anterior.Dispose(); }
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(_ociosidade, cts.Token).ConfigureAwait(false);
                // A superseded timer that already woke finds a different source here and frees
                // nothing.
                if (ReferenceEquals(Volatile.Read(ref _liberacaoAgendada), cts))
                {
                    // Not cancellable: once the idle time has passed, the release is not dropped.
                    await LiberarAsync(CancellationToken.None).ConfigureAwait(false);
                    // Clears the field only if no newer schedule has replaced it in the meantime.
                    Interlocked.CompareExchange(ref _liberacaoAgendada, null, cts);
                }
            }
            catch (OperationCanceledException) { }
            finally { cts.Dispose(); }
        });
    }

    private async Task<T> UsarNaVezAsync<T>(TipoDeTorre tipo, Func<ITorreVisual, T> trabalho, bool prioridade, bool descarregarAoFim, CancellationToken ct, Action? aoObterAVez = null)
    {
        ArgumentNullException.ThrowIfNull(trabalho);
        ObjectDisposedException.ThrowIf(_disposto, this);

        if (prioridade) Interlocked.Increment(ref _prioridadePedida);
        // Cancellation while waiting undoes the priority mark before rethrowing.
        try { await _exclusao.WaitAsync(ct).ConfigureAwait(false); }
        catch { if (prioridade) Interlocked.Decrement(ref _prioridadePedida); throw; }

        try
        {
            if (prioridade) Interlocked.Decrement(ref _prioridadePedida);
            // Runs while holding the permit, before the tower is loaded.
            aoObterAVez?.Invoke();

            ITorreVisual torre;
            // Load failures and run failures are wrapped under different log events. The
            // InvalidOperationException from GarantirResidente becomes a load failure.
            // Cancellation, disposal and already-wrapped errors pass through unchanged.
            try { torre = GarantirResidente(tipo); }
            catch (Exception ex) when (ex is not OperationCanceledException and not ObjectDisposedException and not ErroDaTorreException)
            { throw ErroDaTorreException.Em(LogsJsonOpcaoB.EtVisualTorreAoCarregar, ex); }

            try { return trabalho(torre); }
            catch (Exception ex) when (ex is not OperationCanceledException and not ObjectDisposedException and not ErroDaTorreException)
            { throw ErroDaTorreException.Em(LogsJsonOpcaoB.EtVisualTorreAoRodar, ex); }
        }
        finally
        {
            if (descarregarAoFim)
            {
                // Runs even when the work threw. _residente is cleared even if Dispose throws.
                try { _residente?.Dispose(); }
                finally { _residente = null; }
            }
            // Released last, after any unload.
            _exclusao.Release();
        }
    }

    public static readonly TimeSpan OciosidadePadrao = TimeSpan.FromSeconds(60);

    private readonly TimeSpan _ociosidade;

    public CoordenadorDeTorres(IFabricaDeTorres fabrica, TimeSpan ociosidade)
    {
        ArgumentNullException.ThrowIfNull(fabrica);
        // Zero is allowed and turns off the retained session.
        ArgumentOutOfRangeException.ThrowIfLessThan(ociosidade, TimeSpan.Zero);
        _fabrica = fabrica;
        _ociosidade = ociosidade;
    }

    /// <summary>
    /// Descarrega a torre residente alheia e carrega a pedida. Só é chamada COM a
    /// exclusão tomada. Se <see cref="IFabricaDeTorres.SessoesVivas"/> continuar
    /// maior que zero depois do <c>Dispose</c>, a invariante foi quebrada, e o
    /// carregamento NÃO prossegue por cima.
    /// </summary>
    private ITorreVisual GarantirResidente(TipoDeTorre tipo)
    {
        // The same type is reused, and no swap is counted.
        if (_residente is not null && _residente.Tipo == tipo) return _residente;

        // Read before the dispose so that the swap records which tower left.
        var anterior = Residente;
        var cronometro = System.Diagnostics.Stopwatch.StartNew();

        if (_residente is not null)
        {
            // Unload before load, so the two towers are never in memory together.
            _residente.Dispose();
            _residente = null;
        }
        var msDescarga = cronometro.ElapsedMilliseconds;

        // If this throws, nothing is resident, and the next call loads from scratch.
        if (_fabrica.SessoesVivas != 0)
            throw new InvalidOperationException(
                $"★★ {_fabrica.SessoesVivas} sessão(ões) ONNX ainda viva(s) depois do descarte — " +
                "a regra de UMA TORRE RESIDENTE POR VEZ foi quebrada.");

        cronometro.Restart();
        _residente = _fabrica.Carregar(tipo);
        var msCarga = cronometro.ElapsedMilliseconds;

        // Counts every load, including the first one from Nenhuma, which records
        // TrocaDeTorre(Nenhuma, tipo, 0, msCarga).
        Trocas++;
        UltimaTroca = new TrocaDeTorre(anterior, tipo, msDescarga, msCarga);
        return _residente;
    }

    /// <summary>
    /// Tira a torre residente da memória SEM trocá-la. Passa pela mesma fila de exclusão:
    /// não libera por cima de um trabalho em curso.
    /// </summary>
    public async Task LiberarAsync(CancellationToken ct = default)
    {
        // After Dispose, a release does nothing instead of raising an error.
        if (_disposto) return;
        await _exclusao.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            _residente?.Dispose();
            _residente = null;
        }
        finally { _exclusao.Release(); }
    }

    public void Dispose()
    {
        if (_disposto) return;
        // Set first, so later schedules and releases return early.
        _disposto = true;
        // Cancels the idle timer before freeing the tower it would release.
        CancelarLiberacaoAgendada();
        _residente?.Dispose();
        _residente = null;
        _exclusao.Dispose();
    }
}
