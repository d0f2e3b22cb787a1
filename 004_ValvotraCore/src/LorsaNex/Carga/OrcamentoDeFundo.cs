using System.Collections.Concurrent;

namespace LorsaNex.Carga;

/// <summary>
/// Quantas extrações de fundo podem rodar ao mesmo tempo no computador: metade dos
/// núcleos, ao menos uma. A resposta ao Explorador não ocupa vaga.
/// </summary>
internal sealed class OrcamentoDeFundo
{
    internal static OrcamentoDeFundo Compartilhado { get; } = new(Math.Max(1, Environment.ProcessorCount / 2));

    private readonly SemaphoreSlim _vagas;

    internal OrcamentoDeFundo(int vagas)
    {
        Vagas = vagas;
        _vagas = new SemaphoreSlim(vagas, vagas);
    }

    internal int Vagas { get; }

    /// <summary>Espera uma vaga; devolvê-la é descartar o que volta.</summary>
    internal IDisposable Ocupar(CancellationToken ct)
    {
        _vagas.Wait(ct);
        return new Vaga(_vagas);
    }

    private sealed class Vaga(SemaphoreSlim vagas) : IDisposable
    {
        private int _devolvida;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _devolvida, 1) == 0)
            {
                vagas.Release();
            }
        }
    }
}

/// <summary>
/// O pool de threads do fundo, à parte do pool global de onde saem as respostas ao
/// Explorador: threads próprias, de prioridade baixa, uma por vaga do orçamento.
/// </summary>
internal sealed class EscalonadorDeFundo : TaskScheduler
{
    internal static EscalonadorDeFundo Compartilhado { get; } = new(OrcamentoDeFundo.Compartilhado.Vagas);

    private readonly BlockingCollection<Task> _fila = [];

    private EscalonadorDeFundo(int threads)
    {
        for (var i = 0; i < threads; i++)
        {
            new Thread(() =>
            {
                foreach (var tarefa in _fila.GetConsumingEnumerable())
                {
                    TryExecuteTask(tarefa);
                }
            })
            {
                IsBackground = true,
                Name = "valvotra-fundo",
                Priority = ThreadPriority.BelowNormal,
            }.Start();
        }
    }

    public override int MaximumConcurrencyLevel => OrcamentoDeFundo.Compartilhado.Vagas;

    protected override void QueueTask(Task task) => _fila.Add(task);

    protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued) => false;

    protected override IEnumerable<Task> GetScheduledTasks() => _fila.ToArray();
}
