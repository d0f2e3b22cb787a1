using System.Drawing;

namespace LorsaNex.Ipc;

/// <summary>
/// Decide quais ações o cartão de download mostra e onde elas ficam: largura por ação,
/// uma linha do rodapé alinhada à direita, e o espaço restante para o texto. A pintura e
/// os cliques usam os mesmos retângulos.
/// </summary>
internal static class AcoesDoCartao
{
    internal const int Altura = 18;
    internal const int Folga = 8;

    internal static int Largura(AcaoDoCartao acao) =>
        acao switch
        {
            AcaoDoCartao.Abrir => 52,
            AcaoDoCartao.Cancelar => 66,
            _ => 92,
        };

    internal static string Rotulo(AcaoDoCartao acao) =>
        acao switch
        {
            AcaoDoCartao.Abrir => "Abrir",
            AcaoDoCartao.Cancelar => "Cancelar",
            _ => "Salvar cópia",
        };

    /// <summary>
    /// Ações para cada estado da cópia na janela: durante a transferência só "cancelar";
    /// concluída e com caminho final, "salvar cópia" e "abrir"; nos demais casos, nenhuma.
    /// </summary>
    internal static IReadOnlyList<AcaoDoCartao> De(DownloadNaJanela? estado) =>
        estado switch
        {
            { EmAndamento: true } => new[] { AcaoDoCartao.Cancelar },
            { Concluido: true, CaminhoFinal: { Length: > 0 } } => new[] { AcaoDoCartao.SalvarCopia, AcaoDoCartao.Abrir },
            _ => System.Array.Empty<AcaoDoCartao>(),
        };

    /// <summary>
    /// Retângulos das ações, alinhados à borda direita da linha: a primeira colada na
    /// borda, as demais para antes, com <see cref="Folga"/> entre elas.
    /// </summary>
    internal static IReadOnlyDictionary<AcaoDoCartao, Rectangle> Retangulos(Rectangle cartao, int topo, DownloadNaJanela? estado)
    {
        var retangulos = new Dictionary<AcaoDoCartao, Rectangle>();
        var direita = cartao.Right - 14;
        foreach (var acao in De(estado))
        {
            var largura = Largura(acao);
            retangulos[acao] = new Rectangle(direita - largura, topo, largura, Altura);
            direita -= largura + Folga;
        }

        return retangulos;
    }

    /// <summary>Ação cujo retângulo está sob o ponto, ou nenhuma.</summary>
    internal static AcaoDoCartao? Sob(Rectangle cartao, int topo, DownloadNaJanela? estado, Point onde)
    {
        foreach (var (acao, retangulo) in Retangulos(cartao, topo, estado))
        {
            if (retangulo.Contains(onde))
            {
                return acao;
            }
        }

        return null;
    }

    /// <summary>
    /// Região do texto no rodapé: vai da borda esquerda do conteúdo até a folga antes da
    /// ação mais à esquerda, ou até a borda direita do conteúdo quando não há ação.
    /// </summary>
    internal static Rectangle Texto(Rectangle cartao, int esquerda, int topo, DownloadNaJanela? estado)
    {
        var retangulos = Retangulos(cartao, topo, estado);
        var direita = retangulos.Count == 0
            ? cartao.Right - 14
            : retangulos.Values.Min(r => r.Left) - Folga;
        return new Rectangle(esquerda, topo, Math.Max(0, direita - esquerda), Altura);
    }
}
