/*
 * Handles the folder filter over search results, builds the left strip with its action buttons and
 * context menus, and opens the secondary windows: received files, remote printing, plan, explore
 * and the folder picker. Toggling or clearing a folder in `_selecaoDasPastas` reruns the stored
 * last search instead of filtering what is on screen, and a filter result reaching
 * `AtualizarFiltroDePastasNaTela` updates the button, the info line and any open picker. The
 * received-files notice is shown by `AvisarRecebimentos` and hidden by its timer or by opening the
 * list. `AjustarLarguraDaLateral` does nothing until `BuildLayout` has stored `_corpo`.
 */
using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;
using LorsaNex.Conta;
using LorsaNex.Ipc;
using Valvotra.App.Controls;
using LorsaNex.Index;
using Valvotra.Core;
using Valvotra.Core.Apresentacao;
using Valvotra.Core.AssistenteDePastas;


namespace Valvotra.App;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Both the button and the line stay hidden while `_ultimaConsulta` is empty, even when the
    /// filter is active. When the result is partial, the line also gets a note that the filter only
    /// covers loaded results; otherwise the note is null.
    /// </summary>
    private void AtualizarFiltroDePastasNaTela(Valvotra.Core.Apresentacao.ResultadoDoFiltroDePastas filtro)
    {
        var buscou = _ultimaConsulta.Length > 0;
        _botaoDoFiltroDePastas.Ativo = filtro.Ativo;
        // O botao so aparece depois de uma busca feita, para a tela inicial continuar limpa.
        _botaoDoFiltroDePastas.Visible = buscou && filtro.MostraBotao;
        _linhaDoFiltroDePastas.Mostrar(filtro.TextoDaLinha, filtro.Parcial
            ? "O filtro considera os resultados carregados. Pode haver outros arquivos."
            : null);
        _linhaDoFiltroDePastas.Visible = buscou && filtro.Ativo;

        // The picker is refreshed only while it exists and is not disposed, so a modal picker left
        // open reflects each new result.
        if (_escolhaDasPastas is { IsDisposed: false } aberto) aberto.Atualizar(filtro);
    }

    private void AbrirEscolhaDasPastas()
    {
        // Only one picker at a time, and nothing opens before a filter result has been stored in
        // `_ultimoFiltroDePastas`.
        if (_escolhaDasPastas is not null || _ultimoFiltroDePastas is not { } filtro) return;
        using var formulario = new FormFiltroDePastas(filtro, AlternarPastaDoFiltro, LimparFiltroDePastas);
        // The field is set before `ShowDialog` so `AtualizarFiltroDePastasNaTela` can reach the
        // dialog while it is modal. The `finally` block clears the field even if showing throws,
        // so a later call can open a new picker.
        _escolhaDasPastas = formulario;
        // O resultado do dialogo nao importa: toda escolha ja remonta na hora (AlternarPastaDoFiltro).
        try { formulario.ShowDialog(this); }
        finally { _escolhaDasPastas = null; }
    }

    private void AlternarPastaDoFiltro(PastaDoFiltro pasta)
    {
        // Called back from the picker for each click, so the results rebuild with every toggle
        // rather than when the dialog closes.
        _selecaoDasPastas.Alternar(pasta);
        RemontarPeloFiltroDePastas();
    }

    private void LimparFiltroDePastas()
    {
        // Clearing an inactive selection is a no-op, which avoids a rebuild that would change
        // nothing.
        if (!_selecaoDasPastas.Ativa) return;
        _selecaoDasPastas.Limpar();
        RemontarPeloFiltroDePastas();
    }

    // Refaz pela busca guardada em vez de considerar o que esta na tela.
    private void RemontarPeloFiltroDePastas()
    {
        // The flag is cleared before the rebuild, because a different folder selection yields a
        // different list.
        _manterRolagem = false;
        RemontarUltimaBusca();
    }

    // Escopo da busca: este computador, quando a busca e feita aqui, mais os aparelhos remotos que vao
    // responder. Feito uma vez por busca, nao a cada resultado.
    private void SelecaoDasPastasNaNovaBusca(string consulta, bool buscaAqui, IEnumerable<AparelhoRegistrado> remotos)
        => _selecaoDasPastas.NovaBusca(consulta, SelecaoDoFiltroDePastas.Escopo(
            buscaAqui, remotos.Select(a => a.ValvotraId.ToString())));

    // Os botoes herdam do texto a sua altura: cada um ocupa o que o proprio rotulo pede, com um
    // respiro de 6 px em cima e embaixo, e nunca menos de 34 px.
    private static int AlturaCompacta(ValvotraButton botao)
        => Math.Max(34, TextRenderer.MeasureText("Ág", botao.Font).Height + 12);

    /// <summary>
    /// Picks a strip width from the window width and applies it only when the band changes. For
    /// example, a client width of 950 gives 228, 1200 gives `LarguraFaixa`, and 850 gives 216.
    /// </summary>
    private void AjustarLarguraDaLateral()
    {
        // The null guard covers any call made before `BuildLayout` has created the body table.
        if (_corpo is null) return;

        // A lateral estreita em janelas menores: 216 px abaixo de 900, 228 ate 1000 e a largura
        // cheia dai em diante.
        var w = ClientSize.Width switch
        {
            >= 1000 => LarguraFaixa,
            >= 900 => 228,
            _ => 216
        };
        // Resizes that stay within the same band return here, so the column style and the add
        // button are not reset on every pixel of drag.
        if (w == _larguraAplicada) return;
        _larguraAplicada = w;

        _larguraDaLateral = w;
        // Replacing the style of column 0 is what actually resizes the strip; column 1 keeps its
        // 100 percent share of the rest.
        _corpo.ColumnStyles[0] = new ColumnStyle(SizeType.Absolute, w);
        AplicarLarguraNosControlesDaColuna(w);
    }

    // O botao de adicionar acompanha a coluna: no maximo a sua largura cheia, nunca menos de 90 px.
    private void AplicarLarguraNosControlesDaColuna(int larguraDaColuna)
    {
        // For a 216 px column, this gives max(90, 96) = 96, capped at `LarguraDoAdicionar`. For a
        // 1000 px column, it gives `LarguraDoAdicionar` as long as that is under 880.
        _add.Width = Math.Min(LarguraDoAdicionar, Math.Max(90, larguraDaColuna - 120));
    }

    /// <summary>
    /// Joins folder and path as "folder · path". A path containing "://" or an empty path shows
    /// only the folder, and both null gives "". For example, ("Fotos", "C:\a") gives "Fotos ·
    /// C:\a", and (null, "C:\a") gives "C:\a".
    /// </summary>
    internal static string LocalizacaoLegivel(string? pasta, string? caminho)
    {
        if (string.IsNullOrEmpty(caminho) || caminho.Contains("://", StringComparison.Ordinal)) return pasta ?? "";
        return string.IsNullOrEmpty(pasta) ? caminho : pasta + " · " + caminho;
    }

    private void AtualizarBadgeDosRecebidos(int? naoVistos)
    {
        // A null count shows as 0 on the badge.
        _botaoRecebidos.Selo = naoVistos ?? 0;
    }

    private void AbrirImpressaoRemota()
    {
        // The window is modal and is disposed when it closes, since `using` ends after
        // `ShowDialog` returns.
        using var formulario = new FormImpressaoRemota(_service);
        formulario.ShowDialog(this);
    }

    private void AbrirPlanoEAssinatura()
    {
        // Without an account there is nothing to show, so the window is not opened.
        if (_conta is null) return;
        using var formulario = new FormPlanoEAssinatura(_conta, UsoRemotoDoAgente);
        formulario.ShowDialog(this);
    }

    private void AbrirExplorar(bool contextual = false, Guid? aparelhoInicial = null)
    {
        // A live explorer window is reused. Only a contextual call moves it to `aparelhoInicial`;
        // a plain call just brings it to the front.
        if (_explorar is { IsDisposed: false } aberto)
        {
            if (contextual) aberto.MostrarAparelho(aparelhoInicial);
            aberto.Activate();
            return;
        }

        // The context receives lambdas rather than values, so the explorer reads the current
        // remote search, devices, plan usage and notice each time it asks. The device list drops
        // the entry whose `ValvotraId` equals the account's own; when `_conta` is null, no device
        // is dropped.
        _explorar = new FormExplorar(new ContextoDoExplorar(
            _service,
            () => _buscaRemota,
            () => [.. _aparelhos.Items.OfType<AparelhoRegistrado>()
                .Where(a => a.ValvotraId != _conta?.ValvotraId)
                .Select(a => (a.ValvotraId, a.NomeExibido))],
            () => _explorarAnunciado,
            AbrirCaminhoLocal,
            () => _usoRemoto,
            ParForaDoPlano,
            ExecutarAcaoDoUsoRemoto,
            () =>
            {
                // Returns the current folder notice together with whether `_dispensaDasPastas`
                // still allows it to show.
                var aviso = AvisoDasPastasAgora();
                return (aviso, _dispensaDasPastas.Mostra(aviso));
            },
            ExecutarAcaoDasPastas,
            FecharAvisoDasPastas), aparelhoInicial);
        // Clearing the field on close lets the next call build a new window. `Show(this)` keeps it
        // modeless and owned by this form.
        _explorar.FormClosed += (_, _) => _explorar = null;
        _explorar.Show(this);
    }

    private void AbrirArquivosRecebidos()
    {
        // Opening the list counts as seeing the notice, so the notice and its timer stop first.
        EsconderAvisoRecebido();
        using var formulario = new FormArquivosRecebidos(_service);
        formulario.ShowDialog(this);
    }

    private Panel ConstruirAvisoRecebido()
    {
        _avisoRecebido.Dock = DockStyle.Top;
        _avisoRecebido.Height = 34;
        // The panel starts hidden; only `AvisarRecebimentos` makes it visible.
        _avisoRecebido.Visible = false;
        _avisoRecebido.TabStop = false;
        _avisoRecebido.BackColor = ValvotraTheme.SuperficieAlta;
        _avisoRecebido.Padding = new Padding(12, 0, 8, 0);
        _avisoRecebido.Margin = new Padding(0, 0, 0, 8);

        _avisoRecebidoTexto.Dock = DockStyle.Fill;
        _avisoRecebidoTexto.TextAlign = ContentAlignment.MiddleLeft;
        _avisoRecebidoTexto.ForeColor = ValvotraTheme.Texto;
        _avisoRecebidoTexto.AutoEllipsis = true;
        _avisoRecebidoTexto.TabStop = false;

        var ver = new LinkLabel
        {
            Text = "Ver",
            Dock = DockStyle.Right,
            Width = AlturaAvisoDoAparelho,
            TabStop = false,
            TextAlign = ContentAlignment.MiddleCenter,
            LinkColor = ValvotraTheme.Ciano,
            ActiveLinkColor = Color.White,
            LinkBehavior = LinkBehavior.HoverUnderline
        };
        ver.LinkClicked += (_, _) => AbrirArquivosRecebidos();

        // The fill label is added before the right-docked link, so the link claims its edge first
        // and the text takes what remains.
        _avisoRecebido.Controls.Add(_avisoRecebidoTexto);
        _avisoRecebido.Controls.Add(ver);

        // The timer only hides the notice; its interval is set elsewhere.
        _avisoRecebidoRelogio.Tick += (_, _) => EsconderAvisoRecebido();
        return _avisoRecebido;
    }

    private void AvisarRecebimentos(int? concluidos, string? ultimoRemetente)
    {
        // A null text means there is nothing new to announce, and the notice stays as it is.
        var texto = _avisoDeRecebimentos.Observar(concluidos, ultimoRemetente, DateTime.UtcNow);
        if (texto is null) return;

        _avisoRecebidoTexto.Text = texto;
        _avisoRecebido.Visible = true;
        // Cada novo aviso recomeca a contagem para esconder.
        _avisoRecebidoRelogio.Stop();
        _avisoRecebidoRelogio.Start();
    }

    private void EsconderAvisoRecebido()
    {
        _avisoRecebidoRelogio.Stop();
        _avisoRecebido.Visible = false;
    }

    private void BuildLayout()
    {
        BackColor = ValvotraTheme.Navy;
        ForeColor = ValvotraTheme.Texto;
        Font = ValvotraTheme.Fonte(9.5f);

        // Column 0 is a fixed-width strip that `AjustarLarguraDaLateral` later narrows; column 1
        // takes all the remaining width.
        var corpo = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = ValvotraTheme.Navy };
        corpo.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, LarguraFaixa));
        corpo.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        corpo.Controls.Add(ConstruirFaixa(), 0, 0);
        corpo.Controls.Add(ConstruirPainel(), 1, 0);

        ConstruirRodape();
        _corpo = corpo;
        Controls.Add(corpo);
        Controls.Add(_rodape);

        // The call after subscribing applies the right band for the window's current size, which
        // `SizeChanged` alone would not do until the first resize.
        SizeChanged += (_, _) => AjustarLarguraDaLateral();
        AjustarLarguraDaLateral();
    }

    private Control ConstruirFaixa()
    {
        var lado = new Panel { Dock = DockStyle.Fill, BackColor = ValvotraTheme.Navy, Padding = new Padding(14, 0, 14, 14), AutoScroll = false };

        _folders.Dock = DockStyle.Fill;
        _folders.ItemHeight = AlturaCartaoPasta;
        _folders.DesenharItem = DesenharCartaoDePasta;
        // Folder items get a height from their state, with an empty-folder variant. Any other item
        // uses `AlturaCartaoPasta`.
        _folders.AlturaDoItem = item => item is IndexedFolder pasta
            ? AlturaDoCartaoDePasta(EstadoDe(pasta), vazia: MostraPastaVazia(pasta, EstadoDe(pasta)))
            : AlturaCartaoPasta;
        _folders.MouseUp += AoClicarEmEscolherDeNovo;

        _folders.EstadoVazioTitulo = "Nenhuma pasta ainda";
        _folders.EstadoVazioDescricao = "Escolha uma pasta e o Valvotra começa a acompanhá-la sozinho.";
        _folders.EstadoVazioGlifo = ResultGlyph.DesenharPastaComMais;
        _folders.SelectedIndexChanged += (_, _) => AtualizarAlvoDasAcoesDePasta();
        _folders.ContextMenuStrip = ConstruirMenuDePasta();

        // Um clique direito em uma linha trata aquela mesma linha, nao a antiga selecionada.
        _folders.MouseDown += (_, e) =>
        {
            // Only right clicks move the selection here; left clicks keep the normal list
            // behavior.
            if (e.Button != MouseButtons.Right) return;

            var index = _folders.IndexFromPoint(e.Location);
            // `IndexFromPoint` returns a negative value over empty space, and then the old
            // selection stays.
            if (index >= 0) _folders.SelectedIndex = index;
        };

        // Fileira de acoes no pe da faixa: o alvo e os botoes, um por linha, cada um na altura do seu texto.
        var acoes = new TableLayoutPanel { Dock = DockStyle.Bottom, ColumnCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = ValvotraTheme.Navy, Padding = new Padding(0, 8, 0, 0), Margin = Padding.Empty };
        // A single full-width column stacks the target label and each button on its own row.
        acoes.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        // Rotulo acima dos botoes: mostra a pasta alvo das acoes, que seguem a selecao da lista de
        // pastas; o texto muda em SelectedIndexChanged.
        _alvoDaPasta.AutoSize = false;
        _alvoDaPasta.Height = 18;
        _alvoDaPasta.Dock = DockStyle.Fill;
        _alvoDaPasta.Font = ValvotraTheme.Fonte(7.5f);
        _alvoDaPasta.ForeColor = ValvotraTheme.TextoSecundario;
        _alvoDaPasta.BackColor = ValvotraTheme.Navy;
        _alvoDaPasta.Margin = new Padding(0, 0, 0, 4);
        _alvoDaPasta.TextAlign = ContentAlignment.MiddleLeft;
        acoes.Controls.Add(_alvoDaPasta);

        _botaoRecebidos.Click += (_, _) => AbrirArquivosRecebidos();

        var explorar = new ValvotraButton("Explorar", PesoDoBotao.Superficie);
        explorar.Click += (_, _) => AbrirExplorar();
        _botaoExplorar = explorar;

        var autorizacao = new ValvotraButton("Aparelhos e autorização", PesoDoBotao.Superficie);
        autorizacao.Click += (_, _) => AbrirTelaDeAutorizacao();
        _botaoAutorizacao = autorizacao;

        var configuracoes = new ValvotraButton("Inteligência Visual", PesoDoBotao.Superficie);
        configuracoes.Click += (_, _) => AbrirConfiguracoes(true);

        var impressao = new ValvotraButton("Impressão remota", PesoDoBotao.Superficie);
        impressao.Click += (_, _) => AbrirImpressaoRemota();

        var plano = new ValvotraButton("Plano e assinatura", PesoDoBotao.Superficie);
        plano.Click += (_, _) => AbrirPlanoEAssinatura();

        // A ordem abaixo e a ordem visual, de cima para baixo.
        foreach (var botao in new[]
                 {
                     _index, _remove, _botaoRecebidos, explorar, autorizacao,
                     configuracoes, impressao, plano
                 })
        {
            // `AutoSize` is turned off so the height from `AlturaCompacta` holds instead of the
            // button sizing itself.
            botao.AutoSize = false;
            botao.Dock = DockStyle.Fill;
            botao.Height = AlturaCompacta(botao);

            // O recuo de cima separa os botoes da pasta dos demais, a partir de Recebidos.
            botao.Margin = new Padding(0, botao == _botaoRecebidos ? 10 : 0, 0, 4);
            acoes.Controls.Add(botao);
        }

        // Uma fileira por controle, cada uma na altura do que leva.
        acoes.RowCount = acoes.Controls.Count;
        // The row count includes the target label, so with eight buttons there are nine auto-size
        // rows.
        for (var i = 0; i < acoes.RowCount; i++) acoes.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        var tituloDasPastas = ConstruirCabecalhoDeLocais();
        var marcaDaConta = ConstruirCabecalhoDaMarca();

        // `_folders` is added first so the docked edges are laid out before it fills the middle.
        // `marcaDaConta`, added last, docks first and sits above the folder title.
        lado.Controls.Add(_folders);
        lado.Controls.Add(acoes);
        lado.Controls.Add(tituloDasPastas);
        lado.Controls.Add(marcaDaConta);

        // These references are kept so other members can reach the strip's parts after
        // construction.
        _colunaFaixa = lado;
        _colunaAcoes = acoes;
        _colunaRotulo = tituloDasPastas;
        _colunaMarca = marcaDaConta;
        return lado;
    }

    private Control ConstruirCabecalhoDeLocais()
    {
        // The header is the add button's height plus 6 px.
        const int GutterLateral = 6;

        _add.Height = AlturaCompacta(_add);

        var painel = new Panel
        {
            Dock = DockStyle.Top,
            Height = _add.Height + GutterLateral,
            BackColor = ValvotraTheme.Navy
        };

        var rotulo = Rotulo("Pastas deste computador");
        rotulo.Dock = DockStyle.Fill;
        rotulo.TextAlign = ContentAlignment.MiddleLeft;

        // The add button starts at its full width; `AplicarLarguraNosControlesDaColuna` narrows it
        // with the strip.
        _add.Dock = DockStyle.Right;
        _add.Width = LarguraDoAdicionar;
        _add.Margin = Padding.Empty;

        painel.Controls.Add(rotulo);
        painel.Controls.Add(_add);

        return painel;
    }

    private ContextMenuStrip ConstruirMenuDePasta()
    {
        var menu = new ContextMenuStrip
        {
            BackColor = ValvotraTheme.Superficie,
            ForeColor = ValvotraTheme.Texto,
            Font = ValvotraTheme.Fonte(9.5f),
            ShowImageMargin = false
        };

        var atualizar = new ToolStripMenuItem("Atualizar");
        atualizar.Click += OnIndexClick;
        menu.Items.Add(atualizar);

        var escolherDeNovo = new ToolStripMenuItem("Escolher de novo");
        escolherDeNovo.Click += (_, _) =>
        {
            if (SelectedFolder() is { } pasta) EscolherDeNovo(pasta);
        };
        menu.Items.Add(escolherDeNovo);

        // Sem pasta selecionada o menu nao abre; "Escolher de novo" so aparece quando a sonda o oferece.
        menu.Opening += (_, e) =>
        {
            // `SelectedFolder` is read after the right-click handler has moved the selection, so
            // the menu acts on the clicked row.
            e.Cancel = SelectedFolder() is null;
            escolherDeNovo.Visible = SelectedFolder() is { } pasta
                && SondaDaPasta.OfereceEscolherDeNovo(EstadoDe(pasta));
        };
        return menu;
    }

    private ContextMenuStrip ConstruirMenuDeAparelho()
    {
        var menu = new ContextMenuStrip
        {
            BackColor = ValvotraTheme.Superficie,
            ForeColor = ValvotraTheme.Texto,
            Font = ValvotraTheme.Fonte(9.5f),
            ShowImageMargin = false
        };

        var renomear = new ToolStripMenuItem("Renomear…");
        renomear.Click += OnRenomearAparelhoClick;
        menu.Items.Add(renomear);
        menu.Items.Add(new ToolStripSeparator());

        var remover = new ToolStripMenuItem("Remover da conta");
        remover.Click += OnRemoverAparelhoClick;
        menu.Items.Add(remover);

        // Este proprio aparelho nao pode ser removido da conta por aqui.
        menu.Opening += (_, e) =>
        {
            // Without a device stored in `_aparelhoDoMenu`, the menu is cancelled rather than
            // shown with no target.
            if (_aparelhoDoMenu is not { } aparelho)
            {
                e.Cancel = true;
                return;
            }

            // Removal stays enabled for other devices, and for all devices when `_conta` is null.
            remover.Enabled = aparelho.ValvotraId != _conta?.ValvotraId;
        };
        return menu;
    }
}
