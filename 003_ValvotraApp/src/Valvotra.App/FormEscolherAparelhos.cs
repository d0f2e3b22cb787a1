/*
 * Lets the user pick which of the account's devices take part, up to the plan's limit. Carregar
 * fetches the devices when the window is shown or after a retry, and Desenhar rebuilds one
 * checkbox per device, using EscolhaDeAparelhos for the order, labels, limit and initial
 * selection. AoMarcar reverts any check that would go past the limit. AtualizarSalvar enables
 * Salvar only when the count is acceptable and no call is running. Salvar sends the checked ids,
 * notifies the caller through the gatilho callback and reloads the list; the shared _ocupado flag
 * keeps loading and saving from overlapping.
 */
using Valvotra.Core.Apresentacao;
using Valvotra.App.Controls;

namespace Valvotra.App;

/// <summary>
/// A janela da escolha de quais aparelhos têm o uso entre aparelhos, dentro
/// do limite do plano. A seleção inicial vem de
/// <c>EscolhaDeAparelhos.SelecaoInicial</c>.
/// </summary>
internal sealed class FormEscolherAparelhos : Form
{
    private readonly ServicoDeConta _conta;
    /// <summary>
    /// Callback to the opener; it is called with "escolha-gravada" after a successful save.
    /// </summary>
    private readonly Action<string> _gatilho;
    private readonly Label _subtitulo;
    private readonly FlowLayoutPanel _lista;
    private readonly Label _aviso;
    private readonly ValvotraButton _salvar;
    private readonly ProgressBar _carregando;
    private readonly ValvotraButton _tentarDeNovo;
    /// <summary>
    /// Pairs each checkbox with its device, so saving reads ids straight from the checked rows.
    /// </summary>
    private readonly List<(CheckBox Marca, AparelhoNoPlano Aparelho)> _linhas = [];
    /// <summary>
    /// Maximum number of checked devices, recomputed on each load.
    /// </summary>
    private int _limite;
    private bool _ocupado;
    /// <summary>
    /// True while the code itself changes checkboxes, so AoMarcar ignores those CheckedChanged
    /// events.
    /// </summary>
    private bool _ajustando;

    internal FormEscolherAparelhos(ServicoDeConta conta, Action<string> gatilho)
    {
        _conta = conta;
        _gatilho = gatilho;
        Text = "Aparelhos com uso entre aparelhos";
        FormBorderStyle = FormBorderStyle.FixedDialog;  // sem redimensionar
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        // Escala por DPI: o diálogo cresce junto com a tela, sem cortar.
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96F, 96F);
        BackColor = ValvotraTheme.Navy;
        ForeColor = ValvotraTheme.Texto;
        Font = ValvotraTheme.Fonte(9.75f);
        ClientSize = new Size(520, 480);
        Padding = new Padding(20, 16, 20, 12);

        var titulo = new Label
        {
            Text = "Aparelhos com uso entre aparelhos",
            Font = ValvotraTheme.FonteTitulo(13, FontStyle.Bold),
            ForeColor = ValvotraTheme.Texto,
            Dock = DockStyle.Top,
            AutoSize = false,
            Height = 34,
        };
        _subtitulo = new Label
        {
            Dock = DockStyle.Top,
            AutoSize = false,
            Height = 44,
            ForeColor = ValvotraTheme.TextoSecundario,
            Text = "Consultando os aparelhos da conta…",
        };

        _lista = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            BackColor = ValvotraTheme.Navy,
        };
        _aviso = new Label
        {
            Dock = DockStyle.Bottom,
            AutoSize = false,
            Height = 40,
            ForeColor = ValvotraTheme.AparelhoForaDoAr,
            Text = string.Empty,
        };

        _carregando = new ProgressBar
        {
            Dock = DockStyle.Top,
            Height = 4,
            Style = ProgressBarStyle.Marquee,
            MarqueeAnimationSpeed = 30,
            Visible = false,
        };
        _tentarDeNovo = new ValvotraButton("Tentar de novo", PesoDoBotao.Superficie)
        {
            Dock = DockStyle.Top,
            Visible = false,
        };
        // The retry button reuses Carregar, which hides the button again at its start.
        _tentarDeNovo.Click += async (_, _) => await Carregar();
        _salvar = new ValvotraButton("Salvar", PesoDoBotao.Primario) { Dock = DockStyle.Bottom, Enabled = false };
        _salvar.Click += async (_, _) => await Salvar();
        var fechar = new ValvotraButton("Fechar", PesoDoBotao.Fantasma) { Dock = DockStyle.Bottom };
        fechar.Click += (_, _) => Close();

        Controls.Add(_lista);
        Controls.Add(_tentarDeNovo);
        Controls.Add(_carregando);
        Controls.Add(_aviso);
        Controls.Add(_salvar);
        Controls.Add(fechar);
        Controls.Add(_subtitulo);
        Controls.Add(titulo);

        Shown += async (_, _) => await Carregar();
    }

    /// <summary>Lê os aparelhos da conta: a janela mostra que está
    /// consultando e, se não der, oferece tentar de novo.</summary>
    private async Task Carregar()
    {
        // A second load is ignored while a load or a save is still running.
        if (_ocupado) return;
        _ocupado = true;
        _salvar.Enabled = false;
        _tentarDeNovo.Visible = false;
        _carregando.Visible = true;
        _subtitulo.Text = "Consultando os aparelhos da conta…";
        try
        {
            var aparelhos = await _conta.AparelhosNoPlanoAsync();
            // The window may close during the await; the finally block still runs and clears
            // _ocupado.
            if (IsDisposed || Disposing) return;
            // Null means the query failed: the existing rows, if any, stay, and Salvar is
            // re-evaluated in the finally block.
            if (aparelhos is null)
            {
                _subtitulo.Text = "Não foi possível carregar os aparelhos agora. Tente de novo.";
                _tentarDeNovo.Visible = true;
                return;
            }
            Desenhar(aparelhos);
        }
        finally
        {
            _ocupado = false;
            // AtualizarSalvar runs after _ocupado is cleared, so Salvar can become enabled once
            // loading ends.
            if (!IsDisposed)
            {
                _carregando.Visible = false;
                AtualizarSalvar();
            }
        }
    }

    /// <summary>Monta uma linha por aparelho, na ordem de
    /// EscolhaDeAparelhos.Ordenar, com o layout do painel suspenso enquanto
    /// as linhas são trocadas.</summary>
    private void Desenhar(IReadOnlyList<AparelhoNoPlano> aparelhos)
    {
        _limite = EscolhaDeAparelhos.Limite(aparelhos);
        _subtitulo.Text = EscolhaDeAparelhos.Subtitulo(_limite);
        _aviso.Text = string.Empty;

        var deste = _conta.ValvotraId;
        _lista.SuspendLayout();
        // Depois de Dispose o controle sai sozinho da coleção Controls — sem
        // o ToList, a enumeração falha no meio.
        foreach (var antigo in _lista.Controls.Cast<Control>().ToList())
            antigo.Dispose();
        _lista.Controls.Clear();
        _linhas.Clear();

        var marcados = EscolhaDeAparelhos.SelecaoInicial(aparelhos);
        // Rows fit the panel without a horizontal scroll bar. With a 480-pixel panel and a
        // 17-pixel scroll bar, the width is 480 − 17 − 8 = 455; a narrower panel never goes below
        // 200.
        var largura = Math.Max(200, _lista.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 8);
        // Guards AoMarcar while rows are created, so the initial marks are not checked against the
        // limit one by one.
        _ajustando = true;
        foreach (var a in EscolhaDeAparelhos.Ordenar(aparelhos, deste))
        {
            var detalhe = LorsaNex.Conta.TextoDaUltimaAtividade.Detalhe(a.VistoEm, DateTimeOffset.Now);
            // Each row has two lines: the list name, then the platform, plus the last-activity
            // detail when Detalhe returns one.
            var linha = $"{EscolhaDeAparelhos.NomeNaLista(a, deste)}\n{EscolhaDeAparelhos.Plataforma(a.Plataforma)}"
                + (detalhe is null ? string.Empty : " · " + detalhe);
            var marca = new CheckBox
            {
                Text = linha,
                Checked = marcados.Contains(a.ValvotraId),
                AutoSize = false,
                Width = largura,
                Height = 46,
                ForeColor = ValvotraTheme.Texto,
                Margin = new Padding(0, 2, 0, 4),
                CheckAlign = ContentAlignment.MiddleLeft,
                TextAlign = ContentAlignment.MiddleLeft,
            };
            marca.CheckedChanged += (_, _) => AoMarcar(marca);
            _linhas.Add((marca, a));
            _lista.Controls.Add(marca);
        }
        _ajustando = false;
        _lista.ResumeLayout();
    }

    private int Marcados => _linhas.Count(l => l.Marca.Checked);

    private void AoMarcar(CheckBox marca)
    {
        if (_ajustando) return;
        // Example: with a limit of 2 and two devices checked, checking a third makes Marcados 3,
        // which is more than 2. The mark is undone and the limit text appears.
        if (marca.Checked && Marcados > _limite)
        {
            _ajustando = true;
            // The flag stops this revert from re-entering AoMarcar through its own CheckedChanged.
            marca.Checked = false;
            _ajustando = false;
            _aviso.Text = EscolhaDeAparelhos.TextoDoLimite(_limite);
        }
        else
        {
            _aviso.Text = string.Empty;
        }
        AtualizarSalvar();
    }

    private void AtualizarSalvar()
        => _salvar.Enabled = !_ocupado && EscolhaDeAparelhos.PodeSalvar(Marcados, _limite);

    private async Task Salvar()
    {
        // The same conditions as AtualizarSalvar are checked again at click time.
        if (_ocupado || !EscolhaDeAparelhos.PodeSalvar(Marcados, _limite)) return;
        _ocupado = true;
        _salvar.Enabled = false;
        _aviso.Text = string.Empty;
        bool deu;
        try
        {
            deu = await _conta.EscolherAparelhosAsync(
                [.. _linhas.Where(l => l.Marca.Checked).Select(l => l.Aparelho.ValvotraId)]);
        }
        finally
        {
            // The flag is cleared before the Carregar call below; otherwise that call's busy guard
            // would skip the reload.
            _ocupado = false;
        }
        if (IsDisposed || Disposing) return;
        if (!deu)
        {
            _aviso.Text = "Não foi possível salvar a escolha agora. Tente de novo.";
            // On failure the rows stay as they are, so the user can retry the same selection.
            AtualizarSalvar();
            return;
        }
        // Gravado: avisa quem abriu a janela e recarrega a lista.
        _gatilho("escolha-gravada");
        await Carregar();
    }
}
