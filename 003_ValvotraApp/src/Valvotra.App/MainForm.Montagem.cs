/*
 * Paints and lays out the main window's search panel, its footer, and the owner-drawn cards for
 * registered devices and indexed folders. The card painters receive a Graphics, an item and the
 * slot bounds from their list controls. Matching height functions repeat the painters' decisions
 * so each row reserves exactly the room its warning needs. The "Escolher de novo" link on folder
 * cards gets its position from a single geometry method, which painting, height and click
 * hit-testing all share. ConstruirPainel wires events on shared fields and adds docked controls in
 * a fixed order that determines their vertical stacking.
 */
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Runtime.InteropServices;
using LorsaNex;
using LorsaNex.Conta;
using LorsaNex.E2EE;
using LorsaNex.Index;
using LorsaNex.Ipc;
using Valvotra.App.Controls;
using Valvotra.Core;
using Valvotra.Core.AssistenteDePastas;
using Valvotra.Core.Tutorial;

namespace Valvotra.App;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Fills the whole slot with navy first, so the margin around the inset card and any non-device
    /// item show plain background. The card highlight is always painted unselected; the checked
    /// state comes from _selecionados, keyed by ValvotraId.
    /// </summary>
    private void DesenharCartaoDeAparelho(Graphics g, object item, Rectangle area, bool selecionado)
    {
        using (var fundo = new SolidBrush(ValvotraTheme.Navy))
        {
            g.FillRectangle(fundo, area);
        }

        if (item is not AparelhoRegistrado aparelho)
        {
            return;
        }

        // Insets 2 px horizontally and 3 px vertically, so a 300x60 slot gives a 296x54 card
        // starting 2 px right and 3 px down.
        var fora = Rectangle.Inflate(area, -2, -3);
        PintarCartao(g, fora, false);

        var esquerda = fora.X + 12;
        var largura = fora.Width - 24;
        using var nome = ValvotraTheme.Fonte(9f, FontStyle.Bold);
        using var resumo = ValvotraTheme.Fonte(7.5f);

        var escolhido = _selecionados.Contains(aparelho.ValvotraId);
        // A 14x14 checkbox whose left edge is 26 px inside the card's right edge, leaving 12 px of
        // margin on the right.
        var caixa = new Rectangle(fora.Right - 26, fora.Y + 12, 14, 14);
        using (var borda = new Pen(escolhido ? ValvotraTheme.Ciano : ValvotraTheme.Borda))
        {
            g.DrawRectangle(borda, caixa);
        }
        if (escolhido)
        {
            using var marca = new Pen(ValvotraTheme.Ciano, 2f);
            // Three points inside the box form the tick: down from the upper left to near the
            // bottom, then up to the upper right corner.
            g.DrawLines(marca, [new Point(caixa.Left + 3, caixa.Top + 7),
                                new Point(caixa.Left + 6, caixa.Bottom - 4),
                                new Point(caixa.Right - 3, caixa.Top + 3)]);
        }

        // The name width is largura minus 26, so an ellipsized name stops before the checkbox.
        TextRenderer.DrawText(g, aparelho.NomeExibido, nome,
            new Rectangle(esquerda, fora.Y + 5, largura - 26, 16),
            ValvotraTheme.Texto, TextFormatFlags.EndEllipsis);

        var semaforo = new Rectangle(esquerda, fora.Y + 25, 7, 7);
        using (var luz = new SolidBrush(CorDoSemaforo(aparelho)))
        {
            g.FillEllipse(luz, semaforo);
        }

        // Resumo receives true only for the account's own device; the summary line starts after
        // the 7 px status dot plus 5 px.
        TextRenderer.DrawText(g, aparelho.Resumo(aparelho.ValvotraId == _conta?.ValvotraId), resumo,
            new Rectangle(semaforo.Right + 5, fora.Y + 21, largura - 26 - 12, 14),
            ValvotraTheme.TextoSecundario, TextFormatFlags.EndEllipsis);

        // A warning is drawn only when SegurancaDe returns a value whose AvisoDetalhado is not
        // null. It fills from fora.Y + 38 down to 4 px above the card bottom, which depends on
        // AlturaDoCartaoDeAparelho having given the row a taller height.
        if (SegurancaDe(aparelho) is not { AvisoDetalhado: { } aviso } seguranca)
        {
            return;
        }

        // An alarm uses the alert color, and any other warning uses secondary text.
        var cor = seguranca.EhAlarme ? ValvotraTheme.Alerta : ValvotraTheme.TextoSecundario;
        TextRenderer.DrawText(g, aviso, resumo,
            new Rectangle(esquerda, fora.Y + 38, largura, fora.Bottom - (fora.Y + 38) - 4),
            cor, TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis);
    }

    /// <summary>
    /// Returns null when there is no account or when the device is the account's own. Otherwise it
    /// looks up the pair entry, and a device missing from SegurancaDosPares also yields null.
    /// </summary>
    private SegurancaDoPar? SegurancaDe(AparelhoRegistrado aparelho)
        => _conta is null || aparelho.ValvotraId == _conta.ValvotraId ? null
         : _conta.SegurancaDosPares.TryGetValue(aparelho.ValvotraId, out var seguranca) ? seguranca
         : null;

    /// <summary>
    /// Must agree with the painter's condition. No warning gives the base height, an alarm gives
    /// the blocked height, and any other warning gives the with-warning height. Items that are not
    /// devices get the base height.
    /// </summary>
    private int AlturaDoCartaoDeAparelho(object item)
    {
        var aviso = item is AparelhoRegistrado aparelho ? SegurancaDe(aparelho)?.AvisoDetalhado : null;
        return aviso is null ? AlturaCartaoAparelho
             : SegurancaDe((AparelhoRegistrado)item)!.EhAlarme ? AlturaCartaoAparelhoBloqueado
             : AlturaCartaoAparelhoComAviso;
    }

    /// <summary>
    /// The account's own device is always green. Other devices are read from _semaforo by the id's
    /// string form: "verde" and "vermelho" map to their colors, while any other value, a missing
    /// entry or a null map gives secondary text.
    /// </summary>
    private Color CorDoSemaforo(AparelhoRegistrado aparelho)
    {
        if (aparelho.ValvotraId == _conta?.ValvotraId)
        {
            return ValvotraTheme.Verde;
        }

        return _semaforo is not null && _semaforo.TryGetValue(aparelho.ValvotraId.ToString(), out var cor) ? cor switch
        {
            "verde" => ValvotraTheme.Verde,
            "vermelho" => ValvotraTheme.Vermelho,
            _ => ValvotraTheme.TextoSecundario,
        } : ValvotraTheme.TextoSecundario;
    }

    /// <summary>
    /// O cabeçalho no topo: a marca e o nome sobre o fundo azul.
    /// </summary>
    private static Control ConstruirCabecalhoDaMarca()
    {
        // The header reuses AlturaCartaoAparelhoComAviso as its height.
        var cabecalho = new Panel
        {
            Dock = DockStyle.Top,
            Height = AlturaCartaoAparelhoComAviso,
            BackColor = ValvotraTheme.Navy,
        };

        cabecalho.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            var esquerda = 0;
            // The logo is drawn at 34x30 only when Marca is set, and the text then starts 10 px
            // past it; without a logo the text starts at x = 0.
            if (ValvotraTheme.Marca is { } marca)
            {
                var alvo = new Rectangle(0, 20, 34, 30);
                e.Graphics.DrawImage(marca, alvo);
                esquerda = alvo.Right + 10;
            }

            using var fonte = ValvotraTheme.FonteTitulo(13f);
            using var pincel = new SolidBrush(ValvotraTheme.Texto);
            var x = esquerda;
            // Letters are drawn one at a time and advanced by their measured width minus 2 to
            // tighten spacing. For example, if "V" measures 14 px, the next letter starts 12 px
            // further on.
            foreach (var letra in "VALVOTRA")
            {
                var texto = letra.ToString(CultureInfo.InvariantCulture);
                e.Graphics.DrawString(texto, fonte, pincel, x, 24);
                x += (int)e.Graphics.MeasureString(texto, fonte).Width - 2;
            }
        };

        return cabecalho;
    }

    private Control ConstruirPainel()
    {
        var painel = new Panel { Dock = DockStyle.Fill, BackColor = ValvotraTheme.Navy, Padding = new Padding(18, 0, 18, 14) };

        _results.Dock = DockStyle.Fill;
        _results.ItemHeight = AlturaCartaoResultado;
        _results.DesenharItem = DesenharItemDaBusca;
        // Group headers and the various notices get a fixed 34 px height, device notices get their
        // own height, and everything else is a result card.
        _results.AlturaDoItem = item => item switch
        {
            AvisoDoAparelho => AlturaAvisoDoAparelho,
            CabecalhoDeGrupo or AvisoDaBusca or AvisoDaBuscaVisual or ContinuacaoDasFotos or AvisoDoFiltroDePastas => 34,
            _ => AlturaCartaoResultado,
        };
        // Texts and glyph shown by the results list when it has no items.
        _results.EstadoVazioTitulo = "Busque em tudo que o Valvotra acompanha";
        _results.EstadoVazioDescricao = "Digite acima e pressione Enter. Buscar sem acento também encontra.";
        _results.EstadoVazioGlifo = ResultGlyph.DesenharLupaGrande;

        _busca.Dock = DockStyle.Top;
        _busca.Margin = new Padding(0, 0, 0, 12);

        // Os dois de baixo para cima: a busca fica logo acima dos resultados,
        // embaixo dela o aviso de para onde a busca vai
        var folga = new Panel { Dock = DockStyle.Top, Height = 12, BackColor = ValvotraTheme.Navy };
        _escopoDaBusca.Dock = DockStyle.Top;
        _escopoDaBusca.Height = 20;
        _escopoDaBusca.AutoSize = false;
        _escopoDaBusca.Font = ValvotraTheme.Fonte(8);
        _escopoDaBusca.ForeColor = ValvotraTheme.TextoSecundario;
        _escopoDaBusca.BackColor = ValvotraTheme.Navy;
        _escopoDaBusca.TextAlign = ContentAlignment.MiddleLeft;

        // Toggling a device card changes the search scope, and a menu request on a card opens that
        // card's menu.
        _faixaDeAparelhos.AlternouSelecao += AlternarAparelhoNoEscopo;
        LigarUsoRemoto();
        _faixaDeAparelhos.PediuMenu += AbrirMenuDoCartao;

        var areaDosResultados = new PainelComposto { Dock = DockStyle.Fill, BackColor = ValvotraTheme.Navy };
        areaDosResultados.Controls.Add(_results);

        // WinForms docks controls in reverse order of addition. The Fill area added first takes
        // whatever space remains, and each later Top control stacks above the one before. Reading
        // upward from the results, the order is: folder filter, folder strip, 12 px gap, scope
        // label, filter selector, search box, plan strip, device strip, scope question, received
        // notice, and plan-updated notice at the very top.
        painel.Controls.Add(areaDosResultados);
        painel.Controls.Add(ConstruirFiltroDePastasNaBusca());
        // The folder strip is wired before it is added to the panel.
        LigarFaixaDasPastas();
        painel.Controls.Add(_faixaDasPastas);
        painel.Controls.Add(folga);
        painel.Controls.Add(_escopoDaBusca);
        _seletorDeFiltro.Dock = DockStyle.Top;
        painel.Controls.Add(_seletorDeFiltro);
        painel.Controls.Add(_busca);
        painel.Controls.Add(_faixaDoPlano);
        painel.Controls.Add(_faixaDeAparelhos);
        // Kept in _perguntaDoEscopo so the question block can be reached after construction.
        _perguntaDoEscopo = ConstruirPerguntaDoEscopo();
        painel.Controls.Add(_perguntaDoEscopo);
        painel.Controls.Add(ConstruirAvisoRecebido());
        painel.Controls.Add(ConstruirAvisoDoPlanoAtualizado());

        return painel;
    }

    /// <summary>
    /// A pergunta e a regra logo abaixo dela, que diz em que aparelhos a busca vai olhar.
    /// </summary>
    private static Control ConstruirPerguntaDoEscopo()
    {
        // 52 px tall. The rule is docked at the bottom with 18 px, and the question fills the
        // remaining 34 px with its text aligned to the bottom, so it sits just above the rule.
        var grupo = new Panel
        {
            Dock = DockStyle.Top,
            Height = 52,
            BackColor = ValvotraTheme.Navy,
        };

        var regra = new Label
        {
            Dock = DockStyle.Bottom,
            Height = 18,
            AutoSize = false,
            Text = "Selecione os aparelhos onde deseja procurar",
            Font = ValvotraTheme.Fonte(8.5f),
            ForeColor = ValvotraTheme.TextoSecundario,
            BackColor = ValvotraTheme.Navy,
            TextAlign = ContentAlignment.MiddleLeft,
        };

        var pergunta = new Label
        {
            Dock = DockStyle.Fill,
            AutoSize = false,
            Text = "Onde você quer procurar?",
            Font = ValvotraTheme.FonteTitulo(13.5f, FontStyle.Bold),
            ForeColor = ValvotraTheme.Texto,
            BackColor = ValvotraTheme.Navy,
            TextAlign = ContentAlignment.BottomLeft,
        };

        // Added before the Bottom label, so the label is docked first and the question takes the
        // rest.
        grupo.Controls.Add(pergunta);
        grupo.Controls.Add(regra);
        return grupo;
    }

    private void ConstruirRodape()
    {
        _rodape.Dock = DockStyle.Bottom;
        _rodape.Height = 38;
        _rodape.BackColor = ValvotraTheme.Superficie;

        // O estado é desenhado na marra, e por isso o rodapé se repinta sozinho;
        // sem isto a troca de aba ou o primeiro estado recebido ficam pela metade na tela
        _rodape.Resize += (_, _) => _rodape.Invalidate();

        // Draws a border line along the top edge, then a 7 px status dot at x = 18, vertically
        // centered. At the 38 px height the dot's top is at 15. The dot is cyan while
        // _acompanhando is true and tertiary text otherwise.
        _rodape.Paint += (_, e) =>
        {
            e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (var linha = new Pen(ValvotraTheme.Borda)) { e.Graphics.DrawLine(linha, 0, 0, _rodape.Width, 0); }

            using (var luz = new SolidBrush(_acompanhando ? ValvotraTheme.Ciano : ValvotraTheme.TextoTerciario))
            {
                e.Graphics.FillEllipse(luz, 18, _rodape.Height / 2 - 4, 7, 7);
            }

            using var texto = ValvotraTheme.Fonte(9f);
            // The status text is ellipsized inside AreaDoTextoDeEstado, so it never reaches the
            // privacy sentence or the right-docked controls.
            TextRenderer.DrawText(e.Graphics, _textoDeEstado, texto, AreaDoTextoDeEstado(),
                ValvotraTheme.TextoSecundario, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);

            TextRenderer.DrawText(e.Graphics, FraseDePrivacidade, texto, AreaDaFraseDePrivacidade(),
                ValvotraTheme.TextoTerciario, TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
        };

        // Adds the right-docked Sobre link; its width counts in LarguraReservadaNoRodape.
        MontarLinhaDeVersao();
    }

    /// <summary>
    /// O que o rodapé encosta à direita: a largura de cada controle visível que ele acomodou ali.
    /// Sem isto a frase de privacidade e o estado invadiam atrás dos botões,
    /// pintados por cima deles.
    /// </summary>
    private int LarguraReservadaNoRodape()
        => _rodape.Controls.Cast<Control>().Where(c => c.Visible && c.Dock == DockStyle.Right).Sum(c => c.Width);

    /// <summary>
    /// A 252 px band that ends 4 px before the right-docked controls. For example, a 900 px footer
    /// with a 60 px link gives x = 584, ending at 836, 4 px before the link at 840.
    /// </summary>
    private Rectangle AreaDaFraseDePrivacidade()
        => new(_rodape.Width - LarguraReservadaNoRodape() - 256, 0, 252, _rodape.Height);

    /// <summary>
    /// Entre a luz do estado e a frase de privacidade, à direita.
    /// </summary>
    private Rectangle AreaDoTextoDeEstado()
        => new(34, 0, GeometriaDoRodape.LarguraDoEstado(_rodape.Width, LarguraReservadaNoRodape()), _rodape.Height);

    /// <summary>
    /// The delivery line is exposed only as the link's accessible description; the visible text is
    /// "Sobre".
    /// </summary>
    private void MontarLinhaDeVersao()
    {
        var sobre = new LinkLabel
        {
            Text = "Sobre",
            AccessibleDescription = MarcaDaEntrega.Minha.Linha,
            LinkColor = ValvotraTheme.TextoSecundario,
            ActiveLinkColor = Color.White,
            BackColor = ValvotraTheme.Superficie,
            Dock = DockStyle.Right,
            Width = LarguraDoSobreNoRodape,
            TextAlign = ContentAlignment.MiddleCenter,
            Font = ValvotraTheme.Fonte(8.25f),
        };
        sobre.LinkClicked += (_, _) => AbrirSobre();
        _rodape.Controls.Add(sobre);
    }

    /// <summary>Quem pediu a revisão do tutorial leva junto o pedido de o abrir de novo.</summary>
    internal void AbrirSobre()
    {
        // The dialog receives a factory that builds an AgentClient on the default endpoint. It is
        // shown modally, and its answer is read after it closes.
        using var sobre = new FormSobre(() => new AgentClient(default(AgentEndpoint)), true);
        sobre.ShowDialog(this);
        if (sobre.PediuOTutorial)
        {
            IniciarTutorial(false);
        }
    }

    /// <summary>
    /// Section label: text uppercased with invariant rules, 30 px tall, bottom-left aligned with 6
    /// px bottom padding.
    /// </summary>
    private static Label Rotulo(string texto)
        => new()
        {
            Text = texto.ToUpperInvariant(),
            Dock = DockStyle.Top,
            Height = 30,
            TextAlign = ContentAlignment.BottomLeft,
            ForeColor = ValvotraTheme.TextoTerciario,
            BackColor = ValvotraTheme.Navy,
            Font = ValvotraTheme.Fonte(7.5f, FontStyle.Bold),
            Padding = new Padding(2, 0, 0, 6),
        };

    /// <summary>
    /// Rows are laid out at fixed offsets from the card top: name at 9, path at 27, file count at
    /// 44, and any empty-folder or warning text at 61.
    /// </summary>
    private void DesenharCartaoDePasta(Graphics g, object item, Rectangle area, bool selecionado)
    {
        using (var fundo = new SolidBrush(ValvotraTheme.Navy))
        {
            g.FillRectangle(fundo, area);
        }

        if (item is not IndexedFolder pasta)
        {
            return;
        }

        var fora = Rectangle.Inflate(area, -2, -3);
        PintarCartao(g, fora, selecionado);

        var esquerda = fora.X + 12;
        var largura = fora.Width - 24;

        using var nome = ValvotraTheme.Fonte(9.5f, FontStyle.Bold);
        using var caminho = ValvotraTheme.Fonte(8f);
        using var contagem = ValvotraTheme.Fonte(7.5f);

        TextRenderer.DrawText(g, pasta.DisplayName, nome, new Rectangle(esquerda, fora.Y + 9, largura, 18),
            ValvotraTheme.Texto, TextFormatFlags.EndEllipsis);
        // PathEllipsis trims the middle of a long path, keeping its start and end visible.
        TextRenderer.DrawText(g, pasta.AbsolutePath, caminho, new Rectangle(esquerda, fora.Y + 27, largura, 16),
            ValvotraTheme.TextoSecundario, TextFormatFlags.PathEllipsis);

        // Invariant formatting, so 1234 files reads "1,234" and the date uses "/" between day and
        // month.
        var detalhe = string.Format(CultureInfo.InvariantCulture, "{0:N0} arquivo(s) · desde {1:dd/MM}", pasta.FileCount, pasta.DateAdded);
        TextRenderer.DrawText(g, detalhe, contagem,
            new Rectangle(esquerda, fora.Y + 44, largura, 15), ValvotraTheme.TextoTerciario, TextFormatFlags.EndEllipsis);

        var estado = EstadoDe(pasta);
        // An empty folder shows only "Pasta vazia." and returns, taking precedence over any
        // warning.
        if (MostraPastaVazia(pasta, estado))
        {
            TextRenderer.DrawText(g, "Pasta vazia.", contagem,
                new Rectangle(esquerda, fora.Y + 61, largura, 15),
                ValvotraTheme.TextoSecundario, TextFormatFlags.EndEllipsis);
            return;
        }

        if (!SondaDaPasta.MostraAviso(estado))
        {
            return;
        }

        var aviso = SondaDaPasta.TextoDoAviso(estado);
        // Long warnings wrap. When the link is offered, their height is the measured text height
        // so the link fits below; otherwise they fill to 4 px above the card bottom. Short
        // warnings get one 16 px line.
        if (AvisoLongo(estado))
        {
            var altura = SondaDaPasta.OfereceEscolherDeNovo(estado)
                ? AlturaDoAvisoLongo(aviso)
                : fora.Bottom - (fora.Y + 61) - 4;
            TextRenderer.DrawText(g, aviso, caminho, new Rectangle(esquerda, fora.Y + 61, largura, altura),
                ValvotraTheme.AparelhoForaDoAr, TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis);
        }
        else
        {
            TextRenderer.DrawText(g, aviso, caminho, new Rectangle(esquerda, fora.Y + 61, largura, 16),
                ValvotraTheme.AparelhoForaDoAr, TextFormatFlags.EndEllipsis);
        }

        if (!SondaDaPasta.OfereceEscolherDeNovo(estado))
        {
            return;
        }

        // Placed by AreaDoEscolherDeNovo from the raw slot, which applies the same inset again on
        // its own.
        using var acao = ValvotraTheme.Fonte(8f, FontStyle.Bold | FontStyle.Underline);
        TextRenderer.DrawText(g, "Escolher de novo", acao, AreaDoEscolherDeNovo(area, estado),
            ValvotraTheme.AparelhoForaDoAr, TextFormatFlags.VerticalCenter);
    }

    /// <summary>
    /// Only Inacessivel and RemovivelDesconectado count as long warnings.
    /// </summary>
    private static bool AvisoLongo(EstadoDaPasta estado)
        => estado is EstadoDaPasta.Inacessivel or EstadoDaPasta.RemovivelDesconectado;

    /// <summary>A altura que o aviso pede, contando as quebras pelo largo que ele tem de fato.</summary>
    private static int AlturaDoAvisoLongo(string aviso)
    {
        // A mesma largura útil da área em que o aviso é pintado, menos a margem de segurança
        var util = Math.Max(120, 216 - SystemInformation.VerticalScrollBarWidth - 4 - 24);
        // Measured with the same font and flags used for painting, at a width of 216 minus the
        // scrollbar width minus 28, floored at 120. With a 17 px scrollbar that is 171 px, and the
        // height is unbounded.
        using var fonte = ValvotraTheme.Fonte(8f);
        var medida = TextRenderer.MeasureText(aviso, fonte, new Size(util, int.MaxValue),
            TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis);
        return medida.Height;
    }

    /// <summary>
    /// Follows the painter's branches in the same order: empty, then no warning, then short, then
    /// long.
    /// </summary>
    private static int AlturaDoCartaoDePasta(EstadoDaPasta estado, bool vazia)
    {
        if (vazia)
        {
            return AlturaCartaoPastaVazia;
        }

        if (!SondaDaPasta.MostraAviso(estado))
        {
            return AlturaCartaoPasta;
        }

        // O aviso curto cabe na altura fixa. O longo cresce com o texto.
        if (!AvisoLongo(estado))
        {
            return AlturaCartaoPastaIndisponivel;
        }

        // For a long warning measuring 45 px, this gives 61 + 45 + 14 = 120, plus 20 when the link
        // is offered, for 140 in total.
        var corpo = 61 + AlturaDoAvisoLongo(SondaDaPasta.TextoDoAviso(estado)) + 8 + 6;
        return corpo + (SondaDaPasta.OfereceEscolherDeNovo(estado) ? 2 + 18 : 0);
    }

    /// <summary>
    /// Onde o "Escolher de novo" fica. Precisa ser o mesmo lugar nas três operações
    /// — pintar, medir a altura e responder ao clique — e por isso mora num ponto só.
    /// </summary>
    private static Rectangle AreaDoEscolherDeNovo(Rectangle area, EstadoDaPasta estado)
    {
        // Repeats the painter's inset, so the link lines up with the card drawn from the same
        // slot.
        var fora = Rectangle.Inflate(area, -2, -3);
        using var fonte = ValvotraTheme.Fonte(8f, FontStyle.Bold | FontStyle.Underline);
        // Measured text width plus 4, capped at the card's inner width.
        var largura = Math.Min(fora.Width - 24, TextRenderer.MeasureText("Escolher de novo", fonte).Width + 4);

        // O aviso longo empurra o link para mais embaixo, para nenhum dos
        // dois invadir o outro. O corpo aqui é o mesmo que medimos para a altura
        var topo = AvisoLongo(estado) ? fora.Y + 61 + AlturaDoAvisoLongo(SondaDaPasta.TextoDoAviso(estado)) + 2 : fora.Y + 78;
        // For a short warning the link top is fixed at fora.Y + 78, below the 16 px warning line
        // at 61. For a long 45 px warning it is at fora.Y + 108.
        return new Rectangle(fora.X + 12, topo, largura, 18);
    }

    private void AoClicarEmEscolherDeNovo(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left)
        {
            return;
        }

        // IndexFromPoint returns a negative value when the point hits no item, and that case is
        // rejected here along with non-folder items.
        var indice = _folders.IndexFromPoint(e.Location);
        if (indice < 0 || _folders.Items[indice] is not IndexedFolder pasta)
        {
            return;
        }

        // The state is read again at click time, so a card that no longer offers the link ignores
        // the click.
        var estado = EstadoDe(pasta);
        if (!SondaDaPasta.OfereceEscolherDeNovo(estado))
        {
            return;
        }

        // GetItemRectangle gives the same slot the painter received, so the hit area matches the
        // drawn link exactly.
        if (!AreaDoEscolherDeNovo(_folders.GetItemRectangle(indice), estado).Contains(e.Location))
        {
            return;
        }

        // Abre a caixa do Windows e o repinte fica à espera dela; adia para o laço
        // de mensagens ficar livre para continuar pintando o cartão
        BeginInvoke(() => EscolherDeNovo(pasta));
    }
}
