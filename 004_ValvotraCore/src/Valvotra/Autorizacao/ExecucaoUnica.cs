namespace Valvotra.Autorizacao;

/// <summary>
/// Execução exclusiva de um corpo assíncrono: um
/// <c>Interlocked.CompareExchange</c> sobre int marca a execução como
/// "ocupada", e uma segunda chamada nesse estado recebe o resultado de
/// recusa sem rodar o corpo.
/// </summary>
public sealed class ExecucaoUnica
{
    private int _ocupada;

    public async Task<string> ExecutarAsync(Func<Task<string>> corpo, string seOcupada)
    {
        if (Interlocked.CompareExchange(ref _ocupada, 1, 0) != 0) return seOcupada;
        try
        {
            return await corpo();
        }
        finally
        {
            // Reset in finally so an exception from corpo cannot leave the flag at 1 and refuse
            // every later call.
            Volatile.Write(ref _ocupada, 0);
        }
    }
}
