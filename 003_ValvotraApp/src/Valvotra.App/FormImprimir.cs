using System.Windows.Forms.Layout;
using LorsaNex.Ipc;
using LorsaNex.Par;
using Valvotra.App.Controls;
using Valvotra.Core.Apresentacao;

namespace Valvotra.App;

// A impressão em outro aparelho seu: a lista de aparelhos, a impressora do outro computador
// e o acompanhar do pedido até ele chegar lá.
internal sealed class FormImprimir : Form
{
    internal sealed record Alvo(string Nome, string? CaminhoLocal = null, string? Dono = null,
        string? Chave = null, long Tamanho = 0);

    private readonly IndexService _servico;
    private readonly Alvo _alvo;
    private string? _printId;
    private bool _carregando;
    private int _consulta;
    private bool _consultando;
    private sealed record Aparelho(AgentDestinoDeImpressao D)
    {
        public override string ToString() => D.Nome; // é o que o combo mostra
    }
    private readonly Label _arquivo = new();
    private readonly ComboBox _aparelhos = new();
    private readonly ComboBox _impressoras = new();
    private readonly NumericUpDown _copias = new();
    private readonly Label _situacao = new();  // onde se diz o que faltou (servidor ou o aparelho para)
    private readonly Label _andamento = new();
    private readonly ValvotraButton _imprimir = new("Imprimir", PesoDoBotao.Primario);
    private readonly ValvotraButton _fechar = new("Fechar", PesoDoBotao.Fantasma);
    private readonly System.Windows.Forms.Timer _relogio = new() { Interval = 700 };

    internal FormImprimir(IndexService servico, Alvo alvo)
    {
        _servico = servico;
        _alvo = alvo;
        Text = "Imprimir";
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        ClientSize = new Size(560, 400);
        BackColor = ValvotraTheme.Navy;
        ForeColor = Color.White;
        Font = ValvotraTheme.Fonte(10);
        Padding = new Padding(20, 14, 20, 16);

        var titulo = new Label { Text = "Imprimir em outro aparelho",
            Font = ValvotraTheme.FonteTitulo(16), Dock = DockStyle.Top, Height = 38,
            TextAlign = ContentAlignment.MiddleLeft };
        _arquivo.Text = alvo.Nome;
        _arquivo.Dock = DockStyle.Top;
        _arquivo.Height = 26;
        _arquivo.ForeColor = ValvotraTheme.TextoSecundario;
        _arquivo.AutoEllipsis = true; // nome comprido não empurra o layout

        // Numa tabela de altura fixa: o rótulo à esquerda e o campo à direita, uma linha para cada escolha.
        var esquema = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 2, RowCount = 3, Height = 130, AutoSize = false,
            BackColor = ValvotraTheme.Navy };
        esquema.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
        esquema.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        for (var i = 0; i < 3; i++) esquema.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / 3));
        foreach (var combo in new ComboBox[] { _aparelhos, _impressoras })
        {
            combo.DropDownStyle = ComboBoxStyle.DropDownList;
            combo.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            combo.BackColor = ValvotraTheme.Campo;
            combo.ForeColor = Color.White;
            combo.FlatStyle = FlatStyle.Flat;
            combo.Margin = Padding.Empty;
        }
        _copias.Minimum = 1;
        _copias.Maximum = 99;
        _copias.Value = 1;
        _copias.Width = 80;
        _copias.BackColor = ValvotraTheme.Campo;
        _copias.ForeColor = Color.White;
        _copias.BorderStyle = BorderStyle.FixedSingle;
        _copias.Margin = Padding.Empty;
        _copias.Anchor = AnchorStyles.Left;

        esquema.Controls.Add(Rotulo("Aparelho"), 0, 0);
        esquema.Controls.Add(_aparelhos, 1, 0);
        esquema.Controls.Add(Rotulo("Impressora"), 0, 1);
        esquema.Controls.Add(_impressoras, 1, 1);
        esquema.Controls.Add(Rotulo("Cópias"), 0, 2);
        esquema.Controls.Add(_copias, 1, 2);

        _situacao.Dock = DockStyle.Top;
        _situacao.Height = 46;
        _situacao.ForeColor = ValvotraTheme.Alerta;
        _situacao.TextAlign = ContentAlignment.MiddleLeft;
        _andamento.Dock = DockStyle.Fill;
        _andamento.ForeColor = ValvotraTheme.Texto;
        _andamento.TextAlign = ContentAlignment.TopLeft;
        _andamento.Padding = new Padding(0, 6, 0, 0);

        var rodape = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft,
            Height = 44, BackColor = ValvotraTheme.Navy };
        rodape.Controls.Add(_fechar);
        rodape.Controls.Add(_imprimir);

        _fechar.DialogResult = DialogResult.Cancel;
        _imprimir.Click += (_, _) => Imprimir();
        _aparelhos.SelectedIndexChanged += (_, _) => AoEscolherAparelho();
        // Se o combo fechou sem mudar nada — o mesmo aparelho escolhido de novo —, o SelectedIndexChanged não
        // dispara e a lista de impressoras continua vazia. O DropDownClosed é o recibo de que a pessoa fechou a
        // escolha; e o `_printId == null` evita consultar de novo com uma impressão já mandada.
        _aparelhos.DropDownClosed += (_, _) =>
        {
            if (!_carregando && !_consultando && _printId == null && _impressoras.Items.Count == 0)
                AoEscolherAparelho();
        };
        _impressoras.SelectedIndexChanged += (_, _) => AtualizarBotoes();
        Controls.Add(_andamento);
        Controls.Add(_situacao);
        Controls.Add(esquema);
        Controls.Add(_arquivo);
        Controls.Add(titulo);
        Controls.Add(rodape);
        CancelButton = _fechar;
        _relogio.Tick += (_, _) => Acompanhar();
        Load += async (_, _) => await CarregarAparelhosAsync();
        FormClosed += (_, _) => _relogio.Stop();
    }

    private static Label Rotulo(string texto) => new() { Text = texto, Dock = DockStyle.Fill,
        ForeColor = ValvotraTheme.TextoSecundario, TextAlign = ContentAlignment.MiddleLeft };

    private async Task CarregarAparelhosAsync()
    {
        _carregando = true;
        try
        {
            Dizer("Procurando aparelhos…");
            var destinos = await Task.Run(() => _servico.Cliente().DestinosDeImpressao());
            _aparelhos.Items.Clear();
            if (destinos is null) { Dizer("O Valvotra deste computador não respondeu."); return; }
            if (destinos.Count == 0)
            {
                Dizer("Nenhum aparelho seu está disponível para imprimir agora. Abra o Valvotra no computador " +
                    "com a impressora e veja se a impressão remota está ligada.");
                return;
            }
            foreach (var d in destinos) _aparelhos.Items.Add(new Aparelho(d));
            Dizer(null);
            _aparelhos.SelectedIndex = 0; // escolhido no combo, as impressoras dele são consultadas adiante
        }
        finally { _carregando = false; AtualizarBotoes(); }
        if (Escolhido() is not null) AoEscolherAparelho(); // o aparelho de cima — o único, muitas vezes — pede as suas
    }

    private Aparelho? Escolhido() => _aparelhos.SelectedItem as Aparelho;

    // O que impede a impressão neste aparelho: um arquivo que está em outro aparelho ainda precisa ser trazido.
    private string? PorQueNaoDaParaEsteAparelho(Aparelho a)
    {
        var noConvite = _alvo.CaminhoLocal is { Length: > 0 };
        var fluxo = EscolhaDoFluxo.Para(noConvite, _alvo.Dono, _alvo.Chave, a.D.ValvotraId);
        if (fluxo != EscolhaDoFluxo.Fluxo.SoNoOutroAparelho) return null;
        return "Este arquivo está em outro aparelho. Por enquanto, traga-o para este aparelho e mande imprimir de novo.";
    }

    // Consulta as impressoras do aparelho escolhido; só a escolha mais recente vale.
    private async void AoEscolherAparelho()
    {
        if (_carregando || Escolhido() is not { } aparelho) return;
        var consulta = ++_consulta; // a escolha de hoje é a única que vale; as de antes são descartadas
        _impressoras.Items.Clear();
        AtualizarBotoes();
        var impeditivo = PorQueNaoDaParaEsteAparelho(aparelho);
        if (impeditivo is not null)
        {
            _consultando = false;
            Dizer(impeditivo);
            return;
        }
        Dizer("Vendo as impressoras…");
        _consultando = true;
        AgentImpressorasDoParPayload? r;
        try { r = await Task.Run(() => _servico.Cliente().ImpressorasDoPar(aparelho.D.ValvotraId)); }
        finally { if (consulta == _consulta) _consultando = false; } // quem ficou para trás não destrava a seguinte
        if (consulta != _consulta || IsDisposed) return; // virou a pergunta de outro aparelho
        if (r is null) { Dizer("O Valvotra deste computador não respondeu."); return; }
        switch (r.Situacao)
        {
            case "sem-resposta":
                // O aparelho que não respondeu pode dizer o motivo; sem motivo, a frase genérica.
                Dizer(AgentBuscaPeloParPayload.MotivoDoPlano(r.Motivo) is { } mt
                    ? PermissaoDoUsoRemoto.Frase(mt, permitido: false).Texto
                    : "O aparelho não respondeu. Tente de novo em instantes.");
                return;
            case "recusou":
                Dizer(FraseDaRecusa(r.Motivo));
                return;
            default:
                if (r.Impressoras.Count == 0) { Dizer("Esse aparelho não está compartilhando nenhuma impressora."); return; }
                break;
        }
        foreach (var i in r.Impressoras) _impressoras.Items.Add(i.Nome);
        var padrao = r.Impressoras.ToList().FindIndex(i => i.EhPadrao);
        _impressoras.SelectedIndex = padrao >= 0 ? padrao : 0;
        Dizer(null);
        AtualizarBotoes();
    }

    private static string FraseDaRecusa(string? codigo) => codigo switch
    {
        "impressao-desligada" => "A impressão remota está desligada nesse aparelho.",
        "nao-autorizado" => "Este aparelho não está autorizado lá.",
        _ => "Esse aparelho não aceitou o pedido.",
    };

    private void Imprimir()
    {
        if (Escolhido() is not { } aparelho || _impressoras.SelectedItem is not string impressora) return;
        var confirma = new TaskDialogPage
        {
            Caption = "Imprimir",
            Heading = "Mandar imprimir?",
            Text = $"{_alvo.Nome}\n\nEm {aparelho.D.Nome}, na impressora {impressora}.\n{_copias.Value} cópia(s).",
            Icon = TaskDialogIcon.Information,
            AllowCancel = true,
            Buttons = { TaskDialogButton.Cancel, new TaskDialogButton("Imprimir", true, true) }
        };
        if (TaskDialog.ShowDialog(this, confirma, TaskDialogStartupLocation.CenterOwner)
            == TaskDialogButton.Cancel) return;
        _imprimir.Enabled = false; // o pedido não está mais na mão, está na mão do outro aparelho
        Dizer(null);
        var (t, falha) = _servico.Cliente().Imprimir(aparelho.D.ValvotraId,
            impressora, (int)_copias.Value,
            _alvo.CaminhoLocal, _alvo.CaminhoLocal is null
                ? _alvo.Chave
                : null, // com o caminho daqui a chave do cofre não vai junto
            _alvo.Tamanho, _alvo.Nome);
        if (t is null) { Dizer(falha ?? "Não deu para mandar imprimir."); AtualizarBotoes(); return; }
        _printId = t.PrintId;
        Mostrar(t);
        _relogio.Start();
    }

    private void Acompanhar()
    {
        var id = _printId;
        if (id is null) { _relogio.Stop(); return; }
        var t = _servico.Cliente().TrabalhoDeImpressao(id);
        if (t is null) return; // o IPC oscilou; o próximo toque tenta de novo
        Mostrar(t);
        if (t.Terminal) _relogio.Stop();
    }

    private void Mostrar(AgentImpressaoTrabalhoPayload t)
    {
        _andamento.Text = t.Texto;
        _andamento.ForeColor = t.Fase switch
        {
            "entregue" => ValvotraTheme.Verde,
            "incerto" => ValvotraTheme.Alerta,
            "falhou" or "cancelado" => ValvotraTheme.Vermelho,
            _ => ValvotraTheme.Texto
        };
        _imprimir.Enabled = t.Terminal && t.PodeTentarDeNovo && PodeMandar();
        _fechar.Text = t.Terminal ? "Fechar" : "Fechar (continua lá)";
    }

    private bool PodeMandar() => Escolhido() is { } a
        && PorQueNaoDaParaEsteAparelho(a) is null && _impressoras.SelectedItem is string;

    private void AtualizarBotoes() => _imprimir.Enabled = _printId is null && PodeMandar();

    private void Dizer(string? texto) { _situacao.Text = texto ?? ""; _situacao.Visible = !string.IsNullOrEmpty(texto); }
}
