using Valvotra.App.Controls;
using Valvotra.Core.Tutorial;

namespace Valvotra.App.Tutorial;

/// <summary>
/// A caixa do tutorial: um passo de <see cref="PassosDoTutorial"/> por vez, posta ao lado do elemento que o passo
/// explica (<see cref="GeometriaDoTutorial.Posicionar"/>). O roteiro é a <see cref="NavegacaoDoTutorial"/>; Esc ou
/// "Pular" encerram, "Próximo" no último passo conclui. O fim fica em <see cref="Fim"/> para quem abriu gravar a marca.
/// </summary>
internal sealed class TourDoValvotra : Form
{
    private readonly Form _dono;
    private readonly Func<AlvoDoPasso, Control?> _alvo;
    private readonly NavegacaoDoTutorial _navegacao = new(PassosDoTutorial.Todos.Count);
    private readonly Label _contagem = new() { Dock = DockStyle.Top, Height = 22 };
    private readonly Label _titulo = new() { Dock = DockStyle.Top, Height = 30 };
    private readonly Label _texto = new() { Dock = DockStyle.Fill };
    private readonly ValvotraButton _voltar = new("Voltar", PesoDoBotao.Fantasma) { Width = 90, Height = 32 };
    private readonly ValvotraButton _avancar = new("Próximo", PesoDoBotao.Primario) { Width = 110, Height = 32 };
    private readonly ValvotraButton _pular = new("Pular", PesoDoBotao.Fantasma) { Width = 90, Height = 32 };

    /// <summary>
    /// The alvo function maps a step's target to its control. A missing or hidden control leaves
    /// the step without an anchor, and Posicionar then gets null.
    /// </summary>
    internal TourDoValvotra(Form dono, Func<AlvoDoPasso, Control?> alvo)
    {
        _dono = dono;
        _alvo = alvo;
        FormBorderStyle = FormBorderStyle.None;
        ShowInTaskbar = false;
        // Manual start position, because Mostrar sets Bounds itself on every step.
        StartPosition = FormStartPosition.Manual;
        // KeyPreview lets Esc reach this form's KeyDown even while a button holds focus.
        KeyPreview = true;
        BackColor = ValvotraTheme.SuperficieAlta;
        ForeColor = ValvotraTheme.Texto;
        Padding = new Padding(18, 14, 18, 14);
        Size = new Size(380, 210);

        _contagem.ForeColor = ValvotraTheme.TextoTerciario;
        _contagem.Font = ValvotraTheme.Fonte(8.5f);
        _titulo.Font = ValvotraTheme.Fonte(12f, FontStyle.Bold);
        _texto.ForeColor = ValvotraTheme.TextoSecundario;
        _texto.Font = ValvotraTheme.Fonte(9.5f);

        var botoes = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 36,
            FlowDirection = FlowDirection.RightToLeft,
            BackColor = BackColor,
        };
        // With RightToLeft flow, the first control added sits at the right edge. So the order is
        // Próximo at the far right, then Voltar, then Pular.
        botoes.Controls.AddRange(new Control[] { _avancar, _voltar, _pular });
        // Docking is laid out from the last added control backwards. _contagem takes the top
        // first, _titulo goes below it, the buttons take the bottom, and _texto (added first)
        // fills what is left.
        Controls.Add(_texto);
        Controls.Add(botoes);
        Controls.Add(_titulo);
        Controls.Add(_contagem);

        // When Próximo on the last step concludes the tour, Mostrar finds Encerrado set and closes
        // the box.
        _avancar.Click += (_, _) => { if (_navegacao.Avancar()) Mostrar(); };
        _voltar.Click += (_, _) => { if (_navegacao.Voltar()) Mostrar(); };
        // Encerrar must run before Close, so that Fim reads Pulado instead of falling back to
        // Interrompido.
        _pular.Click += (_, _) => { _navegacao.Encerrar(FimDoTutorial.Pulado); Close(); };
        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Escape)
            {
                _navegacao.Encerrar(FimDoTutorial.Pulado);
                Close();
            }
        };
    }

    /// <summary>Como terminou: concluído, pulado ou, se a janela fechou no meio, interrompido.</summary>
    internal FimDoTutorial Fim => _navegacao.Fim ?? FimDoTutorial.Interrompido;

    /// <summary>O passo em que a pessoa estava quando terminou.</summary>
    internal int Indice => _navegacao.Indice;

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        Mostrar();
    }

    private void Mostrar()
    {
        if (_navegacao.Encerrado)
        {
            Close();
            return;
        }

        var passo = PassosDoTutorial.Todos[_navegacao.Indice];
        _contagem.Text = _navegacao.Contagem;
        _titulo.Text = passo.Titulo;
        _texto.Text = passo.Texto;
        _avancar.Text = _navegacao.RotuloDoAvanco;
        _voltar.Enabled = _navegacao.PodeVoltar;

        // Both rectangles are taken in screen coordinates, the same space as the Bounds of this
        // borderless top-level form.
        var area = _dono.RectangleToScreen(_dono.ClientRectangle);
        Rectangle? alvo = _alvo(passo.Alvo) is { Visible: true } controle
            ? controle.RectangleToScreen(controle.ClientRectangle)
            : null;
        Bounds = GeometriaDoTutorial.Posicionar(area, alvo, Size, passo.Preferencia).Caixa;
    }
}
