/*
 * Paints each row of the search results list, choosing a painter by the row's item type. Rows in a
 * subsection get an indent strip on their left before their own content is painted. Cards share a
 * common layout: a dark fill, an inset card, a thumbnail or type glyph on the left, then a title
 * and a location line. When a thumbnail is not yet in its cache, the card paints the glyph and
 * calls its source, keyed by the item. The placement of the download row comes from
 * `FaixaDeDownload`, which both painting and touch handling use.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Valvotra.App.Controls;
using LorsaNex.Catalogo;
using LorsaNex.Ipc;
using Valvotra.Core.Apresentacao;
using LorsaNex.Relay;

namespace Valvotra.App;

// O desenho dos cartões da lista de resultados: quem pinta é o aplicativo.
partial class MainForm
{
    /// <summary>
    /// Entry point for painting one row. It adjusts the area for nesting, then hands off to exactly
    /// one painter and returns.
    /// </summary>
    void DesenharItemDaBusca(Graphics g, object item, Rectangle area, bool selecionado)
    {
        // `AreaDoItem` returns a narrower rectangle only for items in `_aninhados`, so comparing
        // it with `area` is how nesting is detected.
        var aninhado = AreaDoItem(item, area);
        if (aninhado != area)
        {
            // A faixa da subseção é reservada à esquerda.
            PintarMargemDaSubsecao(g, area);
            area = aninhado;
        }

        // The type patterns are tested from top to bottom. Any other type goes to `default`, and
        // so does a null item, because type patterns never match null.
        switch (item)
        {
            case CabecalhoDeGrupo cabecalho:
                DesenharCabecalhoDeGrupo(g, cabecalho, area);
                return;
            case AvisoDaBusca aviso:
                DesenharAvisoDaBusca(g, aviso, area);
                return;
            case AvisoDoFiltroDePastas aviso:
                // A folder-filter notice has no painter of its own. Its text is wrapped in a new
                // `AvisoDaBusca` so it looks identical to a search notice.
                DesenharAvisoDaBusca(g, new AvisoDaBusca(aviso.Texto), area);
                return;
            case AvisoDoAparelho aviso:
                DesenharAvisoDoAparelho(g, aviso, area);
                return;
            case AvisoDaBuscaVisual aviso:
                DesenharAvisoDaBuscaVisual(g, aviso, area);
                return;
            case ContinuacaoDasFotos continuacao:
                DesenharContinuacaoDasFotos(g, continuacao, area);
                return;
            case ResultadoRemoto remoto:
                DesenharCartaoRemoto(g, remoto, area, selecionado);
                return;
            case AcertoDoCatalogo catalogado:
                DesenharCartaoDoCatalogo(g, catalogado, area, selecionado);
                return;
            case Valvotra.App.Visual.ResultadoVisual visual:
                DesenharCartaoVisual(g, visual, area, selecionado);
                return;
            default:
                DesenharCartaoDeResultado(g, item, area, selecionado);
                return;
        }
    }

    /// <summary>
    /// Card for a visual-search hit: a thumbnail or glyph, the title, the relative path, and a bar
    /// showing similarity.
    /// </summary>
    void DesenharCartaoVisual(Graphics g, Valvotra.App.Visual.ResultadoVisual item, Rectangle area, bool selecionado)
    {
        using (var fundo = new SolidBrush(ValvotraTheme.Navy))
            g.FillRectangle(fundo, area);

        // Inflating by negative values shrinks the card on every side. For example, a 300×80 area
        // at (0,0) becomes a 296×72 card at (2,4), so the navy fill shows as a gap between cards.
        var cartao = Rectangle.Inflate(area, -2, -4);
        PintarCartao(g, cartao, selecionado);

        // A miniatura à esquerda do cartão. Enquanto não chega, o glifo do tipo.
        var quadro = new Rectangle(
            cartao.X + 12,
            cartao.Y + (cartao.Height - AlturaCartaoAparelho) / 2,
            AlturaCartaoAparelho, AlturaCartaoAparelho);
        // When `_visual` is null this yields null, and the glyph branch is taken.
        var miniatura = _visual?.Miniatura(item.RowKey);
        if (miniatura != null)
        {
            DesenharMiniatura(g, miniatura, quadro);
        }
        else
        {
            using (var casca = new SolidBrush(ValvotraTheme.Borda)) g.FillRectangle(casca, quadro);
            var minimo = new Rectangle(
                quadro.X + (quadro.Width - 18) / 2, quadro.Y + (quadro.Height - ModoEscuroImersivo) / 2, 18, ModoEscuroImersivo);
            ResultGlyph.Desenhar(g, minimo, ResultGlyph.Classificar(item.CaminhoRelativo));
            // Asks `_visual` for the missing thumbnail. The null-conditional skips the call when
            // there is no `_visual`.
            _visual?.PedirSeFaltar(item);
        }

        var textoX = quadro.Right + 12;
        // Space is reserved on the right for a 14 px margin, the 54 px similarity rail and a 10 px
        // gap. For example, with the card's right edge at 400 and `textoX` at 80, the text width
        // is 400 − 80 − 78 = 242.
        var largura = cartao.Right - textoX - 14 - 54 - 10;
        using var titulo = ValvotraTheme.Fonte(9.5f, FontStyle.Bold);
        using var comoFoi = ValvotraTheme.Fonte(8f);
        TextRenderer.DrawText(g, item.Titulo, titulo,
            new Rectangle(textoX, cartao.Y + 10, largura, 18),
            ValvotraTheme.Texto, TextFormatFlags.EndEllipsis);
        TextRenderer.DrawText(g, item.CaminhoRelativo, comoFoi,
            new Rectangle(textoX, cartao.Y + 30, largura, 16),
            ValvotraTheme.TextoSecundario, TextFormatFlags.PathEllipsis);

        // A similaridade, numa réguinha.
        var trilho = new Rectangle(cartao.Right - 14 - 54, cartao.Y + 22, 54, 5);
        using (var casca = new SolidBrush(ValvotraTheme.Borda))
            g.FillRectangle(casca, trilho);
        // Similarity is clamped to 0..1 so the fill never leaves the rail. For example, 0.73 × 54
        // = 39.42, which rounds to a 39 px fill.
        var feito = (int)Math.Round(trilho.Width * Math.Clamp(item.Similaridade, 0, 1));
        // A zero-width fill is skipped instead of being drawn.
        if (feito > 0)
        {
            using var cheio = new SolidBrush(ValvotraTheme.Ciano);
            g.FillRectangle(cheio, new Rectangle(trilho.X, trilho.Y, feito, trilho.Height));
        }
    }

    /// <summary>
    /// Fits the image inside `quadro` without distortion, centres it, and leaves the graphics state
    /// as it found it.
    /// </summary>
    static void DesenharMiniatura(Graphics g, Image foto, Rectangle quadro)
    {
        using (var casca = new SolidBrush(ValvotraTheme.Borda)) g.FillRectangle(casca, quadro);

        // The smaller of the two ratios is used so both sides fit. For example, a 200×100 photo in
        // a 64×64 box gives a scale of min(0.32, 0.64) = 0.32. That produces 64×32, drawn 16 px
        // down from the box top.
        var escala = Math.Min((double)quadro.Width / foto.Width, (double)quadro.Height / foto.Height);
        // `Math.Max(1, …)` keeps very long or very tall images from collapsing to a zero-sized
        // rectangle.
        var largura = Math.Max(1, (int)Math.Round(foto.Width * escala));
        var altura = Math.Max(1, (int)Math.Round(foto.Height * escala));
        var destino = new Rectangle(
            quadro.X + (quadro.Width - largura) / 2, quadro.Y + (quadro.Height - altura) / 2,
            largura, altura);

        var modo = g.InterpolationMode;
        var descolado = g.PixelOffsetMode;
        // `Graphics.Clip` returns a copy of the region. That copy is put back in `finally` and
        // then disposed there.
        var recorte = g.Clip;
        try
        {
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            g.SetClip(quadro);
            g.DrawImage(foto, destino);
        }
        catch (Exception ex) when (ex is ArgumentException or System.Runtime.InteropServices.ExternalException)
        {
            // A miniatura veio, mas está ruim: o cartão segue sem ela, não cai.
        }
        finally
        {
            g.Clip = recorte;
            g.InterpolationMode = modo;
            g.PixelOffsetMode = descolado;
            recorte.Dispose();
        }
    }

    /// <summary>
    /// O cartão numa subseção desce a <see cref="RecuoDeSubsecao"/>: a faixa à sua
    /// esquerda pertence à indentação.
    /// </summary>
    Rectangle AreaDoItem(object item, Rectangle area) => _aninhados.Contains(item)
        ? new Rectangle(area.X + RecuoDeSubsecao, area.Y, area.Width - RecuoDeSubsecao, area.Height)
        : area;

    /// <summary>
    /// Fills a strip `RecuoDeSubsecao` wide with the background colour and draws a vertical line at
    /// its middle.
    /// </summary>
    static void PintarMargemDaSubsecao(Graphics g, Rectangle area)
    {
        using (var fundo = new SolidBrush(ValvotraTheme.Navy))
            g.FillRectangle(fundo, new Rectangle(area.X, area.Y, RecuoDeSubsecao, area.Height));
        // Um traço de árvore, em cinza.
        using var caminho = new Pen(ValvotraTheme.TextoTerciario, 1f);
        // Integer division, so an odd indent puts the line one pixel left of true centre.
        var x = area.X + RecuoDeSubsecao / 2;
        g.DrawLine(caminho, x, area.Top, x, area.Bottom);
    }

    /// <summary>
    /// A single ellipsised line, inset 6 px on each side and 12 px from the top.
    /// </summary>
    static void DesenharAvisoDaBusca(Graphics g, AvisoDaBusca aviso, Rectangle area)
    {
        // Aviso, não resultado: só texto, sem cartão.
        using (var fundo = new SolidBrush(ValvotraTheme.Navy))
            g.FillRectangle(fundo, area);
        using var fonte = ValvotraTheme.Fonte(8f);
        TextRenderer.DrawText(g, aviso.Texto, fonte,
            new Rectangle(area.X + 6, area.Y + 12, area.Width - 12, 16),
            ValvotraTheme.TextoSecundario, TextFormatFlags.EndEllipsis);
    }

    /// <summary>
    /// Rounded band for a device notice: an icon, the wrapped message, and an optional action label
    /// on the right.
    /// </summary>
    static void DesenharAvisoDoAparelho(Graphics g, AvisoDoAparelho aviso, Rectangle area)
    {
        using (var fundo = new SolidBrush(ValvotraTheme.Navy))
            g.FillRectangle(fundo, area);

        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // The band is inset 6 px at the sides, 2 px at the top and 6 px at the bottom.
        var faixa = new Rectangle(area.X + 6, area.Y + 2, area.Width - 12, area.Height - 8);
        var fundoAviso = ValvotraTheme.FundoDoAvisoDoAparelho;
        using (var contorno = ValvotraTheme.Arredondado(faixa, 10))
        using (var fundoFaixa = new SolidBrush(fundoAviso))
            g.FillPath(fundoFaixa, contorno);

        using var fonte = ValvotraTheme.Fonte(8.5f);
        // O aviso diz o que o clique faz.
        var rotuloDaAcao = PermissaoDoUsoRemoto.RotuloDaAcao(aviso.Acao);
        // With no label the action takes no width. Otherwise the label's measured width gets 16 px
        // of padding, and both the text area and the button use that width.
        var larguraDaAcao = rotuloDaAcao == null
            ? 0
            : TextRenderer.MeasureText(rotuloDaAcao, fonte).Width + 16;
        // Text starts 38 px into the band, past the icon at 13..28. It also gives up 50 px plus
        // the action width.
        var textoArea = new Rectangle(faixa.X + 38, faixa.Y + 4, faixa.Width - 50 - larguraDaAcao, faixa.Height - 8);
        const TextFormatFlags formato = TextFormatFlags.WordBreak | TextFormatFlags.Top | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis;
        // Measures the wrapped height, capped to the space available, so the block can be centred
        // vertically in the next step.
        var altura = Math.Min(textoArea.Height, TextRenderer.MeasureText(g, aviso.Texto, fonte, textoArea.Size, formato).Height);
        textoArea = new Rectangle(textoArea.X, faixa.Y + (faixa.Height - altura) / 2, textoArea.Width, altura);
        // The icon follows the first text line but never sits higher than 6 px below the band's
        // top.
        var aviaoY = Math.Max(faixa.Y + 6, textoArea.Y + 1);
        var aviaoArea = new Rectangle(faixa.X + 13, aviaoY, 15, 14);
        using (var fundoAviaoApagado = new SolidBrush(ValvotraTheme.AparelhoForaDoAr))
            g.FillPolygon(fundoAviaoApagado,
            [
                new PointF(aviaoArea.Left + aviaoArea.Width / 2f, aviaoArea.Top),
                new PointF(aviaoArea.Right, aviaoArea.Bottom),
                new PointF(aviaoArea.Left, aviaoArea.Bottom),
            ]);
        var asa = aviaoArea.Left + aviaoArea.Width / 2f;
        // A short stroke and a dot are drawn in the band colour, cutting a mark out of the filled
        // triangle.
        using (var corPeloFundo = new Pen(fundoAviso, 1.7f))
        {
            g.DrawLine(corPeloFundo, asa, aviaoArea.Top + 5, asa, aviaoArea.Top + 9);
        }
        using (var corPeloFundo = new SolidBrush(fundoAviso))
        {
            g.FillEllipse(corPeloFundo, asa - 1, aviaoArea.Top + 10.3f, 2, 2);
        }
        TextRenderer.DrawText(g, aviso.Texto, fonte, textoArea,
            ValvotraTheme.TextoSecundario, TextFormatFlags.WordBreak | TextFormatFlags.Top | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        if (rotuloDaAcao != null)
        {
            // The action label is right-aligned in its own slot, 4 px from the band's right edge.
            var botaoArea = new Rectangle(faixa.Right - larguraDaAcao - 4, faixa.Y, larguraDaAcao, faixa.Height);
            TextRenderer.DrawText(g, rotuloDaAcao, fonte, botaoArea,
                ValvotraTheme.Ciano, TextFormatFlags.VerticalCenter | TextFormatFlags.Right | TextFormatFlags.NoPrefix);
        }
    }

    /// <summary>
    /// Same layout as `DesenharAvisoDaBusca`, with an optional retry label added.
    /// </summary>
    static void DesenharAvisoDaBuscaVisual(Graphics g, AvisoDaBuscaVisual aviso, Rectangle area)
    {
        // O estado da busca visual e, quando cai, a oferta de tentar de novo.
        using (var fundo = new SolidBrush(ValvotraTheme.Navy))
            g.FillRectangle(fundo, area);

        using var fonte = ValvotraTheme.Fonte(8f);
        var texto = new Rectangle(area.X + 6, area.Y + 12, area.Width - 12, 16);
        TextRenderer.DrawText(g, aviso.Texto, fonte, texto,
            ValvotraTheme.TextoSecundario, TextFormatFlags.EndEllipsis);

        // Without a retry offer, the row is just the notice text.
        if (!aviso.PodeTentarDeNovo) return;
        var larguraDoTexto = TextRenderer.MeasureText(aviso.Texto, fonte).Width;
        // The retry label starts 8 px after the measured text. `Math.Max` keeps its width
        // non-negative when the text already fills the row.
        var acaoMarcada = new Rectangle(texto.X + larguraDoTexto + 8, texto.Y,
            Math.Max(0, texto.Width - larguraDoTexto - 8), 16);
        TextRenderer.DrawText(g, "Tentar novamente", fonte, acaoMarcada,
            ValvotraTheme.Ciano, TextFormatFlags.EndEllipsis);
    }

    /// <summary>
    /// Continuation row: optional text followed by an optional action label in the accent colour.
    /// </summary>
    static void DesenharContinuacaoDasFotos(Graphics g, ContinuacaoDasFotos linha, Rectangle area)
    {
        using (var fundo = new SolidBrush(ValvotraTheme.Navy))
            g.FillRectangle(fundo, area);

        using var fonte = ValvotraTheme.Fonte(8f);
        var texto = new Rectangle(area.X + 6, area.Y + 12, area.Width - 12, 16);
        var larguraDoTexto = 0;
        // With empty text nothing is measured, so the action starts at the row's left inset.
        if (linha.Texto.Length > 0)
        {
            TextRenderer.DrawText(g, linha.Texto, fonte, texto,
                ValvotraTheme.TextoSecundario, TextFormatFlags.EndEllipsis);
            larguraDoTexto = TextRenderer.MeasureText(linha.Texto, fonte).Width + 8;
        }
        // A null action ends the row after the text.
        if (linha.Acao == null) return;
        var acaoMarcada = new Rectangle(texto.X + larguraDoTexto, texto.Y, Math.Max(0, texto.Width - larguraDoTexto), 16);
        TextRenderer.DrawText(g, linha.Acao, fonte, acaoMarcada,
            ValvotraTheme.Ciano, TextFormatFlags.EndEllipsis);
    }

    /// <summary>
    /// Group header: a chevron, the upper-cased title with an optional count, and a waiting message
    /// while the search runs.
    /// </summary>
    static void DesenharCabecalhoDeGrupo(Graphics g, CabecalhoDeGrupo cabecalho, Rectangle area)
    {
        using (var fundo = new SolidBrush(ValvotraTheme.Navy))
            g.FillRectangle(fundo, area);
        // A header with `Nivel` above zero is indented the same way as a nested card, so it lines
        // up with them.
        if (cabecalho.Nivel > 0)
        {
            // O mesmo do cartão: a margem da subseção, traço de árvore.
            PintarMargemDaSubsecao(g, area);
            area = new Rectangle(area.X + RecuoDeSubsecao, area.Y, area.Width - RecuoDeSubsecao, area.Height);
        }

        using var fonte = ValvotraTheme.Fonte(8f, FontStyle.Bold);
        using var corDaEspera = ValvotraTheme.Fonte(8f);
        var marca = new Rectangle(area.X + 6, area.Y + 14, 9, 9);
        using (var lapis = new Pen(ValvotraTheme.TextoTerciario, 1.6f))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // When collapsed, the chevron points right; otherwise it points down. Both shapes fit
            // inside the 9×9 `marca`.
            Point[] pontas = cabecalho.Recolhido
                ? [new Point(marca.Left + 1, marca.Top), new Point(marca.Right - 2, marca.Top + marca.Height / 2), new Point(marca.Left + 1, marca.Bottom)]
                : [new Point(marca.Left, marca.Top + 2), new Point(marca.Left + marca.Width / 2, marca.Bottom - 1), new Point(marca.Right, marca.Top + 2)];
            g.DrawLines(lapis, pontas);
        }
        var rotulo = new Rectangle(marca.Right + 8, area.Y + 12, area.Width - 12, 16);
        // The count is shown only when positive, formatted with the invariant culture. For
        // example, a title of "fotos" with 12 items reads "FOTOS  (12)".
        var sufixo = cabecalho.Contagem > 0 ? "  (" + cabecalho.Contagem.ToString(CultureInfo.InvariantCulture) + ")" : string.Empty;
        var titulo = cabecalho.Titulo.ToUpperInvariant() + sufixo;
        TextRenderer.DrawText(g, titulo, fonte, rotulo, ValvotraTheme.TextoTerciario,
            TextFormatFlags.EndEllipsis);
        var larguraDoTexto = TextRenderer.MeasureText(titulo, fonte).Width;
        // A header carrying a non-empty `Aviso` never shows the waiting text.
        if (cabecalho.Aviso is { Length: > 0 })
            return;

        if (!cabecalho.Buscando)
            return;

        // The waiting text sits 14 px after the measured title, in a fixed 160 px slot.
        var esperaArea = new Rectangle(rotulo.X + larguraDoTexto + 14, area.Y + 12, 160, 16);
        TextRenderer.DrawText(g, cabecalho.EsperaTexto, corDaEspera, esperaArea,
            ValvotraTheme.TextoTerciario, TextFormatFlags.EndEllipsis);
    }

    /// <summary>
    /// Onde a linha do download fica dentro do cartão: o pintor e o toque usam o mesmo
    /// corte.
    /// </summary>
    internal static (Rectangle Cartao, int TextoX, int TextoY) FaixaDeDownload(Rectangle area)
    {
        // Uses the same inset as the cards and the same glyph box as the compact remote layout.
        // The download row sits 46 px below the card top, and its text starts 13 px right of the
        // glyph box.
        var cartao = Rectangle.Inflate(area, -2, -4);
        var quadro = new Rectangle(cartao.X + 15, cartao.Y + 14, 18, ModoEscuroImersivo);
        return (cartao, quadro.Right + 13, cartao.Y + 46);
    }

    static void DesenharLinhaDeDownload(Graphics g, Rectangle area, DownloadNaJanela estado)
    {
        // Taking the geometry from `FaixaDeDownload` keeps what is painted in line with the
        // rectangles used for touch.
        var (cartao, textoX, textoY) = FaixaDeDownload(area);

        using var fonte = ValvotraTheme.Fonte(8f);
        var corDoTexto = AndamentoDoDownload.CorDoTexto(estado);

        // Em andamento ou feito, o glifo do caminho antes do texto.
        var textoDentro = textoX;
        // The path glyph appears only while a download is running or finished, and its code
        // asserts `Caminho` is non-null in those states.
        if (estado.EmAndamento || estado.Concluido)
        {
            var carimbo = new Rectangle(textoX, textoY + 2, 14, 14);
            GlifoDoCaminho.Desenhar(g, carimbo, estado.Caminho!);
            textoDentro = carimbo.Right + 6;
        }
        // The text area comes from `AcoesDoCartao`, the same helper that lays out the action
        // rectangles drawn below.
        var areaDoTexto = AcoesDoCartao.Texto(cartao, textoDentro, textoY, estado);
        TextRenderer.DrawText(g, estado.ParaOCartao(), fonte, areaDoTexto,
            corDoTexto, TextFormatFlags.EndEllipsis);

        // A barrinha do quanto falta, quando há percentual.
        var barra = LinhaDeDownloadNoCartao.Barra(cartao, textoDentro, textoY, estado);
        // The bar is drawn only when the layout returns one and a percentage is known.
        if (barra is { } barraArea && estado.Percentual is { } percentual)
        {
            // The track is the accent colour at alpha 40, and the filled part is drawn over it at
            // full strength.
            using (var trilho = new SolidBrush(Color.FromArgb(40, ValvotraTheme.Ciano)))
                g.FillRectangle(trilho, barraArea);
            using var tanto = new SolidBrush(ValvotraTheme.Ciano);
            g.FillRectangle(tanto, LinhaDeDownloadNoCartao.Preenchida(barraArea, percentual));
        }

        // As ações que este cartão pode fazer.
        foreach (var (acao, retangulo) in AcoesDoCartao.Retangulos(cartao, textoY, estado))
        {
            using (var moldura = new Pen(Color.FromArgb(90, ValvotraTheme.TextoSecundario)))
                g.DrawRectangle(moldura, retangulo);
            TextRenderer.DrawText(g, AcoesDoCartao.Rotulo(acao), fonte, retangulo,
                ValvotraTheme.TextoSecundario, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }

    /// <summary>
    /// Card for a remote hit, built on the same card shell as the other cards.
    /// </summary>
    void DesenharCartaoRemoto(Graphics g, ResultadoRemoto remoto, Rectangle area, bool selecionado)
    {
        // O acerto do aparelho: a mesma casca do cartão local.
        using (var fundo = new SolidBrush(ValvotraTheme.Navy))
            g.FillRectangle(fundo, area);

        var cartao = Rectangle.Inflate(area, -2, -4);
        PintarCartao(g, cartao, selecionado);

        int textoX;
        // `ReservaQuadroRemoto` chooses between a large thumbnail box and the small glyph layout.
        // The text column starts at a different x in each case.
        if (ReservaQuadroRemoto(remoto))
        {
            // A miniatura remota, à esquerda, do mesmo tamanho do quadro do cartão visual.
            var quadro = new Rectangle(
                cartao.X + 12,
                cartao.Y + (cartao.Height - AlturaCartaoAparelho) / 2,
                AlturaCartaoAparelho, AlturaCartaoAparelho);
            var chaveRemota = ChaveDaMiniaturaRemota(remoto);
            // The remote thumbnail cache is consulted only when the item has a key.
            var pedida = chaveRemota.HasValue ? MiniaturasRemotas() : null;
            var miniatura = chaveRemota.HasValue ? pedida?.Obter(chaveRemota.Value) : null;
            if (miniatura != null)
            {
                DesenharMiniatura(g, miniatura, quadro);
            }
            else
            {
                using (var casca = new SolidBrush(ValvotraTheme.Borda)) g.FillRectangle(casca, quadro);
                var minimo = new Rectangle(
                    quadro.X + (quadro.Width - 18) / 2, quadro.Y + (quadro.Height - ModoEscuroImersivo) / 2, 18, ModoEscuroImersivo);
                ResultGlyph.Desenhar(g, minimo, ResultGlyph.Classificar(remoto.Caminho));
                // Without a thumbnail, the key is passed to the cache's `Interessar` method.
                if (chaveRemota.HasValue)
                    pedida?.Interessar(chaveRemota.Value);
            }
            textoX = quadro.Right + 12;
        }
        else
        {
            // This matches the glyph box in `FaixaDeDownload`, so the title lines up with the
            // download row's text.
            var quadro = new Rectangle(cartao.X + 15, cartao.Y + 14, 18, ModoEscuroImersivo);
            ResultGlyph.Desenhar(g, quadro, ResultGlyph.Classificar(remoto.Caminho));
            textoX = quadro.Right + 13;
        }

        // There is no similarity rail here, so only the 14 px right margin is reserved.
        var largura = cartao.Right - textoX - 14;
        using var titulo = ValvotraTheme.Fonte(9.5f, FontStyle.Bold);
        using var comoFoi = ValvotraTheme.Fonte(8f);
        TextRenderer.DrawText(g, remoto.Titulo, titulo,
            new Rectangle(textoX, cartao.Y + 10, largura, 18),
            ValvotraTheme.Texto, TextFormatFlags.EndEllipsis);
        // Onde fica no aparelho; sem isso, a localização legível do caminho.
        TextRenderer.DrawText(
            g,
            ComposicaoDoFiltroDePastas.OndeFicaDoRemoto(remoto) ?? LocalizacaoLegivel(remoto.Pasta, remoto.Caminho),
            comoFoi, new Rectangle(textoX, cartao.Y + 30, largura, 16),
            ValvotraTheme.TextoSecundario, TextFormatFlags.PathEllipsis);

        // The third line takes, in order: a download row, then a snippet, then a note for visual
        // hits.
        var linhaDeDownload = EstadoDaLinha(remoto);
        if (linhaDeDownload is not null)
        {
            DesenharLinhaDeDownload(g, area, linhaDeDownload);
        }
        else if (!string.IsNullOrEmpty(remoto.Trecho))
        {
            // Line endings become spaces so a multi-line snippet stays on a single ellipsised
            // line.
            TextRenderer.DrawText(g, remoto.Trecho.ReplaceLineEndings(" "), comoFoi,
                new Rectangle(textoX, cartao.Y + 48, largura, 16),
                ValvotraTheme.TextoTerciario, TextFormatFlags.EndEllipsis);
        }
        else if (remoto.AchadoEm == ChaveVisual)
        {
            // Achada pelo conteúdo da imagem, não pelo texto.
            TextRenderer.DrawText(g, "encontrada pelo conteúdo da imagem", comoFoi,
                new Rectangle(textoX, cartao.Y + 48, largura, 16),
                ValvotraTheme.TextoTerciario, TextFormatFlags.EndEllipsis);
        }
    }
}
