namespace LorsaNex.Instalacao;

/// <summary>
/// Quantas transferências (envios, downloads pelo par) estão em andamento neste processo. A atualização não
/// começa a instalação no meio de uma.
/// </summary>
internal static class TransferenciasEmAndamento
{
    private static int _total;

    internal static int Total => Volatile.Read(ref _total);

    /// <summary>Conta uma transferência até o <see cref="IDisposable.Dispose"/> (uma vez só).</summary>
    internal static IDisposable Entrar()
    {
        Interlocked.Increment(ref _total);
        return new Saida();
    }

    private sealed class Saida : IDisposable
    {
        private int _saiu;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _saiu, 1) == 0) Interlocked.Decrement(ref _total);
        }
    }
}
