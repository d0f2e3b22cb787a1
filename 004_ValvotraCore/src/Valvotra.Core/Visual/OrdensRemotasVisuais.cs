/*
 * Deduplicates remote visual inference runs so that concurrent callers asking for the same query,
 * account and generation mark share one execution, and reuses finished orders from two short
 * caches. OrdemAsync first checks the continuation cache, then the recent cache. Otherwise it
 * joins or opens an EmVoo through Compartilhada, which starts Inferir on the thread pool and
 * schedules the two deadlines. Two counters decide when a run is cancelled: Aguardando counts
 * waiting callers, and Interessados counts cancelable interest tokens. Every mutation of an EmVoo
 * and of the in-flight map happens under _trava; cancellation and logging are done after the lock
 * is released.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace Valvotra.Core.Visual;

/// <summary>Compartilha, por <b>ordem inteira</b>, uma execução remota de inferência visual que está <b>entre o
/// pedido e o envio</b>. É compartilhada a execução e <b>não o estado de interface</b>. Evita a execução duplicada
/// quando há várias pastas marcadas.
/// </summary>
/// <remarks>
/// A chave de entrada cobre todo conteúdo que influi na ordem, inclusive a marca de
/// geração dos recursos visuais; a chave de execução, mais ampla, encontra uma execução já iniciada mesmo
/// quando outra entrada é marcada enquanto ela ainda aquece ou envia.
/// <para/>Depois do teto, uma nova interessada inicia outra execução.
/// O teto e o prazo absoluto contam a partir da abertura da execução.
/// </remarks>
public sealed class OrdensRemotasVisuais : IDisposable
{
    /// <summary>Janela em que uma ordem já aceita pode reaproveitar a resposta do lote.</summary>
    public static readonly TimeSpan ReusoDoPrimeiroLote = TimeSpan.FromSeconds(30);

    /// <summary>Espera coletiva padrão antes de abrir outra inferência compatível no Core.</summary>
    public static readonly TimeSpan TetoPadraoDaInferencia = TimeSpan.FromSeconds(30);

    public OrdensRemotasVisuais(Func<DateTime>? agora = null, TimeSpan? teto = null, TimeSpan? tetoAbsoluto = null)
    {
        _continuacao = new OrdemVisual.Guardadas(null, 4, agora);
        _recentes = new OrdemVisual.Guardadas(ReusoDoPrimeiroLote, 4, agora);
        _teto = teto ?? TetoPadraoDaInferencia;
        // With no absolute ceiling given, it is twice the soft ceiling, so the 30 s default
        // becomes 60 s.
        _tetoAbsoluto = tetoAbsoluto ?? _teto + _teto;
    }

    public Action<string>? Anotar { get; set; }

    /// <summary>
    /// Read with Volatile because Compartilhada increments it with Interlocked and readers take no
    /// lock.
    /// </summary>
    public int InferenciasIniciadas => Volatile.Read(ref _inferencias);

    public int EmVooAgora
    {
        get
        {
            lock (_trava) return _emVoo.Count;
        }
    }

    /// <summary>Chave somente do intervalo entre aceitar o pedido e enviá-lo. Sem marca, não existe.</summary>
    private static string? ChaveEmVoo(string chave, string? marca)
    {
        if (marca == null) return null;
        var i = marca.IndexOf('/', StringComparison.Ordinal);
        // Only the part of the mark before the first '/' enters the key. For example, marks
        // "g7/abc" and "g7/xyz" share one in-flight run, while the exact-mark cache keys keep them
        // apart.
        return chave + "\u0004" + (i < 0 ? marca : marca[..i]);
    }

    public async Task<(ResultadoDaBuscaVisual Resultado, bool Inicialha)> OrdemAsync(
        string consulta, string conta, string? apos,
        Func<string?> marca,
        Func<CancellationToken, Task<ResultadoDaBuscaVisual>> inferir, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(marca);
        ArgumentNullException.ThrowIfNull(inferir);
        var chave = Chave(consulta, conta);
        var rastro = RastroDaInferencia.Atual;
        // A continuation request (non-null apos) is served from the full stored order and never
        // starts inference; the true flag tells the caller the result came from a cache.
        if (apos != null && _continuacao.GuardadaComId(chave) is { } continuacao)
        {
            rastro?.Marcar(continuacao.Id ?? "-", "ordem-guardada");
            return (Inteira(continuacao.Ordem), true);
        }
        var marcaDoVoo = marca();
        var chaveComMarca = marcaDoVoo == null ? null : chave + "\u0003" + marcaDoVoo;
        // The mark is read once here, and this value is compared in Inferir to decide whether the
        // result may be cached.
        if (apos == null && chaveComMarca != null && _recentes.GuardadaComId(chaveComMarca) is { } guardada)
        {
            rastro?.Marcar(guardada.Id ?? "-", "reaproveitada");
            return (Inteira(guardada.Ordem), true);
        }
        var (voo, criou) = Compartilhada(chave, ChaveEmVoo(chave, marcaDoVoo), chaveComMarca, marcaDoVoo, marca, inferir);
        rastro?.Marcar(voo.Id, criou ? "nova" : "compartilhada");
        rastro?.LigarFase(() => { lock (_trava) return voo.Fase; });
        RegistrarInteresse(voo, rastro?.Interesse ?? default);
        try
        {
            // The caller's token only stops this caller's wait; the shared run continues for the
            // others.
            var resultado = await voo.Tarefa.WaitAsync(ct).ConfigureAwait(false);
            return (resultado, false);
        }
        finally
        {
            // Runs even when the wait is cancelled, so the waiter count always drops back.
            Soltar(voo);
        }
    }

    /// <summary>Uma ordem inteira servida de uma vez: todos os acertos com `Total` igual à contagem e página única.</summary>
    private static ResultadoDaBuscaVisual Inteira(IReadOnlyList<AcertoVisual> ordem) =>
        new(ordem, ordem.Count, 0, null);

    /// <summary>A chave cobre a consulta <b>depois</b> de aparada e a conta.</summary>
    private static string Chave(string consulta, string conta) =>
        conta + "\u0002" + OrdemVisual.Guardadas.Chave(consulta.Trim(), null);

    private (EmVoo Voo, bool Criou) Compartilhada(
        string chave,
        string? chaveEmVoo,
        string? chaveComMarca,
        string? marcaAntes,
        Func<string?> marca,
        Func<CancellationToken, Task<ResultadoDaBuscaVisual>> inferir)
    {
        EmVoo voo;
        lock (_trava)
        {
            // A run past its ceiling is no longer joined, even if it is still in the map.
            if (chaveEmVoo is not null
                && _emVoo.TryGetValue(chaveEmVoo, out var emoldurada)
                && !emoldurada.PassouDoTeto)
            {
                emoldurada.Aguardando++;
                return (emoldurada, false);
            }

            Interlocked.Increment(ref _inferencias);
            // Linked to the shutdown source, so Dispose cancels every open run.
            var prazo = CancellationTokenSource.CreateLinkedTokenSource(_encerramento.Token);
            voo = new EmVoo(IdCurtoAleatorio(), prazo) { Aguardando = 1, ChaveEmVoo = chaveEmVoo };
            // With no mark there is no key, so the run is never shared and never found by
            // InteressadosDe.
            if (chaveEmVoo is not null) _emVoo[chaveEmVoo] = voo;
            Anotar?.Invoke($"INFERENCIA {voo.Id} fila · geracao={marcaAntes ?? "-"}");
            // Tarefa is assigned inside the lock, before any joiner can read it, because joiners
            // also take the lock.
            voo.Tarefa = Task.Run(() => Inferir(voo, chave, chaveComMarca, marcaAntes, marca, inferir));
            // Delays are tied to the run's token and fire only on normal completion, so a
            // cancelled or finished run does not trigger them.
            _ = Task.Delay(_teto, prazo.Token).ContinueWith(
                _ => AoTeto(voo),
                CancellationToken.None, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default);
            _ = Task.Delay(_tetoAbsoluto, prazo.Token).ContinueWith(
                _ => Cancelar(voo),
                CancellationToken.None, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default);
            return (voo, true);
        }
    }

    /// <summary>
    /// A janela do teto saiu. A execução deixa de aceitar interessada. O cancelamento das demais espera o prazo
    /// absoluto: até ele, a resposta mantida por outra interessada ainda chega.
    /// </summary>
    private void AoTeto(EmVoo voo)
    {
        bool cancelar;
        lock (_trava)
        {
            voo.PassouDoTeto = true;
            // Removing the entry from the map makes later callers open a new run instead of
            // joining this one.
            Retirar(voo);
            // With nobody waiting, it is cancelled now; otherwise Soltar cancels it when the last
            // waiter leaves.
            cancelar = voo.Aguardando == 0;
        }

        if (cancelar) Cancelar(voo);
    }

    private void Soltar(EmVoo voo)
    {
        bool cancelar;
        lock (_trava)
        {
            voo.Aguardando--;
            cancelar = voo.Aguardando == 0 && voo.PassouDoTeto;
        }

        if (cancelar) Cancelar(voo);
    }

    private void Cancelar(EmVoo voo)
    {
        lock (_trava)
        {
            // Inferir sets Terminou under this same lock before disposing Prazo, so Cancel never
            // touches a disposed source.
            if (voo.Terminou)
            {
                return;
            }

            voo.Prazo.Cancel();
        }
    }

    private void RegistrarInteresse(EmVoo voo, CancellationToken interesse)
    {
        CancellationTokenRegistration registro;
        bool registrou;
        lock (_trava)
        {
            if (voo.Terminou)
            {
                return;
            }

            // A token that can never be cancelled marks the run as having anonymous interest,
            // which blocks discarding in PerderInteresse.
            if (!interesse.CanBeCanceled)
            {
                voo.Anonimos = true;
                return;
            }

            voo.Interessados++;
        }

        // Registration is done outside the lock. If the token is already cancelled,
        // PerderInteresse runs right here on this thread.
        registro = interesse.Register(() => PerderInteresse(voo));
        lock (_trava)
        {
            // Inferir may have finished between the two locks and already disposed the list; in
            // that case this registration is disposed here instead.
            registrou = voo.Terminou;
            if (!registrou) voo.Registros.Add(registro);
        }

        if (registrou) registro.Dispose();
    }

    private void PerderInteresse(EmVoo voo)
    {
        bool cancelar;
        FaseDaInferencia fase;
        lock (_trava)
        {
            voo.Interessados--;
            // Com interessada ainda compartilhando, a execução segue; `Anonimos` também nunca permite descartar.
            cancelar = voo.Interessados <= 0 && !voo.Anonimos && !voo.Terminou && !voo.Descartada;
            if (cancelar)
            {
                // Descartada keeps a second loss of interest from logging and cancelling the run
                // again.
                voo.Descartada = true;
                Retirar(voo);
            }

            fase = voo.Fase;
        }

        if (!cancelar) return;
        Anotar?.Invoke(
            fase == FaseDaInferencia.Calculando
                ? $"INFERENCIA {voo.Id} descartada · sem interessados · calculando"
                : $"INFERENCIA {voo.Id} descartada · sem interessados");
        Cancelar(voo);
    }

    private void MarcarFase(EmVoo voo, FaseDaInferencia fase)
    {
        long espera = -1;
        lock (_trava)
        {
            // Calculando is terminal: once reached, no later phase overwrites it, and the wait is
            // recorded only on that first transition.
            if (voo.Terminou || voo.Fase == FaseDaInferencia.Calculando)
            {
                return;
            }

            voo.Fase = fase;
            if (fase == FaseDaInferencia.Calculando)
            {
                // The elapsed time counts from the run's creation, because the stopwatch starts
                // with EmVoo.
                voo.EsperaMs = voo.Relogio.ElapsedMilliseconds;
                espera = voo.EsperaMs;
            }
        }

        if (espera >= 0)
        {
            Anotar?.Invoke(string.Create(CultureInfo.InvariantCulture,
                $"INFERENCIA {voo.Id} modelo-adquirido · espera={espera}"));
        }
    }

    internal int InteressadosDe(string consulta, string conta)
    {
        var prefixo = Chave(consulta, conta) + "\u0004";
        lock (_trava)
        {
            foreach (var (chave, voo) in _emVoo)
            {
                // Returns the count of the first matching in-flight run in dictionary order, or -1
                // when no run with a mark exists for that query and account.
                if (chave.StartsWith(prefixo, StringComparison.Ordinal)) return voo.Interessados;
            }
        }

        return -1;
    }

    private void Retirar(EmVoo voo)
    {
        // This removes the entry only if the map still points to this run, so a newer run opened
        // under the same key after the ceiling stays.
        if (voo.ChaveEmVoo is { } chave && _emVoo.TryGetValue(chave, out var atual) && ReferenceEquals(atual, voo))
        {
            _emVoo.Remove(chave);
        }
    }

    private async Task<ResultadoDaBuscaVisual> Inferir(
        EmVoo voo,
        string chave,
        string? chaveComMarca,
        string? marcaAntes,
        Func<string?> marca,
        Func<CancellationToken, Task<ResultadoDaBuscaVisual>> inferir)
    {
        try
        {
            var resultado = await inferir(voo.Prazo.Token).ConfigureAwait(false);

            var termino = marca();
            // A result is cached only if the generation mark did not change during inference and
            // the result is not flagged unavailable.
            if (marcaAntes != null && termino == marcaAntes && resultado.Indisponivel == null)
            {
                _continuacao.Guardar(chave, resultado.Acertos);
            }

            if (chaveComMarca != null && termino != null && resultado.Indisponivel == null
                && string.Equals(termino, marcaAntes, StringComparison.Ordinal))
            {
                _recentes.Guardar(chave + "\u0003" + termino, resultado.Acertos);
            }

            return resultado;
        }
        finally
        {
            // Marking the run finished, removing it and releasing the interest registrations
            // happen together, so no interest or cancellation is added afterwards.
            lock (_trava)
            {
                voo.Terminou = true;
                Retirar(voo);
                foreach (var registro in voo.Registros) registro.Dispose();
                voo.Registros.Clear();
            }

            voo.Prazo.Dispose();
        }
    }

    /// <summary>
    /// 4 random bytes give an 8-character lowercase hex id used in logs and traces.
    /// </summary>
    private static string IdCurtoAleatorio() => Convert.ToHexStringLower(
        System.Security.Cryptography.RandomNumberGenerator.GetBytes(4));

    /// <summary>
    /// Only cancels; runs still in progress observe it through their linked Prazo tokens.
    /// </summary>
    public void Dispose() => _encerramento.Cancel();

    private sealed class EmVoo(string id, CancellationTokenSource prazo)
    {
        internal string Id { get; } = id;
        internal CancellationTokenSource Prazo { get; } = prazo;
        internal Task<ResultadoDaBuscaVisual> Tarefa { get; set; } = null!;
        /// <summary>
        /// Callers currently awaiting Tarefa; it starts at 1 for the creator and is decremented in
        /// Soltar.
        /// </summary>
        internal int Aguardando;
        internal string? ChaveEmVoo;
        internal bool PassouDoTeto;
        internal bool Terminou;
        internal readonly Stopwatch Relogio = Stopwatch.StartNew();
        internal long EsperaMs = -1;
        internal FaseDaInferencia Fase;
        /// <summary>
        /// Cancelable interest tokens still registered; it is separate from Aguardando and is the
        /// only count that can discard a run before its ceiling.
        /// </summary>
        internal int Interessados;
        internal bool Anonimos;
        internal bool Descartada;
        internal readonly List<CancellationTokenRegistration> Registros = [];
    }

    private readonly OrdemVisual.Guardadas _continuacao;
    private readonly OrdemVisual.Guardadas _recentes;
    private readonly TimeSpan _teto;
    private readonly TimeSpan _tetoAbsoluto;
    private int _inferencias;
    private readonly object _trava = new();
    private readonly CancellationTokenSource _encerramento = new();
    private readonly Dictionary<string, EmVoo> _emVoo = new(StringComparer.Ordinal);
}
