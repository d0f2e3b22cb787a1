using Valvotra.Core.AssistenteDePastas;

namespace Valvotra.App.Controls;

/// <summary>
/// A faixa do aviso das pastas (pasta sem permissão, não encontrada, ...): as linhas do aviso, o botão da ação e o X
/// que o dispensa. Some quando o aviso está vazio ou não deve aparecer.
/// </summary>
internal sealed class FaixaDasPastas : Panel
{
    private readonly Label _texto;
    private readonly LinkLabel _acao;
    private readonly Label _fechar;
    private AvisoDasPastas _aviso = AvisoDasPastas.Nenhum;

    internal event Action<AvisoDasPastas>? PediuAcao;
    internal event Action<AvisoDasPastas>? PediuFechar;

    internal FaixaDasPastas()
    {
        Dock = DockStyle.Top;
        Visible = false;
        BackColor = ValvotraTheme.FundoDoAvisoDoAparelho;
        Padding = new Padding(12, 6, 8, 6);
        _fechar = new Label { Text = "✕", Dock = DockStyle.Right, Width = 24, Cursor = Cursors.Hand, ForeColor = ValvotraTheme.TextoSecundario,
            TextAlign = ContentAlignment.MiddleCenter };
        _acao = new LinkLabel { Dock = DockStyle.Right, AutoSize = true, LinkColor = ValvotraTheme.Ciano, TextAlign = ContentAlignment.MiddleRight,
            Font = ValvotraTheme.Fonte(9.5f, FontStyle.Bold) };
        _texto = new Label { Dock = DockStyle.Fill, ForeColor = ValvotraTheme.Texto, Font = ValvotraTheme.Fonte(9.5f),
            TextAlign = ContentAlignment.MiddleLeft };
        _fechar.Click += (_, _) => PediuFechar?.Invoke(_aviso);
        _acao.LinkClicked += (_, _) => PediuAcao?.Invoke(_aviso);
        Controls.Add(_texto);
        Controls.Add(_acao);
        Controls.Add(_fechar);
    }

    /// <summary>Mostra o aviso (ou esconde a faixa, se vazio ou se <paramref name="mostrar"/> é falso).</summary>
    internal void Mostrar(AvisoDasPastas aviso, bool mostrar)
    {
        _aviso = aviso;
        _texto.Text = string.Join(Environment.NewLine, aviso.Linhas);
        _acao.Text = aviso.Botao ?? "";
        _acao.Visible = aviso.Botao is not null;
        Height = Math.Max(34, 12 + 18 * aviso.Linhas.Count);
        Visible = mostrar && !aviso.Vazio;
    }
}
