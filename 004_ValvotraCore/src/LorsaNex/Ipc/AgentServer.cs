using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using LorsaNex.Conta;
using System.IO.Pipes;
using Microsoft.Data.Sqlite;
using LorsaNex.Extraction;
using LorsaNex.Catalogo;
using LorsaNex.Diagnostico;
using LorsaNex.Explorar;
using Valvotra.Core.Apresentacao;
using Valvotra.Core.Atualizacao;
using LorsaNex.Index;
using LorsaNex.Indexing;
using LorsaNex.Watching;
using LorsaNex.Walking;
using Valvotra.Core.Visual;

namespace LorsaNex.Ipc;

/// <summary>
/// Dono do índice e da indexação no processo que roda dentro da sessão do usuário,
/// atendido por um pipe nomeado.
/// </summary>
internal sealed partial class AgentServer : IDisposable
{
    // Um pedido pode demorar para responder, então cada cliente é atendido na sua própria
    // tarefa. O teto limita quantas instâncias do pipe existem ao mesmo tempo.
    private const int MaxConcurrentClients = 8;

    // Intervalo entre as mensagens de progresso enviadas durante a indexação de uma pasta.
    private static readonly TimeSpan ProgressInterval = TimeSpan.FromMilliseconds(500);

    private readonly AgentEndpoint _endpoint;
    private readonly Mutex? _instanceGuard;
    private readonly SearchIndexStore _store;
    private readonly IndexWorker _worker;
    private readonly WatchService _watchers;
    private readonly int _schemaVersion;
    private readonly DateTimeOffset _startedAt;
    private Func<(bool Conectado, DateTimeOffset? Ultimo, int Pendentes, string? UltimoErro)>? _relay;
    private Func<IReadOnlyDictionary<string, string>>? _semaforo;
    private Func<IReadOnlyDictionary<string, bool>>? _visualHabilitado;
    private ServicoVisualDoAgente? _visual;
    private readonly ProdutorDeCatalogo? _catalogo;
    private Func<PedidoDeDownload, Action<AgentDownloadPayload>?, CancellationToken, Task<AgentDownloadPayload>>? _baixar;
    private Func<string, string, bool>? _cancelarDownload;
    private Func<IReadOnlyList<AgentCopiaRecebida>>? _recebidos;
    private Func<(bool Conectado, IReadOnlyDictionary<string, DateTimeOffset>? Porapelho)>? _ultimaPresenca;
    private Func<IReadOnlyDictionary<string, bool>>? _buscaNaoPronta;
    private Func<IReadOnlyDictionary<string, bool>>? _explorar;
    private Func<IReadOnlyDictionary<string, bool>>? _buscaPeloParPorAparelho;

    // O que este Agent faz quando o Ir pede a prévia de um arquivo que mora noutro
    // aparelho, e a troca com ele. `null` até o relay estar de pé — antes disso o pedido
    // não tem como ser atendido.
    private Func<PedidoDeMiniaturaRemota, CancellationToken, Task<AgentMiniaturaRemotaPayload>>? _miniaturaRemota;
    private Func<string, bool>? _cancelarMiniaturaRemota;
    private Func<IReadOnlyDictionary<string, bool>>? _miniaturasSuportadas;

    // A pergunta que cruza o cabo. `null` até o relay estar de pé — antes disso a conexão
    // direta não tem como existir.
    private Func<string, string, TimeSpan, CancellationToken, Task<AgentBuscaPeloParPayload>>? _buscaPeloPar;

    // O que confere o livro. O comando não aceita argumentos.
    private Func<CancellationToken, Task<string>>? _reconciliarLivro;

    // O que este par faz quando outro par do mesmo plano o procura: aceita a oferta e guarda,
    // ou descreve o que está guardado. `null` até o relay estar de pé.
    private Func<AgentRequest, AgentResponse>? _envio;
    private Func<int>? _recebidosNaoVistos;
    private Func<(int Mudou, string Receipt)>? _recebimentos;

    // O que este par faz quando outro par do mesmo plano o procura para conduzir o
    // diálogo de impressão no pipe. `null` até o produto de impressão estar integrado.
    private Func<AgentRequest, AgentResponse>? _impressao;

    // O que este par faz quando outro par do mesmo plano o consulta ou pede para aplicar a
    // atualização. `null` quando o host não tem updater publicado — então o pedido é
    // recusado.
    private Func<AgentRequest, AgentResponse>? _atualizacao;

    // O que o outro par do plano pergunta sobre a própria empresa pelo relay. `null` no
    // host de impressão, que não enxerga o plano.
    private Func<AgentRequest, AgentResponse>? _usoRemoto;
    private Func<AgentUsoRemotoPayload?>? _usoRemotoNoEstado;

    // Teto da consulta da busca visual, em caracteres.
    private const int MaxCaracteresDaConsulta = 512;
    // Teto de ids de pastas aceitos no escopo da busca visual.
    private const int MaxPastasNoEscopo = 256;
    // Teto da identidade e da assinatura de um arquivo em uma prévia remota.
    private const int MaxCaracteresDaIdentidade = 1024;

    internal void ComVisual(ServicoVisualDoAgente visual) => _visual = visual;

    private AgentServer(AgentEndpoint endpoint, Mutex instanceGuard, SearchIndexStore store, TextExtractionService? extraction)
    {
        _endpoint = endpoint;
        _instanceGuard = instanceGuard;
        _store = store;
        // The schema version is read once at construction, and every later "estado" reply reports
        // that same value.
        _schemaVersion = store.SchemaVersionInDatabase;
        _startedAt = DateTimeOffset.Now;

        // Sem `ProdutorDeCatalogo` não há entrega nenhuma — só a indexação local, que segue
        // o rumo de sempre.
        try { _catalogo = ProdutorDeCatalogo.Ao(store.DatabasePath); }
        catch (Exception e) when (e is IOException or SqliteException or UnauthorizedAccessException) { _catalogo = null; }

        // As falhas de extração vão para agent.log nos dados locais.
        var diario = new DiarioEmArquivo(DiarioEmArquivo.CaminhoEmDadosLocais("agent.log"), 1_048_576);
        _worker = new IndexWorker(store, extractor: null, extraction, _catalogo, diario.Escrever, descobrirImagens: true);
        _watchers = new WatchService(_worker);

        // A descoberta corre em segundo plano: o que já está no registro não depende dela.
        if (_catalogo is not null)
        {
            var doCatalogo = _catalogo.Store;
            var caminhoDoIndice = store.DatabasePath;
            // The seeding task is neither awaited nor tracked, so it runs at the same time as
            // BeginWatching and as the first clients. Every exception is swallowed, so a failed
            // seed never leaves a faulted task behind.
            _ = Task.Run(() =>
            {
                try
                {
                    var carga = new CargaInicialDoCatalogo(caminhoDoIndice, doCatalogo);
                    carga.Executar(_catalogo.Registro);
                    carga.ExecutarConteudo(_catalogo.Registro);
                }
                catch (Exception) { /* a semeadura é reparável no próximo aberto; nunca derruba o Agent */ }
            });
        }
    }

    internal string DatabasePath => _store.DatabasePath;

    internal void AcompanharDownloads(
        Func<PedidoDeDownload, Action<AgentDownloadPayload>?, CancellationToken, Task<AgentDownloadPayload>> baixar,
        Func<string, bool> cancelar,
        Func<IReadOnlyList<AgentCopiaRecebida>>? recebidos = null)
        => AcompanharDownloads(baixar, (id, _) => cancelar(id), recebidos);

    internal void AcompanharDownloads(
        Func<PedidoDeDownload, Action<AgentDownloadPayload>?, CancellationToken, Task<AgentDownloadPayload>> baixar,
        Func<string, string, bool> cancelar,
        Func<IReadOnlyList<AgentCopiaRecebida>>? recebidos = null)
    {
        // Sem as duas chamadas o comando "baixar" recusa na hora com a mensagem certa.
        _baixar = baixar;
        _cancelarDownload = cancelar;
        _recebidos = recebidos;
    }

    internal void AcompanharRelay(Func<(bool Conectado, DateTimeOffset? Ultimo, int Pendentes, string? UltimoErro)> relay)
        => _relay = relay;

    internal void AcompanharSemaforo(Func<IReadOnlyDictionary<string, string>> semaforo) => _semaforo = semaforo;

    internal void AcompanharUltimaPresenca(Func<(bool Conectado, IReadOnlyDictionary<string, DateTimeOffset>? Porapelho)> ultimaPresenca)
        => _ultimaPresenca = ultimaPresenca;

    internal void AcompanharVisualHabilitado(Func<IReadOnlyDictionary<string, bool>> visualHabilitado)
        => _visualHabilitado = visualHabilitado;

    internal void AcompanharBuscaNaoPronta(Func<IReadOnlyDictionary<string, bool>> buscaNaoPronta)
        => _buscaNaoPronta = buscaNaoPronta;

    internal void AcompanharExplorar(Func<IReadOnlyDictionary<string, bool>> explorar)
        => _explorar = explorar;

    internal void AcompanharBuscaPeloParPorAparelho(Func<IReadOnlyDictionary<string, bool>> mapa)
        => _buscaPeloParPorAparelho = mapa;

    internal void AcompanharMiniaturasRemotas(
        Func<PedidoDeMiniaturaRemota, CancellationToken, Task<AgentMiniaturaRemotaPayload>> pedir,
        Func<string, bool> cancelar,
        Func<IReadOnlyDictionary<string, bool>> suportadas)
    {
        _miniaturaRemota = pedir;
        _cancelarMiniaturaRemota = cancelar;
        _miniaturasSuportadas = suportadas;
    }

    internal void AcompanharBuscaPeloPar(
        Func<string, string, TimeSpan, CancellationToken, Task<AgentBuscaPeloParPayload>> perguntar)
        => _buscaPeloPar = perguntar;

    internal void AcompanharEnvio(
        Func<AgentRequest, AgentResponse> tratar,
        Func<int> naoVistos,
        Func<(int Mudou, string Receipt)>? recebimentos = null)
    {
        _envio = tratar;
        _recebidosNaoVistos = naoVistos;
        _recebimentos = recebimentos;
    }

    internal void AcompanharLivro(Func<CancellationToken, Task<string>> reconciliar)
        => _reconciliarLivro = reconciliar;

    internal void AcompanharImpressao(Func<AgentRequest, AgentResponse> tratar)
    {
        // Sem esta chamada os comandos de impressão recusam na hora com a mensagem certa.
        _impressao = tratar;
    }

    internal void AcompanharAtualizacao(Func<AgentRequest, AgentResponse> tratar)
    {
        // Sem esta chamada os comandos de atualização recusam na hora com a mensagem certa.
        _atualizacao = tratar;
    }

    internal void AcompanharUsoRemoto(Func<AgentRequest, AgentResponse> tratar, Func<AgentUsoRemotoPayload?> noEstado)
    {
        _usoRemoto = tratar;
        _usoRemotoNoEstado = noEstado;
    }

    internal string PipeName => _endpoint.PipeName;

    /// <summary>
    /// Toma a posição e devolve o serviço já pronto para atender. Retorna <c>null</c> quando
    /// outro processo ganhou antes — quem chama trata isso como "alguém já está aí".
    /// </summary>
    internal static AgentServer? TryStart(AgentEndpoint endpoint, string? databasePath = null, TextExtractionService? extraction = null)
    {
        // The mutex is created unowned, and ownership is taken separately on the next line. That
        // way an abandoned mutex shows up as an exception that can be handled, rather than being
        // hidden inside the constructor.
        var mutex = new Mutex(initiallyOwned: false, endpoint.MutexName);
        bool acquired;
        try
        {
            // A zero timeout makes this a non-blocking probe. It returns false at once if another
            // process holds the mutex, and never waits for it to be freed.
            acquired = mutex.WaitOne(TimeSpan.Zero);
        }
        catch (AbandonedMutexException)
        {
            // O processo anterior morreu no meio (sessão encerrada à força). O Windows
            // entrega a posição para quem pede, mas avisa — e ignorar o aviso travaria o
            // usuário atrás de uma posição que ninguém mais segura.
            acquired = true;
        }

        if (!acquired)
        {
            // The handle was opened but never owned, so it is only disposed here and not released.
            mutex.Dispose();
            return null;
        }

        try
        {
            // The constructor runs before BeginWatching, so the worker, the watchers and the
            // optional catalog all exist before any folder is queued.
            var server = new AgentServer(endpoint, mutex, new SearchIndexStore(databasePath), extraction);
            server.BeginWatching();
            return server;
        }
        catch
        {
            // Any failure while opening the store or starting the watchers gives the mutex back
            // before rethrowing. Otherwise a retry in this same session would find the position
            // taken by nobody.
            Release(mutex);
            throw;
        }
    }

    private void BeginWatching()
    {
        // The worker and the watchers are started before anything is enqueued or watched, so the
        // first scans have something to consume them.
        _worker.Start();
        _watchers.Start();

        IReadOnlyList<IndexedFolder> folders;
        // The folder list is copied under the Gate, and the loop below runs outside it. This keeps
        // the lock short while the scans are being queued.
        lock (_store.Gate) { folders = _store.Folders(); }

        foreach (var folder in folders)
        {
            // Each registered folder is watched and also fully rescanned on startup. The full scan
            // is what catches changes made while no watcher was running.
            _watchers.Watch(folder.Id, folder.AbsolutePath);
            _worker.EnqueueFullScan(folder.Id, folder.AbsolutePath, request: null);
        }
    }

    internal void Serve(CancellationToken cancellationToken)
    {
        var clients = new List<Task>();

        while (!cancellationToken.IsCancellationRequested)
        {
            NamedPipeServerStream listener;
            try
            {
                listener = CreateListener();
            }
            catch (IOException)
            {
                // Todas as instâncias do pipe estão ocupadas, ou outro processo ainda segura
                // este nome: espera um pouco e tenta de novo.
                clients.RemoveAll(task => task.IsCompleted);
                // Waiting on the token's handle sleeps 50 ms but returns at once on cancellation,
                // so shutdown is not held up by the retry loop.
                cancellationToken.WaitHandle.WaitOne(50);
                continue;
            }

            try
            {
                // This blocks the serving thread until a client connects. Cancellation surfaces as
                // OperationCanceledException, which ends the loop.
                listener.WaitForConnectionAsync(cancellationToken).GetAwaiter().GetResult();
            }
            catch (OperationCanceledException)
            {
                // This listener never reached a handler, so it is disposed here. Every listener
                // that did connect is disposed by Handle instead.
                listener.Dispose();
                break;
            }

            // Ownership of the connected pipe passes to Handle, which always disposes it in its
            // finally block.
            clients.Add(Task.Run(() => Handle(listener)));
            // Finished client tasks are dropped each turn, so the list only holds connections that
            // are still running.
            clients.RemoveAll(task => task.IsCompleted);
        }

        // Shutdown waits at most 30 s for the clients in flight. After that Serve returns even if
        // a download or scan is still writing.
        Task.WaitAll([.. clients], TimeSpan.FromSeconds(30));
    }

    public void Dispose()
    {
        // Teardown runs in order: the watchers first, so they stop feeding the worker; then the
        // worker, the catalog and the store; and the instance mutex last.
        _watchers.Dispose();
        _worker.Dispose();
        _catalogo?.Dispose();
        _store.Dispose();
        Release(_instanceGuard);
    }

    /// <summary>
    /// The third argument caps this pipe name at 8 server instances. Creating a ninth throws
    /// IOException, which Serve treats as "busy, retry".
    /// </summary>
    private NamedPipeServerStream CreateListener() => new(
        _endpoint.PipeName,
        PipeDirection.InOut,
        MaxConcurrentClients,
        PipeTransmissionMode.Byte,
        // Os comandos daqui disparam indexação e removem pastas. Qualquer outra sessão
        // do mesmo computador poderia ordenar isso, então o pipe é restrito a quem o
        // criou.
        PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);

    private void Handle(NamedPipeServerStream pipe)
    {
        try
        {
            var request = AgentProtocol.ReadMessage(pipe, AgentJson.Default.AgentRequest);
            // A stream that ends before any message arrives gets no reply at all.
            if (request is null) return;

            // "indexar" and "baixar" skip Execute because they write several messages on the same
            // pipe. They also run outside the Gate, except for the short EnsureFolder call.
            if (request.Command == "indexar")
            {
                RunIndex(pipe, request);
                return;
            }

            if (request.Command == "baixar")
            {
                RunDownload(pipe, request);
                return;
            }

            AgentProtocol.WriteMessage(pipe, Execute(request), AgentJson.Default.AgentResponse);
        }
        catch (JsonException error)
        {
            // Uma mensagem que não se lê é de um cliente velho ou truncado, nunca um motivo
            // para apagar nada nem para derrubar o serviço.
            TryWrite(pipe, AgentResponse.Failure("uso", "Mensagem ilegível: " + error.Message));
        }
        catch (IOException)
        {
            // O cliente desistiu ou caiu no meio do recado. O pipe morre junto no `finally`,
            // e a indexação continua do mesmo jeito — ela não depende de ninguém pedindo status.
        }
        finally
        {
            pipe.Dispose();
        }
    }

    // O download tem o próprio laço de resposta porque manda mais de uma mensagem pelo mesmo
    // pipe (progresso no meio, resultado no fim). `Handle` mantém o pipe aberto o quanto o
    // download durar e soma aos `MaxConcurrentClients` — uma transferência comprida ocupa o
    // lugar de algumas consultas, que é o preço de ter progresso real.
    private void RunDownload(NamedPipeServerStream pipe, AgentRequest request)
    {
        // The field is read once into a local, so that a concurrent AcompanharDownloads call
        // cannot change it between the null check and the call.
        var baixar = _baixar;
        if (baixar is null)
        {
            TryWrite(pipe, AgentResponse.Failure("par",
                "Este computador ainda não está pronto para baixar."));
            return;
        }

        // The relative path may be empty but not null. The id and the title must contain text that
        // is not whitespace.
        if (string.IsNullOrWhiteSpace(request.ValvotraId)
            || string.IsNullOrWhiteSpace(request.Titulo)
            || request.CaminhoRelativo is null)
        {
            TryWrite(pipe, AgentResponse.Failure("uso", "Falta a identidade do item para baixar."));
            return;
        }

        try
        {
            // O progresso segue pelo mesmo pipe enquanto a transferência corre.
            var resultado = baixar(
                new PedidoDeDownload(request.ValvotraId, request.Titulo, request.CaminhoRelativo, request.Identidade, request.Assinatura, request.AutorizarNuvem),
                progresso => TryWrite(pipe, new AgentResponse(Ok: true, Download: progresso)),
                CancellationToken.None).GetAwaiter().GetResult();

            TryWrite(pipe, new AgentResponse(Ok: true, Download: resultado));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            TryWrite(pipe, AgentResponse.Failure("pasta", error.Message));
        }
        catch (Exception error)
        {
            // Only the exception type name reaches the client. The message of an unexpected error
            // is left out.
            TryWrite(pipe, AgentResponse.Failure("par", "A transferência falhou (" + error.GetType().Name + ")."));
        }
    }

    private AgentResponse CancelarDownload(AgentRequest request)
    {
        var cancelar = _cancelarDownload;
        if (cancelar is null)
            return AgentResponse.Failure("transferencia", "Não há transferências neste computador.");

        if (string.IsNullOrWhiteSpace(request.TransferId))
            return AgentResponse.Failure("uso", "Falta o identificador da transferência.");

        // The origin is passed through as received and may be null.
        var atendido = cancelar(request.TransferId, request.OrigemDoCancelamento);

        // `cancelado` quando a transferência ainda estava em andamento; uma que já tinha
        // acabado (ou nunca chegou a começar) não tem o que cancelar.
        return new AgentResponse(Ok: true, Download: new AgentDownloadPayload(
            request.TransferId,
            atendido ? "cancelado" : "falhou",
            Recebidos: 0,
            Totais: 0,
            Motivo: atendido ? null : "Esta transferência já não estava em andamento."));
    }

    private void RunIndex(NamedPipeServerStream pipe, AgentRequest request)
    {
        string path;
        string folderId;
        try
        {
            path = RequirePath(request);

            // Proteção mínima anterior ao registro da pasta: o comando de indexação não
            // compartilha a pasta que guarda os dados internos.
            if (!PathPolicy.Default.PodeSerRaiz(path))
            {
                TryWrite(pipe, AgentResponse.Failure("uso", "Esta pasta guarda os dados internos do Valvotra e não pode ser compartilhada."));
                return;
            }

            // Only the registration takes the Gate. The scan wait below runs outside it, so that
            // "estado" can still be answered during a long scan.
            lock (_store.Gate) { folderId = _store.EnsureFolder(path); }
        }
        catch (ArgumentException error)
        {
            TryWrite(pipe, AgentResponse.Failure("uso", error.Message));
            return;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            TryWrite(pipe, AgentResponse.Failure("pasta", error.Message));
            return;
        }
        catch (SqliteException error)
        {
            TryWrite(pipe, AgentResponse.Failure("banco", error.Message));
            return;
        }

        // The order is resume, then watch, then enqueue, the same sequence AddFolder uses.
        _worker.ResumeFolder(folderId);
        _watchers.Watch(folderId, path);

        // Enquanto a varredura não termina, o progresso segue pelo pipe a cada intervalo;
        // no fim vai o resultado.
        var scan = new ScanRequest();
        try
        {
            _worker.EnqueueFullScan(folderId, path, scan);

            // Wait returns false each time 500 ms pass without the scan finishing, and each false
            // sends one progress message. A fast scan sends only the final result.
            while (!scan.Wait(ProgressInterval))
            {
                var now = _worker.Snapshot;
                // The write here is plain WriteMessage, not TryWrite. If the client has gone, the
                // IOException leaves this loop and reaches Handle, and the finally still disposes
                // the scan request.
                AgentProtocol.WriteMessage(pipe,
                    new AgentResponse(Ok: true, Progress: new AgentProgressPayload(now.IndexingRoot ?? path, now.Found, now.Extracted, now.LastRelativePath)),
                    AgentJson.Default.AgentResponse);
            }

            AgentProtocol.WriteMessage(pipe, Describe(scan), AgentJson.Default.AgentResponse);
        }
        finally
        {
            scan.Dispose();
        }
    }

    private static AgentResponse Describe(ScanRequest scan)
    {
        // The SqliteException case must stay before the general one. Otherwise database failures
        // would be reported with the "pasta" code.
        if (scan.Failure is SqliteException updateError)
            return AgentResponse.Failure("banco", updateError.Message);

        if (scan.Failure is { } failure)
            return AgentResponse.Failure("pasta", failure.Message);

        return new AgentResponse(
            Ok: true,
            Report: scan.Report,
            Walk: new WalkPayload(scan.Walk.UnreadableFolders, scan.Walk.UnreadableFiles, scan.Walk.SkippedLinks, scan.Walk.DepthLimitReached, scan.Walk.SkippedByPolicy));
    }

    private AgentResponse Execute(AgentRequest request)
    {
        // As conversas do visual seguem pelo próprio despacho.
        if (request.Command.StartsWith("visual-", StringComparison.Ordinal))
            return ExecutarVisual(request);

        // O envio de arquivos é do próprio Agent. Sem o relay montado o pedido é recusado
        // na hora, com a mensagem certa.
        if (AgentCommands.EhDoEnvio(request.Command))
        {
            // The handler is copied to a local for the same reason as in RunDownload: a single
            // read means a single decision.
            var envio = _envio;
            return envio is null
                ? AgentResponse.Failure("uso", "Este Agent não envia nem recebe arquivos.")
                : envio(request);
        }

        // A atualização é do Agent também. Sem o updater ligado o pedido é recusado com a
        // mensagem certa.
        if (AgentCommands.EhDaAtualizacao(request.Command))
        {
            var atualizacao = _atualizacao;
            return atualizacao is null
                ? AgentResponse.Failure("uso", "Este Agent não verifica atualizações (compilação de bancada).")
                : atualizacao(request);
        }

        // Pergunta do outro par do mesmo plano sobre a própria empresa. Sem o relay montado
        // o pedido é recusado com a mensagem certa.
        if (request.Command == "uso-remoto")
        {
            var uso = _usoRemoto;
            return uso is null
                ? AgentResponse.Failure("uso", "Este Agent não consulta o uso remoto pelo plano.")
                : uso(request);
        }

        // Os comandos de impressão vão para quem os trata; sem ele o pedido é recusado.
        if (AgentCommands.EhDaImpressao(request.Command))
        {
            var impressao = _impressao;
            return impressao is null
                ? AgentResponse.Failure("uso", "Este computador não faz impressão remota.")
                : impressao(request);
        }

        // Favoritar/desfavoritar um item do Explorar, fora do Gate do índice.
        if (request.Command == "explorar-favorito")
            return ExplorarFavorito(request);

        // A reconciliação do livro também corre fora do Gate do índice.
        if (request.Command == "livro-reconciliar")
            return ReconciliarLivro(request);

        // Prévia remota. Antes de pegar o Gate do índice, porque a transferência pode
        // demorar e o resto do serviço não pode esperar junto.
        if (request.Command == "par-miniatura")
            return MiniaturaRemota(request);

        if (request.Command == "par-miniatura-cancelar")
            return CancelarMiniaturaRemota(request);

        // Busca pelo par — antes do `lock`, com a mesma razão da prévia: trava só o
        // necessário, nunca a espera pela rede.
        if (request.Command == "par-busca")
            return BuscaPeloPar(request);

        // O Gate existe para o caso em que dois pedidos chegam ao mesmo tempo: o estado
        // exposto (contadores, fila) e as pastas não podem ser lidos nem mudados pela metade.
        lock (_store.Gate)
        {
            try
            {
                // RequirePath throws ArgumentException when the path is blank, and the catch below
                // turns that into a "uso" reply.
                return request.Command switch
                {
                    "estado" => new AgentResponse(Ok: true, State: CurrentState()),
                    "pastas-adicionar" => PastasMudaram(AddFolder(RequirePath(request)), "pasta adicionada"),
                    "pastas-remover" => PastasMudaram(RemoveFolder(RequirePath(request)), "pasta removida"),
                    "baixar-cancelar" => CancelarDownload(request),
                    "recebidos" => new AgentResponse(Ok: true, Recebidos: _recebidos?.Invoke() ?? []),
                    _ => AgentResponse.Failure("uso", "Comando desconhecido: " + request.Command),
                };
            }
            catch (ArgumentException error)
            {
                return AgentResponse.Failure("uso", error.Message);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                return AgentResponse.Failure("pasta", error.Message);
            }
            catch (SqliteException error)
            {
                return AgentResponse.Failure("banco", error.Message);
            }
        }
    }

    /// <summary>
    /// Favorita ou desfavorita um item pelo atendimento do Explorar, sem pegar o Gate do
    /// <see cref="SearchIndexStore"/>. Um item que não está mais no índice é recusado.
    /// </summary>
    private AgentResponse ExplorarFavorito(AgentRequest request)
    {
        // The request must carry a non-empty identity and an actual bool for Favorito. A missing
        // value is not read as false.
        if (string.IsNullOrEmpty(request.Identidade) || request.Favorito is not bool favorito)
            return AgentResponse.Failure("uso", "Pedido de favorito incompleto.");

        try
        {
            var pedido = new PedidoNormalizado(
                "recentes",
                null,
                "recentes",
                1,
                null,
                null,
                null,
                null,
                null,
                favorito ? "favoritar" : "desfavoritar",
                request.Identidade);

            var resposta = AtendimentoDoExplorar.Responder(pedido, _store.DatabasePath);
            if (resposta.Status != "ok")
                return AgentResponse.Failure("uso", "Este item não está mais no índice.");
            // When the reply list is empty, the requested value is echoed back as the resulting
            // state.
            return new AgentResponse(Ok: true, Favorito: resposta.Lista.FirstOrDefault()?.Favorito ?? favorito);
        }
        catch (Exception error) when (error is SqliteException or IOException or UnauthorizedAccessException)
        {
            return AgentResponse.Failure("banco", error.Message);
        }
    }

    private AgentResponse PastasMudaram(AgentResponse resposta, string motivo)
    {
        // The visual scope is only notified after a successful folder change. A failed
        // notification never changes the reply to the client.
        if (_visual is not null && resposta.Ok)
        {
            try { _visual.EscopoMudou(motivo); }
            catch (Exception e) when (e is IOException or InvalidOperationException or UnauthorizedAccessException) { /* a varredura tenta de novo na próxima mudança */ }
        }
        return resposta;
    }

    /// <summary>
    /// Os pedidos <c>visual-*</c>. Quase todos devolvem o retrato do recurso; a ativação
    /// segue em segundo plano e a janela acompanha pelo <c>visual-estado</c>.
    /// </summary>
    private AgentResponse ExecutarVisual(AgentRequest request)
    {
        if (_visual is null)
            return AgentResponse.Failure("uso", "Este Agent não tem a busca visual.");
        switch (request.Command)
        {
            case "visual-estado":
                break;
            case "visual-ativar":
                // Activation is started and not awaited. The snapshot returned below shows the
                // state at the moment of the call, and progress is followed through
                // "visual-estado".
                _ = _visual.AtivarAsync();
                break;
            case "visual-ativar-cancelar":
                _visual.CancelarDownload();
                break;
            case "visual-indexar":
                _visual.IniciarIndexacao();
                break;
            case "visual-indexar-parar":
                _visual.PararIndexacao();
                break;
            case "visual-buscar":
                return VisualBuscar(request);
            case "visual-buscar-cancelar":
                _visual.CancelarBusca();
                // Cancelling a search replies without a snapshot, unlike the other visual
                // commands.
                return new AgentResponse(Ok: true);
            case "visual-desativar":
                _visual.Desativar();
                break;
            case "visual-remover-modelos":
                if (_visual.RemoverModelos() is { } falha)
                    return new AgentResponse(Ok: false, Code: "visual", Error: falha, Visual: Retrato());
                break;
            case "visual-apagar-indice":
                if (!_visual.ApagarIndice())
                    return new AgentResponse(Ok: false, Code: "visual", Error: "O índice visual não pôde ser apagado.", Visual: Retrato());
                break;
            case "visual-miniatura":
                return VisualMiniatura(request);
            case "visual-apresentacao":
                // The value is cast as it is, with no check of range or null in this method.
                _visual.RegistrarApresentacao((RespostaDaApresentacao)request.Apresentacao);
                break;
            case "visual-miniaturas-remotas":
                if (request.MostrarMiniaturasRemotas is not { } mostrar)
                    return AgentResponse.Failure("uso", "Falta dizer se as miniaturas remotas aparecem.");
                _visual.DefinirMiniaturasRemotas(mostrar);
                break;
            default:
                return AgentResponse.Failure("uso", "Comando desconhecido: " + request.Command);
        }
        return new AgentResponse(Ok: true, Visual: Retrato());
    }

    private AgentResponse VisualBuscar(AgentRequest request)
    {
        var consulta = request.Consulta ?? "";
        // A blank query is answered Ok with an empty page and no cursor. It is not treated as an
        // error.
        if (string.IsNullOrWhiteSpace(consulta))
            return new AgentResponse(Ok: true, VisualBusca: new AgentVisualBuscaPayload(0, [], 0, 0, null, null, false));
        if (consulta.Length > MaxCaracteresDaConsulta)
            return AgentResponse.Failure("uso", $"Consulta acima de {MaxCaracteresDaConsulta} caracteres.");

        var pastas = request.Pastas;
        if (pastas is not null && pastas.Count > MaxPastasNoEscopo)
            return AgentResponse.Failure("uso", $"Escopo acima de {MaxPastasNoEscopo} pastas.");

        // An empty folder list counts the same as no list and means no scope filter. Duplicate ids
        // are collapsed by the ordinal set.
        var escopo = pastas is not null && pastas.Count > 0
            ? new HashSet<string>(pastas, StringComparer.Ordinal)
            : null;

        // `VisualApos` distingue "a primeira página" (ausente) de "a próxima página"
        // (presente, mesmo se o valor for a string vazia — ausência e vazio são ramos
        // diferentes de propósito).
        var apos = request.VisualApos;
        // The visual service is used with ! because ExecutarVisual already returned early when it
        // was null. The async search is blocked on here, inside this client's own task.
        var (geracao, resultado) = apos is null
            ? _visual!.BuscarAsync(consulta, escopo).GetAwaiter().GetResult()
            : _visual!.BuscarMaisAsync(consulta, escopo, apos).GetAwaiter().GetResult();

        var acertos = new List<AgentVisualAcerto>(resultado.Acertos.Count);
        foreach (var acerto in resultado.Acertos)
            acertos.Add(new AgentVisualAcerto(acerto.FolderId, acerto.CaminhoRelativo, acerto.Similaridade));

        return new AgentResponse(Ok: true, VisualBusca: new AgentVisualBuscaPayload(
            Geracao: geracao,
            Acertos: acertos,
            TotalComparado: resultado.TotalComparado,
            DuracaoMs: resultado.DuracaoMs,
            Indisponivel: resultado.Indisponivel,
            Cursor: resultado.Cursor,
            HaMais: resultado.HaMais));
    }

    private AgentResponse VisualMiniatura(AgentRequest request)
    {
        var folderId = request.FolderId ?? "";
        var caminho = request.CaminhoRelativo ?? "";
        // The relative path shares the 512-character cap of the visual query.
        if (folderId.Length == 0 || caminho.Length == 0 || caminho.Length > MaxCaracteresDaConsulta)
            return AgentResponse.Failure("uso", "Pedido de miniatura incompleto.");

        var lado = TamanhosDeMiniatura.Normalizar(request.Lado);
        var bytes = _visual!.Miniatura(folderId, caminho, lado);

        return new AgentResponse(Ok: true, VisualMiniatura: new AgentVisualMiniaturaPayload(
            FolderId: folderId,
            CaminhoRelativo: caminho,
            Lado: lado,
            PngBase64: bytes is null ? null : Convert.ToBase64String(bytes)));
    }

    private AgentVisualEstadoPayload Retrato()
    {
        var r = _visual!.Retrato();
        return new AgentVisualEstadoPayload(
            r.Estado, r.Ativado, r.ModelosProntos, r.PodeBuscar, r.Motivo,
            r.BytesBaixados, r.BytesTotais, r.ArtefatoEmCurso,
            r.Indexadas, r.Falhas, r.NaoSuportados, r.Vistos, r.Indexando, r.TorreAtual, r.SessoesVivas, r.MaximoDeSessoesObservado, r.TrocasDeTorre, r.UltimaTrocaDescarteMs, r.UltimaTrocaCargaMs, r.MotivoDaUltimaCessao, r.RamMb, r.MsPorImagem, r.PrimeiroTercoMs, r.UltimoTercoMs, r.BuscaFriaMs, r.BuscaQuenteMs,
            r.MotivoDoInicio,
            r.VarredurasConcluidas, r.TotalDescoberto, r.Apresentacao, r.HouveUsoAnterior,
            r.BytesDosModelos, r.BytesDoIndice, r.BytesTotal,
            r.PreferenciaEstado, r.PreferenciaRestaurada,
            r.MostrarMiniaturasRemotas, _visual.MiniaturasRemotasSuportadas);
    }

    /// <summary>
    /// Pede a prévia de um arquivo que mora em outro aparelho do plano, um arquivo por pedido.
    /// </summary>
    private AgentResponse MiniaturaRemota(AgentRequest request)
    {
        var transferId = request.TransferId ?? "";
        // Both the device id and the transfer id must parse as Guid. The signature is optional,
        // but when present it is capped at 1024 characters like the identity.
        if (!Guid.TryParse(request.ValvotraId, out _)
            || string.IsNullOrEmpty(request.Identidade)
            || request.Identidade.Length > MaxCaracteresDaIdentidade
            || (request.Assinatura?.Length ?? 0) > MaxCaracteresDaIdentidade
            || !Guid.TryParse(transferId, out _))
        {
            return AgentResponse.Failure("uso", "Pedido de miniatura remota incompleto.");
        }

        var pedir = _miniaturaRemota;
        if (pedir is null)
            return new AgentResponse(Ok: true, MiniaturaRemota: new AgentMiniaturaRemotaPayload(transferId, "falhou", null, 0, 0, null, Motivo: "sem-par"));

        try
        {
            // Em toda falha vale a mesma coisa: o item cai sem prévia e a grade não trava.
            var payload = pedir(
                new PedidoDeMiniaturaRemota(request.ValvotraId, request.Identidade, request.Assinatura, transferId),
                CancellationToken.None).GetAwaiter().GetResult();
            return new AgentResponse(Ok: true, MiniaturaRemota: payload);
        }
        catch (Exception error) when (error is IOException or InvalidOperationException or UnauthorizedAccessException or OperationCanceledException)
        {
            // Every caught failure is mapped to the same "interno" reason, and the exception text
            // is not sent.
            return new AgentResponse(Ok: true, MiniaturaRemota: new AgentMiniaturaRemotaPayload(transferId, "falhou", null, 0, 0, null, Motivo: "interno"));
        }
    }

    /// <summary>
    /// Pergunta ao outro par do mesmo plano pela conexão direta. Este método só roteia o
    /// comando para o `_buscaPeloPar` configurado pelo host; sem ele a resposta é
    /// "sem-conexao".
    /// </summary>
    private AgentResponse BuscaPeloPar(AgentRequest request)
    {
        // O corpo da busca tem teto de seis megabytes e o prazo, de um minuto.
        if (!Guid.TryParse(request.ValvotraId, out _)
            || string.IsNullOrEmpty(request.CorpoDaBusca)
            || request.CorpoDaBusca.Length > 6_291_456
            || request.PrazoMs is not (> 0 and <= 60_000))
        {
            return AgentResponse.Failure("uso", "Pedido de busca pela conexão direta incompleto.");
        }

        // Sem atualizar, o relay não deve ser usado para consultar outro aparelho.
        if (PortaoDaAtualizacao.RemotoBloqueado)
            return new AgentResponse(Ok: true, BuscaPeloPar: new AgentBuscaPeloParPayload("sem-conexao", null, null, "atualizacao-obrigatoria"));
        var negado = PortaoDoPlano.Negado;
        if (negado is not null)
            return new AgentResponse(Ok: true, BuscaPeloPar: new AgentBuscaPeloParPayload("sem-conexao", null, null, AgentBuscaPeloParPayload.MotivoPeloPlano(negado.Motivo)));

        var perguntar = _buscaPeloPar;
        if (perguntar is null)
            return new AgentResponse(Ok: true, BuscaPeloPar: new AgentBuscaPeloParPayload("sem-conexao", null, null, "sem-par"));

        try
        {
            var payload = perguntar(request.ValvotraId, request.CorpoDaBusca, TimeSpan.FromMilliseconds(request.PrazoMs!.Value), CancellationToken.None)
            .GetAwaiter().GetResult();
            // The plan is checked again after the answer arrives, because it can deny remote use
            // while the query is in flight. An answer that is already "ok" is kept.
            return new AgentResponse(Ok: true, BuscaPeloPar: PeloPlanoSeNegou(payload));
        }
        catch (Exception error) when (error is IOException or InvalidOperationException or UnauthorizedAccessException or OperationCanceledException or System.Text.Json.JsonException)
        {
            // O caminho direto não pode quebrar o pedido: no pior caso ele responde
            // "sem conexão". A mensagem detalhada do erro não chega ao payload do Agent.
            return new AgentResponse(Ok: true, BuscaPeloPar: new AgentBuscaPeloParPayload("sem-conexao", null, null, "interno"));
        }
    }

    /// <summary>Troca a resposta por "sem-conexao" quando o plano nega o uso remoto, salvo se ela já veio "ok".</summary>
    internal static AgentBuscaPeloParPayload PeloPlanoSeNegou(AgentBuscaPeloParPayload r, DecisaoDoUsoRemoto? negado = null)
    {
        // A caller can pass in a decision; otherwise the current plan gate is read. For example, a
        // "falhou" payload with a denial becomes "sem-conexao" with the plan's reason, while an
        // "ok" payload comes back unchanged.
        negado ??= PortaoDoPlano.Negado;
        return negado is null || r.Estado == "ok"
            ? r
            : new AgentBuscaPeloParPayload("sem-conexao", null, null, AgentBuscaPeloParPayload.MotivoPeloPlano(negado.Motivo));
    }

    private AgentResponse ReconciliarLivro(AgentRequest request)
    {
        // O comando não aceita argumentos: qualquer campo preenchido é recusado antes de
        // qualquer trabalho.
        if (request.Path is not null || request.ValvotraId is not null || request.Titulo is not null
            || request.CaminhoRelativo is not null || request.TransferId is not null || request.Identidade is not null
            || request.Assinatura is not null || request.OrigemDoCancelamento is not null)
        {
            return AgentResponse.Failure("uso", "A reconciliação do livro não aceita argumentos.");
        }

        var reconciliar = _reconciliarLivro;
        if (reconciliar is null)
            return AgentResponse.Failure("par", "Este computador ainda não está pronto para conferir o livro.");

        try
        {
            // The returned string goes into Livro exactly as produced.
            var resultado = reconciliar(CancellationToken.None).GetAwaiter().GetResult();
            return new AgentResponse(Ok: true, Livro: resultado);
        }
        catch (Exception error) when (error is IOException or InvalidOperationException or UnauthorizedAccessException or OperationCanceledException)
        {
            // O produto só recebe o código fixo e o tipo do erro; a mensagem fica de fora
            // de propósito.
            return AgentResponse.Failure("par", "A conferência do livro falhou (" + error.GetType().Name + ").");
        }
    }

    private AgentResponse CancelarMiniaturaRemota(AgentRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.TransferId))
            return AgentResponse.Failure("uso", "Falta o identificador da prévia.");

        // With no canceller wired, the result counts as not cancelled and is reported as "falhou".
        var cancelada = _cancelarMiniaturaRemota?.Invoke(request.TransferId) ?? false;

        return new AgentResponse(Ok: true, MiniaturaRemota: new AgentMiniaturaRemotaPayload(request.TransferId, cancelada ? "cancelada" : "falhou", null, 0, 0, null));
    }

    private AgentStatePayload CurrentState()
    {
        var snapshot = _worker.Snapshot;
        // Without a relay, the state reports it as not connected, with no last contact, no pending
        // items and no error.
        var relay = _relay?.Invoke() ?? (false, null, 0, null);
        var recebimentos = _recebimentos?.Invoke();
        var ultimaPresenca = _ultimaPresenca?.Invoke();
        var version = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "desconhecida";
        var database = _store.DatabasePath;
        var schema = _schemaVersion;
        return new AgentStatePayload(
            version, database, schema, _startedAt, _watchers.WatchedCount, _worker.QueueLength,
            snapshot.IndexingRoot, snapshot.Found, snapshot.Extracted, snapshot.Adiados, snapshot.LastFinishedAt,
            relay.Conectado, relay.Ultimo, relay.Pendentes, relay.UltimoErro, _semaforo?.Invoke(),
            ultimaPresenca?.Porapelho, ultimaPresenca?.Conectado,
            _visualHabilitado?.Invoke(),
            _buscaNaoPronta?.Invoke(),
            _miniaturasSuportadas?.Invoke(),
            _visual?.MostrarMiniaturasRemotas(),
            MarcaDaEntrega.Minha.Build, MarcaDaEntrega.Minha.Digital,
            _recebidosNaoVistos?.Invoke(),
            recebimentos?.Mudou, recebimentos?.Receipt,
            _explorar?.Invoke(), _buscaPeloParPorAparelho?.Invoke(), _usoRemotoNoEstado?.Invoke());
    }

    private AgentResponse AddFolder(string absolutePath)
    {
        if (!PathPolicy.Default.PodeSerRaiz(absolutePath))
        {
            return AgentResponse.Failure("uso", "Esta pasta guarda os dados internos do Valvotra e não pode ser compartilhada.");
        }

        // Uma pasta já coberta por outra autorizada é recusada. Na outra ponta, as pastas
        // que o novo escopo engole deixam de ser vigiadas e saem do índice, para não serem
        // varridas duas vezes.
        var path = SearchIndexStore.NormalizeFolderPath(absolutePath).ToLowerInvariant();
        var folders = _store.Folders();
        foreach (var folder in folders)
        {
            var other = SearchIndexStore.NormalizeFolderPath(folder.AbsolutePath).ToLowerInvariant();
            // The Equals check lets the same path be added again, which falls through to
            // EnsureFolder. For example, with C:\a registered, adding C:\a\b is refused.
            if (!other.Equals(path, StringComparison.OrdinalIgnoreCase) && PathPolicy.Contains(other, path))
            {
                return AgentResponse.Failure("pasta", "Esta pasta já está coberta por uma localização autorizada: " + folder.AbsolutePath);
            }
        }

        foreach (var folder in folders)
        {
            var other = SearchIndexStore.NormalizeFolderPath(folder.AbsolutePath).ToLowerInvariant();
            // In the other direction, with C:\a\b registered, adding C:\a removes C:\a\b, so that
            // its files are not scanned twice.
            if (!other.Equals(path, StringComparison.OrdinalIgnoreCase) && PathPolicy.Contains(path, other))
            {
                // The scan is cancelled and the watch is dropped before the rows are deleted, so
                // nothing writes entries back for a folder that is being removed.
                _worker.CancelFolder(folder.Id);
                _watchers.Unwatch(folder.Id);
                RemoverPastaComLote(folder.Id);
            }
        }

        var folderId = _store.EnsureFolder(absolutePath);

        // Checkpoint runs after the removals and the new registration, and before the first scan
        // of the new folder is queued.
        _store.Checkpoint();
        _worker.ResumeFolder(folderId);
        _watchers.Watch(folderId, absolutePath);
        _worker.EnqueueFullScan(folderId, absolutePath, request: null);
        return new AgentResponse(Ok: true);
    }

    private AgentResponse RemoveFolder(string absolutePath)
    {
        var folderId = _store.FindFolderId(absolutePath);
        if (folderId is null)
        {
            // Removing a path that is not registered is answered Ok with no Removed count, so
            // repeating the command has no effect.
            return new AgentResponse(Ok: true);
        }

        _worker.CancelFolder(folderId);
        _watchers.Unwatch(folderId);
        var etiquetasTocadas = RemoverPastaComLote(folderId);

        // A contagem que a remoção devolve volta no payload.
        _store.Checkpoint();

        return new AgentResponse(Ok: true, Removed: etiquetasTocadas);
    }

    // Remove a pasta do índice dentro de um lote do catálogo; o lote sempre se fecha.
    private int RemoverPastaComLote(string folderId)
    {
        // The batch is opened before the removal and closed in finally, even when RemoveFolder
        // throws. An error on close is swallowed so that it does not replace the removal's own
        // result.
        _catalogo?.AbrirLote(true);
        try { return _store.RemoveFolder(folderId); }
        finally
        {
            try { _catalogo?.FecharLote(); }
            catch (Exception e) when (e is IOException or SqliteException) { /* o lote nunca fica preso por uma falha daqui */ }
        }
    }

    private static string RequirePath(AgentRequest request)
    {
        if (!string.IsNullOrWhiteSpace(request.Path))
        {
            return request.Path;
        }

        throw new ArgumentException("O comando `" + request.Command + "` exige um caminho.");
    }

    // Quem chama já escolheu a resposta real; se o cliente tiver sumido, esse detalhe não
    // autoriza jogar a falha do Agent em cima do usuário no meio da limpeza.
    private static void TryWrite(NamedPipeServerStream pipe, AgentResponse response)
    {
        // Only IOException is swallowed. A serialization error still reaches the caller.
        try { AgentProtocol.WriteMessage(pipe, response, AgentJson.Default.AgentResponse); }
        catch (IOException) { }
    }

    private static void Release(Mutex guard)
    {
        try
        {
            // Mutex ownership belongs to a thread. Dispose can run on a different thread from
            // TryStart, and then ReleaseMutex throws ApplicationException, which is caught below
            // while the handle is still disposed.
            guard.ReleaseMutex();
        }
        catch (ApplicationException)
        {
            // Liberar algo que este processo não tem só acontece por ligação incorreta —
            // vale silenciar porque o `Dispose` precisa terminar de qualquer jeito.
        }
        finally
        {
            guard.Dispose();
        }
    }
}
