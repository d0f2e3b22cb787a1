using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Valvotra.App.Controls;
using LorsaNex.Ipc;

namespace Valvotra.App;

/// <summary>As impressoras que os outros aparelhos da conta podem usar aqui.</summary>
internal sealed class FormImpressaoRemota : Form
{
    private readonly IndexService _servico;
    /// <summary>Verdadeiro enquanto a lista está sendo montada.</summary>
    /// <remarks>
    /// Montar a lista dispara <c>ItemCheck</c>, <c>ItemChecked</c> e <c>CheckedChanged</c>; sem
    /// esta guarda, cada um chamaria Gravar sem que ninguém tivesse tocado na tela.
    /// </remarks>
    private bool _aplicando;

    private readonly CheckBox _permitir = new();
    private readonly Label _explicacao = new();
    private readonly Label _recado = new();
    private readonly ListView _lista = new();
    private readonly Label _rodape = new();

    internal FormImpressaoRemota(IndexService servico)
    {
        _servico = servico;

        Text = "Impressão remota";
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ClientSize = new Size(720, 520);
        MinimumSize = new Size(600, 440);
        BackColor = ValvotraTheme.Navy;
        ForeColor = Color.White;
        Font = ValvotraTheme.Fonte(10f);
        Padding = new Padding(20, 12, 20, 16);

        var titulo = new Label
        {
            Text = "Impressão remota",
            Font = ValvotraTheme.FonteTitulo(18f, FontStyle.Bold),
            ForeColor = Color.White,
            Dock = DockStyle.Top,
            Height = 44,
            TextAlign = ContentAlignment.MiddleLeft,
        };

        _permitir.Text = "Permitir impressão remota";
        _permitir.Dock = DockStyle.Top;
        _permitir.Height = 30;
        _permitir.ForeColor = Color.White;
        // Programmatic changes to Checked also fire this. Gravar returns early while _aplicando is
        // set.
        _permitir.CheckedChanged += (_, _) => Gravar();

        _explicacao.Text =
            "Seus outros aparelhos podem mandar imprimir nas impressoras marcadas abaixo. " +
            "Só aparelhos autorizados desta conta, e sempre com confirmação lá.";
        _explicacao.Dock = DockStyle.Top;
        _explicacao.Height = 40;
        _explicacao.ForeColor = ValvotraTheme.TextoSecundario;

        // Avisa que esta tela não conseguiu ler ou gravar alguma coisa. Toma uma faixa só
        // quando há o que dizer, para as impressoras não ficarem pequenas à toa.
        _recado.Dock = DockStyle.Top;
        _recado.Height = 0;
        _recado.ForeColor = ValvotraTheme.Alerta;
        _recado.AutoEllipsis = true;
        _recado.TextAlign = ContentAlignment.MiddleLeft;

        _lista.Dock = DockStyle.Fill;
        _lista.View = View.Details;
        _lista.CheckBoxes = true;
        _lista.FullRowSelect = true;
        _lista.HideSelection = false;
        _lista.OwnerDraw = false;
        _lista.BackColor = ValvotraTheme.Superficie;
        _lista.ForeColor = Color.White;
        _lista.BorderStyle = BorderStyle.FixedSingle;
        _lista.Columns.Add("Impressora", 300);
        _lista.Columns.Add("No Windows", 120);
        _lista.Columns.Add("Situação", 260);
        _lista.ItemCheck += AoTentarMarcar;
        _lista.ItemChecked += (_, _) => { if (!_aplicando) Gravar(); };

        _rodape.Text =
            "Imprimir de outro aparelho não muda as preferências da impressora no Windows.";
        _rodape.Dock = DockStyle.Bottom;
        _rodape.Height = 26;
        _rodape.ForeColor = ValvotraTheme.TextoTerciario;
        _rodape.AutoEllipsis = true;

        var fechar = new ValvotraButton("Fechar", PesoDoBotao.Fantasma)
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowOnly,
            DialogResult = DialogResult.OK,
            Margin = new Padding(0, 8, 0, 0),
        };

        // Docking runs from the last control added to the first. So Fechar, the footer and the
        // title claim their edges first, the top strips stack under the title in reverse order of
        // adding, and the list, added first, fills whatever is left.
        Controls.Add(_lista);
        Controls.Add(_recado);
        Controls.Add(_explicacao);
        Controls.Add(_permitir);
        Controls.Add(titulo);
        Controls.Add(_rodape);
        Controls.Add(fechar);

        AcceptButton = fechar;
        CancelButton = fechar;

        // Reading happens on Load, not in the constructor, so the form exists before any warning
        // or list is shown.
        Load += (_, _) => Aplicar(_servico.Cliente().ConfiguracaoDeImpressao());
    }

    /// <summary>
    /// Só impressora que pode ser escolhida pode ser marcada. Uma marcação recusada volta a
    /// desmarcada e o motivo aparece no recado.
    /// </summary>
    private void AoTentarMarcar(object? remetente, ItemCheckEventArgs e)
    {
        if (_aplicando) return;

        // ItemCheck fires before the state changes, so rewriting NewValue stops the tick from ever
        // landing. Only checking is refused: an unselectable printer that arrives checked can
        // still be unchecked.
        if (_lista.Items[e.Index].Tag is AgentImpressoraDoDestino p
            && !p.PodeSerEscolhida
            && e.NewValue == CheckState.Checked)
        {
            e.NewValue = CheckState.Unchecked;
            // If the Agent gives no reason (an empty PorQueNao), a generic one is shown.
            Avisar(p.PorQueNao.Length > 0
                ? p.PorQueNao
                : "esta impressora não sai em papel");
        }
    }

    /// <summary>
    /// Monta a lista do que está marcado e manda o Agent gravar. Se não gravar, avisa e volta a
    /// mostrar a configuração que o Agent tem, sem apagar o aviso.
    /// </summary>
    private void Gravar()
    {
        if (_aplicando) return;

        // Printers are sent by Text, which Aplicar always fills from impressora.Nome.
        var marcadas = _lista.Items.Cast<ListViewItem>()
            .Where(i => i.Checked)
            .Select(i => i.Text)
            .ToList();
        var configuracao = _servico.Cliente().DefinirImpressao(_permitir.Checked, marcadas);
        if (configuracao is null)
        {
            Avisar("Não deu para salvar. A configuração continua como estava.");
            // If this re-read also returns null, the "no response" message replaces the save
            // warning, because the null branch ignores preservarRecado.
            Aplicar(_servico.Cliente().ConfiguracaoDeImpressao(), true);
            return;
        }

        Aplicar(configuracao);
    }

    /// <summary>Mostra na tela a configuração recebida do Agent.</summary>
    /// <remarks>
    /// <paramref name="preservarRecado"/> é para quem acabou de avisar outra coisa — uma
    /// gravação que não deu certo. Sem isso, o aviso sumiria na volta do Agent.
    /// </remarks>
    private void Aplicar(AgentImpressaoConfiguracaoPayload? configuracao, bool preservarRecado = false)
    {
        // This is set before any control is touched, since every assignment below can raise a
        // change event. The finally block clears it even on the early return.
        _aplicando = true;
        try
        {
            if (configuracao is null)
            {
                _permitir.Enabled = false;
                _lista.Enabled = false;
                _lista.Items.Clear();
                Avisar("O Valvotra deste computador não respondeu. Não dá para ver nem mudar a impressão remota agora.");
                return;
            }

            _permitir.Enabled = true;
            _lista.Enabled = true;
            _permitir.Checked = configuracao.Ligada;

            // Names match case-insensitively, so "HP" saved as "hp" still shows as checked.
            var escolhidas = new HashSet<string>(configuracao.Escolhidas, StringComparer.OrdinalIgnoreCase);

            _lista.BeginUpdate();
            _lista.Items.Clear();
            foreach (var impressora in configuracao.Todas)
            {
                var item = new ListViewItem(impressora.Nome)
                {
                    Tag = impressora,
                    Checked = escolhidas.Contains(impressora.Nome),
                };
                item.SubItems.Add(impressora.EhPadraoDoWindows ? "padrão" : "");
                item.SubItems.Add(Situacao(impressora));
                // Não pode ser escolhida: fica esmaecida. Com problema relatado pelo Windows:
                // fica na cor de alerta.
                if (!impressora.PodeSerEscolhida)
                {
                    item.ForeColor = ValvotraTheme.TextoTerciario;
                }
                else if (impressora.EstadoDuvidoso)
                {
                    item.ForeColor = ValvotraTheme.Alerta;
                }
                _lista.Items.Add(item);
            }
            _lista.EndUpdate();

            // When preserving, the current warning is left alone. Otherwise the source of the
            // configuration decides the message, or clears it.
            if (!preservarRecado) AvisarPelaProcedencia(configuracao);
        }
        finally
        {
            _aplicando = false;
        }
    }

    /// <summary>Explica de onde veio a configuração quando ela não é a que o usuário salvou.</summary>
    private void AvisarPelaProcedencia(AgentImpressaoConfiguracaoPayload configuracao)
    {
        switch (configuracao.Procedencia)
        {
            case "NaoFoiPossivelLer":
                Avisar("Não deu para ler a configuração salva. Por segurança, nenhuma impressora está disponível. Escolha de novo abaixo.");
                break;
            // This guarded case must come before the plain "PrimeiraVez" so that it is reachable.
            case "PrimeiraVez" when configuracao.Ligada:
                Avisar("A impressão remota vem ligada, com as impressoras que saem em papel. Desmarque o que não quiser compartilhar.");
                break;
            case "PrimeiraVez":
                Avisar("Nenhuma impressora deste computador pode ser compartilhada.");
                break;
            // Any other source, including a normal saved one, clears the warning.
            default:
                Avisar(null);
                break;
        }
    }

    /// <summary>Texto da coluna Situação de uma impressora.</summary>
    private static string Situacao(AgentImpressoraDoDestino p)
    {
        if (p.PodeSerEscolhida)
        {
            // A printer that is selectable and has no problem shows an empty cell.
            return p.EstadoDuvidoso ? "o Windows relata um problema nesta impressora" : "";
        }
        return p.PorQueNao;
    }

    private void Avisar(string? texto)
    {
        _recado.Text = texto ?? "";
        // A height of zero removes the strip from the docked layout, giving the space back to the
        // list.
        _recado.Height = string.IsNullOrEmpty(texto) ? 0 : 40;
    }
}
