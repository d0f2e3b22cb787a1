namespace LorsaNex.Instalacao;

/// <summary>
/// A vigia do Agent: enquanto ele roda, olha o <see cref="SinalDoInstalador"/> da pasta da instalação e, quando o
/// instalador começa, pede o encerramento — o instalador não troca arquivos de um Agent aberto.
/// </summary>
internal static class VigiaDoInstalador
{
    internal static readonly TimeSpan Intervalo = TimeSpan.FromSeconds(2);

    /// <summary>Começa a vigiar em segundo plano; cancela <paramref name="parar"/> quando o sinal aparece.</summary>
    internal static void Vigiar(string pastaDaInstalacao, CancellationTokenSource parar, Action<string> diario)
    {
        var ct = parar.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    if (SinalDoInstalador.Ativo(pastaDaInstalacao, DateTime.UtcNow, out var motivo))
                    {
                        diario("AGENT — encerrando: o instalador pediu (" + (motivo == "" ? "sem motivo" : motivo) + ")");
                        try { parar.Cancel(); }
                        catch (ObjectDisposedException) { }
                        return;
                    }
                    await Task.Delay(Intervalo, ct).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) { }
            catch (ObjectDisposedException) { }
        });
    }
}
