namespace Valvotra.Autorizacao;

/// <summary>
/// Cada terreno tem o SEU agendador (<c>AgendadorDoLivro.Do</c>, chave
/// = o <c>Caminho</c> do arquivo da sincronização): todo chamador fala com a
/// MESMA instância do mesmo terreno — pedidos que se cruzam no meio da
/// passada são <b>mesclados</b> na "próxima carga". Terrenos distintos rodam
/// em paralelo.
/// </summary>
public sealed class AgendadorDoLivro(Func<long>? agoraS = null)
{
    public delegate Task<ResultadoDaPassada> Passada(IReadOnlyList<string> gatilhos, CancellationToken prazo);

    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, AgendadorDoLivro>
        PorArquivo = new(StringComparer.Ordinal);

    public static AgendadorDoLivro Do(ArquivoDaSincronizacao arquivo)
        => PorArquivo.GetOrAdd(arquivo.Caminho, _ => new AgendadorDoLivro());

    private readonly Func<long> _agoraS = agoraS ?? (() => DateTimeOffset.UtcNow.ToUnixTimeSeconds());
    private readonly NucleoDoAgendador _nucleo = new();
    private readonly System.Threading.Lock _trava = new();

    private TaskCompletionSource<ResultadoDaPassada>? _pendente;
    private Passada? _passadaPendente;
    private int _rodadas;

    /// <summary>Prazo da passada: passou, o token da passada é cancelado.
    /// 30 segundos por padrão.</summary>
    public TimeSpan PrazoDaPassada { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>Quantas passadas de verdade rodaram.</summary>
    public int Rodadas => Volatile.Read(ref _rodadas);

    /// <summary>Há passada em curso — para testes que precisam ver a espera
    /// virar uma só (pedidos mesclados na próxima carga).</summary>
    public bool EmCurso { get { using (_trava.EnterScope()) return _nucleo.EmCurso; } }

    /// <summary>Pede a passada: os <paramref name="gatilhos"/> viram a
    /// descrição dela. Roda a <paramref name="passada"/> numa Task
    /// (<c>Task.Run</c>) num loop até esvaziar os gatilhos que se acumularam
    /// enquanto rodava.
    /// <paramref name="esperar"/> é o cancelamento do CHAMADOR: a espera
    /// nunca fica presa para sempre (cai o que vier primeiro).</summary>
    public Task<ResultadoDaPassada> PedirAsync(
        IEnumerable<string> gatilhos, Passada passada, CancellationToken esperar = default)
    {
        // The caller's sequence is copied once, before the lock, so a lazy enumerable is never
        // evaluated while the lock is held.
        List<string> g = [];
        g.AddRange(gatilhos);
        IReadOnlyList<string> tupla = g;
        DecisaoDoAgendador decisao;
        TaskCompletionSource<ResultadoDaPassada> agora;
        IReadOnlyList<string> rodar;
        using (_trava.EnterScope())
        {
            decisao = _nucleo.Pedir(tupla, _agoraS());
            if (decisao.Decisao == DecisaoDoAgendador.Ignorado)
                return Task.FromResult(ResultadoDaPassada.DeIgnorada(tupla));
            if (decisao.Decisao == DecisaoDoAgendador.Pendente)
            {
                // A MAIS RECENTE vence: a próxima carga roda com o delegado
                // do último pedido.
                _passadaPendente = passada;
                // Every request merged into the same next load shares this one completion source.
                _pendente ??= new TaskCompletionSource<ResultadoDaPassada>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                // The caller's token cancels only this caller's wait. The shared pending result
                // and the next pass go on regardless.
                return _pendente.Task.WaitAsync(esperar);
            }
            agora = new TaskCompletionSource<ResultadoDaPassada>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            rodar = decisao.Gatilhos ?? [];
        }
        // The pass starts outside the lock, so a slow or synchronous delegate never blocks other
        // callers from queuing.
        Task.Run(() => LacoAsync(rodar, passada, agora));
        return agora.Task.WaitAsync(esperar);
    }

    private async Task LacoAsync(
        IReadOnlyList<string> gatilhos, Passada passada, TaskCompletionSource<ResultadoDaPassada> quem)
    {
        while (true)
        {
            ResultadoDaPassada resultado;
            try
            {
                using var prazo = new CancellationTokenSource(PrazoDaPassada);
                // This counts every attempt, including ones that throw or time out.
                Interlocked.Increment(ref _rodadas);
                resultado = await passada(gatilhos, prazo.Token).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // A throwing pass becomes a result, so the loop still reaches Terminou and the
                // core never stays stuck "in progress".
                resultado = ResultadoDaPassada.Excecao(gatilhos, e);
            }
            // Waiters are released before the core decides on another round.
            quem.TrySetResult(resultado);
            DecisaoDoAgendador proximoTermino;
            using (_trava.EnterScope())
            {
                proximoTermino = _nucleo.Terminou(_agoraS());
                if (proximoTermino.Decisao != DecisaoDoAgendador.Rodar) break;
                gatilhos = proximoTermino.Gatilhos ?? [];
                // O delegado de quem rodar é o de quem PEDIU a próxima
                // (a mais recente vence).
                passada = _passadaPendente ?? passada;
                // If no caller is waiting on this round, a fresh source is completed that nobody
                // observes.
                quem = _pendente ?? new TaskCompletionSource<ResultadoDaPassada>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                // These are cleared so that requests arriving during this round open a new pending
                // load.
                _passadaPendente = null;
                _pendente = null;
            }
        }
    }
}
