using System.Drawing;

namespace LorsaNex.Ipc;

/// <summary>
/// A última linha do cartão, aquela que mostra a vida do download recebido.
///
/// Aqui mora o cálculo puro — sem desenhar, sem clicar — para que todo sistema que desenha o cartão use os mesmos
/// retângulos. A cor da barra é só apresentação.
/// </summary>
internal static class LinhaDeDownloadNoCartao
{
    /// <summary>A altura da linha, só enquanto há download.</summary>
    internal const int Altura = 18;

    /// <summary>A altura da barra de progresso, no pé da linha.</summary>
    internal const int AlturaDaBarra = 3;

    internal static bool Aparece(DownloadNaJanela? estado)
    {
        return estado is not null;
    }

    internal static bool PodeCancelar(DownloadNaJanela? estado)
    {
        return estado?.EmAndamento ?? false;
    }

    internal static Rectangle? Cancelar(Rectangle cartao, int topo, DownloadNaJanela? estado)
    {
        // Null whenever the card's actions hold no Cancelar rectangle.
        return AcoesDoCartao.Retangulos(cartao, topo, estado).TryGetValue(AcaoDoCartao.Cancelar, out var retangulo) ? retangulo : null;
    }

    /// <summary>O espaço do texto, à esquerda dos controles do cartão.</summary>
    internal static Rectangle Texto(Rectangle cartao, int esquerda, int topo, DownloadNaJanela? estado)
    {
        return AcoesDoCartao.Texto(cartao, esquerda, topo, estado);
    }

    /// <summary>A base da barra: só aparece com download em andamento e percentual medido, nunca com um zero inventado.</summary>
    internal static Rectangle? Barra(Rectangle cartao, int esquerda, int topo, DownloadNaJanela? estado)
    {
        // Needs a running download with a positive total and a measured percent; any other state
        // gets no bar rather than an empty one.
        if (estado is not { EmAndamento: true, Totais: > 0 } || estado.Percentual is null)
        {
            return null;
        }

        Rectangle AreaDoTexto = Texto(cartao, esquerda, topo, estado);

        // The bar hugs the row's bottom across the text width: with topo 100 it spans 115 to 118.
        return new Rectangle(AreaDoTexto.Left, topo + Altura - AlturaDaBarra, AreaDoTexto.Width, AlturaDaBarra);
    }

    /// <summary>A parte preenchida da barra; só a cor muda de sistema para sistema.</summary>
    internal static Rectangle Preenchida(Rectangle barra, int percentual)
    {
        // The percent is clamped to 0..100 and integer division truncates: width 200 at 33 gives
        // 66.
        int Larga = Math.Max(0, barra.Width * Math.Clamp(percentual, 0, 100) / 100);

        return new Rectangle(barra.Left, barra.Top, Larga, barra.Height);
    }
}
