/*
 * Runs one query at a time on the thread pool, with at most one request waiting behind it. A new
 * request cancels the running query's token and replaces any waiting request, whose task then
 * completes as superseded. When a query finishes, Rodar starts the waiting request, if there is
 * one. A query's outcome is current only if nothing was waiting when it finished and Encerrar has
 * not been called.
 */
namespace Valvotra.Core.Apresentacao;

/// <summary>
/// When Vigente is false, Valor is default and Erro is null.
/// </summary>
internal readonly record struct DesfechoDaConsulta<T>(bool Vigente, T? Valor, Exception? Erro);

/// <summary>
/// Roda uma consulta por vez. Pedir de novo cancela a que está rodando e toma o lugar da que esperava;
/// só a última pedida devolve um desfecho vigente.
/// </summary>
internal sealed class UltimaConsultaVence<T>
{
    private readonly Lock _trava = new();
    private Pedido? _rodando;
    private Pedido? _esperando;
    private bool _encerrada;

    private sealed record Pedido(Func<CancellationToken, T> Trabalho, TaskCompletionSource<DesfechoDaConsulta<T>> Fim)
    {
        internal readonly CancellationTokenSource Parar = new();
    }

    private static readonly DesfechoDaConsulta<T> Superada = new(false, default, null);

    internal Task<DesfechoDaConsulta<T>> Pedir(Func<T> trabalho)
    {
        ArgumentNullException.ThrowIfNull(trabalho);
        return Pedir(_ => trabalho());
    }

    internal Task<DesfechoDaConsulta<T>> Pedir(Func<CancellationToken, T> trabalho)
    {
        ArgumentNullException.ThrowIfNull(trabalho);
        var pedido = new Pedido(trabalho,
            new TaskCompletionSource<DesfechoDaConsulta<T>>(TaskCreationOptions.RunContinuationsAsynchronously));
        Pedido? superada = null;
        Pedido? aCancelar = null;
        bool livre = false;
        using (_trava.EnterScope())
        {
            if (_encerrada)
            {
                pedido.Fim.SetResult(Superada);
                return pedido.Fim.Task;
            }
            if (_rodando is null)
            {
                _rodando = pedido;
                livre = true;
            }
            else
            {
                // Example: A runs and B waits, then C is requested, so B completes as superseded,
                // C waits and A is cancelled.
                superada = _esperando;
                _esperando = pedido;
                aCancelar = _rodando;
            }
        }
        // Cancel runs token callbacks synchronously, so both steps happen after the lock is
        // released.
        superada?.Fim.TrySetResult(Superada);
        aCancelar?.Parar.Cancel();
        if (livre) Iniciar(pedido);
        return pedido.Fim.Task;
    }

    internal void Encerrar()
    {
        Pedido? aguardado;
        Pedido? rodando;
        using (_trava.EnterScope())
        {
            // From here on, new requests complete at once as superseded, and the running query
            // reports superseded when it stops.
            _encerrada = true;
            aguardado = _esperando;
            _esperando = null;
            rodando = _rodando;
        }
        aguardado?.Fim.TrySetResult(Superada);
        rodando?.Parar.Cancel();
    }

    private void Iniciar(Pedido pedido) => Task.Run(() => Rodar(pedido));

    private void Rodar(Pedido pedido)
    {
        T valor = default!;
        Exception? erro = null;
        try
        {
            valor = pedido.Trabalho(pedido.Parar.Token);
        }
        catch (OperationCanceledException) when (pedido.Parar.IsCancellationRequested)
        {
            // O trabalho para quando a consulta morre: sem voltar.
        }
        catch (Exception ex)
        {
            // This also catches an OperationCanceledException that this request's own token did
            // not cause, and reports it as the error.
            erro = ex;
        }
        Pedido? proximo;
        bool vigente;
        using (_trava.EnterScope())
        {
            proximo = _esperando;
            _esperando = null;
            _rodando = proximo;
            // If the outcome is not current, valor and erro are discarded.
            vigente = proximo is null && !_encerrada;
        }
        pedido.Fim.TrySetResult(vigente ? new DesfechoDaConsulta<T>(true, valor, erro) : Superada);
        if (proximo is not null) Iniciar(proximo);
    }
}
