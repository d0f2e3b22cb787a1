/*
 * A custom-painted panel that shows a filter description, an optional smaller warning underneath,
 * a filled folder icon and a "Limpar" link in the top-right corner. Mostrar stores the texts and
 * resizes the height to fit the wrapped text at the current width. OnSizeChanged repeats that
 * sizing, so the height follows any width change. OnPaint computes the link's hit rectangle, which
 * mouse moves and clicks then read. Left clicks on the link raise PediuLimpar; left clicks
 * elsewhere inside the rounded box raise PediuAbrir. The control owns two fonts and disposes them.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Valvotra.App.Controls;

internal sealed class CaixaDoFiltroAtivo : Control
{
    /// <summary>
    /// Starts empty, so the first Mostrar call with a different string instance always measures.
    /// </summary>
    private string _texto = "";
    private string? _aviso;
    /// <summary>
    /// Written only in OnPaint and empty until the first paint, so clicks before then never hit the
    /// link.
    /// </summary>
    private Rectangle _areaDoLimpar;
    private bool _sobreLimpar;
    private readonly Font _fonteDoTexto = ValvotraTheme.Fonte(9f, FontStyle.Bold);
    private readonly Font _fonteDoAviso = ValvotraTheme.Fonte(8f, FontStyle.Regular);
    /// <summary>
    /// The same flags are used to measure and to draw, so the height computed in AjustarAltura
    /// matches the painted lines.
    /// </summary>
    private const TextFormatFlags Quebra =
        TextFormatFlags.NoPadding | TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl;

    internal event EventHandler? PediuAbrir;
    internal event EventHandler? PediuLimpar;

    internal CaixaDoFiltroAtivo()
    {
        SetStyle(
            ControlStyles.AllPaintingInWmPaint |
            ControlStyles.OptimizedDoubleBuffer |
            ControlStyles.ResizeRedraw |
            ControlStyles.UserPaint,
            true);
        BackColor = ValvotraTheme.Navy;
        ForeColor = ValvotraTheme.Texto;
        Cursor = Cursors.Hand;
        AccessibleRole = AccessibleRole.Grouping;
        // Placeholder height; AjustarAltura replaces it once there is text and a positive width.
        Height = Escalar(44);
    }

    internal void Mostrar(string texto, string? aviso)
    {
        // Ao contrário dos controles do filtro, isto é idempotente: a tela
        // sempre devolve o mesmo texto para o mesmo estado e o Mostrar é
        // chamado até em Aplicar. Re-medir era um contrato gratuito.
        if (ReferenceEquals(texto, _texto) && ReferenceEquals(aviso, _aviso))
        {
            return;
        }

        _texto = texto;
        _aviso = aviso;
        // When a warning is present both parts are joined, for example "Texto. Aviso".
        AccessibleName = aviso is null ? texto : $"{texto}. {aviso}";
        AjustarAltura();
        Invalidate();
    }

    private int Escalar(int px) => (int)Math.Round(px * DpiDoControle.De(this) / 96d);
    private int Margem => Escalar(12);
    private int Recuo => Escalar(10);
    private int LadoDaPasta => Escalar(14);
    private int EntrePastaETexto => Escalar(8);

    /// <summary>
    /// The box stops Recuo pixels above the bottom, leaving a strip that is never painted or
    /// clickable. The 1 px minimums keep the rectangle non-empty.
    /// </summary>
    private Rectangle Caixa
    {
        get
        {
            int largura = Math.Max(1, Width - 1);
            int altura = Math.Max(1, Height - Recuo - 1);
            return new Rectangle(0, 0, largura, altura);
        }
    }

    /// <summary>
    /// Measured with the bold text font plus 4 scaled pixels, so the link and its gap to the text
    /// are reserved.
    /// </summary>
    private int LarguraDoLimpar =>
        TextRenderer.MeasureText("Limpar", _fonteDoTexto).Width + Escalar(4);

    private void AjustarAltura()
    {
        // Returns early before layout gives the control a width, because the measurements would be
        // meaningless.
        if (Width <= 0)
        {
            return;
        }

        // O texto é pequeno e nunca deve ser cortado; em uma tela estreita ele
        // ocupa a quantidade exata de linhas da caixa, em vez de ser truncado.
        int larguraDisponivel = Math.Max(
            80,
            Width - 2 * Margem - LadoDaPasta - EntrePastaETexto - LarguraDoLimpar - Escalar(8));
        int alturaDoTexto = Math.Max(
            LadoDaPasta,
            TextRenderer.MeasureText(_texto, _fonteDoTexto, new Size(larguraDisponivel, int.MaxValue), Quebra).Height);

        // A single 15 px line gives 12 + 15 + 12 = 39. The warning block is added next, and Recuo
        // is added at the end.
        int alturaNecessaria = Margem + alturaDoTexto + Margem;
        if (_aviso is { } aviso)
        {
            int larguraTotal = Math.Max(80, Width - 2 * Margem);
            alturaNecessaria += Escalar(2) + TextRenderer.MeasureText(aviso, _fonteDoAviso, new Size(larguraTotal, int.MaxValue), Quebra).Height;
        }
        alturaNecessaria += Recuo;

        // Setting Height raises OnSizeChanged, which calls this method again. The second pass gets
        // the same height at the same width, so this guard ends the loop.
        if (Height != alturaNecessaria)
        {
            Height = alturaNecessaria;
        }
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        AjustarAltura();
    }

    protected override void OnDpiChangedAfterParent(EventArgs e)
    {
        base.OnDpiChangedAfterParent(e);
        AjustarAltura();
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.Clear(BackColor);

        Rectangle caixa = Caixa;
        using (GraphicsPath caminho = ValvotraTheme.Arredondado(caixa, Escalar(12)))
        using (SolidBrush fundo = new(ValvotraTheme.Superficie))
        {
            graphics.FillPath(fundo, caminho);
        }

        // O botão "Limpar" é um link discreto e fora da ordem de Tab.
        string ajudaDoLimpar = "Limpar";
        int larguraDoLimpar = LarguraDoLimpar;
        // The first row is as tall as the icon or one line of bold text, whichever is larger. The
        // link, the icon and a single text line all align on this row.
        int alturaDoPasta = Math.Max(LadoDaPasta, TextRenderer.MeasureText("Pastas", _fonteDoTexto).Height);
        _areaDoLimpar = new Rectangle(
            caixa.Right - Margem - larguraDoLimpar,
            caixa.Y + Margem,
            larguraDoLimpar,
            alturaDoPasta);
        TextRenderer.DrawText(
            graphics,
            ajudaDoLimpar,
            _fonteDoTexto,
            _areaDoLimpar,
            _sobreLimpar ? ValvotraTheme.Texto : ValvotraTheme.Ciano,
            TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.Right);

        // O ícone e o rótulo são o mesmo do botão de origem, lidos como
        // continuação do controle que foi ligado.
        int x = caixa.X + Margem;
        Rectangle iconeDaPasta = new(
            x,
            caixa.Y + Margem + (alturaDoPasta - LadoDaPasta) / 2 + 1,
            LadoDaPasta,
            LadoDaPasta - 2);
        BotaoDoFiltroDePastas.DesenharPasta(graphics, iconeDaPasta, ValvotraTheme.Texto, cheia: true);

        int xDoTexto = iconeDaPasta.Right + EntrePastaETexto;
        // The text runs from after the icon to 8 scaled pixels before the link, with the same
        // floor of 80 used when sizing.
        int larguraDoTexto = Math.Max(80, _areaDoLimpar.Left - Escalar(8) - xDoTexto);
        int alturaDoTexto = Math.Max(
            alturaDoPasta,
            TextRenderer.MeasureText(_texto, _fonteDoTexto, new Size(larguraDoTexto, int.MaxValue), Quebra).Height);
        TextRenderer.DrawText(
            graphics,
            _texto,
            _fonteDoTexto,
            new Rectangle(xDoTexto, caixa.Y + Margem, larguraDoTexto, alturaDoTexto),
            ValvotraTheme.Texto,
            Quebra | (alturaDoTexto == alturaDoPasta ? TextFormatFlags.VerticalCenter : TextFormatFlags.Default));

        if (_aviso is { } aviso)
        {
            // The warning starts 2 scaled pixels below the text block and spans the full inner
            // width, below the icon and link as well.
            int yDoAviso = caixa.Y + Margem + alturaDoTexto + Escalar(2);
            int larguraDoAviso = Math.Max(80, caixa.Width - 2 * Margem);
            int alturaDoAviso = TextRenderer.MeasureText(aviso, _fonteDoAviso, new Size(larguraDoAviso, int.MaxValue), Quebra).Height;
            TextRenderer.DrawText(
                graphics,
                aviso,
                _fonteDoAviso,
                new Rectangle(caixa.X + Margem, yDoAviso, larguraDoAviso, alturaDoAviso),
                ValvotraTheme.TextoSecundario,
                Quebra);
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // Hover tracking covers only the link rectangle, and the control repaints only when that
        // state flips.
        bool sobre = _areaDoLimpar.Contains(e.Location);
        if (sobre != _sobreLimpar)
        {
            _sobreLimpar = sobre;
            Invalidate();
        }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        if (_sobreLimpar)
        {
            _sobreLimpar = false;
            Invalidate();
        }
    }

    // A caixa e o link "Limpar" são alvos de clique distintos.
    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        if (e.Button != MouseButtons.Left)
        {
            return;
        }
        if (_areaDoLimpar.Contains(e.Location))
        {
            PediuLimpar?.Invoke(this, EventArgs.Empty);
            return;
        }
        // Clicks in the strip below the box fall through and raise no event.
        if (Caixa.Contains(e.Location))
        {
            PediuAbrir?.Invoke(this, EventArgs.Empty);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // These fonts were created per instance in the field initializers, so the control
            // releases them.
            _fonteDoTexto.Dispose();
            _fonteDoAviso.Dispose();
        }

        base.Dispose(disposing);
    }
}
