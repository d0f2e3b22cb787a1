using LorsaNex.Impressao;
using LorsaNex.Par;
using LorsaNex.Residente;

namespace LorsaNex;

/// <summary>
/// A impressão remota do Agent neste sistema: o serviço de 004 sobre o executor de 001, que
/// imprime pelo spooler do Windows (fora dele, pelo substituto de <c>stubs/Impressao</c>).
/// </summary>
internal static class PlatformImpressao
{
    /// <summary>
    /// O destino da impressão, já convergido do que uma execução anterior deixou pela metade;
    /// <c>null</c> quando este computador não tem spooler que se possa usar.
    /// </summary>
    internal static ImpressaoDoAgente? ParaEstaPlataforma(Action<string> diario)
    {
        var executor = new ExecutorDeImpressaoDoWindows(diario);
        try
        {
            // This call only probes the spooler. A missing native library or entry point shows up
            // here, so printing is switched off at startup instead of failing on the first job.
            executor.TodasComMotivo();
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            diario($"IMPRESSAO — sem spooler neste computador ({e.GetType().Name}); o destino fica desligado.");
            return null;
        }

        var impressao = new ImpressaoDoAgente(
            new RegistroDeImpressoes(RegistroDeImpressoes.CaminhoPadrao),
            executor,
            Path.Combine(PastaDeRecebidos.Raiz, "impressoes-em-curso"),
            diario);
        // Converges what a previous run left half done before the destination is handed to anyone.
        impressao.Servico.AoSubir();
        return impressao;
    }
}
