/*
 * Builds and paints the main window's search results list from the last query's state. The list
 * holds a local group, a similar-photos section, a thumbnail notice and one group per remote
 * device, each with collapsible headers, notices, item rows and "load more" rows.
 * RemontarUltimaBusca times RemontarUltimaBuscaAgora, which rebuilds the rows from the folder
 * filter and the per-device state and hands them to PintarResultados. PintarResultados either
 * updates the list in place, when scroll must be kept, or clears and refills it while restoring
 * the selection. After each paint, only rows near the visible area keep their thumbnails wanted.
 * Clicks and Enter toggle collapse, run notice actions or start loading more, and _aninhados and
 * _mapa are cleared and refilled on every rebuild.
 */
using LorsaNex.Catalogo;
using LorsaNex.Ipc;
using LorsaNex.Relay;
using Valvotra.Core.Apresentacao;
using Valvotra.Core.Visual;
using LorsaNex.Conta;
using LorsaNex.Index;
using LorsaNex;
using LorsaNex.Par;
using Valvotra.App.Controls;
using Valvotra.App.Visual;
using Valvotra.Autorizacao;

namespace Valvotra.App;

internal sealed partial class MainForm
{
    /// <summary>
    /// Returns catalog hits per remote device, keyed by ValvotraId, for authorized devices that
    /// have hits. Any exception discards the partial results and yields an empty dictionary. For
    /// example, three remotes with two authorized, one of them with 0 hits, give a dictionary with
    /// one entry.
    /// </summary>
    private Dictionary<Guid, IReadOnlyList<AcertoDoCatalogo>> ConsultarCatalogo(
        string query,
        List<AparelhoRegistrado> remotos,
        FiltroDeConteudo filtro)
    {
        var porAparelho = new Dictionary<Guid, IReadOnlyList<AcertoDoCatalogo>>();
        // With no catalog search service or no remote devices, there is nothing to query.
        if (_buscaNoCatalogo == null || remotos.Count == 0)
        {
            return porAparelho;
        }

        try { 
        // The pattern matches only a non-null account whose flag is false, so a null account still
        // goes on to the authorization step.
        if(_conta is { CatalogosLiberados: false })
        {
            // catálogos não liberados para a conta: nada a buscar
            return porAparelho;
        }

        // The authorized set holds ids as "d"-formatted strings, so device ids must be formatted
        // the same way to match. When _conta is null, null values are passed in.
        var autorizados = PortaoDoCatalogo.Autorizados(
            _conta?.ValvotraId?.ToString("d"),
            CasaDoLivro.FixacoesOuNenhuma(_conta?.UserId).Keys);
        foreach (var aparelho in remotos)
        {
            if (!autorizados.Contains(aparelho.ValvotraId.ToString("d")))
            {
                continue;
            }

            var hits = _buscaNoCatalogo.Buscar(query, BuscaNoCatalogo.LimitePadrao, aparelho.ValvotraId.ToString("d"), filtro: filtro);
            // Devices with zero hits get no entry, so a missing key means no hits or not
            // authorized.
            if (hits.Count > 0) 
            { 
                porAparelho[aparelho.ValvotraId] = hits; 
            }
        }


        }catch (Exception)
        {
            // se o catálogo falhar, ignorar e retornar vazio.
            return new Dictionary<Guid, IReadOnlyList<AcertoDoCatalogo>>();
        }


        return porAparelho;
    }

    /// <summary>
    /// The finally block logs even when the rebuild throws. A line is written only for load-more
    /// rebuilds or rebuilds over 30 ms, and the write runs on the thread pool.
    /// </summary>
    private void RemontarUltimaBusca()
    {
        var relogio = System.Diagnostics.Stopwatch.StartNew();
        try { RemontarUltimaBuscaAgora(); }
        finally
        {
            var decorrido = relogio.ElapsedMilliseconds;
            if (_manterRolagem || decorrido > 30)
            {
                // Item count and TopIndex are read here on the UI thread, so the background task
                // only touches the finished string.
                var linhaDoDiario = $"REMONTAGEM b{BuildDaJanela} {decorrido} ms · {_results.Items.Count} linhas · topo {_results.TopIndex}"
                    + (_manterRolagem ? " · carregar-mais" : "");
                _ = Task.Run(() => DiarioDaJanela.Escrever(linhaDoDiario));
            }
        }
    }

    private static int BuildDaJanela => MarcaDaEntrega.Minha.Build;

    /// <summary>
    /// Order matters: the selected identity is captured from the old rows before the list is
    /// refilled, and the map, nested set and rhythm state are cleared because every row is rebuilt
    /// below.
    /// </summary>
    private void RemontarUltimaBuscaAgora()
    {
        AtualizarFaixaDeAparelhos();
        AtualizarEscopoEscrito();
        // Local counts as one group when the last search included this computer. For example,
        // local plus 2 remotes gives 3, so remote groups start collapsed, while local alone gives
        // 1 and nothing starts collapsed.
        var totalDeGrupos = (_ultimaBuscaAqui ? 1 : 0) + _ultimosRemotos.Count;
        var linhas = new List<object>();
        _identidadeSelecionada = AlvoDaLinha(_results.SelectedItem)?.Identidade;
        _mapa.Limpar();
        _aninhados.Clear();
        _ritmo.EsquecerTudo();

        // Whether the query asks for a visual search shapes the folder filter and decides whether
        // the photos section can appear.
        var visuaisDaConsulta = RegraDaBuscaVisual.PedirVisual(_filtroDaBusca);
        var filtroDePastas = ComporFiltroDePastas(visuaisDaConsulta);
        AtualizarFiltroDePastasNaTela(filtroDePastas);

        if (_ultimaBuscaAqui)
        {
            var recolhidoLocal = EstaRecolhido(ChaveLocal, totalDeGrupos);
            var locais = filtroDePastas.Grupo(ChaveLocal);
            IReadOnlyList<object> arquivosLocais = (IReadOnlyList<object>?)locais?.Arquivos ?? Array.Empty<object>();
            // The local header is always added, with count 0 and not loading, even when its
            // content ends up empty.
            linhas.Add(new CabecalhoDeGrupo(ChaveLocal, "Este computador", 0, false, null, recolhidoLocal, "perguntando…", 0));

            if (recolhidoLocal == false && locais is not null && locais.VazioPeloFiltro)
            {
                var avisoOculto = new AvisoDoFiltroDePastas("Nada nas pastas escolhidas.");
                _aninhados.Add(avisoOculto);
                linhas.Add(avisoOculto);
            }

            // Para may return null. Its inputs are whether a cursor exists, whether a load is
            // running, whether it failed and whether more was already loaded.
            var continuacaoLocal = ContinuacaoDasFotos.Para(
                    ChaveDosArquivosLocais,
                    _cursorLocal != null,
                    _carregandoLocais,
                    _falhouAoCarregarLocais,
                    _jaCarregouMaisLocais
                );
            // The Files sub-header appears when there are files, or when the filter hid every file
            // but a continuation still exists, so more can be loaded.
            var produziuLocais = arquivosLocais.Count > 0 || (locais is not null && locais.ArquivosEscondidosPeloFiltro && continuacaoLocal is not null);
            if (recolhidoLocal == false && produziuLocais)
            {
                var chaveDosArquivos = HierarquiaDoGrupo.ChaveDosArquivos(ChaveLocal);
                // Sub-headers are checked with a total of 1, so they default to open unless the
                // user collapsed them.
                var recolhidosArquivos = EstaRecolhido(chaveDosArquivos, 1);
                linhas.Add(new CabecalhoDeGrupo(chaveDosArquivos, "Arquivos", arquivosLocais.Count, false, null, recolhidosArquivos, "perguntando…", 1));
                if (recolhidosArquivos == false)
                {
                    foreach (var hit in arquivosLocais)
                    {
                        _aninhados.Add(hit);
                        linhas.Add(hit);
                    }

                    if (continuacaoLocal is not null)
                    {
                        linhas.Add(continuacaoLocal);
                    }
                }
            }
        }

        // The photos section only shows under an open local group, whether that group is open by
        // default or by the user's choice.
        var localAberto = _ultimaBuscaAqui && !EstaRecolhido(ChaveLocal, totalDeGrupos);
        if (localAberto && visuaisDaConsulta)
        {
            var visual = _visual;
            if (visual is not null && visual.SecaoVisivel)
            {
                var recolhidoVisual = EstaRecolhido(ChaveVisual, 1);
                // Photo rows come from the filtered group, while the continuation check below uses
                // the unfiltered visual.Acertos.
                IReadOnlyList<object> fotosLocais = (IReadOnlyList<object>?)filtroDePastas.Grupo(ChaveLocal)?.Fotos ?? Array.Empty<object>();
                linhas.Add(new CabecalhoDeGrupo(
                    ChaveVisual,
                    "Fotos parecidas",
                    fotosLocais.Count,
                    visual.Carregando,
                    null,
                    recolhidoVisual,
                    "procurando…",
                    1));
                if (recolhidoVisual == false)
                {
                    if (visual.Aviso is not null)
                    {
                        var aviso = new AvisoDaBuscaVisual(visual.Aviso, visual.PodeTentarDeNovo);
                        _aninhados.Add(aviso);
                        linhas.Add(aviso);
                    }

                    foreach (var acerto in fotosLocais)
                    {
                        _aninhados.Add(acerto);
                        linhas.Add(acerto);
                    }

                    // The continuation depends on the section's hits before folder filtering, so
                    // it can appear even when the filter hid every photo.
                    if (visual.Acertos.Count > 0)
                    {
                        var continuacao = ContinuacaoDasFotos.Para(
                            ChaveVisual, visual.HaMais, visual.CarregandoMais, visual.FalhaAoCarregarMais, visual.JaCarregouMais);
                        if (continuacao is not null)
                        {
                            _aninhados.Add(continuacao);
                            linhas.Add(continuacao);
                        }
                    }
                }
            }
            else
            {
                // When the section is not visible, a loading header with progress text may replace
                // it. With a known total the text includes Andamento(processed, total); otherwise
                // it is the plain text. This header carries no rows below it.
                var estadoDaSecao = visual?.Estado;
                if (estadoDaSecao is not null
                    && Valvotra.Core.Visual.EscopoDaBuscaVisual.DeveMostrarPreparacao(
                        new Valvotra.Core.Visual.ContextoDaBusca(_ultimaBuscaAqui, _ultimosRemotos.Count, estadoDaSecao.PodeBuscar),
                        estadoDaSecao.Indexando,
                        _ultimaConsulta.Length > 0))
                {
                    var contagemLocal = new ContagemVisual(
                        estadoDaSecao.TotalDescoberto,
                        estadoDaSecao.Indexadas,
                        estadoDaSecao.NaoSuportados,
                        estadoDaSecao.Falhas);
                    linhas.Add(new CabecalhoDeGrupo(
                        ChaveVisual,
                        "Fotos parecidas",
                        0,
                        true,
                        null,
                        false,
                        contagemLocal.TotalConhecido
                            ? $"preparando as fotos — {FormatacaoPtBr.Andamento(contagemLocal.Processadas, contagemLocal.TotalDescoberto, contagemLocal.TotalConhecido)}"
                            : "preparando as fotos…",
                        1));
                }
            }
        }

        // The notice is added once per rebuild, before any remote group.
        if (PrecisaDoAvisoDeMiniaturas())
        {
            // Texto curto: aparece uma vez por busca, não em toda linha do aparelho.
            linhas.Add(new AvisoDaBusca("Miniaturas remotas estão desativadas nas Configurações → Inteligência Visual."));
        }

        foreach (var aparelho in _ultimosRemotos)
        {
            // The indexer requires every device in _ultimosRemotos to have an entry in
            // _ultimosEstados.
            var estado = _ultimosEstados[aparelho.ValvotraId];
            var chave = aparelho.ValvotraId.ToString();
            var recolhido = EstaRecolhido(chave, totalDeGrupos);
            var grupo = filtroDePastas.Grupo(chave);
            IReadOnlyList<object> arquivos = (IReadOnlyList<object>?)grupo?.Arquivos ?? Array.Empty<object>();
            IReadOnlyList<object> fotos = (IReadOnlyList<object>?)grupo?.Fotos ?? Array.Empty<object>();

            // The callback answers collapse state per key: the device key uses the group default
            // computed from the total, and sub-keys use a total of 1.
            var linhasRemotas = HierarquiaDoGrupo.Montar(
                chave,
                arquivos,
                fotos,
                recolhimento => recolhimento == chave
                    ? recolhido
                    : EstaRecolhido(recolhimento, 1));

            // && binds tighter than ||. A continuation is drawn when there are photos under an
            // open photos sub-row, or when the filter hid photos and the first row, treated as the
            // device header, is open.
            var haContinuacaoAPintar =
                fotos.Count > 0 && linhasRemotas.Any(l => l.Tipo == TipoDeLinhaDoGrupo.Fotos && !l.Recolhido)
                || grupo is not null && grupo.FotosEscondidasPeloFiltro && !linhasRemotas[0].Recolhido;
            var continuacaoRemota = haContinuacaoAPintar
                ? ContinuacaoDasFotos.Para(
                    chave,
                    estado.VisualHaMais,
                    estado.CarregandoMaisVisual,
                    estado.FalhaAoCarregarMaisVisual,
                    estado.LotesVisuaisExtras > 0)
                : null;

            foreach (var linhaRemota in linhasRemotas)
            {
                switch (linhaRemota.Tipo)
                {
                    case TipoDeLinhaDoGrupo.Aparelho:
                    {
                        linhas.Add(new CabecalhoDeGrupo(
                            chave,
                            aparelho.NomeExibido,
                            linhaRemota.Contagem,
                            estado.Buscando,
                            estado.Erro,
                            linhaRemota.Recolhido,
                            "perguntando…",
                            0));

                        // Aviso do aparelho logo abaixo do cabeçalho dele.
                        if (RegraDaBuscaVisual.MostraAvisoDoAparelho(estado.Erro))
                        {
                            // The action offered with the device notice is chosen from the error.
                            var acao = AcaoDoAvisoPeloPlano(estado.Erro);
                            linhas.Add(new AvisoDoAparelho(estado.Erro, acao));
                        }

                        if (!linhaRemota.Recolhido && grupo is not null && grupo.VazioPeloFiltro)
                        {
                            var avisoOculto = new AvisoDoFiltroDePastas("Nada nas pastas escolhidas.");
                            _aninhados.Add(avisoOculto);
                            linhas.Add(avisoOculto);
                        }

                        break;
                    }

                    case TipoDeLinhaDoGrupo.Arquivos:
                    {
                        linhas.Add(new CabecalhoDeGrupo(
                            linhaRemota.Chave,
                            "Arquivos",
                            linhaRemota.Contagem,
                            false,
                            null,
                            linhaRemota.Recolhido,
                            "perguntando…",
                            1));
                        break;
                    }

                    case TipoDeLinhaDoGrupo.Fotos:
                    {
                        linhas.Add(new CabecalhoDeGrupo(
                            linhaRemota.Chave,
                            "Fotos parecidas",
                            linhaRemota.Contagem,
                            false,
                            null,
                            linhaRemota.Recolhido,
                            "perguntando…",
                            1));
                        break;
                    }

                    default:
                    {
                        if (linhaRemota.Item is AcertoDoCatalogo doCatalogo)
                        {
                            // linhas.Count before the Add is the index this row will take in the
                            // list.
                            _mapa.Anotar(doCatalogo, ChaveDoItem.DoCatalogo(doCatalogo), linhas.Count);
                        }
                        else if (linhaRemota.Item is ResultadoRemoto aoVivo)
                        {
                            _mapa.Anotar(aoVivo, ChaveDoItem.DoResultadoAoVivo(chave, aoVivo), linhas.Count);
                        }

                        _aninhados.Add(linhaRemota.Item);
                        linhas.Add(linhaRemota.Item);
                        break;
                    }
                }
            }

            // The continuation goes after all of the device's rows.
            if (continuacaoRemota is not null)
            {
                _aninhados.Add(continuacaoRemota);
                linhas.Add(continuacaoRemota);
            }

            // The visual notice shows only for a finished, error-free visual query under an open
            // device group. A pending visual search takes priority over the second-chance text,
            // which may be null.
            if (!estado.Buscando && estado.Erro is null && visuaisDaConsulta
                && linhasRemotas.Count > 0 && !linhasRemotas[0].Recolhido)
            {
                var aviso = estado.VisualPendente
                    ? "Preparando a busca por imagem nesse aparelho…"
                    : SegundaChanceDaBuscaVisual.Aviso(estado.PediuVisual, estado.VisualExecutada, estado.VisualMotivo);
                if (aviso is not null)
                {
                    var chamada = new AvisoDaBuscaVisual(aviso, false);
                    _aninhados.Add(chamada);
                    linhas.Add(chamada);
                }
            }
        }

        PintarResultados(linhas, _ultimaConsulta);
    }

    /// <summary>
    /// Two paths: an incremental update that keeps scroll, or a full clear and refill that restores
    /// the selection.
    /// </summary>
    private void PintarResultados(List<object> linhas, string consulta)
    {
        var relogioDaPintura = System.Diagnostics.Stopwatch.StartNew();
        // The incremental path is used only after a load-more click and only when the list already
        // has rows.
        if (_manterRolagem && _results.Items.Count > 0)
        {
            var atuais = new object[_results.Items.Count];
            _results.Items.CopyTo(atuais, 0);
            // For each row pair the plan keeps, the old instance is marked nested when its
            // replacement is, so nested checks still hold for the object the list may keep
            // showing.
            foreach (var (anterior, nova) in PlanoDeAtualizacaoDaLista.Mantidas(atuais, linhas))
            {
                if (_aninhados.Contains(nova))
                {
                    _aninhados.Add(anterior);
                }
            }
            // The returned step counts and indices are only used in the log line.
            var devolucao = _results.AtualizarSemReconstruir(linhas);
            _results.EstadoVazioTitulo = linhas.Count == 0 ? $"Nada encontrado para “{consulta}”" : string.Empty;
            AtualizarInteresseDasMiniaturas();
            var linhaDoDiario =
                $"LISTA b{BuildDaJanela} incremental · {linhas.Count} linhas · {devolucao.Passos} alteradas · {relogioDaPintura.ElapsedMilliseconds} ms · topo {devolucao.TopoAntes}→{devolucao.TopoDepoisDasTrocas}→{devolucao.TopoFinal} · seleção {devolucao.SelecaoAntes}→{devolucao.SelecaoFinal}";
            _ = Task.Run(() => DiarioDaJanela.Escrever(linhaDoDiario));
            return;
        }

        // The selection is restored only when the query is the same as the one last painted; a new
        // query starts with no selection.
        var selecionada = string.Equals(consulta, _consultaPintada, StringComparison.Ordinal) ? _identidadeSelecionada : null;
        var topoDeAntes = _results.TopIndex;
        // BeginUpdate and EndUpdate wrap the clear and refill so the list is not redrawn for each
        // added row.
        _results.BeginUpdate();
            _results.Items.Clear();
            foreach (var l in linhas)
            {
                _results.Items.Add(l);
            }
            // Returns the row index of the captured identity, or a negative value when it is
            // absent, which skips the restore.
            var posicaoDevolvida = RegrasDoMenuDoResultado.LinhaDaIdentidade(
                [.. linhas.Select(l => AlvoDaLinha(l)?.Identidade)], selecionada);
            if (posicaoDevolvida >= 0)
            {
                _results.SelectedIndex = posicaoDevolvida;
                // The old top is restored only with a selection and only if it is still in range.
                // For example, a top of 40 with a new list of 30 rows is left alone.
                if (topoDeAntes < _results.Items.Count)
                {
                    _results.TopIndex = topoDeAntes;
                }
            }
            // This value is recorded for the next call's same-query comparison.
            _consultaPintada = consulta;
            _results.EndUpdate();
        _results.RepintarEstrutura();
        _results.EstadoVazioTitulo = linhas.Count == 0
            ? $"Nada encontrado para “{consulta}”"
            : string.Empty;

        AtualizarInteresseDasMiniaturas();
    }

    /// <summary>
    /// Returns a key only when the row has a key, its line resolves, and ReservaQuadro approves;
    /// otherwise null. Repaint matching and the visible-key list both rely on this.
    /// </summary>
    private ChaveDeMiniaturaRemota? ChaveDaMiniaturaRemota(ResultadoRemoto remoto)
    {
        if (remoto.Chave is not { } chaveDaLinha || ChaveDaLinha(remoto) is not { } item)
        {
            return null;
        }

        var chave = ChaveDeMiniaturaRemota.De(item.ValvotraId, chaveDaLinha, remoto.Assinatura);
        return PreferenciaDeMiniaturasNaJanela.ReservaQuadro(
                PodeTerPreviaRemota(remoto),
                _mostrarMiniaturas,
                DestinoAtendeMiniaturas(item.ValvotraId),
                _miniaturasRemotas?.JaGuardada(chave) ?? false)
            ? chave
            : null;
    }

    /// <summary>
    /// Makes the same decision as ChaveDaMiniaturaRemota but returns a bool. Without a row key, the
    /// thumbnail counts as not cached.
    /// </summary>
    private bool ReservaQuadroRemoto(ResultadoRemoto remoto)
    {
        if (ChaveDaLinha(remoto) is not { } item)
        {
            return false;
        }

        var jaGuardada = remoto.Chave is { } chaveDaLinha
            && (_miniaturasRemotas?.JaGuardada(
                ChaveDeMiniaturaRemota.De(item.ValvotraId, chaveDaLinha, remoto.Assinatura)) ?? false);
        return PreferenciaDeMiniaturasNaJanela.ReservaQuadro(
            PodeTerPreviaRemota(remoto),
            _mostrarMiniaturas,
            DestinoAtendeMiniaturas(item.ValvotraId),
            jaGuardada);
    }

    /// <summary>
    /// Returns false when the support map is missing or has no entry for the device.
    /// </summary>
    private bool DestinoAtendeMiniaturas(string valvotraId)
        => _miniaturasSuportadas is not null
            && _miniaturasSuportadas.TryGetValue(valvotraId, out var suportaReduzida)
            && suportaReduzida;

    /// <summary>
    /// A preview needs a row key and a resolvable line. After that, the row must either come from
    /// the visual section and be nested in the current rows, or pass the textual rule.
    /// </summary>
    private bool PodeTerPreviaRemota(ResultadoRemoto remoto)
        => !string.IsNullOrEmpty(remoto.Chave) && ChaveDaLinha(remoto) is not null
            && (remoto.AchadoEm == ChaveVisual && _aninhados.Contains(remoto)
                || RegraDeMiniaturaTextual.RemotaTextual(
                    remoto.AchadoEm, remoto.Chave, remoto.Titulo, remoto.Caminho));

    /// <summary>
    /// For every result of each remote that has state, this pairs whether a thumbnail was possible
    /// with whether the device supports it, and lets the preference decide whether to warn.
    /// </summary>
    private bool PrecisaDoAvisoDeMiniaturas()
        => PreferenciaDeMiniaturasNaJanela.DeveAvisar(
            _mostrarMiniaturas,
            _ultimosRemotos
                .Where(a => _ultimosEstados.ContainsKey(a.ValvotraId))
                .SelectMany(a => _ultimosEstados[a.ValvotraId].Resultados
                    .Select(r => (TinhaChance: !string.IsNullOrEmpty(r.Chave)
                        && (r.AchadoEm == ChaveVisual
                            || RegraDeMiniaturaTextual.RemotaTextual(
                                r.AchadoEm, r.Chave, r.Titulo, r.Caminho)),
                        Atende: DestinoAtendeMiniaturas(a.ValvotraId.ToString())))));

    /// <summary>
    /// Created on first use and reused. Arriving thumbnails repaint their rows through AoChegar.
    /// </summary>
    private MiniaturasRemotasDaJanela MiniaturasRemotas() => _miniaturasRemotas ??= new MiniaturasRemotasDaJanela(
        this,
        () => new AgentClient(null),
        () => _mostrarMiniaturas,
        DiarioDaJanela.Escrever)
    {
        AoChegar = RepintarLinhaRemota
    };

    private void AplicarMostrarMiniaturas(bool ligada)
    {
        // A null result means the preference was not applied, so the field and the thumbnail cache
        // stay unchanged.
        var silencio = _preferenciaDeMiniaturas.Aplicar(ligada);
        if (silencio is null) return;
        _mostrarMiniaturas = ligada;
        DiarioDaJanela.Escrever(DiagnosticoDeMiniaturas.Linha(
            "pesquisador", null, null, "preferencia-consultada", silencio));
        _miniaturasRemotas?.AplicarPreferencia(ligada);
        // State and log are updated even while disposing; only the UI work below is skipped.
        if (IsDisposed || Disposing)
        {
            return;
        }

        // Remonta só quando o aviso de miniaturas precisa aparecer ou sumir.
        if (PrecisaDoAvisoDeMiniaturas() != _results.Items.OfType<AvisoDaBusca>().Any())
        {
            RemontarUltimaBusca();
        }
        else
        {
            _results.Invalidate();
        }
    }

    /// <summary>
    /// Keys are recomputed for each row, so rows with no reserved frame give null and are not
    /// repainted. Every matching row is repainted, not just the first.
    /// </summary>
    private void RepintarLinhaRemota(ChaveDeMiniaturaRemota chave)
    {
        if (IsDisposed || Disposing)
        {
            return;
        }

        for (var i = 0; i < _results.Items.Count; i++)
        {
            if (_results.Items[i] is ResultadoRemoto remoto
                && ChaveDaMiniaturaRemota(remoto) == chave)
            {
                _results.RepintarItem(_results.GetItemRectangle(i));
            }
        }
    }

    /// <summary>
    /// Textual interest is refreshed even before the remote cache exists. Remote keys are gathered
    /// from a window 152 px above and below the client area, starting two rows above the top. For
    /// example, a 400 px client area spans -152 to 552.
    /// </summary>
    private void AtualizarInteresseDasMiniaturas()
    {
        AtualizarInteresseDasMiniaturasTextuais();
        if (_miniaturasRemotas is null) return;
        _miniaturasRemotas.AtualizarSuportadas(_miniaturasSuportadas);
        var chavesVisiveis = new List<ChaveDeMiniaturaRemota>();
        if (_results.Items.Count > 0)
        {
            // Folga acima e abaixo da área visível da lista.
            var area = Rectangle.Inflate(_results.ClientRectangle, 0, 152);
            for (var i = Math.Max(0, _results.TopIndex - 2); i < _results.Items.Count; i++)
            {
                var r = _results.GetItemRectangle(i);
                if (r.Top > area.Bottom)
                {
                    // Rows are laid out in order, so the first row starting below the window ends
                    // the scan.
                    break;
                }

                if (r.IntersectsWith(area) && _results.Items[i] is ResultadoRemoto remoto
                    && ChaveDaMiniaturaRemota(remoto) is { } chaveVisivel)
                {
                    chavesVisiveis.Add(chaveVisivel);
                }
            }
        }

        // An empty list of keys is still passed on when the list has no rows.
        _miniaturasRemotas.ManterSomente(chavesVisiveis);
    }

    private void AtualizarInteresseDasMiniaturasTextuais()
    {
        if (_visual is null)
        {
            return;
        }

        var chavesLocaisVisiveis = new List<string>();
        if (_results.Items.Count > 0)
        {
            var area = Rectangle.Inflate(_results.ClientRectangle, 0, 152);
            for (var i = Math.Max(0, _results.TopIndex - 2); i < _results.Items.Count; i++)
            {
                var retangulo = _results.GetItemRectangle(i);
                if (retangulo.Top > area.Bottom)
                {
                    break;
                }

                if (!retangulo.IntersectsWith(area))
                {
                    continue;
                }

                // Search hits count only when the textual rule yields a value; visual results
                // always count.
                if (_results.Items[i] is SearchHit acerto
                    && RegraDeMiniaturaTextual.Local(acerto.RowKey, acerto.RelativePath) is not null)
                {
                    chavesLocaisVisiveis.Add(acerto.RowKey);
                }
                else if (_results.Items[i] is ResultadoVisual resultado)
                {
                    chavesLocaisVisiveis.Add(resultado.RowKey);
                }
            }
        }

        _visual.ManterSomenteTextuais(chavesLocaisVisiveis);
    }

    /// <summary>
    /// Non-local groups start collapsed only when more than one group is shown. For example, a
    /// total of 1 leaves every group open.
    /// </summary>
    private bool PadraoRecolhido(string chave, int totalDeGrupos)
        => chave != ChaveLocal && totalDeGrupos > 1;

    /// <summary>
    /// A stored user choice always overrides the default.
    /// </summary>
    private bool EstaRecolhido(string chave, int totalDeGrupos)
        => _recolhimento.TryGetValue(chave, out var recolhido)
            ? recolhido
            : PadraoRecolhido(chave, totalDeGrupos);

    private void AoClicarNosResultados(object? sender, MouseEventArgs e)
    {
        // Any button other than right clears the pending right-click target.
        if (e.Button != MouseButtons.Right)
        {
            _cliqueDireito = null;
        }

        var indice = _results.IndexFromPoint(e.Location);
        var achouLinha = indice >= 0 && indice < _results.Items.Count;
        if (e.Button == MouseButtons.Right)
        {
            // A right click records its target, which is null when it lands off any row, selects
            // the row and stops, so no left-click action runs.
            _cliqueDireito = new CliqueDireito(achouLinha ? AlvoDaLinha(_results.Items[indice]) : null);
            if (achouLinha)
            {
                _results.SelectedIndex = indice;
            }

            return;
        }

        if (e.Button != MouseButtons.Left || !achouLinha)
        {
            return;
        }

        // Buttons drawn inside the row take priority over the row's own click behavior.
        if (AcaoSobOCursor(indice, e.Location))
        {
            return;
        }

        if (_results.Items[indice] is AvisoDoAparelho aviso && aviso.Acao != AcaoDoUsoRemoto.Nenhuma)
        {
            ExecutarAcaoDoUsoRemoto(aviso.Acao);
            return;
        }

        if (_results.Items[indice] is AvisoDaBuscaVisual detalhe && detalhe.PodeTentarDeNovo)
        {
            _visual?.TentarDeNovo();
            return;
        }

        if (_results.Items[indice] is ContinuacaoDasFotos continuacao && continuacao.Acao is not null)
        {
            // Carregar mais mantém a rolagem atual da lista.
            _manterRolagem = true;
            if (continuacao.Chave == ChaveDosArquivosLocais)
            {
                _ = CarregarMaisLocaisAsync();
            }
            else if (continuacao.Chave == ChaveVisual)
            {
                _visual?.CarregarMais();
            }
            else if (Guid.TryParse(continuacao.Chave, out var id))
            {
                _ = CarregarMaisVisuais(id);
            }
            return;
        }

        if (_results.Items[indice] is CabecalhoDeGrupo cabecalho)
        {
            // Storing the opposite of the displayed state overrides the default collapse for this
            // key.
            _recolhimento[cabecalho.Chave] = !cabecalho.Recolhido;
            RemontarUltimaBusca();
        }
    }

    private void AoTeclarNosResultados(object? sender, KeyEventArgs e)
    {
        _cliqueDireito = null;
        // Enter acts only when the selected row has a key. It is then marked handled so the key
        // press goes no further.
        if (e.KeyCode != Keys.Enter || ChaveDoSelecionado() is null)
        {
            return;
        }

        e.Handled = e.SuppressKeyPress = true;
        AcionarSelecionado("enter");
    }

    /// <summary>
    /// Created on first use. The system double-click time is passed as a TimeSpan.
    /// </summary>
    private AcionadorDoResultadoRemoto Acionador => _acionador ??= new AcionadorDoResultadoRemoto(
        chave => _downloads.TryGetValue(chave, out var janela) ? janela : null,
        AberturaDoRecebido.PodeAbrir,
        DiarioDaJanela.Escrever,
        TimeSpan.FromMilliseconds(SystemInformation.DoubleClickTime));
}
