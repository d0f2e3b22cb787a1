using System;
using System.Drawing;
using System.Windows.Forms;
using LorsaNex.Catalogo;
using LorsaNex.Index;
using LorsaNex.Ipc;
using Valvotra.App.Controls;

namespace Valvotra.App;

// A casca dos cartões e os cartões do acerto local e do catálogo: a mesma forma do cartão remoto.
partial class MainForm
{
    /// <summary>A casca arredondada de todo cartão; o escolhido ganha o fundo e a borda da seleção.</summary>
    static void PintarCartao(Graphics g, Rectangle cartao, bool selecionado)
    {
        // Smoothing is saved here and put back at the end, so the antialiasing needed for the
        // rounded path does not leak into the list's other drawing.
        var modo = g.SmoothingMode;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using (var forma = ValvotraTheme.Arredondado(cartao, ValvotraTheme.RaioPequeno))
        using (var fundo = new SolidBrush(selecionado ? ValvotraTheme.FundoSelecao : ValvotraTheme.Superficie))
        using (var borda = new Pen(selecionado ? ValvotraTheme.BordaSelecao : ValvotraTheme.Borda))
        {
            g.FillPath(fundo, forma);
            g.DrawPath(borda, forma);
        }
        g.SmoothingMode = modo;
    }

    /// <summary>O acerto do índice deste computador: glifo do tipo, título, onde fica e o trecho (ou o download).</summary>
    void DesenharCartaoDeResultado(Graphics g, object item, Rectangle area, bool selecionado)
    {
        using (var fundo = new SolidBrush(ValvotraTheme.Navy))
            g.FillRectangle(fundo, area);
        // Any other item type gets only the cleared row, with no card.
        if (item is not SearchHit acerto)
        {
            return;
        }

        // The card is inset 2 px at the sides and 4 px at top and bottom, so a 300×80 row gives a
        // 296×72 card. FaixaDeDownload uses the same inset and must match it.
        var cartao = Rectangle.Inflate(area, -2, -4);
        PintarCartao(g, cartao, selecionado);
        DesenharTextosDoCartao(g, item, area, cartao, acerto.Title, acerto.RelativePath,
            LocalizacaoLegivel(acerto.FolderName, acerto.RelativePath), acerto.Snippet);
    }

    /// <summary>O acerto que veio do catálogo guardado de outro aparelho, com o aparelho de onde ele é.</summary>
    void DesenharCartaoDoCatalogo(Graphics g, AcertoDoCatalogo acerto, Rectangle area, bool selecionado)
    {
        using (var fundo = new SolidBrush(ValvotraTheme.Navy))
            g.FillRectangle(fundo, area);
        var cartao = Rectangle.Inflate(area, -2, -4);
        PintarCartao(g, cartao, selecionado);
        var onde = acerto.AparelhoExibido(_cacheDeAparelhos) + " · "
            + LocalizacaoLegivel(acerto.LocalizacaoNome, acerto.CaminhoRelativo);
        DesenharTextosDoCartao(g, acerto, area, cartao, acerto.Titulo, acerto.CaminhoRelativo, onde, acerto.Trecho);
    }

    void DesenharTextosDoCartao(Graphics g, object linha, Rectangle area, Rectangle cartao,
        string titulo, string caminho, string onde, string? trecho)
    {
        // This is the same glyph box as FaixaDeDownload. With the card at X 2, the box spans 17 to
        // 35 and text starts at 48, so the download line sits under the title.
        var quadro = new Rectangle(cartao.X + 15, cartao.Y + 14, 18, ModoEscuroImersivo);
        ResultGlyph.Desenhar(g, quadro, ResultGlyph.Classificar(caminho));
        var textoX = quadro.Right + 13;
        var largura = cartao.Right - textoX - 14;

        using var fonteDoTitulo = ValvotraTheme.Fonte(9.5f, FontStyle.Bold);
        using var comoFoi = ValvotraTheme.Fonte(8f);
        TextRenderer.DrawText(g, titulo, fonteDoTitulo,
            new Rectangle(textoX, cartao.Y + 10, largura, 18),
            ValvotraTheme.Texto, TextFormatFlags.EndEllipsis);
        TextRenderer.DrawText(g, onde, comoFoi, new Rectangle(textoX, cartao.Y + 30, largura, 16),
            ValvotraTheme.TextoSecundario, TextFormatFlags.PathEllipsis);

        // A download state takes the third line. The snippet shows only when there is none.
        if (EstadoDaLinha(linha) is { } download)
        {
            DesenharLinhaDeDownload(g, area, download);
        }
        else if (!string.IsNullOrEmpty(trecho))
        {
            // Line breaks become spaces so the snippet stays on its single 16 px line.
            TextRenderer.DrawText(g, trecho!.ReplaceLineEndings(" "), comoFoi,
                new Rectangle(textoX, cartao.Y + 48, largura, 16),
                ValvotraTheme.TextoTerciario, TextFormatFlags.EndEllipsis);
        }
    }
}

/// <summary>
/// As cores e a linha do andamento de um download, iguais no cartão e nas folhas de andamento: feito em verde,
/// andando em ciano, o que parou por falta do outro lado em alerta e a falha em vermelho.
/// </summary>
internal static class AndamentoDoDownload
{
    /// <summary>
    /// The checks run in order. A finished download stays green whatever the other flags say, and
    /// only the exact state "falhou" turns red.
    /// </summary>
    internal static Color CorDoTexto(DownloadNaJanela estado) =>
        estado.Concluido ? ValvotraTheme.Verde
        : estado.EmAndamento ? ValvotraTheme.Ciano
        : estado.Estado == "falhou" ? ValvotraTheme.Vermelho
        : estado.PermiteNovaTentativa ? ValvotraTheme.Alerta
        : ValvotraTheme.TextoSecundario;

    /// <summary>O texto do andamento na célula, na cor do estado, com a barrinha embaixo quando há percentual.</summary>
    internal static void DesenharNaLinha(Graphics g, Rectangle area, DownloadNaJanela estado, string texto, Font fonte)
    {
        var dentro = Rectangle.Inflate(area, -4, 0);
        TextRenderer.DrawText(g, texto, fonte, dentro, CorDoTexto(estado),
            TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        if (estado.EmAndamento && estado.Percentual is { } percentual)
        {
            var trilho = new Rectangle(dentro.X, area.Bottom - 4, dentro.Width, 2);
            using (var fundo = new SolidBrush(Color.FromArgb(40, ValvotraTheme.Ciano)))
                g.FillRectangle(fundo, trilho);
            using var feito = new SolidBrush(ValvotraTheme.Ciano);
            // Multiplying before dividing keeps the integer result: a 200 px track at 37 percent
            // fills 74 px. Dividing first would give 0.
            g.FillRectangle(feito, new Rectangle(trilho.X, trilho.Y, trilho.Width * percentual / 100, trilho.Height));
        }
    }
}
