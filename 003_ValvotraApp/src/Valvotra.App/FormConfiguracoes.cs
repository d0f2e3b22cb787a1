using Valvotra.App.Controls;
using Valvotra.App.Visual;

namespace Valvotra.App;

/// Diálogo de configurações — por enquanto um único assunto: a inteligência
/// visual.
internal sealed class FormConfiguracoes : Form
{
    private readonly PainelDaBuscaVisual _painelVisual;

    internal FormConfiguracoes(Func<LorsaNex.Ipc.AgentClient?> cliente)
    {
        Text = "Inteligência Visual";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        BackColor = ValvotraTheme.Navy;
        ForeColor = ValvotraTheme.Texto;
        Font = ValvotraTheme.Fonte(9.75f);
        AutoScaleDimensions = new SizeF(96f, 96f);
        // Tamanho fixo: o conteúdo do painel visual muda de máquina para máquina,
        // e a janela não deve mudar junto.
        ClientSize = new Size(600, 450);
        MinimumSize = new Size(600, 450);
        Padding = new Padding(20, 16, 20, 12);

        Label titulo = new()
        {
            Text = "Inteligência Visual",
            Font = ValvotraTheme.FonteTitulo(13f, FontStyle.Bold),
            ForeColor = ValvotraTheme.Texto,
            Dock = DockStyle.Top,
            AutoSize = false,
            Height = 34,
        };

        // O painel fica logo abaixo do título, com altura fixa.
        PainelDaBuscaVisual painelVisual = new(cliente)
        {
            Dock = DockStyle.Top,
            Height = 360,
            BackColor = ValvotraTheme.Navy,
            ForeColor = ValvotraTheme.Texto,
        };

        Button fechar = new ValvotraButton("Fechar", PesoDoBotao.Fantasma)
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            DialogResult = DialogResult.OK,
            Margin = new Padding(0, 8, 0, 0),
        };

        // Linha discreta com a versão; o clique abre a janela Sobre.
        LinkLabel linhaSobre = new()
        {
            Text = $"{LorsaNex.MarcaDaEntrega.Minha.Linha}  ·  detalhes",
            LinkColor = ValvotraTheme.TextoTerciario,
            ActiveLinkColor = Color.White,
            Dock = DockStyle.Bottom,
            Height = 22,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = ValvotraTheme.Fonte(8.25f),
        };
        linhaSobre.LinkClicked += (_, _) =>
        {
            using FormSobre sobre = new(cliente, false);
            sobre.ShowDialog(this);
        };

        Controls.Add(painelVisual);
        Controls.Add(titulo);
        Controls.Add(fechar);
        Controls.Add(linhaSobre);

        AcceptButton = fechar;
        CancelButton = fechar;
        _painelVisual = painelVisual;
    }

    /// Repassa a mudança do toggle de miniaturas feita no painel.
    internal event Action<bool>? AoMudarMostrarMiniaturas
    {
        add => _painelVisual.AoMudarMostrarMiniaturas += value;
        remove => _painelVisual.AoMudarMostrarMiniaturas -= value;
    }

    /// Chamado pelo atalho da inteligência visual: coloca o foco no painel e
    /// atualiza o estado.
    internal void FocarNaBuscaVisual()
    {
        _painelVisual.Focus();
        _painelVisual.Atualizar();
    }
}
