/*
 * Runs indexing jobs one at a time on a background thread started by Start. Callers add full scans
 * or batches of watcher changes to a FIFO queue under one lock. The same lock guards the cancelled
 * folders, the running job's token source and the published snapshot. Each job is wrapped in a
 * catalog batch, and scans report progress through the snapshot. CancelFolder and Dispose stop
 * queued and running work by failing pending requests and cancelling the current token.
 */
using LorsaNex.Catalogo;
using LorsaNex.Extraction;
using LorsaNex.Index;
using LorsaNex.Walking;
using LorsaNex.Watching;

namespace LorsaNex.Indexing;

/// <summary>
/// A fila de indexação do Agent: varreduras completas (ao iniciar, ao adicionar uma
/// pasta, no estouro do vigia) e as mudanças que o vigia junta, uma de cada vez numa
/// thread de fundo. Cada trabalho vira um lote do catálogo.
/// </summary>
internal sealed class IndexWorker : IDisposable
{
    private readonly SearchIndexStore _store;
    private readonly FolderIndexer _indexer;
    private readonly ProdutorDeCatalogo? _catalogo;
    private readonly Action<string> _diario;
    private readonly Thread _thread;
    /// <summary>
    /// Pending jobs in arrival order. A linked list lets scans and cancellations remove entries
    /// from the middle while walking it.
    /// </summary>
    private readonly LinkedList<Trabalho> _fila = new();
    /// <summary>
    /// Folders whose work is refused until ResumeFolder, so watcher events arriving after removal
    /// don't re-add them.
    /// </summary>
    private readonly HashSet<string> _canceladas = new(StringComparer.Ordinal);
    private readonly object _gate = new();
    private readonly CancellationTokenSource _parando = new();
    /// <summary>
    /// Token source of the running job, linked to _parando so both Dispose and CancelFolder can
    /// stop it. It is null between jobs.
    /// </summary>
    private CancellationTokenSource? _atual;
    private string? _pastaAtual;
    private IndexSnapshot _snapshot = IndexSnapshot.Idle;

    /// <param name="extractor">Quando dado, é o único extrator (no lugar do serviço).</param>
    /// <param name="descobrirImagens">Pedido da busca visual; as imagens já entram no índice por nome, sem extrator.</param>
    internal IndexWorker(
        SearchIndexStore store,
        ITextExtractor? extractor,
        TextExtractionService? extraction,
        ProdutorDeCatalogo? catalogo,
        Action<string> diario,
        bool descobrirImagens)
    {
        _store = store;
        // A given extractor is wrapped in its own service and replaces the extraction service,
        // which is otherwise passed on as is and may be null.
        _indexer = new FolderIndexer(store, extractor is null ? extraction : new TextExtractionService([extractor]));
        _catalogo = catalogo;
        _diario = diario;
        _catalogo?.Acompanhar(store);
        // The thread is created here but runs only after Start. As a background thread it does not
        // keep the process alive.
        _thread = new Thread(Rodar)
        {
            IsBackground = true,
            Name = "valvotra-indexacao",
            Priority = ThreadPriority.BelowNormal,
        };
    }

    internal IndexSnapshot Snapshot
    {
        get { lock (_gate) return _snapshot; }
    }

    internal int QueueLength
    {
        get { lock (_gate) return _fila.Count; }
    }

    internal void Start() => _thread.Start();

    internal void EnqueueFullScan(string folderId, string rootPath, ScanRequest? request = null)
    {
        lock (_gate)
        {
            if (_canceladas.Contains(folderId))
            {
                request?.Fail(new OperationCanceledException("A pasta saiu do índice."));
                return;
            }

            // Uma varredura completa já na fila cobre as mudanças e as outras varreduras da pasta.
            for (var no = _fila.First; no is not null;)
            {
                var seguinte = no.Next;
                // Scans that carry a request stay queued so their caller still gets a result.
                // Change batches and anonymous scans for the folder are dropped because the new
                // scan rereads everything.
                if (no.Value.FolderId == folderId && no.Value.Request is null)
                {
                    _fila.Remove(no);
                }

                no = seguinte;
            }

            _fila.AddLast(new Trabalho(folderId, rootPath, null, request));
            // PulseAll wakes Rodar if it is waiting on an empty queue.
            Monitor.PulseAll(_gate);
        }
    }

    internal void EnqueueChanges(string folderId, string rootPath, IReadOnlyList<FileChange> changes)
    {
        if (changes.Count == 0)
        {
            return;
        }

        lock (_gate)
        {
            if (_canceladas.Contains(folderId))
            {
                // Changes for a cancelled folder are dropped silently, since they have no request
                // to fail.
                return;
            }

            _fila.AddLast(new Trabalho(folderId, rootPath, changes, null));
            Monitor.PulseAll(_gate);
        }
    }

    /// <summary>A pasta volta a aceitar trabalho (depois de <see cref="CancelFolder"/>).</summary>
    internal void ResumeFolder(string folderId)
    {
        lock (_gate)
        {
            _canceladas.Remove(folderId);
        }
    }

    /// <summary>Tira da fila o que é da pasta e interrompe o que está rodando nela.</summary>
    internal void CancelFolder(string folderId)
    {
        lock (_gate)
        {
            _canceladas.Add(folderId);
            for (var no = _fila.First; no is not null;)
            {
                var seguinte = no.Next;
                if (no.Value.FolderId == folderId)
                {
                    no.Value.Request?.Fail(new OperationCanceledException("A pasta saiu do índice."));
                    _fila.Remove(no);
                }

                no = seguinte;
            }

            // The running job is cancelled only when it belongs to this folder. Other folders'
            // work keeps going.
            if (_pastaAtual == folderId)
            {
                _atual?.Cancel();
            }
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _parando.Cancel();
            _atual?.Cancel();
            Monitor.PulseAll(_gate);
        }

        if (_thread.IsAlive)
        {
            // The wait is capped at 5 seconds, so a job that ignores cancellation does not hang
            // shutdown.
            _thread.Join(TimeSpan.FromSeconds(5));
        }
    }

    private void Rodar()
    {
        while (true)
        {
            Trabalho trabalho;
            CancellationToken ct;
            lock (_gate)
            {
                // The loop rechecks the condition after each wake, so spurious wakeups and pulses
                // for other reasons go back to waiting.
                while (_fila.Count == 0 && !_parando.IsCancellationRequested)
                {
                    Monitor.Wait(_gate);
                }

                if (_parando.IsCancellationRequested)
                {
                    // On shutdown, every queued request is failed so no caller waits forever, even
                    // though the jobs never run.
                    foreach (var restante in _fila)
                    {
                        restante.Request?.Fail(new OperationCanceledException("O Agent está encerrando."));
                    }

                    return;
                }

                trabalho = _fila.First!.Value;
                _fila.RemoveFirst();
                // The job and its folder are recorded under the lock so CancelFolder can find and
                // cancel it while it runs outside the lock.
                _pastaAtual = trabalho.FolderId;
                _atual = CancellationTokenSource.CreateLinkedTokenSource(_parando.Token);
                ct = _atual.Token;
            }

            try
            {
                Executar(trabalho, ct);
            }
            catch (Exception erro)
            {
                _diario($"indexação de {trabalho.RootPath} falhou: {erro.GetType().Name}: {erro.Message}");
                // A varredura que caiu não deixa a pasta como "indexando agora".
                Publicar(IndexSnapshot.Idle with { LastFinishedAt = _snapshot.LastFinishedAt });
                trabalho.Request?.Fail(erro);
            }
            finally
            {
                lock (_gate)
                {
                    // The lock is needed here because CancelFolder may call Cancel on _atual
                    // concurrently.
                    _pastaAtual = null;
                    _atual.Dispose();
                    _atual = null;
                }
            }
        }
    }

    private void Executar(Trabalho trabalho, CancellationToken ct)
    {
        // Full scans open a paginated batch and change sets a plain one. The finally block closes
        // the batch even when the job fails or is cancelled.
        _catalogo?.AbrirLote(paginado: trabalho.Changes is null);
        try
        {
            if (trabalho.Changes is null)
            {
                Varrer(trabalho, ct);
            }
            else
            {
                foreach (var mudanca in trabalho.Changes)
                {
                    ct.ThrowIfCancellationRequested();
                    Aplicar(trabalho.FolderId, trabalho.RootPath, mudanca);
                }
            }
        }
        finally
        {
            _catalogo?.FecharLote();
        }
    }

    private void Varrer(Trabalho trabalho, CancellationToken ct)
    {
        var walk = new WalkDiagnostics();
        // The start and progress snapshots keep the previous finish time. Only a completed scan
        // sets a new one.
        Publicar(new IndexSnapshot(trabalho.RootPath, 0, 0, string.Empty, _snapshot.LastFinishedAt));
        var report = _indexer.Index(trabalho.RootPath, walk, progresso =>
            Publicar(new IndexSnapshot(trabalho.RootPath, progresso.Found, progresso.Extracted, progresso.LastRelativePath, _snapshot.LastFinishedAt, progresso.Adiados)),
            ct);
        Publicar(IndexSnapshot.Idle with { LastFinishedAt = DateTimeOffset.Now });
        trabalho.Request?.Complete(report, walk);
    }

    private void Aplicar(string folderId, string rootPath, FileChange mudanca)
    {
        switch (mudanca.Kind)
        {
            // The when guard covers both file kinds: an event for a file that no longer exists
            // falls to the default case.
            case FileChangeKind.FileCreated or FileChangeKind.FileTouched when File.Exists(mudanca.Path):
                _indexer.IndexFile(folderId, rootPath, mudanca.Path);
                break;
            case FileChangeKind.DirectoryTouched when Directory.Exists(mudanca.Path):
                _indexer.IndexSubtree(folderId, rootPath, mudanca.Path);
                break;
            default:
                // A path gone from disk can no longer be checked as file or folder, so it is
                // removed both ways. A path that still exists under any other kind of event is
                // left untouched.
                if (!File.Exists(mudanca.Path) && !Directory.Exists(mudanca.Path))
                {
                    _indexer.RemoveFile(folderId, rootPath, mudanca.Path);
                    _indexer.RemoveSubtree(folderId, rootPath, mudanca.Path);
                }

                break;
        }
    }

    private void Publicar(IndexSnapshot snapshot)
    {
        // The snapshot is replaced whole under the lock, so Snapshot readers see either the old
        // record or the new one.
        lock (_gate)
        {
            _snapshot = snapshot;
        }
    }

    /// <summary>
    /// A null Changes marks a full scan. Request is the caller waiting for a scan's result, if any.
    /// </summary>
    private sealed record Trabalho(string FolderId, string RootPath, IReadOnlyList<FileChange>? Changes, ScanRequest? Request);
}
