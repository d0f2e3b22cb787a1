/*
 * Polls the background agent on each timer tick and turns its state into status text, presence and
 * semaphore bookkeeping, and device-strip refreshes. It also runs searches on this computer and on
 * the selected remote devices, pages local results with a cursor, and coordinates the visual
 * (image) search, which may have to wait for presence before a device is asked. A search runs in a
 * fixed order: the local query comes first, then the last-search fields are replaced, then a
 * decision is made for each device, the visual wait is opened, the results are redrawn, and
 * finally the devices that are not pending are asked concurrently. Pending devices are asked
 * later, from ResolverPendenciasVisuais, once a tick brings new presence. Responses are kept or
 * dropped by comparing the shared cancellation source, the _consultaEm search number and the
 * _geracaoVisual generation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using LorsaNex.Conta;
using LorsaNex.Catalogo;
using LorsaNex.Index;
using LorsaNex.Ipc;
using LorsaNex.Par;
using LorsaNex.Relay;
using Valvotra.App.Visual;
using Valvotra.Core;
using Valvotra.Core.Apresentacao;
using Valvotra.Core.Visual;

namespace Valvotra.App;

internal sealed partial class MainForm
{
    /// <summary>
    /// Redraws the device strip only if the presence channel changed or some Registrar call
    /// reported a change. A null map still updates the channel and leaves recorded activity as it
    /// was.
    /// </summary>
    private void AtualizarUltimaPresenca(
        IReadOnlyDictionary<string, DateTimeOffset>? ultima, bool? canal)
    {
        // The channel is compared before it is overwritten. The |= below does not short-circuit,
        // so every entry is registered even after the first change is found.
        bool mudou = _canalDePresenca != canal;
        _canalDePresenca = canal;
        if (ultima is not null)
            foreach (var (id, visto) in ultima)
                mudou |= _ultimaAtividade.Registrar(id, visto);
        if (mudou)
            AtualizarFaixaDeAparelhos();
    }

    /// <summary>
    /// Only the key sets produced by ChavesMarcadas are compared, so a new map whose set is the
    /// same replaces the old one without redrawing the strip.
    /// </summary>
    private void AtualizarBuscaNaoPronta(IReadOnlyDictionary<string, bool> novo)
    {
        var mudou = !ChavesMarcadas(_buscaNaoPronta).SetEquals(ChavesMarcadas(novo));
        _buscaNaoPronta = novo;
        if (mudou)
            AtualizarFaixaDeAparelhos();
    }

    /// <summary>
    /// Two nulls are equal and one null is not. Otherwise the maps must match in count and in every
    /// key's value, so {a:"x"} against {a:"y"} gives false.
    /// </summary>
    private static bool MesmoSemaforo(
        IReadOnlyDictionary<string, string>? a, IReadOnlyDictionary<string, string>? b)
    {
        if (a is null || b is null) return a is null && b is null;
        if (a.Count != b.Count) return false;
        foreach (var (chave, valor) in a)
            if (!b.TryGetValue(chave, out var outro) || outro != valor) return false;
        return true;
    }

    /// <summary>
    /// An async void timer handler. The first three calls run on every tick, even while an earlier
    /// poll is still awaiting; _consultando only stops overlapping AgentStateAsync calls.
    /// </summary>
    private async void OnProgressTick(object? sender, EventArgs e)
    {
        IniciarConviteDaBuscaVisual();
        TentarPrimeiraUtilizacao();
        _visual?.AcompanharInstalacao();
        if (_consultando) return;

        _consultando = true;
        AgentStatePayload? state;
        try
        {
            state = await _service.AgentStateAsync().ConfigureAwait(true);
        }
        finally
        {
            // Reset in finally so that a failed poll does not block every later tick.
            _consultando = false;
        }

        // Runs whenever the agent answered, before the disposal check below.
        if (state is not null)
            CarregarRecebidosUmaVez();
        if (IsDisposed || Disposing) return;
        // A null state means the agent did not answer. Flags, presence, semaphore and visual maps
        // are cleared so that searches do not rely on stale presence.
        if (state is null)
        {
            // ??= keeps the time of the first missed poll, so the elapsed time below grows across
            // consecutive misses.
            _semRespostaDesde ??= DateTime.UtcNow;
            _indexando = false;
            _acompanhando = false;
            _canalDePresenca = null;
            AtualizarSemaforo(null);
            _visualHabilitado = null;
            _miniaturasSuportadas = null;
            _explorarAnunciado = null;
            ResolverPendenciasVisuais();
            var antes = DateTime.UtcNow - _semRespostaDesde;
            // Shows the starting text while less than EsperaDePartida has passed since the first
            // miss, and the "not following changes" text after that.
            ShowStatus(antes < EsperaDePartida
                ? "Iniciando acompanhamento…"
                : "O Valvotra não está acompanhando alterações agora. A busca continua funcionando.");
            return;
        }

        // Cleared on any answer, so the next outage measures its wait from scratch.
        _semRespostaDesde = null;
        _acompanhando = true;
        _atendendoRemoto = state.RelayConectado;
        _atendimentoRemoto = state.AtendimentoRemoto;
        AtualizarUsoRemoto(state.UsoRemoto);
        AtualizarUltimaPresenca(state.UltimaPresenca, state.CanalDePresenca);
        AtualizarSemaforo(state.Semaforo);
        _visualHabilitado = state.VisualHabilitado;
        AtualizarBuscaNaoPronta(state.BuscaNaoPronta);
        ResolverPendenciasVisuais();
        AtualizarBadgeDosRecebidos(state.RecebidosNaoVistos);
        AvisarRecebimentos(state.RecebimentosConcluidos, state.UltimoRemetente);
        // A null map becomes empty, so later lookups see the map as known but without entries.
        _miniaturasSuportadas = state.MiniaturasSuportadas ?? new Dictionary<string, bool>();
        _explorarAnunciado = state.Explorar;
        AplicarMostrarMiniaturas(state.MostrarMiniaturasRemotas ?? false);
        AtualizarInteresseDasMiniaturas();
        AtualizarRaizEmLeitura(state.IndexingRoot);

        var indexingRoot = state.IndexingRoot;
        // While the agent reports a root it is reading, the status shows progress and the method
        // stops here. With Adiados 0 and QueueLength 3, the text ends in " · 3 na fila".
        if (indexingRoot is not null)
        {
            _indexando = true;
            // The trailing separator is trimmed first, because GetFileName of a path ending in a
            // separator returns an empty string.
            var pasta = Path.GetFileName(indexingRoot.TrimEnd(Path.DirectorySeparatorChar));
            var adiados = state.Adiados > 0 ? $" · {state.Adiados:N0} pesados no fim" : string.Empty;
            var fila = state.QueueLength > 0 ? $" · {state.QueueLength} na fila" : string.Empty;
            ShowStatus(
                $"Lendo {pasta} — {state.Found:N0} processados · " +
                $"{state.Extracted:N0} com conteúdo pesquisável{adiados}{fila}");
            return;
        }

        // When indexing ends, the folder list is reloaded once and the flag is cleared; later idle
        // ticks only refresh the text.
        if (_indexando)
        {
            _indexando = false;
            ReloadFolders();
            ShowStatus(TextoDeOcioso(state.WatchedRoots));
            return;
        }

        ShowStatus(TextoDeOcioso(state.WatchedRoots));
    }

    /// <summary>
    /// Uses the remote-service fields stored by the most recent successful poll.
    /// </summary>
    private string TextoDeOcioso(int pastas) =>
        TextoDeOcioso(pastas, _atendendoRemoto, _atendimentoRemoto);

    /// <summary>
    /// O ocioso diz mais que a contagem de pastas: diz também se esta máquina
    /// está atendendo buscas remotas.
    /// </summary>
    internal static string TextoDeOcioso(int pastas, bool conectado, string? atendimento)
    {
        // A null atendimento reads the same as "pronto", and any value not listed falls to the
        // generic "unavailable" text.
        if (!conectado)
            return $"Acompanhando {pastas} pasta(s) automaticamente";
        return atendimento switch
        {
            null or "pronto" => $"Acompanhando {pastas} pasta(s) · Atendendo buscas do seu iPhone",
            "sem-cofre" =>
                $"Acompanhando {pastas} pasta(s) · Busca remota ainda indisponível: chaves deste computador não abertas",
            "sem-livro" =>
                $"Acompanhando {pastas} pasta(s) · Busca remota ainda indisponível: autorizações deste computador não carregadas",
            _ => $"Acompanhando {pastas} pasta(s) · Busca remota ainda indisponível neste computador",
        };
    }

    private void OnQueryKeyDown(object? sender, KeyEventArgs e)
    {
        // Only Enter starts a search. SuppressKeyPress stops the key from being passed on to the
        // text box.
        if (e.KeyCode != Keys.Enter) return;

        e.SuppressKeyPress = true;
        RunSearch();
    }

    /// <summary>
    /// Stores the filter first, so an empty query only remembers it. Otherwise, if the new filter
    /// does not ask for visual search, the visual section and visual wait are dropped and the last
    /// results are redrawn under the new filter before the search runs again.
    /// </summary>
    private void AoMudarFiltro()
    {
        _filtro = _seletorDeFiltro.Selecionado;
        if (_busca.Consulta.Trim().Length == 0) return;
        if (!RegraDaBuscaVisual.PedirVisual(_filtro))
        {
            _visual?.Limpar();
            _esperaVisual.Cancelar();
            _filtroDaBusca = _filtro;
            RemontarUltimaBusca();
        }
        RunSearch();
    }

    /// <summary>
    /// A próxima página da consulta que está na tela: o cursor fica onde a
    /// página anterior terminou e a soma entra na mesma lista.
    /// </summary>
    private async Task CarregarMaisLocaisAsync()
    {
        var cursor = _cursorLocal;
        // Stops when there is no next page (null cursor), when a page is already loading, or while
        // a local search is in flight.
        if (cursor is null || _carregandoLocais || _buscandoLocal > 0) return;

        // The query, filter and search number are captured before the await. If a new search
        // starts meanwhile, consultaEm no longer matches and the page is discarded.
        var consulta = _ultimaConsulta;
        var filtro = _filtroDaBusca;
        var consultaEm = _consultaEm;
        _carregandoLocais = true;
        _falhouAoCarregarLocais = false;
        // Redraws first so the loading state is visible while the page is fetched.
        RemontarUltimaBusca();
        var desfecho = await _consultaLocal.Pedir(ct =>
            _service.BuscarLote(consulta, filtro, cursor, ct));
        _carregandoLocais = false;
        if (!desfecho.Vigente || IsDisposed || Disposing || consultaEm != _consultaEm)
            return;
        // Keeps the scroll position so the appended page does not jump the list back to the top.
        _manterRolagem = true;
        if (desfecho.Erro is { } erroLocal)
        {
            // Unexpected errors are rethrown with their original stack trace. Expected ones only
            // set the failure flag shown by the redraw.
            if (!IsExpected(erroLocal))
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(erroLocal);
            _falhouAoCarregarLocais = true;
        }
        else if (desfecho.Valor is { } lote)
        {
            // The new page is appended to the existing list. A null Proximo in the batch ends
            // paging.
            _ultimosLocais = [.. _ultimosLocais, .. lote.Itens];
            _cursorLocal = lote.Proximo;
            _jaCarregouMaisLocais = true;
        }
        RemontarUltimaBusca();
    }

    private async void RunSearch()
    {
        // With an empty query the visual section and its wait are cleared and a prompt is shown;
        // no search is started.
        var query = _busca.Consulta.Trim();
        if (query.Length == 0)
        {
            if (_visual?.SecaoVisivel == true)
            {
                _visual.Limpar();
                RemontarUltimaBusca();
            }
            _visual?.Limpar();
            _esperaVisual.Cancelar();
            ShowStatus("Digite algo para buscar.");
            return;
        }

        // The previous search's cancellation source is cancelled and disposed. Earlier awaits
        // check their own captured source, so their late results are ignored.
        _buscaEmVoo?.Cancel();
        _buscaEmVoo?.Dispose();
        _manterRolagem = false;
        var estaBusca = new CancellationTokenSource();
        _buscaEmVoo = estaBusca;
        // Searches here when the account has no id, or when this computer's own id is among the
        // selected devices.
        var buscaAqui = _conta?.ValvotraId is not { } minhaConta
            || _selecionados.Contains(minhaConta);
        var filtro = _filtro;
        IReadOnlyList<SearchHit> locais = [];
        SearchIndexStore.CursorDaBusca? cursorLocal = null;
        if (buscaAqui)
        {
            var desfecho = await ConsultarLocalMarcandoAsync(query, filtro);
            // Gives up if _consultaLocal marks the result as superseded, the search was replaced,
            // or the form is going away.
            if (!desfecho.Vigente || estaBusca.IsCancellationRequested
                || IsDisposed || Disposing) return;
            // The error is rethrown inside Guard, and a false return from Guard ends the search
            // before any last-search field is touched.
            if (!Guard(() =>
            {
                if (desfecho.Erro is { } erro)
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(erro);
            })) return;
            locais = desfecho.Valor?.Itens ?? [];
            cursorLocal = desfecho.Valor?.Proximo;
        }

        // The last-search fields are replaced only after the local await, so a superseded search
        // never leaves them half-updated.
        _filtroDaBusca = filtro;
        _manterRolagem = false;
        _miniaturasRemotas?.NovaPesquisa();
        var remotos = AparelhosMarcadosRemotos();
        // When remote use is denied, no catalog query is made and the catalog hits are empty.
        _ultimosDoCatalogo = UsoRemotoNegado
            ? new Dictionary<Guid, IReadOnlyList<AcertoDoCatalogo>>()
            : ConsultarCatalogo(query, remotos, filtro);
        _ultimaBuscaAqui = buscaAqui;
        _ultimosLocais = locais;
        _cursorLocal = cursorLocal;
        _carregandoLocais = false;
        _falhouAoCarregarLocais = false;
        _jaCarregouMaisLocais = false;
        _ultimosRemotos = remotos;
        SelecaoDasPastasNaNovaBusca(query, buscaAqui, remotos);
        _ultimaConsulta = query;
        // Um número por busca: resposta de uma anterior não entra em uma
        // pendência nova. Nunca fica abaixo do número da busca anterior.
        var consultaEm = Math.Max(
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), _consultaEm + 1);
        // Example: if the previous search took 5000 and the clock now reads 4990, this search gets
        // 5001.
        _consultaEm = consultaEm;
        // A decisão de cada aparelho sai de uma porta só, pura.
        var visualPorDestino = new Dictionary<Guid, bool>();
        var decisoes = new List<(Guid destino, DecisaoVisual decisao)>();
        // Ainda sem semáforo ou visual lidos, a presença é pedida agora — só
        // em busca remota.
        if (remotos.Count > 0 && (_semaforo is null || _visualHabilitado is null))
        {
            // One immediate poll; cancellation and disposal are checked again after it.
            await AtualizarPresencaAgoraAsync();
            if (estaBusca.IsCancellationRequested || IsDisposed || Disposing) return;
        }
        // Each remote device ends up in exactly one state: the plan state, offline, or asking with
        // a visual decision.
        _ultimosEstados.Clear();
        var paraPerguntar = new List<AparelhoRegistrado>();
        foreach (var aparelho in remotos)
        {
            // Sem plano utilizável, o aparelho recebe o estado do plano em vez
            // da pergunta.
            if (EstadoPeloPlano() is { } semPlano)
            {
                _ultimosEstados[aparelho.ValvotraId] = semPlano;
                decisoes.Add((aparelho.ValvotraId, DecisaoVisual.Semear));
                continue;
            }

            string? cor = null;
            // cor stays null when no semaphore has been read or it has no entry for this device.
            _semaforo?.TryGetValue(aparelho.ValvotraId.ToString(), out cor);
            if (ForaDoAr(aparelho))
            {
                _ultimosEstados[aparelho.ValvotraId] =
                    EstadoDaBuscaRemota.ForaDoAr(aparelho.NomeExibido);
                decisoes.Add((aparelho.ValvotraId, DecisaoVisual.Semear));
                continue;
            }

            _ultimosEstados[aparelho.ValvotraId] = EstadoDaBuscaRemota.Perguntando();
            paraPerguntar.Add(aparelho);
            var decisao = DecisaoVisualDaBusca.Decidir(
                filtro, cor, AnunciadoPor(aparelho.ValvotraId));
            decisoes.Add((aparelho.ValvotraId, decisao));
            // Only devices that will be asked get an entry, and only those are looked up when
            // asking below.
            visualPorDestino[aparelho.ValvotraId] = decisao == DecisaoVisual.Preparar;
        }

        // Devices whose decision is Responder are waiting on presence and are left out of the
        // immediate questions.
        var pendentes = decisoes
            .Where(d => d.decisao == DecisaoVisual.Responder)
            .Select(d => d.destino)
            .ToHashSet();
        // The generation returned here tags this search's visual wait, so later resolutions and
        // late answers can be matched against it.
        var geracaoDestaBusca = _esperaVisual.Abrir(decisoes, filtro);
        _geracaoVisual = geracaoDestaBusca;
        _consultaVisual = query;
        _buscaVisual = estaBusca;
        if (RegraDaBuscaVisual.PedirVisual(filtro))
            DispararBuscaVisual(query, buscaAqui, remotos.Count);
        else
            // Sem filtro visual, o convite da consulta anterior ficaria na
            // tela sem dono.
            _visual?.Limpar();
        RemontarUltimaBusca();

        // Nothing more to do when no device is to be asked or there is no remote search client.
        if (paraPerguntar.Count == 0 || _buscaRemota is null) return;
        // Os pendentes esperam a presença e são perguntados por
        // ResolverPendenciasVisuais.
        await Task.WhenAll(paraPerguntar.Where(a => !pendentes.Contains(a.ValvotraId))
            .Select(aparelho => PerguntarAoAparelhoAsync(
                aparelho, query, visualPorDestino[aparelho.ValvotraId], filtro,
                estaBusca, geracaoDestaBusca, conferirGeracao: false, consultaEm)));
    }

    /// <summary>
    /// O que o aparelho anunciou sobre a busca visual, ou <c>null</c> se ainda
    /// não se sabe.
    /// </summary>
    private bool? AnunciadoPor(Guid id) =>
        _visualHabilitado is not null && _visualHabilitado.TryGetValue(
            id.ToString(), out var sim) ? sim : null;

    /// <summary>
    /// Atualiza o semáforo e o visual habilitado sem esperar o próximo
    /// <c>ProgressTick</c>.
    /// </summary>
    private async Task AtualizarPresencaAgoraAsync()
    {
        // A one-off poll that ignores _consultando. A null state leaves the semaphore and visual
        // maps unchanged.
        var state = await _service.AgentStateAsync().ConfigureAwait(true);
        if (state is null || IsDisposed || Disposing) return;
        AtualizarSemaforo(state.Semaforo);
        _visualHabilitado = state.VisualHabilitado;
    }

    /// <summary>
    /// Relê os semáforos e pergunta aos aparelhos cuja espera visual se
    /// resolveu.
    /// </summary>
    private void ResolverPendenciasVisuais()
    {
        // Does nothing while nothing is pending, or when the current visual search is missing or
        // cancelled.
        if (_esperaVisual.Pendentes == 0 || _buscaVisual is not { IsCancellationRequested: false })
            return;
        var busca = _buscaVisual;
        var geracao = _geracaoVisual;
        // Reavaliar receives a callback that reads the current semaphore color and announcement
        // for each destination. Each resolution it yields is asked without awaiting, using the
        // search, query and generation captured here.
        foreach (var resolucao in _esperaVisual.Reavaliar(
            geracao, destino =>
            {
                string? cor = null;
                _semaforo?.TryGetValue(destino.ToString(), out cor);
                return (cor, AnunciadoPor(destino));
            }))
            _ = PerguntarDepoisDaPresencaAsync(resolucao, busca, _consultaVisual, geracao);
    }

    /// <summary>
    /// Pergunta ao aparelho depois que a presença resolveu a espera visual,
    /// ou o marca como fora do ar se não houver pergunta a fazer.
    /// </summary>
    private async Task PerguntarDepoisDaPresencaAsync(
        ResolucaoVisual resolucao, CancellationTokenSource busca,
        string consulta, int geracao)
    {
        // A device no longer among the last search's remotes is skipped.
        var aparelho = _ultimosRemotos.FirstOrDefault(a => a.ValvotraId == resolucao.Destino);
        if (aparelho is null) return;

        // With no question to ask, or no remote client, the device is shown as offline.
        if (!resolucao.Perguntar || _buscaRemota is null)
        {
            _ultimosEstados[resolucao.Destino] = EstadoDaBuscaRemota.ForaDoAr(aparelho.NomeExibido);
            RemontarUltimaBusca();
            return;
        }

        // When the wait ended by timeout, the user is told that the name results are being shown
        // instead.
        if (string.Equals(resolucao.Evento, "visual-timeout", StringComparison.Ordinal))
            ShowStatus(
                $"{aparelho.NomeExibido} não confirmou a busca por imagem a tempo; " +
                "mostrando os resultados por nome.");

        // conferirGeracao is true here, so an answer that arrives after a newer visual generation
        // opened is dropped.
        await PerguntarAoAparelhoAsync(
            aparelho, consulta, resolucao.Visual, _filtroDaBusca, busca, geracao,
            conferirGeracao: true, _consultaEm);
    }

    /// <param name="conferirGeracao">
    /// Se a resposta só vale enquanto a geração visual ainda for a vigente;
    /// tarde demais, ela é descartada.
    /// </param>
    private async Task PerguntarAoAparelhoAsync(
        AparelhoRegistrado aparelho, string consulta, bool visual,
        FiltroDeConteudo? filtro, CancellationTokenSource busca, int geracao,
        bool conferirGeracao, long consultaEm)
    {
        // The field is read once, so it clearing during the awaits does not affect this question.
        var buscaRemota = _buscaRemota;
        if (buscaRemota is null) return;
        var id = aparelho.ValvotraId;
        var relogio = Stopwatch.StartNew();
        // Each answer stays valid only while the search is not cancelled and, when asked for, the
        // generation is still current.
        bool AindaVale() => !busca.IsCancellationRequested
            && (!conferirGeracao || geracao == _geracaoVisual);
        // A primeira resposta pode já dizer que a miniatura "ainda não chega
        // aqui": o relay repergunta, sozinho, passada a janela.
        var estado = await SegundaChanceDaBuscaVisual.PerguntarComEsperaAsync(
            prazo => buscaRemota.Perguntar(id, aparelho.Nome, consulta, visual, filtro ?? FiltroDeConteudo.Todos, consultaEm, prazo, AindaVale),
            e => new SegundaChanceDaBuscaVisual.LeituraDaResposta(
                e.Erro is null, e.VisualExecutada, e.VisualMotivo),
            AindaVale,
            _ => AnotarRetardadoPeloRelogio(id, geracao, relogio.Elapsed),
            visual, id,
            DiarioDaJanela.Escrever,
            () => SegundaChanceDaBuscaVisual.PrazoTotal - _esperaVisual.OrcamentoRestante(geracao, id, DateTimeOffset.UtcNow),
            espera => _esperaVisual.AguardarAberturaDoângulo(geracao, id, espera));
        // A null state, or one that is no longer valid, is dropped without touching the display.
        if (estado is null || !AindaVale()) return;
        _ultimosEstados[id] = estado;
        AnotarVisuaisRecebidos(id, estado, geracao);
        RemontarUltimaBusca();

        // Only a successful answer writes the final line. Example: 7 results of which 2 are visual
        // are logged as 5 and 2.
        if (estado.Erro is null)
        {
            var visuaisRecebidos = estado.Resultados.Count(r =>
                r.AchadoEm == ChaveVisual);
            DiarioDaJanela.Escrever(SegundaChanceDaBuscaVisual.LinhaFinal(
                id, estado.Resultados.Count - visuaisRecebidos, visuaisRecebidos,
                visual, estado.VisualExecutada, estado.VisualMotivo));
        }
    }

    /// <summary>
    /// Anota no diário da janela as chaves visuais de um lote recebido de um
    /// aparelho, quando a busca visual foi executada.
    /// </summary>
    private static void AnotarLoteRecebido(
        Guid destino, bool executada, int pagina, IEnumerable<ResultadoRemoto> resultados)
    {
        // Writes nothing unless visual search ran. The line is written on the thread pool without
        // being awaited.
        if (!executada) return;
        var visuais = resultados
            .Where(r => r.AchadoEm == ChaveVisual)
            .Select(r => r.Chave)
            .ToList();
        var linha = AssinaturaDeLote.Linha(
            "remoto-recebido de=" + IdCurto.De(destino), pagina, visuais);
        _ = Task.Run(() => DiarioDaJanela.Escrever(linha));
    }

    private static void AnotarRetardadoPeloRelogio(
        Guid destino, int geracao, TimeSpan medido)
    {
        // Logging happens only when VALVOTRA_ANOTAR_MANHA is set to a non-blank value.
        if (string.IsNullOrWhiteSpace(
            Environment.GetEnvironmentVariable("VALVOTRA_ANOTAR_MANHA")))
            return;
        DiarioDaJanela.Escrever(DiagnosticoDaBusca.Linha(geracao, destino, "visual-retardado")
            + $" visual=recebido {(int)medido.TotalMilliseconds} ms depois pelo relógio");
    }

    /// <summary>
    /// Anota no diário quantos achados visuais chegaram de um aparelho.
    /// </summary>
    private static void AnotarVisuaisRecebidos(
        Guid destino, EstadoDaBuscaRemota estado, int geracao)
    {
        var visuais = estado.Resultados.Count(r =>
            r.AchadoEm == ChaveVisual);
        // An answer with no visual hits writes no line.
        if (visuais == 0) return;
        DiarioDaJanela.Escrever(DiagnosticoDaBusca.Linha(
            geracao, destino, "visual-chegou", visuais));
    }

    /// <summary>
    /// Abre o catálogo agregado e liga a busca a ele. Falhar não derruba o
    /// app: o computador segue respondendo por si.
    /// </summary>
    private void AbrirCatalogo()
    {
        try
        {
            // The catalog file sits beside the service database; a path with no directory part
            // falls back to ".".
            var caminho = Path.Combine(
                Path.GetDirectoryName(_service.DatabasePath) ?? ".", "catalogo.sqlite");
            _catalogo = new CatalogoStore(caminho);
            _buscaNoCatalogo = new BuscaNoCatalogo(_catalogo);
            var dono = _conta?.UserId;
            // The device cache is created only when the account has a non-empty user id.
            if (!string.IsNullOrEmpty(dono))
                _cacheDeAparelhos = new CacheDeAparelhos(userId: dono);
        }
        catch (Exception)
        {
            // Any failure leaves the catalog and its search null, and the exception is not
            // rethrown.
            _catalogo = null;
            _buscaNoCatalogo = null;
        }
    }
}
