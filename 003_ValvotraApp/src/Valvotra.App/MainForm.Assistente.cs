/*
 * Runs the folder assistant and the first-use sequence for the main window, and checks indexed
 * folders on a background thread. AbrirAssistente shows FormAssistenteDePastas as a modal dialog
 * and hands it IncluirDoAssistente, which adds the drafted paths through _service. When the dialog
 * closes, AbrirAssistente stores the new mark through RegraDoAssistente and the disk store, then
 * posts TentarPrimeiraUtilizacao. That method takes a snapshot of the window's state and lets
 * OrdemDaPrimeiraUtilizacao choose the invite, the assistant or the tutorial, each posted with
 * BeginInvoke. SondarPastas fills _estadoDasPastas and _vaziaNaLeitura from a thread-pool task,
 * and EstadoDe and MostraPastaVazia read those dictionaries while painting.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using LorsaNex.Catalogo;
using LorsaNex.Conta;
using LorsaNex.Index;
using LorsaNex.Ipc;
using LorsaNex.Relay;
using Valvotra.App.Controls;
using Valvotra.App.Visual;
using Valvotra.Core.AssistenteDePastas;
using Valvotra.Core.Apresentacao;
using Valvotra.Core.Tutorial;
using Valvotra.App.Tutorial;
using Valvotra.Core.Visual;

namespace Valvotra.App;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Win32 import from dwmapi that sets an attribute on a window handle; the int it returns is an
    /// HRESULT.
    /// </summary>
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint janela, int atributo, ref int valor, int tamanho);

    /// <summary>
    /// Disk store for the assistant's mark; _marcaDoAssistente holds the copy in memory, which is
    /// updated even when the disk write fails.
    /// </summary>
    private readonly MarcaDoTutorialNoDisco _discoDoAssistente;
    private EstadoDaMarca _marcaDoAssistente;
    private readonly RascunhoNoDisco _rascunhoDoAssistente;
    private FormAssistenteDePastas? _assistente;
    /// <summary>
    /// Set as soon as an opening is attempted, and passed to OrdemDaPrimeiraUtilizacao as part of
    /// its snapshot.
    /// </summary>
    private bool _assistenteTentado;
    private bool _conviteAdiado;
    /// <summary>
    /// Read with Volatile.Read; any value above zero makes the window count as busy in
    /// TentarPrimeiraUtilizacao.
    /// </summary>
    private int _conviteNaFila;
    /// <summary>
    /// Set while a probe is running; _sondarDeNovo records requests that arrive during it, so at
    /// most one probe runs at a time.
    /// </summary>
    private bool _sondandoPastas;
    private bool _sondarDeNovo;
    /// <summary>
    /// Folder currently being read; compared case-insensitively and through RegraDoAssistente.Chave
    /// in MostraPastaVazia.
    /// </summary>
    private string? _raizEmLeitura;

    private MainForm.CliqueDireito _cliqueDireito;
    private AlvoDoMenu _alvoDoMenuAberto;
    private AlvoDoMenu _alvoDaAcao;
    private readonly ServicoDeConta _conta;
    private TableLayoutPanel? _corpo;
    private bool _recebidosCarregados;
    private ValvotraButton? _botaoExplorar;
    private ValvotraButton? _botaoAutorizacao;
    private Control? _perguntaDoEscopo;
    private FormExplorar? _explorar;
    private TourDoValvotra? _tour;
    private bool _primeiraVezConferida;
    private DecisaoDoUsoRemoto _usoRemoto;
    private bool _gatilhoDeAberturaEnviado;
    private bool _sessaoDosDownloadsAberta;
    private bool _acompanhando;
    private bool _acompanhandoPintado;
    private bool _atendendoRemoto;
    private string? _atendimentoRemoto;
    private IReadOnlyDictionary<string, bool>? _buscaNaoPronta;
    private string? _faixaDeAtualizacao;
    private AgentAtualizacaoPayload? _atualizacaoAtual;
    private bool _avisoDeAtualizacaoMostrado;
    private bool _conferindoAtualizacao;
    private bool _aberturaAvisada;
    private bool _revalidando;
    private bool _passadaDeAprovacaoEmCurso;
    private bool _indexando;
    private bool _consultando;
    private DateTime? _semRespostaDesde;
    private bool _avisouLimiteDeAparelhos;
    private IReadOnlyDictionary<string, string>? _semaforo;
    private bool? _canalDePresenca;
    private int _retomadaDosModelos;
    private IReadOnlyDictionary<string, bool>? _visualHabilitado;
    private AparelhoRegistrado? _aparelhoDoMenu;
    private ContextMenuStrip _menuDeAparelho;
    private BuscaEntreAparelhos? _buscaRemota;
    private ControladorVisualDaJanela _visual;
    private MiniaturasRemotasDaJanela _miniaturasRemotas;
    private IReadOnlyDictionary<string, bool>? _miniaturasSuportadas;
    private FormConfiguracoes? _janelaDeConfiguracoes;
    private volatile IReadOnlyDictionary<string, bool>? _explorarAnunciado;
    private volatile bool _mostrarMiniaturas;
    private bool _janelaPronta;
    private CoordenadorDaApresentacao? _convite;
    private CancellationTokenSource? _cancelarConvite;
    private CatalogoStore? _catalogo;
    private BuscaNoCatalogo? _buscaNoCatalogo;
    private CacheDeAparelhos? _cacheDeAparelhos;
    private CancellationTokenSource? _buscaEmVoo;
    private int _geracaoVisual;
    private FiltroDeConteudo _filtro;
    private FiltroDeConteudo _filtroDaBusca;
    private CancellationTokenSource? _buscaVisual;
    private AcionadorDoResultadoRemoto? _acionador;
    private const string ChaveLocal = "local";
    private const string ChaveVisual = "visual";
    private bool _ultimaBuscaAqui;
    private long _consultaEm;
    private SearchIndexStore.CursorDaBusca? _cursorLocal;
    private bool _carregandoLocais;
    private bool _falhouAoCarregarLocais;
    private bool _jaCarregouMaisLocais;
    private int _buscandoLocal;
    private bool _manterRolagem;
    private string? _consultaPintada;
    private string? _identidadeSelecionada;
    private bool _obrigatoriaMostradaNestaSessao;
    private ResultadoDoFiltroDePastas? _ultimoFiltroDePastas;
    private FormFiltroDePastas? _escolhaDasPastas;
    private const int AlturaCartaoPasta = 68;
    private const int AlturaCartaoResultado = 76;
    private const int LarguraFaixa = 268;
    private const int AlturaCartaoAparelho = 44;
    private const int AlturaCartaoAparelhoComAviso = 62;
    private const int AlturaCartaoAparelhoBloqueado = 80;
    private const int AlturaCabecalhoDeGrupo = 34;
    private const int AlturaAvisoDoAparelho = 48;
    // O recuo de cada cartão dentro do seu grupo.
    private const int RecuoDeSubsecao = 22;
    private Panel? _colunaFaixa;
    private TableLayoutPanel? _colunaAcoes;
    private Control? _colunaRotulo;
    private Control? _colunaMarca;
    private int _larguraAplicada;
    private const int LarguraDoAdicionar = 116;
    private const int AlturaDosBotoesDaColuna = 34;
    private const int LarguraDoSobreNoRodape = 64;
    private const int LarguraDoSair = 110;
    private const string FraseDePrivacidade = "Seus arquivos permanecem com você.";
    private const int RecuoDoTextoDeEstado = 34;
    private const int AlturaCartaoPastaIndisponivel = 104;
    private const int AlturaCartaoPastaVazia = 84;
    // Texto no topo e à esquerda; quebra as linhas como numa caixa de texto
    // e termina em reticências quando não cabe.
    private const TextFormatFlags FormatoDoAvisoDaPasta =
        TextFormatFlags.Top | TextFormatFlags.WordBreak |
        TextFormatFlags.TextBoxControl | TextFormatFlags.EndEllipsis;
    private const int ModoEscuroImersivo = 20;
    private readonly MarcaDoTutorialNoDisco _discoDoTutorial;
    private EstadoDaMarca _marcaDoTutorial;

    internal void AbrirAssistente(bool automatico)
    {
        // Allows only one assistant at a time, and none while the tour is open; ShowDialog(this)
        // and BeginInvoke also need a live handle.
        if (_assistente is not null || _tour is not null || IsDisposed || !IsHandleCreated)
        {
            return;
        }
        // Restores a minimized window first, so the modal dialog has a visible owner.
        if (WindowState == FormWindowState.Minimized)
        {
            WindowState = FormWindowState.Normal;
        }
        // Marked before reading folders, so the first-use order treats the assistant as tried even
        // if Guard fails below.
        _assistenteTentado = true;
        IReadOnlyList<IndexedFolder> pastas = [];
        // Guard wraps the service call; on failure the assistant is not shown.
        if (!Guard(() => pastas = _service.Folders()))
        {
            return;
        }
        // Disposed when the method returns, so Fim and PastasIncluidas are still readable after
        // ShowDialog.
        using var assistente = new FormAssistenteDePastas(
            automatico, LocaisDoWindows.Ler(),
            [.. pastas.Select(p => p.AbsolutePath)],
            _rascunhoDoAssistente,
            LocaisDoWindows.PodeSerPasta,
            IncluirDoAssistente);
        // Published so the reentry guard and IncluirDoAssistente's message box can both see the
        // open dialog.
        _assistente = assistente;
        DiarioDaJanela.Escrever(
            "ASSISTENTE DE PASTAS aberto (" + (automatico ? "sozinho" : "por Adicionar pasta")
            + ") · marca=" + RegraDoTutorial.Texto(_marcaDoAssistente));
            try
            {
                // The finally block clears _assistente even if ShowDialog throws, or later calls
                // would be blocked for good.
                assistente.ShowDialog(this);
            }
            finally
            {
                _assistente = null;
            }
        // A null result means the mark stays the same, so nothing is written.
        var marcaNova = RegraDoAssistente.AoEncerrar(
            _marcaDoAssistente, automatico, assistente.Fim);
        var gravou = false;
        if (marcaNova.HasValue)
        {
            _marcaDoAssistente = marcaNova.Value;
            // When no disk store exists, gravou stays false and the log line reports the mark as
            // not written.
            gravou = _discoDoAssistente?.Gravar(marcaNova.Value) ?? false;
        }
        DiarioDaJanela.Escrever(
            $"ASSISTENTE DE PASTAS encerrado: {assistente.Fim} · {assistente.PastasIncluidas} pasta(s) incluída(s)"
            + $" · rascunho={_rascunhoDoAssistente.Ler().Count} · marca={RegraDoTutorial.Texto(_marcaDoAssistente)}"
            + (marcaNova is null ? " (sem mudança)" : gravou ? " (gravada)" : " (NÃO GRAVOU)"));
        // A sequência inclui o assistente como primeira etapa. Ao
        // encerrar (manual ou automático), o gate recalcula e avança.
        if (!IsDisposed) BeginInvoke(TentarPrimeiraUtilizacao);
    }

    /// <summary>
    /// A decisão do que mostrar após o assistente pede o estado atual da janela.
    /// </summary>
    private void TentarPrimeiraUtilizacao()
    {
        // Skips the work while the window is closing or has no handle, because every branch below
        // posts through BeginInvoke.
        if (IsDisposed || Disposing || !IsHandleCreated)
        {
            return;
        }
        var carregado = _janelaPronta;
        var autenticado = _conta is not null;
        // Busy means any of these: an assistant or tour is open, an invite is queued, an owned
        // form is visible, or another form is active.
        var ocupada =
            _assistente is not null || _tour is not null || Volatile.Read(ref _conviteNaFila) > 0
            || OwnedForms.Any(f => f.Visible) || Form.ActiveForm != this;
        // The wait counts only once the stopwatch is running, so before the window is ready it is
        // never treated as elapsed.
        var esperaVencida = _desdeAJanelaPronta.IsRunning
            && _desdeAJanelaPronta.Elapsed >= OrdemDaPrimeiraUtilizacao.EsperaDoConvite;
        // With no invite coordinator this side counts as unresolved.
        var ladoLimpo = _convite?.Resolvido ?? false;
        // The decision rule lives in OrdemDaPrimeiraUtilizacao; this method only gathers the
        // snapshot and acts on the chosen step.
        switch (OrdemDaPrimeiraUtilizacao.Proximo(new SituacaoDaPrimeiraUtilizacao(
                    carregado, autenticado, ocupada, _conviteAdiado, ladoLimpo,
                    esperaVencida, _marcaDoAssistente,
                    _assistenteTentado,
                    _marcaDoTutorial, _primeiraVezConferida)))
        {
            case ProximoNaFrente.Convite:
                // Clears the postponed flag before showing the invite, so the next snapshot no
                // longer reports it as postponed.
                _conviteAdiado = false;
                BeginInvoke(MostrarConviteDaBuscaVisual); return;
            case ProximoNaFrente.Assistente:
                // Flags are set before posting, so a snapshot taken before the posted call runs
                // already reflects the chosen step.
                _assistenteTentado = true;
                BeginInvoke(() => AbrirAssistente(automatico: true)); return;
            case ProximoNaFrente.Tutorial:
                _primeiraVezConferida = true;
                BeginInvoke(() => IniciarTutorial(automatico: true)); return;
            // Nothing to show yet; a later call has to evaluate again.
            default: return;
        }
    }

    /// <summary>
    /// Returns the paths that could not be added; when the agent is unavailable the whole draft
    /// comes back as failed.
    /// </summary>
    private IReadOnlyList<string> IncluirDoAssistente(IReadOnlyList<string> rascunho)
    {
        if (!EnsureAgent(_assistente)) return rascunho;
        var falhou = new List<string>();
        string? motivo = null;
        string? incluido = null;
        // Adds the paths one at a time, and a failure does not stop the rest; exceptions that
        // IsExpected rejects propagate.
        foreach (var caminho in rascunho)
        {
            try
            {
                _service.AddFolder(caminho);
                incluido = caminho;
            }
            catch (Exception ex) when (IsExpected(ex))
            {
                falhou.Add(caminho);
                // Keeps only the first failure message, while incluido ends up as the last path
                // that succeeded.
                motivo ??= ex.Message;
            }
        }
        // Example: three drafted paths with one failure give foram = 2, so the plural message is
        // shown.
        var foram = rascunho.Count - falhou.Count;
        if (foram > 0)
        {
            ReloadFolders();
            ShowStatus(foram == 1
                ? "Localização adicionada: " + incluido + " — a indexação começou sozinha."
                : foram + " localizações adicionadas — a indexação começou sozinha.");
            // Progress tracking starts only when at least one path was added.
            _progresso.Start();
        }
        // motivo is non-null exactly when at least one path failed.
        if (motivo is not null)
        {
            var aviso = TextosDoAssistente.NaoFoiPossivelAbrir(falhou);
            ShowStatus(aviso + " " + motivo);
            // A janela do assistente é o dono da conversa enquanto ele está aberto —
            // posicionar a mensagem por cima de si.
            MessageBox.Show(_assistente ?? (IWin32Window)this, aviso + "\n\n" + motivo,
                "Valvotra", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        // The dialog uses this list, for example to keep the failed paths in its draft.
        return falhou;
    }

    // Isto aqui é só o dicionário preenchido pela sonda.
    private EstadoDaPasta EstadoDe(IndexedFolder pasta) =>
        _estadoDasPastas.TryGetValue(RegraDoAssistente.Chave(pasta.AbsolutePath), out var estado)
            ? estado : EstadoDaPasta.Ok;

    /// <summary>
    /// Keys are normalized with RegraDoAssistente.Chave, the same way the probe stores them.
    /// </summary>
    private bool MostraPastaVazia(IndexedFolder pasta, EstadoDaPasta estado)
    {
        var chave = RegraDoAssistente.Chave(pasta.AbsolutePath);
        var emLeitura = _raizEmLeitura is { } raiz && String.Equals(
            RegraDoAssistente.Chave(raiz), chave, StringComparison.OrdinalIgnoreCase);
        // A folder with no verdict passes null here; PastaVazia also gets the file count and
        // whether the folder is being read.
        return PastaVazia.Mostra(
            estado, _vaziaNaLeitura.GetValueOrDefault(chave), pasta.FileCount, emLeitura);
    }

    private void AtualizarRaizEmLeitura(string? raiz)
    {
        // Case-insensitive, so a change in letter case alone does not count as a new root; null to
        // null also counts as no change.
        if (String.Equals(raiz, _raizEmLeitura, StringComparison.OrdinalIgnoreCase))
        {
            return;  // nada mudou
        }
        _raizEmLeitura = raiz;
        // O aviso de pasta vazia depende da pasta em leitura: só repinta
        // quando alguma pasta foi confirmada vazia.
        if (_vaziaNaLeitura.Values.Any(v => v == true))
        {
            // Repaints from _ultimasPastas only if some folder has been proved empty, since only
            // those notices depend on the root.
            PreencherPastas(_ultimasPastas);
        }
    }

    /// <summary>
    /// Lê, fora da thread da janela, se cada pasta existe e se tem conteúdo.
    /// </summary>
    private void SondarPastas(IReadOnlyList<IndexedFolder> pastas)
    {
        // Needs a handle because the results come back through BeginInvoke.
        if (!IsHandleCreated || IsDisposed) return;
        if (_sondandoPastas)
        {
            // Já há uma leitura em curso: relê quando ela terminar.
            _sondarDeNovo = true;
            return;
        }
        _sondandoPastas = true;
        // Copies path and file count into an array before leaving the UI thread, so the task never
        // reads the caller's list.
        var alvos = pastas.Select(p => (p.AbsolutePath, p.FileCount)).ToArray();
        Task.Run(() =>
        {
            var estados = new Dictionary<string, EstadoDaPasta>(StringComparer.OrdinalIgnoreCase);
            var vazias = new Dictionary<string, bool?>(StringComparer.OrdinalIgnoreCase);
            foreach (var (caminho, arquivos) in alvos)
            {
                var chave = RegraDoAssistente.Chave(caminho);
                var estado = SondaDaPasta.Estado(caminho);
                estados[chave] = estado;
                // Only folders that exist and report zero files get an emptiness proof; all other
                // folders have no entry in vazias.
                if (estado == EstadoDaPasta.Ok && arquivos == 0)
                {
                    vazias[chave] = SondaDaPasta.VaziaComProva(caminho, null);
                }
            }
            return (estados, vazias);
        }).ContinueWith(t =>
        {
            // Checked before posting; the catch below handles the window being closed between this
            // check and BeginInvoke.
            if (IsDisposed || Disposing || !IsHandleCreated) return;
            try
            {
                BeginInvoke(() =>
                {
                    // Cleared on the UI thread whatever the outcome, so a faulted probe does not
                    // block later ones.
                    _sondandoPastas = false;
                    // If the task faulted or was cancelled, the previous dictionaries are kept
                    // unchanged.
                    if (t.Status == TaskStatus.RanToCompletion)
                    {
                        var mudouEstado = !MesmosEstados(t.Result.estados);
                        var mudouVazia = !MesmasVazias(t.Result.vazias);
                        if (mudouEstado)
                        {
                            // Replaces the whole map instead of merging, so folders no longer in
                            // the list drop out.
                            _estadoDasPastas.Clear();
                            foreach (var (chave, estado) in t.Result.estados)
                            {
                                _estadoDasPastas[chave] = estado;
                            }
                            // Registra os estados novos no diário, fora da thread da janela.
                            var linha = Valvotra.Core.AssistenteDePastas.SondaDaPasta
                                            .LinhaDoDiario(t.Result.estados.Values);
                            // Builds the log line on the UI thread from the results, then writes
                            // it on the pool.
                            Task.Run(() => DiarioDaJanela.Escrever(linha));
                        }
                        if (mudouVazia)
                        {
                            _vaziaNaLeitura.Clear();
                            foreach (var (chave, vazia) in t.Result.vazias)
                            {
                                _vaziaNaLeitura[chave] = vazia;
                            }
                        }
                        // Veredito novo obriga a repintura mesmo que o
                        // estado de uma pasta não tenha mexido: a prova
                        // chega depois e inverte o que ela mostra (PastaVazia).
                        if (mudouEstado || mudouVazia)
                        {
                            PreencherPastas(_ultimasPastas);
                        }
                    }
                    // The repeated probe uses the current _ultimasPastas, not the list this call
                    // received.
                    if (_sondarDeNovo)
                    {
                        // Chegou outro pedido durante a leitura: relê com as pastas atuais.
                        _sondarDeNovo = false;
                        SondarPastas(_ultimasPastas);
                    }
                });
            }
            catch (Exception ex) when (
                ex is ObjectDisposedException || ex is InvalidOperationException)
            {
                // Processo morrendo ou janela já fechada: nada a pintar.
            }
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// Equal counts, plus every new key holding the same value, mean the maps are equal; {A:Ok}
    /// against {A:Ok, B:Ok} fails on the count alone.
    /// </summary>
    private bool MesmosEstados(Dictionary<string, EstadoDaPasta> novos) =>
        novos.Count == _estadoDasPastas.Count
        && novos.All(p => _estadoDasPastas.TryGetValue(p.Key, out var e) && e == p.Value);

    /// <summary>
    /// Same check for nullable verdicts; a null stored value matches a null new value, because
    /// nullable == treats two nulls as equal.
    /// </summary>
    private bool MesmasVazias(Dictionary<string, bool?> novas) =>
        novas.Count == _vaziaNaLeitura.Count
        && novas.All(p => _vaziaNaLeitura.TryGetValue(p.Key, out var v) && v == p.Value);
}
