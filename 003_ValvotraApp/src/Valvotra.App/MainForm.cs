using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Valvotra.App;

/// <summary>Janela principal do Valvotra: busca local no topo, pastas no rodapé.</summary>
internal sealed partial class MainForm : Form
{
    private readonly Stopwatch _desdeAJanelaPronta = new();
    private Dictionary<string, Valvotra.Core.AssistenteDePastas.EstadoDaPasta> _estadoDasPastas =
        new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, bool?> _vaziaNaLeitura = new(StringComparer.OrdinalIgnoreCase);
    private readonly Valvotra.App.Controls.FaixaDasPastas _faixaDasPastas = new() { Dock = DockStyle.Top };
    private readonly Valvotra.Core.AssistenteDePastas.DispensaDoAvisoDasPastas _dispensaDasPastas = new();
    private readonly IndexService _service = new(null, null);
    private Dictionary<string, LorsaNex.Ipc.DownloadNaJanela> _downloads = new(StringComparer.Ordinal);
    private readonly ContextMenuStrip _menuDoResultado = new();
    private readonly ToolStripMenuItem _baixarItem = new("Baixar deste aparelho");
    private readonly ToolStripMenuItem _cancelarItem = new("Cancelar download");
    private readonly ToolStripMenuItem _abrirItem = new("Abrir");
    private readonly ToolStripMenuItem _salvarItem = new("Salvar cópia…");
    private readonly ToolStripMenuItem _mostrarItem = new("Mostrar na pasta");
    private readonly ToolStripMenuItem _enviarItem = new("Enviar para aparelhos…");
    private readonly ToolStripMenuItem _imprimirItem = new("Imprimir…");
    private readonly Valvotra.App.Controls.CardList _folders = new();
    private readonly Valvotra.App.Controls.CardList _results = new();
    private readonly Valvotra.App.Controls.CardList _aparelhos = new();
    private readonly Valvotra.App.Controls.FaixaDeAparelhos _faixaDeAparelhos = new();
    private readonly Valvotra.App.Controls.SearchBox _busca = new();
    private readonly Valvotra.App.Controls.SeletorDeFiltro _seletorDeFiltro = new();
    private readonly Valvotra.App.Controls.ValvotraButton _add =
        new("Adicionar pasta", Valvotra.App.Controls.PesoDoBotao.Primario);
    private readonly Valvotra.App.Controls.ValvotraButton _index =
        new("Atualizar", Valvotra.App.Controls.PesoDoBotao.Superficie);
    private readonly Valvotra.App.Controls.ValvotraButton _remove =
        new("Remover do índice", Valvotra.App.Controls.PesoDoBotao.Fantasma);
    private readonly Valvotra.App.Controls.BufferedPanel _rodape = new();
    private string _textoDeEstado = string.Empty;
    private string _textoBaseDoEstado = string.Empty;
    private LorsaNex.Ipc.MapaDasLinhas _mapa = new();
    private LorsaNex.Ipc.RitmoDaRepintura _ritmo = new();
    private string _motivoDoFimDaSessao = "janela fechada";
    private string _textoPintado = string.Empty;
    private readonly System.Windows.Forms.Timer _progresso = new() { Interval = 1000 };
    private readonly System.Windows.Forms.Timer _aguardandoAprovacao = new() { Interval = 60000 };
    private readonly System.Windows.Forms.Timer _acessoOffline = new() { Interval = 60000 };
    private readonly System.Windows.Forms.Timer _atualizacao = new() { Interval = 60000 };
    private DateTime _inicioDaEspera = DateTime.UtcNow;
    private LorsaNex.Conta.UltimaAtividadeConhecida _ultimaAtividade =
        new(LorsaNex.Conta.UltimaAtividadeConhecida.CaminhoPadrao("ultima-atividade"), null, null);
    private HashSet<Guid> _selecionados = new();
    private Valvotra.Core.Visual.PreferenciaDeMiniaturasNaJanela _preferenciaDeMiniaturas = new();
    private Valvotra.Core.Visual.ControleDaApresentacao _apresentacao = new();
    private Dictionary<Guid, IReadOnlyList<LorsaNex.Catalogo.AcertoDoCatalogo>> _ultimosDoCatalogo = new();
    private LorsaNex.Relay.EsperaVisualDaBusca _esperaVisual =
        new(Valvotra.App.Visual.DiarioDaJanela.Escrever, null, null);
    private string _consultaVisual = string.Empty;
    private Dictionary<string, bool> _recolhimento = new();
    private HashSet<object> _aninhados = new(ReferenceEqualityComparer.Instance);
    private HashSet<string> _atualizando = new(StringComparer.OrdinalIgnoreCase);
    private IReadOnlyList<LorsaNex.Index.SearchHit> _ultimosLocais =
        Array.Empty<LorsaNex.Index.SearchHit>();
    private IReadOnlyList<LorsaNex.Conta.AparelhoRegistrado> _ultimosRemotos =
        new List<LorsaNex.Conta.AparelhoRegistrado>();
    private Dictionary<Guid, EstadoDaBuscaRemota> _ultimosEstados = new();
    private string _ultimaConsulta = string.Empty;
    private Valvotra.Core.Apresentacao.UltimaConsultaVence<LorsaNex.Index.SearchIndexStore.LoteDaBusca> _consultaLocal = new();
    private readonly ToolTip _dicaDoCartao = new();
    private string _dicaPintada = string.Empty;
    private IReadOnlyList<LorsaNex.Index.IndexedFolder> _ultimasPastas =
        Array.Empty<LorsaNex.Index.IndexedFolder>();
    private Valvotra.Core.Apresentacao.SelecaoDoFiltroDePastas _selecaoDasPastas = new();
    private readonly Valvotra.App.Controls.BotaoDoFiltroDePastas _botaoDoFiltroDePastas =
        new() { Dock = DockStyle.Right, Visible = false };
    private readonly Valvotra.App.Controls.CaixaDoFiltroAtivo _linhaDoFiltroDePastas =
        new() { Dock = DockStyle.Top, Visible = false };
    private readonly Label _alvoDaPasta = new();
    private int _larguraDaLateral = LarguraFaixa;
    private readonly Label _escopoDaBusca = new();
    private readonly Valvotra.App.Controls.ValvotraButton _botaoRecebidos =
        new("Arquivos Recebidos", Valvotra.App.Controls.PesoDoBotao.Superficie);
    private Valvotra.Core.Apresentacao.AvisoDeRecebimentos _avisoDeRecebimentos = new();
    private readonly Panel _avisoRecebido = new();
    private readonly Label _avisoRecebidoTexto = new();
    private readonly System.Windows.Forms.Timer _avisoRecebidoRelogio = new() { Interval = 6000 };
    private readonly Valvotra.App.Controls.FaixaDoPlano _faixaDoPlano = new(true) { Dock = DockStyle.Top };
    private HashSet<string> _paresForaDoPlano = new(StringComparer.OrdinalIgnoreCase);
    private DateTime _ultimoGatilhoDePrimeiroPlano = DateTime.MinValue;
    private Valvotra.Core.Apresentacao.AvisoDaVoltaDoAcesso _voltaDoAcesso = new();
    private readonly Panel _avisoDoPlanoAtualizado = new();
    private readonly Label _avisoDoPlanoAtualizadoTexto = new();
    private readonly System.Windows.Forms.Timer _avisoDoPlanoAtualizadoRelogio = new()
    {
        Interval = (int)Valvotra.Core.Apresentacao.PermissaoDoUsoRemoto.DuracaoDoAvisoDeVolta.TotalMilliseconds,
    };

    // A escolha de novo, quando a pasta que ele guarda sumiu. Abre o seletor de
    // pastas do Windows a partir do antepassado da pasta que ainda existe. A
    // resposta não é trocar a pasta guardada: se o que foi escolhido é a mesma
    // pasta, ela é atualizada; se é outra, depois de confirmar, ela é
    // acrescentada como pasta nova. Sair sem escolher não acrescenta nada.
    private void EscolherDeNovo(LorsaNex.Index.IndexedFolder pasta)
    {
        if (!EnsureAgent()) return;
        using var dialog = new FolderBrowserDialog
        {
            Description = "Escolha uma pasta para o Valvotra acompanhar",
#if !NETFRAMEWORK
            UseDescriptionForTitle = true,
#endif
            ShowNewFolderButton = false,
        };
        var pai = AntepassadoQueExiste(pasta.AbsolutePath);
#if NETFRAMEWORK
        if (pai != null) dialog.SelectedPath = pai; // o .NET Framework abre na pasta selecionada
#else
        if (pai != null) dialog.InitialDirectory = pai;
#endif
        var escolhida = dialog.ShowDialog(this) == DialogResult.OK ? dialog.SelectedPath : null;

        switch (Valvotra.Core.AssistenteDePastas.RegraDeEscolherDeNovo.Comparar(pasta.AbsolutePath, escolhida))
        {
            case Valvotra.Core.AssistenteDePastas.EscolhaDeNovo.Cancelada:
                ShowStatus("Nenhuma pasta foi escolhida.");
                break;
            case Valvotra.Core.AssistenteDePastas.EscolhaDeNovo.MesmaPasta:
                if (Guard(() => _service.AddFolder(pasta.AbsolutePath)))
                {
                    ReloadFolders();
                    ShowStatus($"Atualizando “{pasta.DisplayName}”…");
                    _progresso.Start();
                }
                break;
            case Valvotra.Core.AssistenteDePastas.EscolhaDeNovo.OutraPasta:
                // Uma pasta que não pode ser acompanhada (a dos dados do próprio
                // Valvotra) é recusada antes de perguntar.
                if (escolhida is null) break;
                if (!LocaisDoWindows.PodeSerPasta(escolhida))
                {
                    ShowStatus("Esta pasta guarda os dados internos do Valvotra"
                        + " e não pode ser compartilhada.");
                    break;
                }
                var adicionar = new TaskDialogButton("Adicionar", enabled: true, allowCloseDialog: true);
                var pagina = new TaskDialogPage
                {
                    Caption = "Escolher de novo",
                    Heading = "Esta é outra pasta. Ela será adicionada como uma pasta nova.",
                    Text = Valvotra.Core.AssistenteDePastas.TextosDoAssistente.LinhaDoRascunho(escolhida!),
                    Icon = TaskDialogIcon.Information,
                    AllowCancel = true,
                    Buttons = new() { new TaskDialogButton("Cancelar", enabled: true, allowCloseDialog: true), adicionar },
                    DefaultButton = adicionar,
                };
                if (TaskDialog.ShowDialog(this, pagina, TaskDialogStartupLocation.CenterOwner) != adicionar) break;
                if (Guard(() => _service.AddFolder(escolhida)))
                {
                    ReloadFolders();
                    ShowStatus($"Localização adicionada: {escolhida} — a indexação começou sozinha.");
                    _progresso.Start();
                }
                break;
        }
    }

    // A busca abrange este computador quando não há conta com aparelho
    // conhecido ou quando este aparelho está entre os escolhidos.
    private bool BuscaIncluiEsteComputador => _conta is not { ValvotraId: { } cabecalho }
        || _selecionados.Contains(cabecalho);

    // O aviso das pastas calculado a partir do estado de cada pasta conhecida.
    private Valvotra.Core.AssistenteDePastas.AvisoDasPastas AvisoDasPastasAgora() =>
        Valvotra.Core.AssistenteDePastas.AvisoDasPastas.De(
            _ultimasPastas.Select(p => (p.Id, EstadoDe(p))));

    private void LigarFaixaDasPastas()
    {
        _faixaDasPastas.PediuAcao += ExecutarAcaoDasPastas;
        _faixaDasPastas.PediuFechar += FecharAvisoDasPastas;
    }

    // Recalcula e (re)mostra o aviso das pastas; ele só aparece se não foi
    // dispensado e se a busca inclui este computador.
    private void AtualizarAvisoDasPastas()
    {
        var aviso = AvisoDasPastasAgora();
        _faixaDasPastas.Mostrar(
            aviso,
            _dispensaDasPastas.Mostra(aviso) && BuscaIncluiEsteComputador);
        // A janela do explorador, se aberta, segura outra faixa com o mesmo aviso.
        if (_explorar is { IsDisposed: false } abertaAgora)
            abertaAgora.AtualizarAvisoDasPastas();
    }

    private void FecharAvisoDasPastas(Valvotra.Core.AssistenteDePastas.AvisoDasPastas aviso)
    {
        _dispensaDasPastas.Dispensar(aviso);
        Valvotra.App.Visual.DiarioDaJanela.Escrever(
            $"PASTAS: faixa fechada · {aviso.Assinatura.Count} pasta(s) com falha");
        AtualizarAvisoDasPastas();
    }

    private void ExecutarAcaoDasPastas(Valvotra.Core.AssistenteDePastas.AvisoDasPastas aviso)
    {
        if (IsDisposed) return;
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
        switch (aviso.Acao)
        {
            case Valvotra.Core.AssistenteDePastas.AcaoDoAvisoDasPastas.AutorizarOuEscolherDeNovo:
                var perdida = _ultimasPastas.FirstOrDefault(p => p.Id == aviso.PastaParaEscolher);
                if (perdida.Id is not null
                    && Core.AssistenteDePastas.SondaDaPasta.PedeAutorizacao(EstadoDe(perdida)))
                    EscolherDeNovo(perdida);
                else
                    VerEmPastas();
                break;
            case Valvotra.Core.AssistenteDePastas.AcaoDoAvisoDasPastas.VerEmPastas:
                VerEmPastas();
                break;
        }
    }

    private void VerEmPastas()
    {
        // Seleciona a primeira pasta que precisa de atenção e leva o foco à
        // lista de pastas.
        for (var i = 0; i < _folders.Items.Count; i++)
            if (_folders.Items[i] is LorsaNex.Index.IndexedFolder p
                && EstadoDe(p) != Valvotra.Core.AssistenteDePastas.EstadoDaPasta.Escondida)
            {
                _folders.SelectedIndex = i;
                break;
            }
        _folders.Focus();
    }

    private static string? AntepassadoQueExiste(string caminho)
    {
        try
        {
            for (var dir = Path.GetDirectoryName(caminho); dir is not null; dir = Path.GetDirectoryName(dir))
                if (Directory.Exists(dir)) return dir;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // sem antepassado navegável — o seletor abre onde estava
        }
        return null;
    }

    // `conta`: a sessão conectada, se houver; sem ela a busca é só local.
    // `tutorial` e `assistente`: as marcas no disco do tutorial e do assistente
    // de pastas; sem elas, os dois contam como concluídos.
    internal MainForm(
        ServicoDeConta? conta = null,
        (Valvotra.Core.Tutorial.MarcaDoTutorialNoDisco Disco,
         Valvotra.Core.Tutorial.EstadoDaMarca Estado)? tutorial = null,
        Valvotra.Core.AssistenteDePastas.MarcaNaPartida? assistente = null)
    {
        _conta = conta;
        _discoDoTutorial = tutorial?.Disco;
        _marcaDoTutorial = tutorial?.Estado ?? Valvotra.Core.Tutorial.EstadoDaMarca.Concluido;
        _discoDoAssistente = assistente?.Disco;
        _marcaDoAssistente = assistente?.Estado
            ?? Valvotra.Core.Tutorial.EstadoDaMarca.Concluido;
        _rascunhoDoAssistente = new Valvotra.Core.AssistenteDePastas.RascunhoNoDisco(
            assistente?.PastaDeDados ?? Valvotra.Core.Tutorial.MarcaDoTutorialNoDisco.PastaPadrao());
        Text = "Valvotra — busca local";
        MinimumSize = new Size(900, 600);
        Size = new Size(1100, 720);
        StartPosition = FormStartPosition.CenterScreen;

        BuildLayout();
        MontarSair();
        MontarAjuda();

        _add.Click += OnAddClick;
        _index.Click += OnIndexClick;
        _remove.Click += OnRemoveClick;
        _busca.ConsultaKeyDown += OnQueryKeyDown;
        _seletorDeFiltro.FiltroMudou += (_, _) => AoMudarFiltro();
        _seletorDeFiltro.ExplorarPedido += (_, _) => AbrirExplorar(contextual: true, aparelhoInicial: AparelhoDoExplorar());
        _results.DoubleClick += OnResultDoubleClick;
        _menuDoResultado.Items.AddRange(new ToolStripItem[]
        {
            _baixarItem,
            _cancelarItem,
            _abrirItem,
            _salvarItem,
            _mostrarItem,
            _enviarItem,
            _imprimirItem,
        });
        _menuDoResultado.Opening += OnMenuDoResultadoAbrindo;
        _baixarItem.Click += (_, _) => NoAlvoDoMenu(BaixarSelecionado);
        _cancelarItem.Click += (_, _) => NoAlvoDoMenu(CancelarSelecionado);
        _abrirItem.Click += (_, _) => NoAlvoDoMenu(() => AbrirRecebido(abrirPasta: false));
        _salvarItem.Click += (_, _) => NoAlvoDoMenu(SalvarCopiaDoSelecionado);
        _mostrarItem.Click += (_, _) => NoAlvoDoMenu(() => AbrirRecebido(abrirPasta: true));
        _enviarItem.Click += (_, _) => NoAlvoDoMenu(EnviarSelecionadoParaAparelhos);
        _imprimirItem.Click += (_, _) => NoAlvoDoMenu(ImprimirSelecionado);
        _results.ContextMenuStrip = _menuDoResultado;
        _results.MouseDown += AoClicarNosResultados;
        // Clicar na continuação das fotos ou num aviso do aparelho que tem ação
        // não é escolha de arquivo.
        _results.CliqueSemSelecao = item => item is ContinuacaoDasFotos
            || item is AvisoDoAparelho aviso
            && aviso.Acao != Valvotra.Core.Apresentacao.AcaoDoUsoRemoto.Nenhuma;
        _results.AoRolarNoClique = (antes, depois) =>
        {
            var linha = $"CLIQUE b{BuildDaJanela} rolou a lista sozinho · topo {antes}→{depois}";
            _ = Task.Run(() => Valvotra.App.Visual.DiarioDaJanela.Escrever(linha));
        };
        _results.KeyDown += AoTeclarNosResultados;
        _results.MouseMove += AoPassarPelosResultados;
        _progresso.Tick += OnProgressTick;
        _aguardandoAprovacao.Tick += AoAguardarAprovacao;
        _aguardandoAprovacao.Start();

        ReloadFolders();
        ShowStatus("Iniciando acompanhamento…");
        _progresso.Start();
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        _janelaPronta = true;
        _desdeAJanelaPronta.Start();
        // Sonda as pastas agora e de novo toda vez que a janela volta à frente.
        SondarPastas(_ultimasPastas);
        Activated += (_, _) => SondarPastas(_ultimasPastas);
        IniciarConviteDaBuscaVisual();
        TentarPrimeiraUtilizacao();
        _visual ??= CriarControladorVisual();
        _service.EnsureAutostart();
        // Antes da primeira consulta: sobe o agente se ele não estiver rodando.
        _ = GarantirAcompanhamento();
        CarregarAparelhos("tela_abriu");
        IniciarBuscaRemota();

        _acessoOffline.Tick += async (_, _) => await ConferirAcessoOffline();
        _acessoOffline.Start();

        // O clique no rodapé abre a atualização que já foi conferida.
        _atualizacao.Tick += async (_, _) => await ConferirAtualizacao();
        _atualizacao.Start();
        _rodape.MouseClick += (_, _) =>
        {
            if (_atualizacaoAtual is { } recebida && _faixaDeAtualizacao is not null)
                AbrirAtualizacao(recebida);
        };
        _ = Task.Delay(TimeSpan.FromSeconds(8)).ContinueWith(_ => BeginInvoke(
            async () => await ConferirAtualizacao()), TaskScheduler.Default);

        // A rede voltou depois de uma queda: confere o acesso agora, sem
        // esperar o próximo disparo do relógio.
        NetworkChange.NetworkAvailabilityChanged += AoMudarARedeDoAcesso;
    }

    // Mudança de rede, vinda da thread de sistema de NetworkChange — a
    // conferência (e o que ela mexe na tela) só corre no dono da janela.
    private void AoMudarARedeDoAcesso(object? sender,
        System.Net.NetworkInformation.NetworkAvailabilityEventArgs e)
    {
        if (!e.IsAvailable || IsDisposed || !IsHandleCreated) return;
        try { BeginInvoke(async () => await ConferirAcessoOffline()); }
        catch (Exception ex) when (ex is ObjectDisposedException or InvalidOperationException) { }
    }

    // Revalida a conta quando ela está fora do ar, sem token ou em modo
    // offline. Se o acesso voltou, recarrega os aparelhos.
    private async Task ConferirAcessoOffline()
    {
        if (_conta is null || _revalidando || IsDisposed) return;
        if (_conta.Estado == LorsaNex.Conta.EstadoDaConta.Conectado
            && _conta.AccessTokenAgora is not null && !_conta.ModoOffline) return;
        _revalidando = true;
        try
        {
            var estavaOffline = _conta.ModoOffline;
            var estado = await _conta.RevalidarAsync(CancellationToken.None);
            if (IsDisposed) return;
            if (estado == LorsaNex.Conta.EstadoDaConta.Conectado && estavaOffline)
                _ = CarregarAparelhos("tela_abriu");
            ShowStatus(_textoBaseDoEstado);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            Valvotra.App.Visual.DiarioDaJanela.Escrever(
                $"Acesso offline: a conferência falhou ({ex.GetType().Name}).");
        }
        finally
        {
            _revalidando = false;
        }
    }

    private void IniciarBuscaRemota()
    {
        if (_conta is null || _buscaRemota is not null) return;
        _buscaRemota = new BuscaEntreAparelhos(_conta);
        _buscaRemota.LigarConexaoDireta(_service);
        AbrirCatalogo();
    }

    // Sobe o agente do serviço quando ele não responde.
    private async Task GarantirAcompanhamento()
    {
        if (await _service.AgentStateAsync().ConfigureAwait(true) is not null) return;
        if (IsDisposed || Disposing) return;
        ShowStatus("Iniciando acompanhamento…");
        await Task.Run(_service.StartAgentDetached).ConfigureAwait(true);
    }

    // Enquanto este aparelho espera a aprovação da chave, recarrega os
    // aparelhos no ritmo da política de consultas; para quando aprovado.
    private async void AoAguardarAprovacao(object? sender, EventArgs e)
    {
        _aguardandoAprovacao.Interval = (int)(1000L * Valvotra.Autorizacao.PoliticaDeConsultasDoLivro.IntervaloDoLaco(
            DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            true,
            new DateTimeOffset(_inicioDaEspera, TimeSpan.Zero).ToUnixTimeSeconds(),
            false));
        if (_passadaDeAprovacaoEmCurso || _conta?.ValvotraId is null) return;
        if (_conta.AutorizadoComChaveAtual)
        {
            _aguardandoAprovacao.Stop();
            return;
        }
        _passadaDeAprovacaoEmCurso = true;
        try
        {
            await CarregarAparelhos("tela_aguardando");
            if (_conta.AutorizadoComChaveAtual) _aguardandoAprovacao.Stop();
        }
        catch (Exception)
        {
            // a passada falhou; o relógio tenta de novo
        }
        finally
        {
            _passadaDeAprovacaoEmCurso = false;
        }
    }

    internal static bool EstaNasFixacoes(string userId, Guid meu) =>
        Valvotra.Autorizacao.CasaDoLivro.FixacoesOuNenhuma(userId, null).ContainsKey(meu.ToString("d"));

    // Registra este aparelho, lista os da conta e os mostra; sem nenhum da
    // rede, mostra os lembrados no cache.
    private async Task CarregarAparelhos(string motivo)
    {
        if (_conta is null) return;
        var aparelhos = await _conta.RegistrarEListar(motivo, CancellationToken.None);
        if (IsDisposed || Disposing) return;
        _ultimaAtividade.UsarConta(_conta.UserId);
        foreach (var aparelho in aparelhos)
            _ultimaAtividade.Registrar(aparelho.ValvotraId.ToString(), aparelho.VistoEm);
        PreencherAparelhos(aparelhos.Count > 0 ? aparelhos : AparelhosLembrados());
        var avisoDeLimite = _conta.AvisoDeLimiteDeAparelhos;
        if (avisoDeLimite is not null && !_avisouLimiteDeAparelhos)
        {
            _avisouLimiteDeAparelhos = true;
            MessageBox.Show(this, avisoDeLimite, "Limite de aparelhos do plano",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        if (aparelhos.Count > 0)
            _miniaturasRemotas?.ManterSomenteAparelhosDaConta(aparelhos.Select(a => a.ValvotraId));
    }

    private IReadOnlyList<LorsaNex.Conta.AparelhoRegistrado> AparelhosLembrados()
    {
        if (_cacheDeAparelhos is null) return Array.Empty<LorsaNex.Conta.AparelhoRegistrado>();
        return
        [
            .. _cacheDeAparelhos.Ler().Aparelhos
                .Where(a => a.SaiuDaConta != true && Guid.TryParse(a.ValvotraId, out _))
                .Select(a => new LorsaNex.Conta.AparelhoRegistrado(
                    Guid.Parse(a.ValvotraId), a.Nome, a.Apelido, a.Plataforma, null, null, null, null)),
        ];
    }
}
