using System.Diagnostics;
using System.Linq;
using LorsaNex.E2EE;
using LorsaNex.Explorar;
using LorsaNex.Index;
using Valvotra.Autorizacao;
using Valvotra.Core.Visual;

namespace LorsaNex.Relay;

/// <summary>
/// O que responde do outro lado - o MESMO endereço que já recebe a consulta textual.
/// </summary>
internal sealed partial class AtendenteDeBusca
{
    /// <summary>O motivo de quando o teto da parte por imagem acabou.</summary>
    private const string MotivoTempoEsgotado = "tempo-esgotado";

    /// <summary>O motivo de quando a parte por imagem não chegou a rodar para este pedido.</summary>
    private const string MotivoOcupado = "ocupado";

    /// <summary>
    /// Os espaços de análise por solicitante. Cada entrada guarda o maior carimbo visto
    /// (<see cref="ConsultasDoSolicitante.Maior"/>), a assinatura da análise atual e o seu interesse.
    /// </summary>
    private readonly System.Threading.Lock _travaDasConsultas = new();
    private readonly Dictionary<string, ConsultasDoSolicitante> _consultas =
        new(StringComparer.Ordinal);

    /// <summary>As páginas já enviadas, por solicitante e cursor.</summary>
    private readonly PaginasEnviadas _paginas = new();

    private sealed class ConsultasDoSolicitante
    {
        /// <summary>O carimbo de consulta mais fresco já visto deste solicitante.</summary>
        internal long? Maior;
        /// <summary>A assinatura da análise — o texto e se tem ou não parte por imagem.</summary>
        internal string? Assinatura;
        /// <summary>O interesse da análise atual — a fonte do CancellationToken dela.</summary>
        internal CancellationTokenSource Interesse = new();
    }

    /// <summary>O número da página que cada cursor enviado abre, com um teto de entradas.</summary>
    private sealed class PaginasEnviadas
    {
        private const int Maximo = 64;

        /// <summary>
        /// Returns 1 for the first page (no cursor) and the recorded page for a known cursor. It
        /// returns 0 for a cursor never recorded or already evicted.
        /// </summary>
        internal int Desta(string de, string? apos)
        {
            if (apos is null) return 1;
            lock (_trava)
                return _porCursor.TryGetValue(de + "\u0001" + apos, out var pagina) ? pagina : 0;
        }

        internal void Seguinte(string de, string? cursor, int pagina)
        {
            // Page 0 means the cursor is unknown, so the chain is not extended past it.
            if (cursor is null || pagina <= 0) return;
            var chave = de + "\u0001" + cursor;
            lock (_trava)
            {
                // A repeated cursor keeps its first page number and is not queued again.
                if (_porCursor.TryAdd(chave, pagina + 1))
                    _ordem.Enqueue(chave);
                // First-in, first-out eviction. Recording the 65th key drops the oldest one.
                while (_ordem.Count > Maximo)
                    _porCursor.Remove(_ordem.Dequeue());
            }
        }

        private readonly object _trava = new();
        private readonly Dictionary<string, int> _porCursor = new(StringComparer.Ordinal);
        private readonly Queue<string> _ordem = new();
    }

    private enum ClasseDoPedido { Legado, Nova, Igual, Obsoleta, Continuacao }

    /// <summary>
    /// Classifica o pedido diante da análise do mesmo solicitante: continuação, obsoleta, nova, igual
    /// ou legado. Uma análise nova com outra assinatura cancela o interesse da anterior.
    /// </summary>
    private (ClasseDoPedido Classe, CancellationToken Interesse) Classificar(string de, PedidoPrivado corpo, bool comVisual)
    {
        // O fato da parte por imagem entra na assinatura: com e sem o visual não é a mesma pergunta.
        var assinatura = corpo.Query.Trim() + "\u0001" + (comVisual ? "v" : "t");
        // Cancel runs the callbacks registered on the token synchronously. Calling it outside
        // _travaDasConsultas keeps those callbacks from running while this lock is held.
        CancellationTokenSource? canceladoPorFora = null;
        ClasseDoPedido classe;
        CancellationToken interesse;
        using (_travaDasConsultas.EnterScope())
        {
            if (!_consultas.TryGetValue(de, out var historico))
                _consultas[de] = historico = new ConsultasDoSolicitante();

            if (corpo.VisualApos is not null)
            {
                classe = ClasseDoPedido.Continuacao;
                // A continuation is only tied to the current analysis when its signature matches.
                // Otherwise it gets the default token, which never cancels.
                interesse = string.Equals(historico.Assinatura, assinatura, StringComparison.Ordinal)
                    ? historico.Interesse.Token : default;
            }
            else
            {
                long atual;
                if (corpo.ConsultaEm is { } ts)
                {
                    atual = ts;
                    // Only a strictly older timestamp makes the request obsolete. An equal one
                    // falls through and becomes Igual.
                    if (historico.Maior is { } mx && atual < mx)
                    {
                        classe = ClasseDoPedido.Obsoleta;
                        interesse = default;
                    }
                    else
                    {
                        var maior = historico.Maior is not { } mq || atual > mq;
                        classe = corpo.ConsultaEm is null ? ClasseDoPedido.Legado
                               : maior ? ClasseDoPedido.Nova : ClasseDoPedido.Igual;
                        if (maior) historico.Maior = corpo.ConsultaEm;
                        // Only Nova or Legado with a new signature swaps the interest. The old
                        // source is kept aside so it can be cancelled after the lock is released.
                        if (!string.Equals(historico.Assinatura, assinatura, StringComparison.Ordinal)
                            && classe != ClasseDoPedido.Igual)
                        {
                            canceladoPorFora = historico.Interesse;
                            historico.Interesse = new CancellationTokenSource();
                            historico.Assinatura = assinatura;
                        }
                        // An Igual request whose signature differs from the current analysis gets
                        // the default token. No newer analysis can cancel it, and it does not
                        // replace the current one.
                        interesse = classe != ClasseDoPedido.Igual || string.Equals(historico.Assinatura, assinatura, StringComparison.Ordinal)
                            ? historico.Interesse.Token : default;
                    }
                }
                else
                {
                    classe = ClasseDoPedido.Legado;
                    if (!string.Equals(historico.Assinatura, assinatura, StringComparison.Ordinal))
                    {
                        canceladoPorFora = historico.Interesse;
                        historico.Interesse = new CancellationTokenSource();
                        historico.Assinatura = assinatura;
                    }
                    interesse = historico.Interesse.Token;
                }
            }
        }
        // O cancelamento da análise anterior sai fora da trava.
        if (canceladoPorFora is not null)
        {
            // A source that is already disposed is ignored, so the classification is still
            // returned.
            try { canceladoPorFora.Cancel(); } catch (ObjectDisposedException) { }
        }
        return (classe, interesse);
    }

    private RespostaDeBusca ResponderAberto(PedidoDeBusca pedido, PedidoAberto aberto, CancellationToken cancelamento)
    {
        var (De, Livro, F, Corpo, Sid, Correio, _) = aberto;
        RespostaDeBusca Recusa(string porque)
        {
            _anotar?.Invoke($"busca {pedido.RequestId} — RECUSADO: {porque}");
            // A refusal carries no sealed package, only empty fields.
            return new RespostaDeBusca(pedido.RequestId, Eu, "", Array.Empty<ResultadoRemoto>());
        }

        try
        {
            RespostaPrivada resposta;
            // A parte visual — uma Task que pode viver para além do pedido, por isso fora do using do
            // store abaixo.
            Task<ResultadoDaBuscaVisual>? visual = null;
            var textuais = 0;
            try
            {
                cancelamento.ThrowIfCancellationRequested();
                var marcaDoTexto = Stopwatch.StartNew();
                // O que sobrou do teto: o relógio conta do carimbo da chegada.
                var restante = OrcamentoRestante(pedido);
                // If the budget were 2000 ms and the request had waited 1700 ms in the queue, only
                // 300 ms would remain. That is under the 400 ms floor, so the visual part would
                // not start.
                var subparte = Corpo.Visual && restante < PisoDoOrcamentoVisual;
                if (subparte) _anotar?.Invoke($"busca {pedido.RequestId} — visual NAO INICIADA: " +
                    $"a fila consumiu o orcamento ({(int)restante.TotalMilliseconds} ms " +
                    $"de {(int)_orcamentoVisual.TotalMilliseconds} ms restantes)");
                var filtro = FamiliaDoArquivo.DoFio(Corpo.Filtro);
                // Corpo.Visual can be true while visualPedido is false because of the filter. Then
                // visual stays null, and ConcluirVisual reports "sem-modulo-visual".
                var visualPedido = Corpo.Visual && RegraDaBuscaVisual.PedirVisual(filtro);
                var (classe, interesse) = Classificar(De, Corpo, visualPedido);
                // Obsolete requests and continuations do not replace the requester's current
                // analysis. Both are reported through AoNaoSubstituir.
                if (classe == ClasseDoPedido.Obsoleta || classe == ClasseDoPedido.Continuacao)
                {
                    if (classe == ClasseDoPedido.Obsoleta)
                        _anotar?.Invoke($"busca {pedido.RequestId} — OBSOLETA: consulta mais nova " +
                                        "do mesmo solicitante ja chegou");
                    AoNaoSubstituir?.Invoke(De, pedido.RequestId);
                }
                // O interesse da análise fica no rastro do pedido, que a inferência lê.
                var rastroDoPedido = new Valvotra.Core.Visual.RastroDaInferencia { Interesse = interesse };
                // The visual part starts before the text search so that both run in parallel.
                visual = visualPedido && !subparte && classe != ClasseDoPedido.Obsoleta
                    ? IniciarVisual(Corpo.Query, Corpo.VisualApos, cancelamento, restante,
                        rastro: rastroDoPedido)
                    : null;
                using var store = SearchIndexStore.OpenForReading(_caminhoDoBanco);
                // A Limit of zero or below becomes 1.
                var limite = Math.Clamp(Corpo.Limit, 1, LimiteMaximo);
                // Na continuação não há índice a reler: a ida anterior já o leu.
                IReadOnlyList<SearchHit> hits = Corpo.VisualApos is not null ? Array.Empty<SearchHit>()
                    : store.Search(Corpo.Query, limite, filtro);
                textuais = hits.Count;
                cancelamento.ThrowIfCancellationRequested();
                var resultados = hits.Select(hit => new ResultadoPrivado(
                    hit.Title, hit.RelativePath, hit.FolderName, hit.Snippet,
                    hit.MatchedIn == SearchMatch.Content ? "conteudo" : "titulo",
                    Chave: hit.RowKey)).ToList();
                bool? visualExecutada = null; string? motivoVisual = null;
                bool? haMaisVisual = null; string? cursorVisual = null;
                // An obsolete request that asked for the visual part reports "ocupado" and never
                // starts it.
                if (Corpo.Visual && classe == ClasseDoPedido.Obsoleta)
                {
                    visualExecutada = false; motivoVisual = MotivoOcupado;
                }
                else if (subparte)
                {
                    visualExecutada = false; motivoVisual = MotivoTempoEsgotado;
                }
                else if (Corpo.Visual)
                {
                    var (so, ok, motivo, mais, cursor) = ConcluirVisual(visual, marcaDoTexto, store, hits, cancelamento, rastroDoPedido);
                    visualExecutada = ok; motivoVisual = motivo; haMaisVisual = mais; cursorVisual = cursor;
                    cancelamento.ThrowIfCancellationRequested();
                    var vistas = so.Select(hit => new ResultadoPrivado(
                            hit.Title, hit.RelativePath, hit.FolderName, "", "visual", Chave: hit.RowKey))
                        .ToList();
                    resultados.AddRange(vistas);
                    _anotar?.Invoke($"busca {pedido.RequestId} — visual executada={visualExecutada}, " +
                        $"motivo={MotivoNoDiario(motivo)}, {vistas.Count} so por imagem, " +
                        $"{marcaDoTexto.ElapsedMilliseconds} ms, " +
                        $"inferencia={rastroDoPedido.Texto}");
                    if (ok)
                    {
                        var proximaPagina = _paginas.Desta(De, Corpo.VisualApos);
                        // A null cursor makes Seguinte do nothing. Pagination is only recorded
                        // when the engine says there is more.
                        _paginas.Seguinte(De, mais == true ? cursor : null, proximaPagina);
                        _anotar?.Invoke(AssinaturaDeLote.Linha(
                            "remoto-enviado req=" + IdCurtoDoPedido(pedido.RequestId),
                            proximaPagina, [.. so.Select(h => h.RowKey)]));
                    }
                }
                // The cursor is only sent when HaMais is true.
                resposta = new RespostaPrivada("ok", resultados, false, null, visualExecutada,
                    motivoVisual, haMaisVisual, haMaisVisual == true ? cursorVisual : null);
            }
            catch (OperationCanceledException) when (cancelamento.IsCancellationRequested)
            {
                // O aberto volta para a sua chave antes do encerramento, e a parte visual segue sem
                // ser esperada.
                SoltarSemEsperar(visual); GuardarAberto(pedido.RequestId, aberto);
                throw;
            }
            catch (Exception e)
            {
                // Any other failure is still sealed and sent, with status "erro" and only the
                // exception type name.
                resposta = new RespostaPrivada("erro", Array.Empty<ResultadoPrivado>(), false, e.GetType().Name);
            }

            // If cancellation arrives here, the outer handler puts the open request back before
            // rethrowing.
            cancelamento.ThrowIfCancellationRequested();
            var fio = PortaoDaBusca.SelarResposta(resposta, pedido.RequestId, De, F.Epoca, F.ChaveDeAcordo, Sid, Livro, Correio);
            var envFio = FioDoEnvelope.ParaOFio(fio);
            var visuais = Math.Max(0, resposta.Resultados.Count - textuais);
            _anotar?.Invoke($"busca {pedido.RequestId} — RESPOSTA selada=sim, {envFio.Length} chars, " +
                            $"status_interno={resposta.Status}, {resposta.Resultados.Count} resultado(s) selado(s) " +
                            $"({textuais} textual(is) + {visuais} so por imagem)");
            // Os campos em claro vão vazios: o conteúdo viaja só no pacote selado.
            return new RespostaDeBusca(pedido.RequestId, Eu, "", Array.Empty<ResultadoRemoto>(), Selado: envFio);
        }
        catch (OperationCanceledException) when (cancelamento.IsCancellationRequested)
        {
            // Volta para os abertos para não ficar sem dono nenhum.
            GuardarAberto(pedido.RequestId, aberto); throw;
        }
        catch (Exception e) { return Recusa(e.GetType().Name + ": " + e.Message); }
    }

    /// <summary>
    /// O que sobrou do teto para a busca visual deste pedido — o relógio conta do carimbo da chegada,
    /// então o que a fila consumiu dela vai por inteiro.
    /// </summary>
    private TimeSpan OrcamentoRestante(PedidoDeBusca pedido)
    {
        // The result is clamped to zero. A request older than the whole budget gets TimeSpan.Zero,
        // never a negative value.
        var decorrido = DateTimeOffset.UtcNow - pedido.ChegouEm;
        var restante = _orcamentoVisual - decorrido;
        return restante < TimeSpan.Zero ? TimeSpan.Zero : restante;
    }

    /// <summary>Abaixo deste resto de orçamento a parte visual nem começa.</summary>
    internal static readonly TimeSpan PisoDoOrcamentoVisual = TimeSpan.FromMilliseconds(400);

    /// <summary>
    /// O identificador curto do pedido para o remoto-enviado — as oito primeiras letras hex do
    /// requestId; sem hex nenhuma, <c>-</c>.
    /// </summary>
    private static string IdCurtoDoPedido(string requestId)
    {
        // Non-hex characters are skipped, but hex letters inside words count. "Req-9F3C-77AB-01"
        // gives "e9f3c77a".
        var hex = new string(requestId.Where(char.IsAsciiHexDigit).Take(8).ToArray());
        return hex.Length == 0 ? "-" : hex.ToLowerInvariant();
    }

    /// <summary>
    /// Começa a rodar a busca visual em paralelo, com o prazo do orçamento amarrado ao cancelamento do
    /// pedido. Numa continuação sem busca paginada, a resposta é vazia.
    /// </summary>
    private Task<ResultadoDaBuscaVisual>? IniciarVisual(string consulta, string? apos,
        CancellationToken cancelamento, TimeSpan orcamento, RastroDaInferencia rastro)
    {
        Func<string, CancellationToken, Task<ResultadoDaBuscaVisual>>? motor;
        // The paginated engine wins when present. The plain engine only answers first pages. On a
        // continuation it returns an empty result with HaMais false, which ends the pagination.
        var paginada = _buscaVisualPaginada;
        if (paginada is not null)
            motor = (c, t) => paginada(c, apos, t);
        else if (_buscaVisual is null)
            motor = null;
        else
            motor = apos is null
                ? _buscaVisual
                : static (_, _) => Task.FromResult(new ResultadoDaBuscaVisual(
                    Array.Empty<AcertoVisual>(), 0, 0, null, null, false));
        if (motor is null) return null;
        // The linked source cancels on whichever comes first: the request's cancellation or the
        // remaining budget.
        var prazo = CancellationTokenSource.CreateLinkedTokenSource(cancelamento);
        prazo.CancelAfter(orcamento);
        var visual = Task.Run(() =>
        {
            // The trace is assigned inside the Task.Run delegate, so it is in place on the thread
            // that starts motor.
            Valvotra.Core.Visual.RastroDaInferencia.Atual = rastro;
            return motor(consulta, prazo.Token);
        });
        // The linked source is disposed only once the task finishes, whatever the outcome.
        visual.ContinueWith(_ => { prazo.Dispose(); }, TaskScheduler.Default);
        return visual;
    }

    /// <summary>Solta a Task sem esperar, observando a exceção dela para que não fique sem
    /// observação.</summary>
    private static void SoltarSemEsperar(Task<ResultadoDaBuscaVisual>? visual) =>
        visual?.ContinueWith(t => _ = t.Exception,
            CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

    /// <summary>
    /// Espera a parte por imagem pelo que falta do teto. O que a Task derruba vira etiqueta, e os
    /// itens que já vieram pelo texto não se repetem.
    /// </summary>
    private (IReadOnlyList<SearchHit> Hits, bool Ok, string? Motivo, bool? HaMais, string? Cursor) ConcluirVisual(
        Task<ResultadoDaBuscaVisual>? visual, Stopwatch relogio,
        SearchIndexStore store, IReadOnlyList<SearchHit> textuais, CancellationToken cancelamento,
        RastroDaInferencia? rastro = null)
    {
        if (visual is null)
            return (Array.Empty<SearchHit>(), false, "sem-modulo-visual", null, null);
        ResultadoDaBuscaVisual resultado;
        try
        {
            // relogio starts just before the text search. The wait therefore covers only what the
            // text search left of _orcamentoVisual, while the task keeps its own deadline counted
            // from arrival.
            var espera = _orcamentoVisual - relogio.Elapsed;
            // Wait with a token throws OperationCanceledException directly when cancelamento
            // fires. That exception is not wrapped in AggregateException, so it reaches the
            // caller's cancellation handler.
            if (espera < TimeSpan.Zero || !visual.Wait(espera, cancelamento))
                return (Array.Empty<SearchHit>(), false, MotivoDoPrazo(rastro), null, null);
            resultado = visual.Result;
        }
        catch (AggregateException e) when (e.InnerException is OperationCanceledException)
        {
            return (Array.Empty<SearchHit>(), false, MotivoDoPrazo(rastro), null, null);
        }
        catch (AggregateException e)
        {
            return (Array.Empty<SearchHit>(), false, "falhou: " + e.InnerException?.GetType().Name, null, null);
        }

        // A timeout reported by the engine goes through the trace too, so it can become "ocupado".
        if (string.Equals(resultado.Indisponivel, MotivoTempoEsgotado, StringComparison.Ordinal))
            return (Array.Empty<SearchHit>(), false, MotivoDoPrazo(rastro), null, null);
        if (resultado.Indisponivel is not null)
            return (Array.Empty<SearchHit>(), false, resultado.Indisponivel, null, null);

        // HashSet.Add returns false for keys already present. This drops both hits already found
        // by text and keys the engine repeated. Take runs first, so fewer than TetoDeResultados
        // keys may remain.
        var jaNosTextuais = new HashSet<string>(textuais.Select(h => h.RowKey), StringComparer.Ordinal);
        var chaves = resultado.Acertos.Take(ServicoDeBuscaVisual.TetoDeResultados)
            .Select(a => a.RowKey).Where(jaNosTextuais.Add).ToList();
        return (store.PorChaves(chaves), true, null, resultado.HaMais, resultado.Cursor);
    }

    /// <summary>O motivo do que expirou na parte por imagem, lido do rastro do pedido: o que ainda
    /// esperava o modelo é ocupado; o resto, e sem rastro nenhum, é tempo-esgotado.</summary>
    private static string MotivoDoPrazo(RastroDaInferencia? rastro) =>
        rastro is not null && rastro.Fase.GetValueOrDefault() == Valvotra.Core.Visual.FaseDaInferencia.EsperandoOModelo
            ? MotivoOcupado : MotivoTempoEsgotado;

    /// <summary>
    /// O motivo como vai para o diario: os conhecidos por inteiro, os demais como "outro", e nenhum
    /// como "-".
    /// </summary>
    private static string MotivoNoDiario(string? motivo) => motivo switch
    {
        null => "-",
        MotivoOcupado or MotivoTempoEsgotado or "sem-modulo-visual" => motivo,
        _ => "outro",
    };
}
