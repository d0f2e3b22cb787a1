/*
 * A focusable push-button control that paints its own pill shape with a folder icon and a label,
 * and switches between an outlined look and a gradient-filled look through Ativo. Its width is
 * recomputed from the measured label whenever the font, text or DPI changes; its height is left to
 * the container. Hover and focus changes only flip state and repaint. Enter and Space raise Click
 * the same way a mouse click does. The static DesenharPasta is also used by CaixaDoFiltroAtivo, so
 * both controls draw the same icon.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Valvotra.App.Controls;

internal sealed class BotaoDoFiltroDePastas : Control
{
    /// <summary>
    /// Screen readers get this name while Ativo is true; clearing Ativo switches the name back to
    /// "Pastas".
    /// </summary>
    internal const string NomeAcessivelAtivo = "Pastas, filtro ativo";

    private bool _ativo;
    /// <summary>
    /// True while the pointer is over the control; it only changes the fill used when the button is
    /// inactive.
    /// </summary>
    private bool _sobre;

    internal BotaoDoFiltroDePastas()
    {
        // Selectable lets the control take focus and Tab stops. ResizeRedraw is needed because the
        // pill is computed from Width and Height.
        SetStyle(
            ControlStyles.UserPaint |
            ControlStyles.AllPaintingInWmPaint |
            ControlStyles.OptimizedDoubleBuffer |
            ControlStyles.ResizeRedraw |
            ControlStyles.Selectable,
            true);
        BackColor = ValvotraTheme.Navy;
        ForeColor = ValvotraTheme.Texto;
        Cursor = Cursors.Hand;
        TabStop = true;
        Text = "Pastas";
        AccessibleRole = AccessibleRole.PushButton;
        AccessibleName = "Pastas";
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal bool Ativo
    {
        get => _ativo;
        set
        {
            // Skips the accessibility notification and the repaint when the value is unchanged.
            if (_ativo == value)
            {
                return;
            }

            _ativo = value;
            AccessibleName = value ? NomeAcessivelAtivo : "Pastas";
            // A child id of -1 refers to the control itself, so screen readers announce the new
            // name.
            AccessibilityNotifyClients(AccessibleEvents.NameChange, -1);
            Invalidate();
        }
    }

    /// <summary>
    /// Scales pixel sizes from a 96 base, rounding to nearest even at midpoints. For example, a
    /// value of 144 turns 8 into 12 and 13 into 19.5, which rounds to 20.
    /// </summary>
    private int Escalar(int px) => (int)Math.Round(px * DpiDoControle.De(this) / 96d);
    private int EspacoAEsquerda => Escalar(8);
    private int MargemInterna => Escalar(8);
    private int LadoDaPasta => Escalar(13);
    private int EntrePastaETexto => Escalar(5);

    private void AjustarLargura()
    {
        // Measured with NoPadding to match the flags that draw the label in OnPaint. With that
        // setting the icon and text fit the width exactly.
        int larguraDoRotulo = TextRenderer.MeasureText(
            Text,
            Font,
            Size.Empty,
            TextFormatFlags.NoPadding).Width;

        // At 96 with a 40 px label: 8 + 8 + 13 + 5 + 40 + 8 = 82 px.
        Width = EspacoAEsquerda + MargemInterna + LadoDaPasta + EntrePastaETexto +
                larguraDoRotulo + MargemInterna;
    }

    protected override void OnFontChanged(EventArgs e)
    {
        base.OnFontChanged(e);
        AjustarLargura();
        Invalidate();
    }

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        AjustarLargura();
        Invalidate();
    }

    protected override void OnDpiChangedAfterParent(EventArgs e)
    {
        base.OnDpiChangedAfterParent(e);
        AjustarLargura();
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.Clear(BackColor);

        // Leaves 1 px at the top and right and 2 px at the bottom so the stroke stays inside the
        // control. The minimum height of 4 keeps the path valid on very short controls.
        Rectangle pilula = new(
            EspacoAEsquerda,
            1,
            Width - EspacoAEsquerda - 1,
            Math.Max(4, Height - 3));
        // The corner argument is half the pill height.
        using (GraphicsPath caminho = ValvotraTheme.Arredondado(pilula, pilula.Height / 2))
        {
            if (_ativo)
            {
                using LinearGradientBrush gradiente = new(
                    pilula,
                    ValvotraTheme.Violeta,
                    ValvotraTheme.Ciano,
                    LinearGradientMode.Horizontal);
                graphics.FillPath(gradiente, caminho);
            }
            else
            {
                using SolidBrush fundo = new(_sobre
                    ? ValvotraTheme.SuperficieAlta
                    : ValvotraTheme.Superficie);
                graphics.FillPath(fundo, caminho);
                using Pen borda = new(ValvotraTheme.Borda);
                graphics.DrawPath(borda, caminho);
            }

            // The ring appears only when Windows reports that focus cues are shown. It is light on
            // the gradient and cyan on the plain fill.
            if (Focused && ShowFocusCues)
            {
                using Pen foco = new(_ativo ? ValvotraTheme.Texto : ValvotraTheme.Ciano, 1.5f);
                graphics.DrawPath(foco, caminho);
            }
        }

        Color tinta = _ativo ? ValvotraTheme.Texto : ValvotraTheme.Ciano;

        int tamanhoDaPasta = LadoDaPasta;
        // The icon is centred vertically, moved down 1 px and made 2 px shorter than it is wide.
        Rectangle area = new(
            pilula.X + MargemInterna,
            pilula.Y + (pilula.Height - tamanhoDaPasta) / 2 + 1,
            tamanhoDaPasta,
            tamanhoDaPasta - 2);
        DesenharPasta(graphics, area, tinta, _ativo);

        int x = area.Right + EntrePastaETexto;
        TextRenderer.DrawText(graphics, Text, Font,
            new Rectangle(x, pilula.Y, pilula.Right - x, pilula.Height), tinta,
            TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
    }

    /// <summary>
    /// Traces an outline that has a tab on its top edge. For a 13×11 area, the tab height is max(2,
    /// 11/4) = 2, and the step starts at X+5 and slopes down to X+7, Y+2.
    /// </summary>
    internal static void DesenharPasta(Graphics g, Rectangle a, Color cor, bool cheia)
    {
        int alturaDaAba = Math.Max(2, a.Height / 4);

        // Uma abinha no topo torna a forma inequívoca sem depender de um emoji.
        using GraphicsPath caminho = new();
        caminho.AddLines(new[]
        {
            new Point(a.X, a.Bottom),
            new Point(a.X, a.Y),
            new Point(a.X + a.Width * 2 / 5, a.Y),
            new Point(a.X + a.Width * 2 / 5 + alturaDaAba, a.Y + alturaDaAba),
            new Point(a.Right, a.Y + alturaDaAba),
            new Point(a.Right, a.Bottom),
        });
        caminho.CloseFigure();

        // The fill is drawn before the outline, so the stroke sits on top of it in the same
        // colour.
        if (cheia)
        {
            using SolidBrush pincel = new(cor);
            g.FillPath(pincel, caminho);
        }

        using Pen traco = new(cor, 1.3f) { LineJoin = LineJoin.Round };
        g.DrawPath(traco, caminho);
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        base.OnMouseEnter(e);
        _sobre = true;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _sobre = false;
        Invalidate();
    }

    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
        Invalidate();
    }

    protected override void OnLostFocus(EventArgs e)
    {
        base.OnLostFocus(e);
        Invalidate();
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        if (e.Button == MouseButtons.Left)
        {
            Focus();
        }
    }

    /// <summary>
    /// Marks Enter and Space as input keys, so they reach OnKeyDown instead of being taken by the
    /// form's dialog-key handling.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) =>
        keyData is Keys.Enter or Keys.Space || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode is Keys.Enter or Keys.Space)
        {
            e.Handled = true;
            // SuppressKeyPress stops the key from producing a KeyPress character. OnClick then
            // raises Click as a mouse click would.
            e.SuppressKeyPress = true;
            OnClick(EventArgs.Empty);
        }
    }
}
