using Valvotra.Core.Apresentacao;

namespace LorsaNex.Conta;

/// <summary>
/// O controle do plano sobre o canal remoto.
///
/// <para><c>PermissaoDoUsoRemoto</c> é seca: diz a verdade de UM instante e a data em que vira. Isto aqui é o
/// resto — a única peça que <b>pergunta</b>, guarda a última resposta e diz ao canal, quando a decisão vira.</para>
///
/// <para>Três promessas que a regra, sozinha, não cumpriria:</para>
/// <list type="bullet">
/// <item><description>O aparelho NEGADO para sozinho em até <see cref="PermissaoDoUsoRemoto.CadenciaDoAgente"/> —
/// a cadência roda aqui.</description></item>
/// <item><description>A pergunta antes de entrar no canal: sem decisão, com recusa pendente ou com a cadência
/// vencida, pergunta ao plano; com decisão viva, não pergunta.</description></item>
/// <item><description>A liberação sem reconectar: quando o acesso volta, o controle avisa pelo
/// <see cref="Liberou"/> para o canal tentar de novo sozinho.</description></item>
/// </list>
/// </summary>
internal sealed class ControleDoUsoRemoto : IDisposable
{
    private readonly Func<CancellationToken, Task<RespostaDoUsoRemoto>> _perguntar;
    private readonly Func<DateTimeOffset> _agora;
    private readonly TimeSpan _cadencia;
    private readonly Action<string>? _diario;
    private readonly Func<TimeSpan, CancellationToken, Task> _esperar;

    /// <summary>Um prazo desta pergunta. Ela roda antes do start e depende de rede: sem prazo, a porta fica presa.</summary>
    internal static readonly TimeSpan PrazoDaPergunta = TimeSpan.FromSeconds(10);

    // Uma pergunta de cada vez. Sem isso, a cadência e o gesto do operador se somariam — duas perguntas ao plano
    // para o mesmo aparelho.
    private readonly SemaphoreSlim _umaPorVez = new(1, 1);
    /// <summary>
    /// Guards the state fields below and is never held across an await. _umaPorVez, by contrast, is
    /// held for the whole question.
    /// </summary>
    private readonly Lock _trava = new();
    /// <summary>
    /// Holds at most one pending wake. Several triggers that arrive before the cadence loop runs
    /// collapse into one wake, and AcordarCadencia ignores the overflow.
    /// </summary>
    private readonly SemaphoreSlim _acordarCadencia = new(0, 1);

    // Tudo abaixo só com o _trava.
    private RespostaDoUsoRemoto? _ultima;
    private FalhaDaPerguntaDoUsoRemoto? _falha;
    private DateTimeOffset? _perguntadoEm;
    private bool _recusaPendente;
    private bool _agendada;
    private string? _ultimoMotivoNoDiario;
    /// <summary>
    /// Replaced on every answer. Waiters take its Task under _trava, and the old one is completed
    /// only after the new one is in place, so a waiter never misses an answer.
    /// </summary>
    private TaskCompletionSource _mudou = NovoAviso();
    private int _perguntas;
    private int _voltasDoAcesso;
    private int _recusasDaIce;

    /// <param name="perguntar">A ida ao plano.</param>
    /// <param name="agora">O relógio — injetável, porque o relógio desta regra são os segundos do plano.</param>
    /// <param name="cadencia">
    /// O intervalo da pergunta programada; sem valor, <see cref="PermissaoDoUsoRemoto.CadenciaDoAgente"/>.
    /// </param>
    /// <param name="diario">Uma linha no diário.</param>
    /// <param name="esperar">
    /// A espera até poder perguntar de novo. Injetável: o teste anda o relógio sem andar o tempo.
    /// </param>
    internal ControleDoUsoRemoto(
        Func<CancellationToken, Task<RespostaDoUsoRemoto>> perguntar, Func<DateTimeOffset>? agora = null,
        TimeSpan? cadencia = null, Action<string>? diario = null, Func<TimeSpan, CancellationToken, Task>? esperar = null)
    {
        _perguntar = perguntar;
        _agora = agora ?? (() => DateTimeOffset.UtcNow);
        _cadencia = cadencia ?? PermissaoDoUsoRemoto.CadenciaDoAgente;
        _diario = diario;
        _esperar = esperar ?? ((t, ct) => Task.Delay(t, ct));
    }

    /// <summary>A decisão virou de permitido para negado — a ponte encerra a conexão.</summary>
    internal event Action? Negou;

    /// <summary>
    /// O acesso voltou. Sem isto, o aparelho negado ficava sem conexão até o operador fechar e abrir. Avisa ao canal
    /// para tentar de novo.
    /// </summary>
    internal event Action? Liberou;

    /// <summary>
    /// A <b>pergunta</b> voltou e a resposta é permitida — vem de quem pergunta, nunca de quem a ICE tocar.
    /// </summary>
    internal event Action? RespondeuPermitido;

    /// <summary>Quantas perguntas já foram feitas — o teste olha o plano só por este número.</summary>
    internal int Perguntas => Volatile.Read(ref _perguntas);
    internal int VoltasDoAcesso => Volatile.Read(ref _voltasDoAcesso);
    internal int RecusasDaIce => Volatile.Read(ref _recusasDaIce);
    internal bool RecusaPendente { get { lock (_trava) return _recusaPendente; } }

    /// <summary>A decisão de agora — a cada chamada, porque o vencimento acontece sem perguntar ninguém.</summary>
    internal DecisaoDoUsoRemoto Atual
    {
        get { lock (_trava) return PermissaoDoUsoRemoto.Decidir(_ultima, _falha, _agora(), _perguntadoEm, _cadencia); }
    }

    internal DateTimeOffset? PerguntadoEm { get { lock (_trava) return _perguntadoEm; } }

    /// <summary>
    /// A recusa da <b>ICE</b> (HTTP 403): marca a recusa, agenda a pergunta e acorda a cadência para perguntar
    /// antes de qualquer nova tentativa.
    /// </summary>
    internal void IceRecusou()
    {
        Interlocked.Increment(ref _recusasDaIce);
        // _agendada makes RodarAsync wake at the minimum interval instead of after the full
        // cadence.
        lock (_trava) { _recusaPendente = true; _agendada = true; }
        _diario?.Invoke("USO REMOTO — a ICE foi recusada pelo plano (HTTP 403): pergunta antes de qualquer nova tentativa.");
        AcordarCadencia();
    }

    /// <summary>
    /// A recusa do <b>canal</b>. Não pergunta agora: só marca a recusa, e a próxima entrada no canal pergunta.
    /// </summary>
    internal void CanalRecusou() { lock (_trava) _recusaPendente = true; }

    /// <summary>
    /// Pergunta ao plano pelo gatilho. Se ainda é cedo para perguntar, agenda a pergunta na cadência e volta a
    /// decisão atual.
    /// </summary>
    internal async Task<DecisaoDoUsoRemoto> PerguntarAsync(string gatilho, CancellationToken ct)
    {
        await _umaPorVez.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            bool devida;
            lock (_trava) devida = PermissaoDoUsoRemoto.PodePerguntar(_perguntadoEm, _agora());
            // Too early: the question goes to the cadence loop, which asks once the minimum
            // interval since the last question has passed.
            if (!devida)
            {
                lock (_trava) _agendada = true;
                AcordarCadencia();
                return Atual;
            }
            return await PerguntarJaAsync(gatilho, ct).ConfigureAwait(false);
        }
        finally { _umaPorVez.Release(); }
    }

    /// <summary>
    /// Entrar no canal: pergunta se não há pergunta anterior, se há recusa pendente ou se a cadência já venceu —
    /// esperando, se preciso, até poder perguntar. Com decisão viva, não pergunta.
    /// </summary>
    internal async Task<DecisaoDoUsoRemoto> DecidirAntesDeEntrarAsync(CancellationToken ct)
    {
        await _umaPorVez.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            bool recusa; bool aPergunta; TimeSpan falta;
            lock (_trava)
            {
                var agora = _agora();
                recusa = _recusaPendente;
                // A cadência também encerra a espera: o aparelho pergunta quando ela chega.
                aPergunta = _perguntadoEm is null || recusa
                    || agora >= PermissaoDoUsoRemoto.ProximaPergunta(_perguntadoEm, agora, _cadencia);
                // Zero once the minimum interval has passed. The wait below uses it.
                falta = PermissaoDoUsoRemoto.FaltaParaPoderPerguntar(_perguntadoEm, agora);
            }
            if (!aPergunta) return Atual;
            // A recusa também passa pelo intervalo mínimo entre perguntas.
            if (falta > TimeSpan.Zero) await _esperar(falta, ct).ConfigureAwait(false);
            // _umaPorVez stays held through the wait above, so no other question runs between the
            // wait and this one.
            return await PerguntarJaAsync(recusa ? "recusa-do-canal" : "antes-de-entrar", ct).ConfigureAwait(false);
        }
        finally { _umaPorVez.Release(); }
    }

    /// <summary>
    /// Espera até a decisão voltar a permitir — acorda a cada resposta nova ou quando a última resposta vence.
    /// </summary>
    internal async Task EsperarLiberacaoAsync(CancellationToken ct)
    {
        for (; ; )
        {
            ct.ThrowIfCancellationRequested();
            Task quandoMuda;
            TimeSpan esperar;
            lock (_trava)
            {
                if (PermissaoDoUsoRemoto.Decidir(_ultima, _falha, _agora(), _perguntadoEm, _cadencia).Conectar) return;
                // Taken under the same lock as the check. An answer that lands after the lock is
                // released completes this Task, so the wake is not lost.
                quandoMuda = _mudou.Task;
                // Dormir até o aviso OU até a própria resposta vencer — a decisão muda sozinha pelo relógio.
                esperar = _ultima is { } u
                    ? u.RecebidaEm + PermissaoDoUsoRemoto.Validade - _agora() + TimeSpan.FromSeconds(1)
                    : TimeSpan.FromMinutes(1);
            }
            // Example: the last answer expires in 30 s, so the sleep is 31 s. If it already
            // expired the value is negative and the 1 s floor applies, so the loop never spins on
            // a zero timeout.
            if (esperar < TimeSpan.FromSeconds(1)) esperar = TimeSpan.FromSeconds(1);
            // WaitAsync throws TimeoutException when the time runs out and
            // OperationCanceledException on ct. Only the first is swallowed.
            try { await quandoMuda.WaitAsync(esperar, ct).ConfigureAwait(false); }
            catch (TimeoutException) { /* nada mudou: confere o relógio de novo */ }
        }
    }

    /// <summary>
    /// A cadência: pergunta sozinha a cada <see cref="PermissaoDoUsoRemoto.ProximaPergunta"/>, e antes se o gatilho
    /// houver. Vive enquanto o processo vive — cancelar é o único jeito de parar.
    /// </summary>
    internal async Task RodarAsync(CancellationToken ct)
    {
        // The first question after start is logged as "partida". Later ones carry the trigger that
        // woke the loop.
        var gatilho = "partida";
        while (!ct.IsCancellationRequested)
        {
            try
            {
                DateTimeOffset quando;
                lock (_trava)
                {
                    var agora = _agora();
                    // ProximaPergunta sets the normal time. A scheduled question may pull it
                    // earlier.
                    quando = PermissaoDoUsoRemoto.ProximaPergunta(_perguntadoEm, agora, _cadencia);
                    // A pergunta agendada não espera a cadência: acorda no intervalo mínimo.
                    if (_agendada && _perguntadoEm is { } pergunteiCedo)
                    {
                        var cedo = pergunteiCedo + PermissaoDoUsoRemoto.IntervaloMinimo;
                        if (cedo < quando) quando = cedo;
                    }
                }
                var espera = quando - _agora();
                if (espera > TimeSpan.Zero)
                {
                    // Acorda no gatilho ou na hora de perguntar.
                    if (await _acordarCadencia.WaitAsync(espera, ct).ConfigureAwait(false)) gatilho = "gatilho-agendado";
                    else gatilho = "cadencia";
                    // Never asks straight after waking. The loop recomputes the time, so a wake
                    // before the minimum interval just sleeps again until it.
                    continue;
                }
                // Checks again under _umaPorVez. Another caller may have asked while this loop
                // slept, and then nothing is asked.
                await PerguntarSeDevidoAsync(gatilho, ct).ConfigureAwait(false);
                gatilho = "cadencia";
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Any other failure keeps the loop alive. The pause of one minimum interval keeps
                // a repeating failure from spinning.
                _diario?.Invoke($"USO REMOTO — a cadência continuou depois de {ex.GetType().Name}.");
                try { await Task.Delay(PermissaoDoUsoRemoto.IntervaloMinimo, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }
    }

    internal async Task PerguntarSeDevidoAsync(string gatilho, CancellationToken ct)
    {
        await _umaPorVez.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            bool devida;
            lock (_trava)
            {
                var agora = _agora();
                // Due when never asked, when the cadence has come, or when a scheduled question
                // has waited out the minimum interval.
                devida = _perguntadoEm is null
                    || agora >= PermissaoDoUsoRemoto.ProximaPergunta(_perguntadoEm, agora, _cadencia)
                    || (_agendada && PermissaoDoUsoRemoto.PodePerguntar(_perguntadoEm, agora));
            }
            if (devida) await PerguntarJaAsync(gatilho, ct).ConfigureAwait(false);
        }
        finally { _umaPorVez.Release(); }
    }

    private void AcordarCadencia()
    {
        try { _acordarCadencia.Release(); }
        catch (SemaphoreFullException) { /* já tinha alguém para acordar */ }
    }

    private async Task<DecisaoDoUsoRemoto> PerguntarJaAsync(string gatilho, CancellationToken ct)
    {
        // Taken before asking, so Negou and Liberou compare against the decision the channel was
        // acting on.
        var antes = Atual;
        // Counts every attempt, including failed ones.
        Interlocked.Increment(ref _perguntas);

        RespostaDoUsoRemoto? resposta = null;
        FalhaDaPerguntaDoUsoRemoto? falha = null;
        using var prazo = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Either the caller's token or the 10 s deadline cancels the question.
        prazo.CancelAfter(PrazoDaPergunta);
        // A cancellation from ct is rethrown and leaves the state untouched. One caused only by
        // the deadline falls to the last catch and counts as SemConexao.
        try { resposta = await _perguntar(prazo.Token).ConfigureAwait(false); }
        catch (ErroDaPerguntaDoUsoRemoto erro) { falha = erro.Falha; }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; } // parada da cadência, não prazo
        // Qualquer outra falha da pergunta — prazo, rede, resposta ilegível — conta como sem conexão.
        catch (Exception ex) when (ex is not OutOfMemoryException) { falha = FalhaDaPerguntaDoUsoRemoto.SemConexao; }

        DecisaoDoUsoRemoto depois;
        TaskCompletionSource aviso;
        lock (_trava)
        {
            // Stamped even on failure, so the minimum interval also spaces out failing questions.
            // The pending refusal and the schedule are consumed by this question, whatever its
            // result.
            _perguntadoEm = _agora();
            _recusaPendente = false;
            _agendada = false;
            // A failure keeps the last good answer, and Decidir weighs both.
            if (resposta is not null) { _ultima = resposta; _falha = null; }
            else _falha = falha;
            depois = PermissaoDoUsoRemoto.Decidir(_ultima, _falha, _agora(), _perguntadoEm, _cadencia);
            aviso = _mudou;
            _mudou = NovoAviso();
        }

        // Logs only when the motive or failure changes: ten "permitido" answers with the same
        // motive write one line. Exchange stores the new signature and returns the old one.
        var assinatura = $"{depois.Motivo}{(falha is { } f ? $"|{f}" : "")}";
        if (!string.Equals(Interlocked.Exchange(ref _ultimoMotivoNoDiario, assinatura), assinatura, StringComparison.Ordinal))
            _diario?.Invoke(
                $"USO REMOTO — {(depois.Conectar ? "permitido" : "NEGADO")} ({depois.Motivo})" +
                $"{(falha is { } falhou ? $" · a pergunta falhou: {falhou}" : "")}" +
                $" · gatilho {gatilho} · próxima pergunta às {depois.ProximaPergunta.ToLocalTime():HH:mm}");

        // Completed outside the lock and after the state is published, so woken waiters see the
        // new answer.
        aviso.TrySetResult();
        // Handler exceptions are logged and swallowed, so one listener's failure does not stop the
        // next event or the returned decision.
        if (resposta is { Permitido: true })
            try { RespondeuPermitido?.Invoke(); }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            { _diario?.Invoke($"USO REMOTO — aviso da resposta permitida falhou ({ex.GetType().Name})."); }
        // Fires only on the allowed → denied transition, not on every denied answer.
        if (antes.Conectar && !depois.Conectar)
        {
            try { Negou?.Invoke(); }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            { _diario?.Invoke($"USO REMOTO — aviso de negação falhou ({ex.GetType().Name})."); }
        }
        // O aparelho que estava negado tem que tentar de novo — sem isso o canal não reconectaria por conta própria.
        if (PermissaoDoUsoRemoto.AcessoVoltou(antes, resposta) && depois.Conectar)
        {
            Interlocked.Increment(ref _voltasDoAcesso);
            _diario?.Invoke($"USO REMOTO — o acesso voltou ({antes.Motivo} → {depois.Motivo}); reconectando pelo caminho normal.");
            try { Liberou?.Invoke(); }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            { _diario?.Invoke($"USO REMOTO — aviso de liberação falhou ({ex.GetType().Name})."); }
        }
        return depois;
    }

    /// <summary>
    /// Continuations run asynchronously, so TrySetResult does not run waiters inline on the thread
    /// that still holds _umaPorVez.
    /// </summary>
    private static TaskCompletionSource NovoAviso() => new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Releases only the semaphores. RodarAsync stops only through its token.
    /// </summary>
    public void Dispose()
    {
        _umaPorVez.Dispose();
        _acordarCadencia.Dispose();
    }
}

internal static class PortaoDoPlano
{
    /// <summary>
    /// volatile, so threads reading Controle or Negado see the latest Ligar or Desligar.
    /// </summary>
    private static volatile ControleDoUsoRemoto? _controle;
    private static volatile PortariaDoPlano? _pares;

    internal static ControleDoUsoRemoto? Controle => _controle;

    internal static void Ligar(ControleDoUsoRemoto controle) => _controle = controle;
    internal static void Desligar()
    {
        _controle = null;
        _pares = null;
    }
    internal static PortariaDoPlano? Pares => _pares;
    internal static void LigarPares(PortariaDoPlano portaria) => _pares = portaria;

    /// <summary>
    /// A decisão atual quando ela nega, <b>decidida por quem pergunta</b> — nunca por quem é tocado; <c>null</c>
    /// sem controle ou quando a decisão permite.
    /// </summary>
    internal static DecisaoDoUsoRemoto? Negado
    {
        // _controle is read once, so a concurrent Desligar cannot null it between the check and
        // the use.
        get { var a = _controle?.Atual; return a is null || a.Conectar ? null : a; }
    }
}
