namespace LorsaNex.Ipc;

/// <summary>
/// Como acionar um arquivo remoto — uma regra <b>pura</b>: a decisão é uma função do estado
/// do download, e o gesto (abrir, baixar) fica na superfície.
/// </summary>
internal static class AcionamentoDoResultadoRemoto
{
    /// <summary>O que tocar no arquivo remoto — <i>esse</i> estado.</summary>
    internal static AcaoDoAcionamento Decidir(DownloadNaJanela? estado, Func<string, bool> podeAbrir)
    {
        // Checked first, so a tap during a download never reaches the open or download branches,
        // even when a finished file also exists.
        if (estado is not null && estado.EmAndamento)
            return AcaoDoAcionamento.JaEmAndamento;            // um toque não inicia outro
        // Abrir exige as duas coisas: o download concluído <b>e</b> a conferência feita na hora.
        if (estado is not null && estado.Concluido && podeAbrir(estado.CaminhoFinal))
            return AcaoDoAcionamento.Abrir;
        // Reached when there is no state, the download is unfinished, or the file can no longer be
        // opened.
        return AcaoDoAcionamento.Baixar;                        // sumiu → baixa de novo na hora
    }
}
