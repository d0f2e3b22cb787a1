using System.Collections.Concurrent;
using LorsaNex;
using LorsaNex.Explorar;
using LorsaNex.Ipc;
using LorsaNex.Par;
using Valvotra.App.Controls;
using Valvotra.Core;
using Valvotra.Core.Apresentacao;
using Valvotra.Core.AssistenteDePastas;
using Valvotra.Core.Visual;

namespace Valvotra.App;

/// <summary>
/// O Explorar: navegar e buscar pelos arquivos indexados do aparelho em que você está e dos outros aparelhos da
/// mesma conta. O indexador deste aparelho responde; os outros respondem através do servidor.
/// Abrir um item que é deste aparelho abre aqui; abrir um item de outro aparelho obtém o arquivo antes (o Agent do
/// outro envia) e depois mostra onde ficou. Um arquivo que não está mais no lugar é reconhecido e dito como está.
/// Funciona sem a Conta: sem conta, mostra os arquivos deste aparelho e diz, com clareza, que os outros
/// aparelhos precisam da Conta. O formulário não espera o servidor nem o outro aparelho: pergunta em segundo plano e
/// mostra o que chega, e nunca se congela.
/// </summary>
internal sealed partial class FormExplorar : Form
{
    /// <summary>
    /// Thumbnail side in pixels. The image list, placeholder, cache key and requests all use this
    /// size.
    /// </summary>
    private const int LadoDaFoto = 96;
    /// <summary>
    /// At most four thumbnail fetches at once; _vagas is created with this many slots.
    /// </summary>
    private const int MiniaturasSimultaneas = 4;

    private RestricaoDoPlano? _restricao;
    private readonly ContextoDoExplorar _ctx;

    /// <summary>
    /// Pages shown since the last reset. The silent reread runs only while this is 1.
    /// </summary>
    private int _paginas;
    private bool _relendo;
    /// <summary>
    /// Loads in flight. It is a counter because a reload can start while an earlier load is still
    /// waiting.
    /// </summary>
    private int _carregamentos;
    /// <summary>
    /// Recomputed after every load. When true, scrolling to the end does not keep retrying an
    /// append that brought nothing.
    /// </summary>
    private bool _falhouAoAcrescentar;

    // O aparelho mostrado: nulo é este computador. Começa no alvo que veio de um registro ou do cartão do aparelho.
    private Guid? _alvo;
    /// <summary>
    /// Bumped by every load. A reply whose generation no longer matches is discarded.
    /// </summary>
    private int _geracao;
    private readonly ComboBox _aparelho = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _ordem = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _tipo = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly Label _rotuloDoTipo = new() { Text = "Tipo:", AutoSize = true, Margin = new Padding(14, 7, 6, 0) };
    private readonly FlowLayoutPanel _secoes = new();
    private readonly Label _caminho = new();
    private readonly ValvotraButton _voltar = new("Voltar", PesoDoBotao.Fantasma);
    private readonly ListView _lista = new();
    private readonly Label _situacao = new();
    private readonly ValvotraButton _carregarMais = new("Carregar mais", PesoDoBotao.Superficie);
    // O caminho para o plano: aparece só quando há restrição do plano e quando dá para abrir a página certa do painel.
    private readonly ValvotraButton _acaoDoPlano = new("Ver planos", PesoDoBotao.Superficie);
    private readonly FaixaDasPastas _faixaDasPastas = new() { Dock = DockStyle.Top };

    private readonly ValvotraButton _abrir = new("Abrir", PesoDoBotao.Primario);
    private readonly ValvotraButton _obter = new("Obter", PesoDoBotao.Superficie);
    private readonly ValvotraButton _enviar = new("Enviar para aparelhos", PesoDoBotao.Superficie);
    private readonly ValvotraButton _imprimir = new("Imprimir…", PesoDoBotao.Superficie);
    private readonly ContextMenuStrip _menuDoItem = new();
    private readonly ToolStripMenuItem _menuAbrir = new("Abrir");
    private readonly ToolStripMenuItem _menuEnviar = new("Enviar para aparelhos…");
    private readonly ToolStripMenuItem _menuObter = new("Obter");
    private readonly ToolStripMenuItem _menuFavorito = new("Favoritar");
    private readonly ToolStripMenuItem _menuImprimir = new("Imprimir…");
    private readonly ValvotraButton _favorito = new("☆ Favorito", PesoDoBotao.Superficie);
    private readonly ValvotraButton _atualizar = new("Atualizar", PesoDoBotao.Fantasma);
    private readonly ImageList _fotos = new() { ImageSize = new Size(LadoDaFoto, LadoDaFoto), ColorDepth = ColorDepth.Depth32Bit };
    private readonly System.Windows.Forms.Timer _relogioDasMiniaturas = new() { Interval = 250 };
    private readonly System.Windows.Forms.Timer _relogioDoIndice = new() { Interval = 3000 };
    private readonly CacheDeMiniaturas<Image> _cache = new(img => img.Dispose(), 512);
    /// <summary>
    /// Entries are never removed, so a thumbnail is fetched at most once per window, and a failed
    /// fetch is not retried.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _pedidas = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _vagas = new(MiniaturasSimultaneas, MiniaturasSimultaneas);

    // A navegação: pilha de telas e a tela atual.
    private readonly Stack<Tela> _anteriores = new();
    private Tela _tela = new("recentes", null, null, null, null, "Recentes");
    private readonly List<ItemDoExplorar> _itens = new();
    /// <summary>
    /// Paging cursor from the last reply. It is sent only when appending.
    /// </summary>
    private string? _cursor;
    private bool _haMais;

    internal FormExplorar(ContextoDoExplorar contexto, Guid? aparelhoInicial = null)
    {
        _ctx = contexto;
        _alvo = aparelhoInicial;
        Text = "Explorar";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(900, 620);
        MinimumSize = new Size(640, 420);
        BackColor = ValvotraTheme.Navy;
        ForeColor = Color.White;
        Font = ValvotraTheme.Fonte();
        Padding = new Padding(16, 10, 16, 12);

        var titulo = new Label
        {
            Text = "Explorar",
            Font = ValvotraTheme.FonteTitulo(16, FontStyle.Bold),
            Dock = DockStyle.Top,
            Height = 38,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Color.White,
        };

        // Barra de cima: aparelho, ordem e tipo.
        var secoes = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 36, BackColor = ValvotraTheme.Navy, WrapContents = false };
        _aparelho.Width = 280;
        _aparelho.BackColor = ValvotraTheme.Campo;
        _aparelho.ForeColor = Color.White;
        _ordem.Width = 160;
        _ordem.BackColor = ValvotraTheme.Campo;
        _ordem.ForeColor = Color.White;
        foreach (var (_, rotulo) in Ordens)
        {
            _ordem.Items.Add(rotulo);
        }
        // The combo items follow Ordens, so OrdemEscolhida can index the array by SelectedIndex.
        _ordem.SelectedIndex = 0;
        secoes.Controls.Add(new Label { Text = "Aparelho:", AutoSize = true, Margin = new Padding(0, 7, 6, 0), ForeColor = ValvotraTheme.TextoSecundario });
        secoes.Controls.Add(_aparelho);
        secoes.Controls.Add(new Label { Text = "Ordem:", AutoSize = true, Margin = new Padding(14, 7, 6, 0), ForeColor = ValvotraTheme.TextoSecundario });
        secoes.Controls.Add(_ordem);
        _tipo.Width = 170;
        _tipo.BackColor = ValvotraTheme.Campo;
        _tipo.ForeColor = Color.White;
        _tipo.Items.Add("Todos os tipos");
        foreach (var familia in FamiliaExplorar.Todas)
        {
            _tipo.Items.Add(RotuloPlural(familia));
        }
        _tipo.SelectedIndex = 0;
        _rotuloDoTipo.ForeColor = ValvotraTheme.TextoSecundario;
        secoes.Controls.Add(_rotuloDoTipo);
        secoes.Controls.Add(_tipo);
        _atualizar.AutoSize = true;
        secoes.Controls.Add(_atualizar);

        _secoes.Dock = DockStyle.Top;
        _secoes.Height = 42;
        _secoes.BackColor = ValvotraTheme.Navy;
        _secoes.WrapContents = false;
        foreach (var (secao, rotulo) in Secoes)
        {
            var botao = new ValvotraButton(rotulo, PesoDoBotao.Superficie) { AutoSize = true, Margin = new Padding(0, 4, 8, 4), Tag = secao };
            // Each iteration gets its own secao and rotulo, so each button opens its own section.
            botao.Click += (_, _) => AbrirSecao(secao, rotulo);
            _secoes.Controls.Add(botao);
        }
        var barraDeCaminho = new Panel { Dock = DockStyle.Top, Height = 30, BackColor = ValvotraTheme.Navy };
        _voltar.AutoSize = true;
        _voltar.Dock = DockStyle.Left;
        _voltar.Click += (_, _) => Voltar();
        _caminho.Dock = DockStyle.Fill;
        _caminho.TextAlign = ContentAlignment.MiddleLeft;
        _caminho.ForeColor = ValvotraTheme.TextoSecundario;
        _caminho.AutoEllipsis = true;
        barraDeCaminho.Controls.Add(_caminho);
        barraDeCaminho.Controls.Add(_voltar);

        _lista.Dock = DockStyle.Fill;
        _lista.FullRowSelect = true;
        _lista.MultiSelect = true;
        _lista.HideSelection = false;
        _lista.BackColor = ValvotraTheme.Superficie;
        _lista.ForeColor = Color.White;
        _lista.BorderStyle = BorderStyle.None;
        _lista.LargeImageList = _fotos;
        _lista.Columns.Add("Nome", 320);
        _lista.Columns.Add("Tipo", 110);
        _lista.Columns.Add("Data", 140);
        _lista.Columns.Add("Tamanho", 90);
        _lista.Columns.Add("Local", 200);
        _lista.DoubleClick += (_, _) => AbrirSelecionado();
        _lista.SelectedIndexChanged += (_, _) => AtualizarBotoes();
        _lista.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                AbrirSelecionado();
            }
        };
        // A imagem de espera, para as linhas cuja miniatura ainda não chegou.
        _fotos.Images.Add("_", Espaco());

        var acoes = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, BackColor = ValvotraTheme.Navy, Padding = new Padding(0, 8, 0, 0) };
        foreach (var controle in new Control[] { _acaoDoPlano, _carregarMais, _abrir, _obter, _enviar, _imprimir, _favorito })
        {
            controle.AutoSize = true;
            acoes.Controls.Add(controle);
        }
        _situacao.Dock = DockStyle.Bottom;
        _situacao.Height = 24;
        _situacao.ForeColor = ValvotraTheme.TextoSecundario;
        _situacao.AutoEllipsis = true;
        _acaoDoPlano.Visible = false;
        _acaoDoPlano.Click += (_, _) =>
        {
            var esta = _restricao;
            if (esta is not null)
            {
                _ctx.AcaoDoPlano?.Invoke(esta.Acao);
            }
        };
        _carregarMais.Click += (_, _) => CarregarAsync(acrescentar: true);
        _abrir.Click += (_, _) => AbrirSelecionado();
        _obter.Click += (_, _) => ObterSelecionadosAsync();
        _enviar.Click += (_, _) => EnviarSelecionadosAsync();
        _imprimir.Click += (_, _) => ImprimirSelecionado();
        _menuDoItem.Items.AddRange([_menuAbrir, _menuFavorito, _menuEnviar, _menuObter, _menuImprimir]);
        _menuAbrir.Click += (_, _) => AbrirSelecionado();
        _menuEnviar.Click += (_, _) => EnviarSelecionadosAsync();
        _menuObter.Click += (_, _) => ObterSelecionadosAsync();
        _menuFavorito.Click += (_, _) => AlternarFavoritoAsync();
        _menuImprimir.Click += (_, _) => ImprimirSelecionado();
        _menuDoItem.Opening += (_, e) => e.Cancel = !PrepararMenuDoItem();
        _lista.ContextMenuStrip = _menuDoItem;
        _favorito.Click += (_, _) => AlternarFavoritoAsync();
        _atualizar.Click += (_, _) => CarregarAsync(acrescentar: false);
        _ordem.SelectedIndexChanged += (_, _) => CarregarAsync(acrescentar: false);
        // A type change reloads only on screens that accept the filter. Elsewhere the choice is
        // kept for later.
        _tipo.SelectedIndexChanged += (_, _) => { if (TelaAceitaFiltro()) CarregarAsync(acrescentar: false); };
        _aparelho.SelectedIndexChanged += (_, _) => TrocarAparelho();
        _faixaDasPastas.PediuAcao += aviso => _ctx.AcaoDasPastas?.Invoke(aviso);
        _faixaDasPastas.PediuFechar += aviso => _ctx.FecharAvisoDasPastas?.Invoke(aviso);

        Controls.Add(_lista);
        Controls.Add(barraDeCaminho);
        Controls.Add(_secoes);
        Controls.Add(_faixaDasPastas);
        Controls.Add(secoes);
        Controls.Add(titulo);
        Controls.Add(_situacao);
        // _lista is added first, so it sits on top of the z-order. Its Fill then takes only the
        // space left by the Top and Bottom bars added after it.
        Controls.Add(acoes);

        _relogioDasMiniaturas.Tick += (_, _) => { PedirMiniaturasVisiveis(); CarregarMaisSeNoFim(); };
        _relogioDoIndice.Tick += (_, _) => RelerSeMudouAsync();
        // Filling the devices, starting the timers and the first load all wait for Shown. Before
        // that, MostrarAparelho only records the target.
        Shown += (_, _) =>
        {
            PreencherAparelhos();
            AtualizarAvisoDasPastas();
            _relogioDasMiniaturas.Start();
            _relogioDoIndice.Start();
            CarregarAsync(acrescentar: false);
        };
        // Timers are disposed before the cache and image list so that no later tick reaches them.
        FormClosed += (_, _) =>
        {
            _relogioDasMiniaturas.Dispose();
            _relogioDoIndice.Dispose();
            _menuDoItem.Dispose();
            _cache.Dispose();
            _fotos.Dispose();
            _vagas.Dispose();
        };
    }

    /// <summary>
    /// Preenche as opções do aparelho: "Este computador" primeiro e depois os outros aparelhos da
    /// conta. O aparelho inicial (vindo de um registro ou do cartão do aparelho) é mantido se ainda estiver na
    /// lista; senão volta a "Este computador".
    /// </summary>
    private void PreencherAparelhos()
    {
        _aparelho.Items.Clear();
        _aparelho.Items.Add(new OpcaoDeAparelho(null, "Este computador"));
        // Sorted by name in the current culture, ignoring case, after the fixed first entry.
        foreach (var (id, nome) in _ctx.Aparelhos().OrderBy(a => a.Item2, StringComparer.CurrentCultureIgnoreCase))
        {
            _aparelho.Items.Add(new OpcaoDeAparelho(id, nome));
        }
        var indice = IndiceDoAparelho(_alvo);
        // A start device that is no longer listed falls back to this computer.
        if (indice == 0)
        {
            _alvo = null;
        }
        // Setting SelectedIndex raises SelectedIndexChanged. TrocarAparelho then sees _alvo
        // already matching and returns, so the load from Shown is the only one.
        _aparelho.SelectedIndex = indice;
    }

    private int IndiceDoAparelho(Guid? id)
    {
        if (id is null)
        {
            return 0;
        }
        // Starts at 1 because 0 is the null option, "Este computador".
        for (var i = 1; i < _aparelho.Items.Count; i++)
        {
            if (_aparelho.Items[i] is OpcaoDeAparelho opcao && opcao.Id == id)
            {
                return i;
            }
        }
        return 0;
    }

    /// <summary>
    /// Marca o aparelho indicado e recarrega. Usado quando um registro ou o cartão de um aparelho é aberto: a janela
    /// que já estava aberta vira para o aparelho desejado. Se as opções ainda não foram preenchidas (a janela nem
    /// apareceu ainda), guarda-se como aparelho inicial e o preenchimento o adota.
    /// </summary>
    internal void MostrarAparelho(Guid? id)
    {
        if (_aparelho.Items.Count == 0)
        {
            _alvo = id;
            return;
        }
        // Goes through SelectedIndexChanged into TrocarAparelho. An id that is not in the list
        // selects this computer.
        _aparelho.SelectedIndex = IndiceDoAparelho(id);
    }

    /// <summary>
    /// Trocar o aparelho volta a Recentes e recarrega a partir do aparelho novo. A pilha é esvaziada, porque as
    /// telas apontam para raízes daquele aparelho e de nada valem no outro.
    /// </summary>
    private void TrocarAparelho()
    {
        // Re-selecting the same device does nothing. This keeps the programmatic selection in
        // PreencherAparelhos and MostrarAparelho from reloading twice.
        if (_aparelho.SelectedItem is not OpcaoDeAparelho opcao || opcao.Id == _alvo)
        {
            return;
        }
        _alvo = opcao.Id;
        AtualizarAvisoDasPastas();
        _anteriores.Clear();
        _tela = new Tela("recentes", null, null, null, null, "Recentes");
        CarregarAsync(acrescentar: false);
    }

    /// <summary>
    /// Avalia o aviso das pastas deste computador e o entrega à faixa; com outro aparelho escolhido, a faixa fica
    /// sem aviso. Chamado ao abrir e ao trocar de aparelho.
    /// </summary>
    internal void AtualizarAvisoDasPastas()
    {
        if (IsDisposed)
        {
            return;
        }
        if (_ctx.AvisoDasPastasAgora is null || _alvo.HasValue)
        {
            _faixaDasPastas.Mostrar(AvisoDasPastas.Nenhum, mostrar: false);
            return;
        }
        var (aviso, classificadorOcupado) = _ctx.AvisoDasPastasAgora();
        _faixaDasPastas.Mostrar(aviso, classificadorOcupado);
    }

    /// <summary>
    /// Diz se o aparelho escolhido anuncia o Explorar. Sem o indicador, conta como não anunciado; este computador
    /// sempre responde.
    /// </summary>
    private bool AlvoAnuncia()
    {
        if (_alvo is not Guid meu)
        {
            return true;
        }
        // A missing map, a missing entry and false all count as not announcing.
        return _ctx.ExplorarAnunciado()?.TryGetValue(meu.ToString(), out var anuncia) == true && anuncia;
    }

    private void AbrirSecao(string secao, string rotulo)
    {
        _anteriores.Clear();
        _tela = new Tela(secao, null, null, null, null, rotulo);
        CarregarAsync(acrescentar: false);
    }

    private void Entrar(Tela nova)
    {
        // The current screen is pushed before being replaced so that Voltar returns to it.
        _anteriores.Push(_tela);
        _tela = nova;
        CarregarAsync(acrescentar: false);
    }

    private void Voltar()
    {
        if (_anteriores.Count == 0)
        {
            return;
        }
        _tela = _anteriores.Pop();
        CarregarAsync(acrescentar: false);
    }

    private bool TelaAceitaFiltro() => LorsaNex.Explorar.ApresentacaoDoExplorar.AceitaFiltroDeTipo(_tela.Secao, _tela.Tipo, _tela.Raiz);

    /// <summary>
    /// O tipo que vai no pedido: o da tela de tipo, ou o do filtro quando a tela o aceita; "Todos os tipos" não
    /// filtra.
    /// </summary>
    private string? TipoDoPedido()
    {
        if (_tela.Tipo is not null)
        {
            return _tela.Tipo;
        }
        // Example: index 3 in the combo picks FamiliaExplorar.Todas[2]; index 0 sends no type.
        return TelaAceitaFiltro() && _tipo.SelectedIndex > 0 ? FamiliaExplorar.Todas[_tipo.SelectedIndex - 1] : null;
    }

    private void CarregarMaisSeNoFim()
    {
        if (!_haMais || _carregamentos > 0 || _falhouAoAcrescentar || !Visible || _lista.Items.Count == 0)
        {
            return;
        }
        // The next page loads once the last row's top lies inside the view, that is, scrolled to
        // the end or a list shorter than the view. This is driven by the 250 ms thumbnail timer.
        if (_lista.Items[^1].Bounds.Top < _lista.ClientSize.Height)
        {
            CarregarAsync(acrescentar: true);
        }
    }

    private string OrdemEscolhida() => _ordem.SelectedIndex < 0 ? "recentes" : Ordens[_ordem.SelectedIndex].Ordem;

    private async Task CarregarAsync(bool acrescentar)
    {
        var antes = _itens.Count;
        _carregamentos++;
        try
        {
            await CarregarNucleoAsync(acrescentar).ConfigureAwait(true);
        }
        finally
        {
            _carregamentos--;
            if (!IsDisposed)
            {
                // Um "Carregar mais" que não acrescentou nada não se repete sozinho ao chegar ao fim da lista.
                _falhouAoAcrescentar = acrescentar && _haMais && _itens.Count == antes;
                AtualizarBotoes();
            }
        }
    }

    /// <summary>
    /// Monta o pedido de uma tela, pergunta (no Agent deste aparelho ou no do aparelho escolhido) em segundo plano
    /// e mostra o resultado quando chega. A tela muda de geração a cada pedido: quem responde depois não escreve
    /// em cima de uma tela que já mudou. Com outro aparelho escolhido, a restrição do plano é conferida antes.
    /// </summary>
    private async Task CarregarNucleoAsync(bool acrescentar)
    {
        // Taken before the first await; every later reply is compared against it.
        var geracao = ++_geracao;
        _tipo.Visible = _rotuloDoTipo.Visible = TelaAceitaFiltro();
        _voltar.Visible = _anteriores.Count > 0;
        // The stack enumerates newest first, so Reverse gives the breadcrumb from the oldest
        // screen, for example "Pastas  ›  Fotos  ›  Viagem".
        _caminho.Text = string.Join("  ›  ", _anteriores.Reverse().Select(t => t.Titulo).Append(_tela.Titulo));
        _lista.View = _tela.Secao == "fotos" ? View.LargeIcon : View.Details;
        if (!acrescentar)
        {
            _cursor = null;
            _haMais = false;
            _paginas = 0;
            _itens.Clear();
            _lista.Items.Clear();
        }
        // The Tipos screen is built here without asking anyone. Its rows carry the family string
        // as Tag, which AbrirSelecionado recognises.
        if (_tela.Secao == "tipos")
        {
            foreach (var familia in FamiliaExplorar.Todas)
            {
                var raiz = new ListViewItem(RotuloPlural(familia)) { Tag = familia };
                raiz.SubItems.Add("Tipo");
                _lista.Items.Add(raiz);
            }
            _situacao.Text = "Escolha um tipo.";
            AtualizarBotoes();
            return;
        }
        // Page size is 50. The cursor goes only with appends, so a reload always starts at the
        // first page.
        var pedido = new PedidoDeExplorar(
            _tela.Secao, TipoDoPedido(), _tela.Raiz, _tela.Pasta, OrdemEscolhida(),
            Limite: 50, Cursor: acrescentar ? _cursor : null,
            ConsultaEm: DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        // The plan restriction applies only to other devices; this computer is never restricted.
        _restricao = _alvo is Guid outro
            ? PlanoNaTela.DoExplorar(_ctx.UsoRemoto?.Invoke(), _ctx.ParForaDoPlano?.Invoke(outro) ?? false)
            : null;
        _acaoDoPlano.Visible = _restricao is not null && _ctx.AcaoDoPlano is not null
            && PermissaoDoUsoRemoto.RotuloDaAcao(_restricao.Acao) is not null;
        // Under restriction nothing is requested. A reload leaves the list empty from the clearing
        // above.
        if (_restricao is not null)
        {
            _acaoDoPlano.Text = PermissaoDoUsoRemoto.RotuloDaAcao(_restricao.Acao) ?? "";
            _situacao.Text = _restricao.Texto;
            AtualizarBotoes();
            return;
        }
        _situacao.Text = _alvo is null ? "Carregando…" : "Perguntando ao aparelho…";
        // Disabled while waiting. The AtualizarBotoes call in CarregarAsync's finally sets it
        // again.
        _carregarMais.Enabled = false;
        var desfecho = await PedirAsync(pedido).ConfigureAwait(true);
        // A reply that arrives after another load has started is dropped without touching the list
        // or the status.
        if (IsDisposed || geracao != _geracao)
        {
            return;
        }
        var resposta = desfecho.Resposta;
        if (resposta is null)
        {
            _situacao.Text = desfecho.Erro ?? "Sem resposta.";
            AtualizarBotoes();
            return;
        }
        if (resposta.Status != "ok")
        {
            // O outro aparelho respondeu, mas não quis listar: o recado diz por quê.
            _situacao.Text = ExplorarEntreAparelhos.TextoDoStatus(resposta.Status);
            AtualizarBotoes();
            return;
        }
        // When the exchange reports that it restarted, an append replaces the list instead of
        // extending it.
        if (desfecho.Recomecou)
        {
            _itens.Clear();
            _lista.Items.Clear();
        }
        _lista.BeginUpdate();
        foreach (var item in resposta.Lista)
        {
            _itens.Add(item);
            _lista.Items.Add(Linha(item));
        }
        _lista.EndUpdate();
        _cursor = resposta.Cursor;
        // No cursor means no next page, whatever HaMais says.
        _haMais = resposta.HaMais && resposta.Cursor is not null;
        // A restart counts as one page; otherwise the count goes up, so after any append PodeReler
        // stops rereading.
        _paginas = desfecho.Recomecou ? 1 : _paginas + 1;
        _situacao.Text = _itens.Count == 0 ? TextoVazio() : FormatacaoPtBr.Inteiro(_itens.Count) + " item(ns)" + (_haMais ? " — há mais" : "");
        AtualizarBotoes();
    }

    /// <summary>
    /// Diz se vale reler agora em silêncio: este computador, fora da tela de tipos, só a primeira página à mostra,
    /// nada escolhido e a janela visível.
    /// </summary>
    private bool PodeReler() =>
        _alvo is null && _tela.Secao != "tipos" && _paginas == 1 && _lista.SelectedItems.Count == 0 && Visible;

    /// <summary>
    /// Runs every 3 s from a tick that does not await, so _relendo keeps rereads from overlapping.
    /// </summary>
    private async Task RelerSeMudouAsync()
    {
        if (_relendo || !PodeReler())
        {
            return;
        }
        _relendo = true;
        try
        {
            // The generation is read without being bumped. A user load started meanwhile
            // invalidates this reread, but the reread never invalidates a user load.
            var geracao = _geracao;
            var pedido = new PedidoDeExplorar(
                _tela.Secao, TipoDoPedido(), _tela.Raiz, _tela.Pasta, OrdemEscolhida(), Limite: 50,
                ConsultaEm: DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            var desfecho = await PedirAsync(pedido).ConfigureAwait(true);
            // Re-checked after the await: selecting a row or loading another page during the
            // request cancels the swap.
            if (IsDisposed || geracao != _geracao || !PodeReler())
            {
                return;
            }
            var resposta = desfecho.Resposta;
            // ItemDoExplorar is a record (AlternarFavoritoAsync uses with on it), so the
            // comparison is by value. The list is rebuilt only when some item or the order
            // differs.
            if (resposta is null || resposta.Status != "ok"
                || resposta.Lista.SequenceEqual(_itens))
            {
                return;
            }
            _lista.BeginUpdate();
            _itens.Clear();
            _lista.Items.Clear();
            foreach (var item in resposta.Lista)
            {
                _itens.Add(item);
                _lista.Items.Add(Linha(item));
            }
            _lista.EndUpdate();
            _cursor = resposta.Cursor;
            _haMais = resposta.HaMais && resposta.Cursor is not null;
            _situacao.Text = _itens.Count == 0 ? TextoVazio() : FormatacaoPtBr.Inteiro(_itens.Count) + " item(ns)" + (_haMais ? " — há mais" : "");
            AtualizarBotoes();
        }
        finally
        {
            _relendo = false;
        }
    }

    /// <summary>
    /// Pergunta uma vez: o Agent deste aparelho, quando o escolhido é este computador, ou o Agent do aparelho
    /// escolhido, por meio do servidor. Sem conta, os outros aparelhos não são chamados.
    /// </summary>
    private Task<DesfechoDoExplorar> PedirAsync(PedidoDeExplorar pedido)
    {
        if (_alvo is not Guid alvo)
        {
            // Local reads query this computer's database on a pool thread and are always passed as
            // announced.
            var banco = _ctx.Servico.DatabasePath;
            return ExplorarEntreAparelhos.PedirAsync(true, pedido,
                p => Task.Run(() => ExplorarEntreAparelhos.ConsultarLocal(banco, p)));
        }
        var remoto = _ctx.Remoto();
        if (remoto is null)
        {
            // Sem conta a escolha não funciona e não abre conexão nenhuma.
            return Task.FromResult(new DesfechoDoExplorar(null, "Entre na sua conta para explorar outros aparelhos.", false, false));
        }
        return ExplorarEntreAparelhos.PedirAsync(AlvoAnuncia(), pedido, p => remoto.Explorar(alvo, p));
    }

    /// <summary>
    /// O texto de quando a tela não tem nada.
    /// </summary>
    private static string TextoVazio() => "Nada por aqui.";

    private ListViewItem Linha(ItemDoExplorar item)
    {
        // Roots and folders get no date, size, location or image columns.
        if (item.Tipo == "raiz" || item.Tipo == "pasta")
        {
            var pasta = new ListViewItem("📁 " + item.Nome) { Tag = item };
            pasta.SubItems.Add(item.Tipo == "raiz" ? "Local" : "Pasta");
            return pasta;
        }
        // A star prefix marks favourites; Substituir copies only this text when the favourite
        // changes.
        var linha = new ListViewItem((item.Favorito == true ? "★ " : "") + item.Titulo)
        {
            Tag = item,
            ImageKey = "_",
        };
        linha.SubItems.Add(RotuloSingular(item.Tipo));
        linha.SubItems.Add(item.Data is long data ? FormatacaoPtBr.DataCurta(data) : "—");
        linha.SubItems.Add(item.Tamanho is long tamanho ? FormatacaoPtBr.TamanhoDeArquivo(tamanho) : "—");
        linha.SubItems.Add(LorsaNex.Explorar.ApresentacaoDoExplorar.OndeFica(item.RaizNome, item.Pasta, _tela.Secao == LorsaNex.Explorar.ContratoDoExplorar.SecaoPastas) ?? item.RaizNome ?? "");
        // A miniatura já guardada entra agora; as outras chegam depois.
        if (_cache.TentarObter(ChaveDaMiniatura(item), out var miniatura) && miniatura is not null)
        {
            var chaveDaLista = ChaveDaMiniatura(item);
            // ImageList keys are shared by every row that shows the same thumbnail, so each key is
            // added once.
            if (!_fotos.Images.ContainsKey(chaveDaLista))
            {
                _fotos.Images.Add(chaveDaLista, miniatura);
            }
            linha.ImageKey = chaveDaLista;
        }
        return linha;
    }

    /// <summary>
    /// Type rows, whose Tag is a string, drop out here, so only explorer items come back.
    /// </summary>
    private List<ItemDoExplorar> Selecionados() =>
        _lista.SelectedItems.Cast<ListViewItem>().Select(l => l.Tag).OfType<ItemDoExplorar>().ToList();

    /// <summary>
    /// Imprime o único arquivo selecionado: deste aparelho pelo caminho completo, se estiver acessível; de outro
    /// aparelho pela chave do item. Abre a janela modal da impressão.
    /// </summary>
    private void ImprimirSelecionado()
    {
        var selecionados = Selecionados();
        // Exactly one item must be selected, and it must be a file.
        if (selecionados is not [{ EhArquivo: true } arquivo])
        {
            return;
        }
        FormImprimir.Alvo alvo;
        if (_alvo is not Guid outroAparelho)
        {
            // O caminho completo sai do próprio índice; o arquivo pode não estar acessível agora.
            var caminho = arquivo.CaminhoAbsoluto;
            if (caminho is null || !AberturaSegura.EstaAcessivel(caminho))
            {
                _situacao.Text = "Este arquivo não está disponível no momento. Verifique se o dispositivo ou armazenamento onde ele está conectado está disponível.";
                return;
            }
            alvo = new FormImprimir.Alvo(arquivo.Titulo ?? Path.GetFileName(caminho), caminho);
        }
        else
        {
            // A remote print sends the device, the key and the size instead of a path. A missing
            // size goes as 0.
            alvo = new FormImprimir.Alvo(arquivo.Titulo ?? "", null, outroAparelho.ToString(), arquivo.Chave, arquivo.Tamanho ?? 0);
        }
        using var janela = new FormImprimir(_ctx.Servico, alvo);
        janela.ShowDialog(this);
    }

    /// <summary>
    /// Duplo clique ou Enter: um tipo, uma raiz ou uma pasta abre a tela correspondente; um arquivo daqui abre no
    /// programa do dono, e um de outro aparelho é obtido primeiro (o Agent dele envia) e só então abre. Um arquivo
    /// que não está mais acessível é dito como está.
    /// </summary>
    private void AbrirSelecionado()
    {
        if (_lista.SelectedItems.Count != 1)
        {
            return;
        }
        var tag = _lista.SelectedItems[0].Tag;
        if (tag is string familia)
        {
            Entrar(new Tela("tipo", familia, null, null, null, RotuloPlural(familia)));
            return;
        }
        if (tag is not ItemDoExplorar item)
        {
            return;
        }
        if (item.Tipo == "raiz")
        {
            Entrar(new Tela("pastas", null, item.Raiz, item.Nome, "", item.Nome ?? ""));
            return;
        }
        if (item.Tipo == "pasta")
        {
            Entrar(new Tela("pastas", null, item.Raiz, item.RaizNome, item.Pasta, item.Nome ?? ""));
            return;
        }
        // O arquivo daqui: o caminho completo sai do próprio índice. Outro aparelho: obtém e abre ao terminar.
        if (_alvo is not Guid outroAparelho)
        {
            var caminho = item.CaminhoAbsoluto;
            if (caminho is null || !AberturaSegura.EstaAcessivel(caminho))
            {
                _situacao.Text = "Este arquivo não está disponível no momento. Verifique se o dispositivo ou armazenamento onde ele está conectado está disponível.";
                return;
            }
            _ctx.AbrirCaminhoLocal(caminho);
            return;
        }
        // Started without awaiting; the progress sheet it opens is modal.
        ObterAsync(new List<ItemDoExplorar> { item }, abrirAoTerminar: true);
    }

    /// <summary>
    /// A cópia local de um item, pedida ao Agent do aparelho em que ele está.
    /// </summary>
    private AgentDownloadPayload Baixar(Guid alvo, ItemDoExplorar item, Action<AgentDownloadPayload>? aoProgredir = null)
    {
        var nome = item.Titulo ?? "";
        // Example: Pasta "Fotos/Viagem" and Titulo "a.jpg" give "Fotos/Viagem/a.jpg". With no
        // folder the name alone is used, and a null title becomes an empty name.
        var destino = string.IsNullOrEmpty(item.Pasta) ? nome : item.Pasta + "/" + nome;
        return _ctx.Servico.Baixar(alvo.ToString(), nome, destino, aoProgredir, item.Chave, item.Assinatura);
    }

    private async Task ObterSelecionadosAsync()
    {
        var itens = Selecionados().Where(i => i.EhArquivo).ToList();
        if (itens.Count == 0)
        {
            return;
        }
        await ObterAsync(itens, abrirAoTerminar: false).ConfigureAwait(true);
    }

    /// <summary>
    /// Obter a cópia de cada item do aparelho escolhido e, pronta a cópia de cada um, mostrar onde ficou (ou, vindo
    /// de <c>AbrirSelecionado</c>, abrir o único arquivo). Cada item anda por conta própria na folha de andamento;
    /// o lote roda numa tarefa de fundo enquanto a folha está aberta.
    /// </summary>
    private async Task ObterAsync(List<ItemDoExplorar> itens, bool abrirAoTerminar)
    {
        if (_alvo is not Guid alvo)
        {
            return;
        }
        _obter.Enabled = false;
        var aparelho = (_aparelho.SelectedItem as OpcaoDeAparelho)?.Nome ?? "";
        var folha = new FormAndamentoDoExplorar(
            "Obter", LorsaNex.Explorar.ApresentacaoDoExplorar.De(aparelho),
            itens.Select(item => ((string chave, string rotulo))(item.Chave ?? "", item.Titulo ?? "")).ToList(),
            _ctx.AbrirCaminhoLocal);
        try
        {
            // The batch runs on a pool thread and starts before ShowDialog. Its progress calls
            // into the sheet come from that thread while the sheet is modal.
            var pedido = Task.Run(() => LorsaNex.Explorar.AcoesEmLote.Obter(itens, item =>
            {
                // Each item shows "solicitando" before its request is made.
                folha.Andamento(item.Chave, new DownloadNaJanela("solicitando", 0, 0, null, null, null, 0, 0, default(CaminhoDoPar)), null);
                var resposta = Baixar(alvo, item, p => folha.Andamento(item.Chave, DownloadNaJanela.De(p), null));
                if (resposta.Estado == "recebido" && resposta.CaminhoFinal is { } destino)
                {
                    folha.Andamento(item.Chave, DownloadNaJanela.De(resposta), destino);
                    if (abrirAoTerminar)
                    {
                        folha.AbrirSeAberta(destino);
                    }
                }
                return resposta;
            }, r =>
            {
                if (!r.Ok)
                {
                    folha.Situacao(r.Chave, LorsaNex.Explorar.ApresentacaoDoExplorar.Falhou(r.Texto), true);
                }
            }));
            // Blocks until the sheet closes. The batch may still be running and is awaited next,
            // so the summary waits for every item.
            folha.ShowDialog(this);
            var resultados = await pedido.ConfigureAwait(true);
            if (IsDisposed)
            {
                return;
            }
            MostrarResultados("Obter", resultados);
            AtualizarBotoes();
        }
        finally
        {
            folha.Dispose();
        }
    }

    /// <summary>
    /// Enviar os arquivos escolhidos deste computador para aparelhos da conta. Só vale com este computador
    /// escolhido; os candidatos vêm do serviço e cada aparelho marcado recebe por conta própria.
    /// </summary>
    private async Task EnviarSelecionadosAsync()
    {
        if (_alvo is not null)
        {
            return;
        }
        var itens = Selecionados().Where(i => i.EhArquivo).ToList();
        if (itens.Count == 0)
        {
            return;
        }
        // Os candidatos vêm do serviço, antes de abrir o seletor.
        var candidatos = await Task.Run(() => _ctx.Servico.Cliente().CandidatosDeEnvio()).ConfigureAwait(true);
        if (IsDisposed)
        {
            return;
        }
        if (candidatos is null)
        {
            _situacao.Text = "O Agent não respondeu agora.";
            return;
        }
        if (candidatos.Count == 0)
        {
            _situacao.Text = "Nenhum aparelho autorizado está disponível para receber agora. O aparelho precisa estar aberto e com \"Permitir receber arquivos\" ligado.";
            return;
        }
        var destinos = EscolherDestinos(candidatos, itens.Count);
        if (destinos is null || destinos.Count == 0)
        {
            return;
        }
        _enviar.Enabled = false;
        var cliente = _ctx.Servico.Cliente();
        var folha = new FormAndamentoDoExplorar(
            "Enviar para aparelhos", LorsaNex.Explorar.ApresentacaoDoExplorar.Itens(itens.Count) + "\r\n"
            + "Cada aparelho recebe por conta própria; cancelar um não afeta os outros.",
            itens.Select(item => ((string chave, string rotulo))(item.Chave ?? "", item.Titulo ?? "")).ToList(),
            null);
        try
        {
            var pedido = LorsaNex.Explorar.AcoesEmLote.EnviarAsync(itens, destinos,
                (caminho, ds) =>
                {
                    // Progress is keyed by item key. The item is found by absolute path, the first
                    // match wins, and no match updates with a null key.
                    var item = itens.FirstOrDefault(i => i.CaminhoAbsoluto == caminho);
                    folha.Situacao(item?.Chave, "Preparando…", false);
                    return cliente.IniciarEnvio(caminho, ds);
                }, chave => cliente.EstadoDoEnvio(chave), TimeSpan.FromMilliseconds(500),
                r => folha.Situacao(r.Chave, r.Ok ? r.Texto : LorsaNex.Explorar.ApresentacaoDoExplorar.Falhou(r.Texto), !r.Ok));
            folha.ShowDialog(this);
            var resultados = await pedido.ConfigureAwait(true);
            if (IsDisposed)
            {
                return;
            }
            MostrarResultados("Enviar para aparelhos", resultados);
            AtualizarBotoes();
        }
        finally
        {
            folha.Dispose();
        }
    }

    /// <summary>
    /// A janela para marcar em quais aparelhos receber, com uma frase de quanto se envia.
    /// </summary>
    private List<string>? EscolherDestinos(IReadOnlyList<AgentCandidatoDeEnvio> candidatos, int quantos)
    {
        using var janela = new Form
        {
            Text = "Enviar para aparelhos",
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(420, 320),
            BackColor = ValvotraTheme.Navy,
            ForeColor = Color.White,
            Font = ValvotraTheme.Fonte(),
            Padding = new Padding(16),
            MinimizeBox = false,
            MaximizeBox = false,
        };
        var escolha = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, BackColor = ValvotraTheme.Superficie, ForeColor = Color.White, BorderStyle = BorderStyle.None };
        foreach (var candidato in candidatos.OrderBy(c => c.Nome, StringComparer.CurrentCultureIgnoreCase))
        {
            // A candidate whose id does not parse as a Guid is listed, but it is dropped from the
            // result.
            escolha.Items.Add(new OpcaoDeAparelho(
                Guid.TryParse(candidato.ValvotraId, out var id) ? id : null, candidato.Nome));
        }
        var frase = new Label
        {
            Text = LorsaNex.Explorar.ApresentacaoDoExplorar.Itens(quantos) + "\r\nEscolha para onde enviar:",
            Dock = DockStyle.Top,
            Height = 48,
        };
        var enviar = new ValvotraButton("Enviar", PesoDoBotao.Primario) { AutoSize = true, DialogResult = DialogResult.OK };
        var cancelar = new ValvotraButton("Cancelar", PesoDoBotao.Fantasma) { AutoSize = true, DialogResult = DialogResult.Cancel };
        var linha = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, BackColor = ValvotraTheme.Navy };
        linha.Controls.Add(enviar);
        linha.Controls.Add(cancelar);
        janela.Controls.Add(escolha);
        janela.Controls.Add(frase);
        janela.Controls.Add(linha);
        janela.AcceptButton = enviar;
        janela.CancelButton = cancelar;
        if (janela.ShowDialog(this) != DialogResult.OK)
        {
            return null;
        }
        // Example: three boxes checked, one of them with an unparseable id, gives two
        // destinations. Nothing checked gives an empty list, which the caller treats like a
        // cancel.
        return escolha.CheckedItems.OfType<OpcaoDeAparelho>().Where(o => o.Id is not null).Select(o => o.Id!.Value.ToString()).ToList();
    }

    /// <summary>
    /// Frase do resultado agregado do lote: quantos concluíram de quantos no total.
    /// </summary>
    private void MostrarResultados(string acao, IReadOnlyList<ResultadoDoItemNoLote> resultados)
    {
        var concluidos = resultados.Count(r => r.Ok);
        // Example: "Obter: 2 de 3 concluído(s)."
        var mensagem = $"{acao}: {concluidos} de {resultados.Count} concluído(s).";
        _situacao.Text = mensagem;
    }

    /// <summary>
    /// Marcar ou tirar o favorito dos arquivos marcados. Se todos já são favoritos, tira; senão, marca.
    /// </summary>
    private async Task AlternarFavoritoAsync()
    {
        var itens = Selecionados().Where(i => i.EhArquivo && i.Chave is not null).ToList();
        if (itens.Count == 0)
        {
            return;
        }
        // A mixed selection marks them all; only a selection that is all favourites gets unmarked.
        var marcar = !itens.All(i => i.Favorito == true);
        _favorito.Enabled = false;
        var falhas = 0;
        // Items go one at a time, in order. A failure is counted and the loop moves on.
        foreach (var item in itens)
        {
            var novo = await DefinirFavoritoAsync(item, marcar).ConfigureAwait(true);
            if (IsDisposed)
            {
                return;
            }
            if (novo is null)
            {
                falhas++;
                continue;
            }
            Substituir(item, item with { Favorito = novo });
        }
        _situacao.Text = falhas == 0
            ? marcar ? "Marcado como favorito." : "Removido dos favoritos."
            : $"{falhas} item(ns) não puderam ser alterados.";
        AtualizarBotoes();
    }

    /// <summary>
    /// O favorito de um item: neste computador pelo Agent daqui, em outro aparelho por meio do servidor, com o
    /// aparelho escolhido como alvo e a chave do item.
    /// </summary>
    private async Task<bool?> DefinirFavoritoAsync(ItemDoExplorar item, bool marcar)
    {
        if (_alvo is not Guid)
        {
            var (favorito, _) = await Task.Run(() => _ctx.Servico.Cliente().DefinirFavorito(item.Chave, marcar))
                .ConfigureAwait(true);
            return favorito;
        }
        // The remote change travels as an Explorar request carrying Acao and Chave. The confirmed
        // item comes back as the first entry of the list.
        var pedido = new PedidoDeExplorar(_tela.Secao, null, null, null, null, Limite: 1, Acao: marcar ? "favoritar" : "desfavoritar", Chave: item.Chave,
            ConsultaEm: DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        var resposta = (await PedirAsync(pedido).ConfigureAwait(true)).Resposta;
        if (resposta is { Status: "ok" } && resposta.Lista.FirstOrDefault() is { } confirmado)
        {
            // When the reply leaves Favorito out, the requested state is assumed.
            return confirmado.Favorito ?? marcar;
        }
        return null;
    }

    private void Substituir(ItemDoExplorar antigo, ItemDoExplorar novo)
    {
        // IndexOf uses record equality. The row is then matched by reference on Tag, the same
        // instance that Linha stored.
        var indice = _itens.IndexOf(antigo);
        if (indice < 0)
        {
            return;
        }
        _itens[indice] = novo;
        foreach (ListViewItem linha in _lista.Items)
        {
            if (ReferenceEquals(linha.Tag, antigo))
            {
                // Only the text is refreshed, which carries the star. Subitems and the image stay
                // as they were.
                linha.Text = Linha(novo).Text;
                linha.Tag = novo;
                break;
            }
        }
    }

    // Miniaturas por item: deste aparelho pela leitura do arquivo aqui, de outro aparelho por meio do Agent dele.

    private string ChaveDaMiniatura(ItemDoExplorar item) =>
        CacheDeMiniaturas<Image>.Chave((_alvo?.ToString() ?? "local") + "|" + item.Chave, LadoDaFoto);

    /// <summary>
    /// Pede as miniaturas dos itens à vista que ainda não têm, uma vez por chave.
    /// </summary>
    private void PedirMiniaturasVisiveis()
    {
        // Only the Fotos screen uses large icons, so thumbnails are fetched only there.
        if (_lista.View != View.LargeIcon || _lista.Items.Count == 0 || !Visible)
        {
            return;
        }
        var visao = _lista.ClientRectangle;
        // The device is captured now. A fetch that finishes after a device change stores its image
        // under the old device's key, which current rows no longer match.
        var alvo = _alvo;
        foreach (ListViewItem linha in _lista.Items)
        {
            if (linha.Tag is not ItemDoExplorar item || item.Miniatura != true || item.Chave is null)
            {
                continue;
            }
            Rectangle area;
            try
            {
                // Rows whose bounds cannot be read are skipped on this tick.
                area = linha.Bounds;
            }
            catch (ArgumentException)
            {
                continue;
            }
            if (!area.IntersectsWith(visao))
            {
                continue;
            }
            var chave = ChaveDaMiniatura(item);
            if (_fotos.Images.ContainsKey(chave))
            {
                if (linha.ImageKey != chave)
                {
                    linha.ImageKey = chave;
                }
                continue;
            }
            if (_pedidas.TryAdd(chave, true))
            {
                // Not awaited. Failures end in the catch inside and leave the placeholder image.
                _ = Task.Run(() => BuscarMiniaturaAsync(alvo, item, chave));
            }
        }
    }

    /// <summary>
    /// Pede uma miniatura a quem tem o arquivo — o Agent deste aparelho ou o do outro — dentro do limite de quatro
    /// ao mesmo tempo, decodifica fora da tela e entrega pelo formulário quando ele ainda existe. Uma miniatura que
    /// não vem fica com a imagem de espera.
    /// </summary>
    private async Task BuscarMiniaturaAsync(Guid? alvo, ItemDoExplorar item, string chave)
    {
        try
        {
            // Waits for one of the four slots. After close the semaphore is disposed and the fetch
            // ends quietly.
            await _vagas.WaitAsync().ConfigureAwait(false);
        }
        catch (ObjectDisposedException)
        {
            return;
        }
        try
        {
            byte[]? bytes = null;
            if (alvo is null)
            {
                // Leitura da miniatura neste aparelho, pela raiz e pelo caminho do próprio índice.
                if (item.Raiz is { } raiz && item.CaminhoRelativo is { } relativo)
                {
                    bytes = _ctx.Servico.Cliente().VisualMiniatura(raiz, relativo, LadoDaFoto);
                }
            }
            else
            {
                var resposta = _ctx.Servico.Cliente().MiniaturaRemota(alvo.Value.ToString(), item.Chave!, item.Assinatura, Guid.NewGuid().ToString());
                if (resposta.Estado == "recebida" && resposta.JpegBase64 is { } foto)
                {
                    bytes = Convert.FromBase64String(foto);
                }
            }
            if (bytes is null)
            {
                return;
            }
            using var fluxo = new MemoryStream(bytes);
            using var original = Image.FromStream(fluxo);
            // Image.FromStream needs its stream alive for as long as the image lives. The Bitmap
            // copy outlives the using blocks that close both.
            var copia = new Bitmap(original);
            // BeginInvoke throws InvalidOperationException once the form's handle is gone. The
            // catch below takes it.
            BeginInvoke(() =>
            {
                if (IsDisposed)
                {
                    copia.Dispose();
                    return;
                }
                _cache.Guardar(chave, copia);
                if (!_fotos.Images.ContainsKey(chave))
                {
                    _fotos.Images.Add(chave, copia);
                }
                foreach (ListViewItem linha in _lista.Items)
                {
                    // Every row with this key is pointed at the image, not only the one that
                    // asked.
                    if (linha.Tag is ItemDoExplorar deste && ChaveDaMiniatura(deste) == chave)
                    {
                        linha.ImageKey = chave;
                    }
                }
            });
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException or IOException or InvalidOperationException)
        {
        }
        finally
        {
            try
            {
                // The slot is released on every path. After close the semaphore is disposed, hence
                // the catch.
                _vagas.Release();
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }

    /// <summary>
    /// Placeholder in the surface colour, at the thumbnail size.
    /// </summary>
    private static Bitmap Espaco()
    {
        var b = new Bitmap(LadoDaFoto, LadoDaFoto);
        using var g = Graphics.FromImage(b);
        g.Clear(ValvotraTheme.SuperficieAlta);
        return b;
    }

    /// <summary>
    /// Unknown families read "Outro" here and "Outros" in the plural.
    /// </summary>
    internal static string RotuloSingular(string familia) => familia switch
    {
        "foto" => "Foto",
        "pdf" => "PDF",
        "documento" => "Documento",
        "planilha" => "Planilha",
        "apresentacao" => "Apresentação",
        "video" => "Vídeo",
        "audio" => "Áudio",
        "compactado" => "Compactado",
        "texto" => "Texto",
        _ => "Outro",
    };

    internal static string RotuloPlural(string familia) => familia switch
    {
        "foto" => "Fotos",
        "pdf" => "PDFs",
        "documento" => "Documentos",
        "planilha" => "Planilhas",
        "apresentacao" => "Apresentações",
        "video" => "Vídeos",
        "audio" => "Áudios",
        "compactado" => "Compactados",
        "texto" => "Textos",
        _ => "Outros",
    };

    private static readonly (string Secao, string Rotulo)[] Secoes =
    {
        ("recentes", "Recentes"),
        ("fotos", "Fotos"),
        ("arquivos", "Arquivos"),
        ("pastas", "Pastas"),
        ("tipos", "Tipos"),
        ("favoritos", "Favoritos"),
    };

    /// <summary>
    /// Order must match the _ordem items, which are filled from this array.
    /// </summary>
    private static readonly (string Ordem, string Rotulo)[] Ordens =
    {
        ("recentes", "Mais recentes"),
        ("antigos", "Mais antigos"),
        ("nomeAZ", "Nome (A–Z)"),
        ("nomeZA", "Nome (Z–A)"),
        ("tamanho", "Tamanho"),
    };

    /// <summary>
    /// Uma tela do Explorar: a seção, o tipo escolhido (no índice todo), a raiz e a pasta dentro dela escolhidas (ou
    /// nenhuma), e o rótulo mostrado no caminho de migalhas. A pilha de telas anteriores é o que o botão Voltar desce.
    /// </summary>
    private sealed record Tela(string Secao, string? Tipo, string? Raiz, string? RaizNome, string? Pasta, string Titulo);

    /// <summary>Um aparelho no seletor: nulo é "Este computador".</summary>
    private sealed record OpcaoDeAparelho(Guid? Id, string Nome)
    {
        /// <summary>
        /// The combo box and the checked list display this name.
        /// </summary>
        public override string ToString() => Nome;
    }
}
