namespace Valvotra.Core.Visual;

/// <summary>
/// O dono único da DECISÃO de perguntar ao serviço de visão, e do que a tela mostra dos
/// acertos.
/// </summary>
public static class EscopoDaBuscaVisual
{
    /// <summary>Há busca visual a fazer neste escopo?</summary>
    public static bool DevePesquisar(ContextoDaBusca contexto)
        => contexto.EscopoIncluiEsteComputador && contexto.VisualPodeBuscar;

    /// <summary>
    /// ... e o resultado <b>aparece</b> na tela? Só com acerto.
    /// </summary>
    public static bool DeveMostrar(ContextoDaBusca contexto, int quantidadeDeAcertos)
        => DevePesquisar(contexto) && quantidadeDeAcertos > 0;

    /// <summary>
    /// O texto de PREPARAÇÃO aparece? Só quando a busca cabe no escopo, este computador
    /// está indexando e há consulta.
    /// </summary>
    public static bool DeveMostrarPreparacao(ContextoDaBusca contexto, bool indexandoAqui, bool temConsulta)
        => DevePesquisar(contexto) && indexandoAqui && temConsulta;

    /// <summary>
    /// Os acertos que a <b>tela</b> mostra, do mais semelhante para o menos. Cada caminho
    /// aparece uma vez só, com o de maior similaridade, até o <paramref name="teto"/>.
    /// </summary>
    public static IReadOnlyList<AcertoVisual> ParaTela(IEnumerable<AcertoVisual> acertos, int teto = 20)
    {
        ArgumentNullException.ThrowIfNull(acertos);

        var caminhosVistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var paraTela = new List<AcertoVisual>(teto);

        foreach (var acerto in acertos.OrderByDescending(x => x.Similaridade))
        {
            if (!caminhosVistos.Add(acerto.CaminhoRelativo)) continue;
            paraTela.Add(acerto);
            if (paraTela.Count >= teto) break;
        }

        return paraTela;
    }
}
