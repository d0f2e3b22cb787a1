/*
 * Paints a rounded frame around a borderless TextBox and draws the magnifier by hand in the left
 * padding. Keys typed in the field are passed on through ConsultaKeyDown, and the text is read
 * through Consulta.
 */
namespace Valvotra.App.Controls;

/// <summary>A caixa da busca: o campo de texto numa moldura arredondada, com a lupa à esquerda.</summary>
internal sealed class SearchBox : Panel
{
    private readonly TextBox _campo;

    /// <summary>As teclas do campo (Enter busca, Esc limpa: quem decide é a janela).</summary>
    internal event KeyEventHandler? ConsultaKeyDown;

    internal string Consulta => _campo.Text;

    internal SearchBox()
    {
        Height = 40;
        BackColor = ValvotraTheme.Navy;
        // The 38 px left padding keeps the docked field clear of the magnifier drawn between x 13
        // and 28.
        Padding = new Padding(38, 10, 12, 8);
        _campo = new TextBox
        {
            Dock = DockStyle.Fill,
            BorderStyle = BorderStyle.None,
            BackColor = ValvotraTheme.Campo,
            ForeColor = ValvotraTheme.Texto,
            Font = ValvotraTheme.Fonte(11f),
        };
        // The key event is raised again with the panel as sender.
        _campo.KeyDown += (_, e) => ConsultaKeyDown?.Invoke(this, e);
        Controls.Add(_campo);
        // UserPaint makes the panel paint itself through OnPaint, which draws the frame and the
        // magnifier.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        base.OnEnabledChanged(e);
        // Keeps the inner field enabled in step with the panel, and repaints so the magnifier
        // switches to its disabled colour.
        _campo.Enabled = Enabled;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using (var fundo = new SolidBrush(BackColor)) g.FillRectangle(fundo, ClientRectangle);
        // Width-1 and Height-1 keep the right and bottom edges of the frame inside the client
        // area.
        var moldura = new Rectangle(0, 0, Width - 1, Height - 1);
        using (var caminho = ValvotraTheme.Arredondado(moldura, ValvotraTheme.RaioPequeno))
        {
            using (var campo = new SolidBrush(ValvotraTheme.Campo)) g.FillPath(campo, caminho);
            using var borda = new Pen(_campo.Focused ? ValvotraTheme.BordaSelecao : ValvotraTheme.Borda);
            g.DrawPath(borda, caminho);
        }
        // A lupa: um círculo e o cabo.
        using var traco = new Pen(Enabled ? ValvotraTheme.TextoSecundario : ValvotraTheme.TextoTerciario, 2f);
        var meio = Height / 2;
        // A 12 px circle spanning meio-8 to meio+4; the handle starts just below and right of it.
        g.DrawEllipse(traco, 13, meio - 8, 12, 12);
        g.DrawLine(traco, 23, meio + 2, 28, meio + 7);
    }
}
