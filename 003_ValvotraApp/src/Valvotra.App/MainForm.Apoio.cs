/*
 * Helpers for the main window's search and device features. CarregarMaisVisuais fetches further
 * pages of visual results for one device. The nested classes bundle form state for callbacks that
 * run later: checking a device or the own account, running a local batch search, asking one device
 * for results, and delivering an item to this computer. Work that is awaited is checked against
 * the form's latest query, filter, generation and disposal before it writes to _ultimosEstados,
 * and each state change is followed by RemontarUltimaBusca.
 */
using System.Diagnostics;
using System.Windows.Forms;
using LorsaNex.Conta;
using LorsaNex.Index;
using LorsaNex.Ipc;
using LorsaNex.Par;
using LorsaNex.Relay;
using Valvotra.App.Visual;
using Valvotra.Core.Apresentacao;

namespace Valvotra.App;

sealed partial class MainForm : Form
{
    /// <summary>
    /// A null map gives an empty set. Otherwise only keys mapped to true are kept, so {a:true,
    /// b:false} gives {a}.
    /// </summary>
    internal static HashSet<string> ChavesMarcadas(IReadOnlyDictionary<string, bool> m)
        => m is null ? [] : m.Where(p => p.Value).Select(p => p.Key).ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Without a Chave, the key is title and path joined by a NUL. Titulo "x" and Caminho "/y" give
    /// "x\0/y".
    /// </summary>
    internal static string ChaveDoResultado(ResultadoRemoto r) => r.Chave ?? (r.Titulo + "\0" + r.Caminho);

    private bool ChecarSessaoDosDownloads() => _service.Cliente().SessaoDosDownloads(true, "abertura da janela");

    private sealed record CliqueDireito(AlvoDoMenu Alvo);

    private async Task CarregarMaisVisuais(Guid id)
    {
        if (_buscaRemota is null || _buscaEmVoo is not { } busca)
            return;
        // Returns early while a page is already loading for this device, so repeated clicks do not
        // send duplicate requests.
        if (!_ultimosEstados.TryGetValue(id, out var estado) || !estado.VisualHaMais || estado.CarregandoMaisVisual || estado.VisualCursor is not { } cursor)
            return;

        var consulta = _ultimaConsulta;
        var filtro = _filtroDaBusca;
        var geracao = _geracaoVisual;
        // The loading flag is set before the await, and the redraw shows it at once.
        _ultimosEstados[id] = estado with { CarregandoMaisVisual = true, FalhaAoCarregarMaisVisual = false };
        RemontarUltimaBusca();

        var lote = await _buscaRemota.PerguntarMais(id, consulta, filtro, cursor, _consultaEm);
        // The state is read again into atual after the await, because the entry may have changed
        // or been removed while the request ran.
        if (busca.IsCancellationRequested || IsDisposed || Disposing || geracao != _geracaoVisual || !_ultimosEstados.TryGetValue(id, out var atual))
            return;

        // A null Novos means the request failed. Loading ends and the failure is flagged, and the
        // cursor is kept.
        if (lote.Novos is null)
        {
            _ultimosEstados[id] = atual with { CarregandoMaisVisual = false, FalhaAoCarregarMaisVisual = true };
        }
        else
        {
            // Batch 1 is the first answer, so the first extra page is numbered 2. With
            // LotesVisuaisExtras 0 this passes 2.
            AnotarLoteRecebido(id, true, atual.LotesVisuaisExtras + 2, lote.Novos);
            var vistas = new HashSet<string>(atual.Resultados.Select(ChaveDoResultado), StringComparer.Ordinal);
            // HashSet.Add returns false for keys already shown or repeated within this page, so
            // only unseen results are added.
            var novos = lote.Novos.Where(r => vistas.Add(ChaveDoResultado(r))).ToList();
            _ultimosEstados[id] = atual with
            {
                Resultados = [.. atual.Resultados, .. novos],
                CarregandoMaisVisual = false,
                VisualHaMais = lote.HaMais,
                VisualCursor = lote.Cursor,
                LotesVisuaisExtras = atual.LotesVisuaisExtras + 1,
            };
            DiarioDaJanela.Escrever(DiagnosticoDaBusca.Linha(geracao, id, "visual-mais", novos.Count));
        }
        RemontarUltimaBusca();
    }

    private async Task<DesfechoDaConsulta<SearchIndexStore.LoteDaBusca>> ConsultarLocalMarcandoAsync(string query, FiltroDeConteudo filtro)
    {
        // The counter rises and falls around every local query. The finally block lowers it even
        // when the query throws.
        _buscandoLocal++;
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, so the decrement runs on the same
            // thread as the increment.
            return await PedirConsultaLocal(query, filtro, "Buscando…").ConfigureAwait(true);
        }
        finally
        {
            _buscandoLocal--;
        }
    }

    private sealed class ContextoDoAparelho
    {
        public Guid quem;
        public ServicoDeConta conta;
        public MainForm form;
        public Guid meu;
        internal bool EhQuem(AparelhoRegistrado a) => a.ValvotraId == quem;
        internal string TokenAgora() => conta.AccessTokenAgora;
        /// <summary>
        /// Matches the id against the "d" form of each listed Guid, ignoring case. Gives null when
        /// no device matches.
        /// </summary>
        internal string NomeNaLista(string id) => form._aparelhos.Items.OfType<AparelhoRegistrado>().FirstOrDefault(a => string.Equals(a.ValvotraId.ToString("d"), id, StringComparison.OrdinalIgnoreCase))?.NomeExibido;
        internal string NomeNoCache(string id)
        {
            var cache = form._cacheDeAparelhos;
            // Gives null when the form has no device cache.
            return cache is null ? null : CacheDeAparelhos.NomePorId(id, [], () => cache.Ler().Aparelhos);
        }
        internal bool EhMeu(AparelhoRegistrado a) => a.ValvotraId == meu;
        internal bool EhMeuLembrado(AparelhoLembrado a) => string.Equals(a.ValvotraId, meu.ToString("d"), StringComparison.OrdinalIgnoreCase);
        internal Task AvisarLivroMudou() => form.AvisarQueOLivroMudouAsync(conta);
        internal Task RecarregarAparelhos() => form.CarregarAparelhos("tela_abriu");
        internal bool PrimeiroPorConfirmar() => conta.PrimeiroAparelhoPorConfirmar;
    }

    private sealed class LoteLocal
    {
        public MainForm form;
        public string query;
        public FiltroDeConteudo filtro;
        internal SearchIndexStore.LoteDaBusca BuscarLote(CancellationToken ct) => form._service.BuscarLote(query, filtro, null, ct);
    }

    private sealed class BuscaNoAparelho
    {
        public CancellationTokenSource busca;
        public MainForm form;
        public bool conferirGeracao;
        public int geracao;
        public string consulta;
        public FiltroDeConteudo filtro;
        public BuscaEntreAparelhos buscaRemota;
        public Guid id;
        public AparelhoRegistrado aparelho;
        public bool visual;
        public long consultaEm;
        public Stopwatch relogio;

        /// <summary>
        /// An answer counts only while the search is live, the form exists and remote use is
        /// allowed. The query and filter must still equal the form's latest, and the generation
        /// must match when conferirGeracao is set.
        /// </summary>
        internal bool AindaVale()
        {
            if (busca.IsCancellationRequested || form.IsDisposed || form.Disposing || form.UsoRemotoNegado)
                return false;
            if (conferirGeracao && geracao != form._geracaoVisual)
                return false;
            return string.Equals(consulta, form._ultimaConsulta, StringComparison.Ordinal) && filtro == form._filtroDaBusca;
        }

        internal async Task<EstadoDaBuscaRemota> Perguntar(TimeSpan espera)
        {
            // AindaVale is passed as a callback so the remote search can check validity while it
            // waits.
            var estado = await buscaRemota.Perguntar(id, aparelho.NomeExibido, consulta, visual, filtro, consultaEm, espera, AindaVale);
            if (AindaVale())
                AnotarLoteRecebido(id, estado.Erro == null && estado.VisualExecutada.GetValueOrDefault(), 1, estado.Resultados);
            return estado;
        }

        internal void RegistrarVisualPendente(EstadoDaBuscaRemota e)
        {
            form._ultimosEstados[id] = e with { VisualPendente = true };
            AnotarVisuaisRecebidos(id, e, geracao);
            form.RemontarUltimaBusca();
        }

        internal TimeSpan Decorrido() => relogio.Elapsed;

        /// <summary>
        /// Cancellation is swallowed, so a cancelled wait returns normally and callers must check
        /// AindaVale afterwards.
        /// </summary>
        internal async Task Esperar(TimeSpan intervalo)
        {
            try
            {
                await Task.Delay(intervalo, busca.Token);
            }
            catch (OperationCanceledException)
            {
            }
        }
    }

    private sealed class EntregaDoItem
    {
        public string local;
        public string jaTenho;
        public MainForm form;
        public ChaveDoItem chave;

        /// <summary>
        /// Each delivery gives (path, error message) with one of them null. Items already on this
        /// computer ignore the progress callback.
        /// </summary>
        internal Task<(string, string)> JaLocal(Action<string> _) => Task.FromResult<(string, string)>((local, null));

        internal Task<(string, string)> JaRecebido(Action<string> _) => Task.FromResult<(string, string)>((jaTenho, null));

        /// <summary>
        /// Runs on the thread pool. The first download does not use the cloud. When
        /// ConviteDoICloud.DevePerguntar says so, the user is asked through a blocking Invoke on
        /// the UI thread, and a refusal ends with a message.
        /// </summary>
        internal Task<(string, string)> TrazerDoAparelho(Action<string> andamento) => Task.Run<(string, string)>(() =>
        {
            // Sizes are shown only when a total is known, that is when Totais > 0.
            void Progresso(AgentDownloadPayload p) => andamento(p.Totais > 0L
                ? "Baixando para este computador… " + FormArquivosRecebidos.Tamanho(p.Recebidos) + " de " + FormArquivosRecebidos.Tamanho(p.Totais)
                : "Baixando para este computador…");

            AgentDownloadPayload Baixar(bool nuvem) => form._service.Baixar(chave.ValvotraId, chave.Titulo, chave.Caminho, Progresso, chave.Identidade, chave.Assinatura, nuvem);

            andamento("Baixando para este computador…");
            var d = Baixar(false);
            if (ConviteDoICloud.DevePerguntar(d.Estado, false))
            {
                var aceitou = false;
                form.Invoke(new Func<bool>(() => aceitou = form.PerguntarSeBaixaDoICloud(d.Motivo)));
                if (!aceitou)
                    return (null, "Nada foi baixado.");
                d = Baixar(true);
            }
            // Success needs state "recebido" and a non-null final path. Anything else returns the
            // download's reason or a default message.
            if (d.Estado == "recebido" && d.CaminhoFinal is string caminho)
                return (caminho, null);
            return (null, d.Motivo ?? "Não deu para trazer o arquivo para este computador.");
        });
    }

    private static class AcoesDaLista
    {
        /// <summary>
        /// A device notice counts as an action item only when its action is not Nenhuma.
        /// </summary>
        internal static bool EhItemComAcao(object item) => item is ContinuacaoDasFotos || item is AvisoDoAparelho { Acao: not AcaoDoUsoRemoto.Nenhuma };

        internal static void AnotarRolagemSozinha(int antes, int depois)
        {
            var linhaDoDiario = $"CLIQUE b{BuildDaJanela} rolou a lista sozinho · topo {antes}→{depois}";
            // The log write runs off the UI thread and is not awaited.
            _ = Task.Run(() => DiarioDaJanela.Escrever(linhaDoDiario));
        }
    }
}
