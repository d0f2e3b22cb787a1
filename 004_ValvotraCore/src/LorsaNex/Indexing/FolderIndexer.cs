using System.Collections.Concurrent;
using LorsaNex.Carga;
using LorsaNex.Extraction;
using LorsaNex.Index;
using LorsaNex.Walking;

namespace LorsaNex.Indexing;

/// <summary>
/// Turns one indexed folder into the search index — the metadata pass and the
/// content pass. The queries ask <see cref="SearchIndexStore"/>; this is
/// what fills it, off the hot path, in chunks a cooperative extractor can stop.
///
/// <para>Content comes <i>after</i> metadata, by design:  a corpus is first locatable by
/// name — the bulk of a query — and the body text catches up behind, cheapest
/// documents first. It is what keeps the first search of an index answerable.</para>
/// </summary>
internal sealed class FolderIndexer
{
    /// <summary>
    /// The size of one page of the scan's work list: the catalogue is written a page at
    /// a time and the caller is told of each page. It is also written before anything
    /// else, which is what lets the metadata pass run <i>beside</i> the walk instead of
    /// after it.
    /// </summary>
    internal const int ScanChunkSize = 5000;

    /// <summary>
    /// Máximo de arquivos extraídos <i>e</i> descarregados ao mesmo tempo enquanto se
    /// indexa uma pasta.
    /// </summary>
    /// <remarks>
    /// Quatro não por velocidade — as bibliotecas usadas na extração (PdfPig, o parser
    /// DOCX) são dos poucos pedaços <i>desconhecidos</i> desta base.
    /// </remarks>
    internal const int MaximoDeExtratores = 4;

    /// <summary>De quantos em quantos arquivos se avisa do andamento.</summary>
    internal const int ProgressoACada = 100;

    /// <summary>
    /// Máximo de arquivos adiados em memória por causa do custo de extração. Atingido,
    /// o que juntou é aberto antes de o scan seguir.
    /// </summary>
    /// <remarks>
    /// <i>Pausar</i> é a leitura, não o trabalho: com o teto menor que a pasta, as duas
    /// fases se alternam até esgotar a fila.
    /// </remarks>
    internal const int MaximoDeAdiados = 20_000;

    private readonly SearchIndexStore _store;
    private readonly TextExtractionService _extraction;
    private readonly FileWalker _walker;
    private readonly PathPolicy _policy;

    internal FolderIndexer(
        SearchIndexStore store,
        TextExtractionService extraction = null,
        FileWalker walker = null,
        PathPolicy policy = null)
    {
        _store = store;
        _extraction = extraction ?? new TextExtractionService();
        _policy = policy ?? PathPolicy.Default;
        _walker = walker ?? new FileWalker(policy: _policy);
    }

    /// <summary>
    /// O <i>fundo</i> se põe atrás da resposta ao Explorador: cada extração ocupa uma
    /// vaga deste orçamento. Trocar o <see cref="OrcamentoDeFundo"/> depois de servir é
    /// construir outro Indexador.
    /// </summary>
    internal OrcamentoDeFundo Orcamento { get; init; } = OrcamentoDeFundo.Compartilhado;

    /// <summary>
    /// O pool <i>em que</i> as extrações rodam, à parte do pool global de onde saem as
    /// respostas ao Explorador; <c>TaskScheduler.Default</c> reproduziria o
    /// comportamento antigo.
    /// </summary>
    internal TaskScheduler Escalonador { get; init; } = EscalonadorDeFundo.Compartilhado;

    /// <summary>
    /// Quantos arquivos a pasta indexa ao mesmo tempo — as vagas do orçamento de fundo,
    /// entre 1 e <c>MaximoDeExtratores</c>, em tempo de execução por este motivo: um
    /// <c>const</c> compilado em 4 afogaria em trabalho um PC com dois núcleos durante a
    /// indexação inicial.
    /// </summary>
    internal static int GrauDeParalelismo => Math.Clamp(OrcamentoDeFundo.Compartilhado.Vagas, 1, MaximoDeExtratores);

    /// <summary>
    /// Indexa a pasta por inteiro. <paramref name="progress"/> conta os que passam pela
    /// extração — os demais se resolvem na leitura do catálogo.
    /// </summary>
    internal IndexingReport Index(
        string folderPath,
        WalkDiagnostics diagnostics = null,
        Action<IndexingProgress> progress = null,
        CancellationToken cancellationToken = default)
    {
        string folderId;
        lock (_store.Gate)
        {
            folderId = _store.EnsureFolder(folderPath);
            _store.BeginBatchSync(folderId);
        }

        var diag = diagnostics ?? new WalkDiagnostics();
        var counters = new Counters();
        var processados = 0;
        Action<DiscoveredFile> aoAvancar = progress is null ? null : file =>
        {
            if (Interlocked.Increment(ref processados) % ProgressoACada == 0)
                progress(new IndexingProgress(folderPath, counters.Found, counters.Extracted, file.RelativePath));
        };

        // Arquivos de extração cara ficam para depois, drenados em ordem global de
        // tamanho — quando juntam MaximoDeAdiados ou no fim do scan.
        var adiados = new ConcurrentBag<(DiscoveredFile File, string Known)>();

        foreach (var chunk in Chunks(_walker.Walk(folderPath, diag)))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // O catálogo recebe o chunk antes de qualquer extração.
            lock (_store.Gate) _store.AppendBatch(folderId, chunk);
            chunk.Sort(OrdemDeTrabalho);
            // Um chunk por lote, e o progresso de cada em seguida: a contagem ao vivo
            // no cabeçalho da aba dependia disso.
            IndexChunkContent(folderId, chunk, counters, cancellationToken, aoAvancar, adiados);
            progress?.Invoke(new IndexingProgress(folderPath, counters.Found, counters.Extracted, chunk[^1].RelativePath, adiados.Count));
            if (adiados.Count >= MaximoDeAdiados)
                IndexarAdiados(folderId, folderPath, adiados, counters, progress, cancellationToken, aoAvancar);
        }

        // O que sobrou adiado é aberto agora, com o scan já terminado.
        IndexarAdiados(folderId, folderPath, adiados, counters, progress, cancellationToken, aoAvancar);

        // Apagar o que sumiu só vale sobre uma varredura completa: um diretório que a
        // política recusou ou que acusou falha na enumeração não é "sumido" — seu
        // conteúdo simplesmente não foi visto desta vez (mesma regra do watcher).
        if (diag.UnreadableFolders == 0 && diag.UnreadableFiles == 0)
            lock (_store.Gate) counters.Removed = _store.FinishBatchSync(folderId);

        return counters.ToReport();
    }

    /// <summary>
    /// Indexa um único arquivo: política, atributos e <i>assinatura</i>. O conteúdo que
    /// já está no índice com esta assinatura não é tocado de novo; só os metadados do
    /// catálogo passam.
    /// </summary>
    internal FileIndexOutcome IndexFile(string folderId, string rootPath, string absolutePath)
    {
        if (_policy.Protecao(rootPath, absolutePath, isDirectory: false) is { } motivo)
            return FileIndexOutcome.NotAllowed;

        var file = new FileInfo(absolutePath);
        if (!file.Exists) return FileIndexOutcome.Missing;

        FileAttributes attributes;
        try { attributes = file.Attributes; }
        catch (Exception excecao) when (excecao is IOException or UnauthorizedAccessException)
        { return FileIndexOutcome.Missing; }

        if ((attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0)
            return FileIndexOutcome.NotAllowed;

        var relativePath = RelativeTo(rootPath, absolutePath);
        if (relativePath is null) return FileIndexOutcome.NotAllowed;

        var discovered = new DiscoveredFile(
            file.FullName,
            relativePath,
            file.Name,
            FileSignature.For(file),
            CloudFileProbe.IsCloudOnly(attributes),
            file.Length,
            new DateTimeOffset(file.LastWriteTimeUtc, TimeSpan.Zero).ToUnixTimeMilliseconds());

        string known;
        lock (_store.Gate)
        {
            _store.UpsertFile(folderId, discovered);
            known = _store.ContentSignature(folderId, relativePath);
        }

        return IndexOne(folderId, discovered, known);
    }

    /// <summary>
    /// A raiz só é varrida por este caminho quando é um diretório <i>aberto depois</i>
    /// da indexação — a indexação inicial passa por <see cref="Index"/>.
    /// </summary>
    internal int IndexSubtree(string folderId, string rootPath, string directoryPath, WalkDiagnostics diagnostics = null)
    {
        if (_policy.Protecao(rootPath, directoryPath, isDirectory: true) is not null
            || !Directory.Exists(directoryPath))
            return 0;

        var counters = new Counters();
        foreach (var chunk in Chunks(_walker.Walk(directoryPath, diagnostics)))
        {
            // O walker enumera a fatia do disco; o caminho relativo é refeito contra
            // esta raiz, e o que fica fora dela é descartado.
            var inside = new List<DiscoveredFile>(chunk.Count);
            foreach (var file in chunk)
            {
                var relativePath = RelativeTo(rootPath, file.AbsolutePath);
                if (relativePath is not null) inside.Add(file with { RelativePath = relativePath });
            }

            lock (_store.Gate)
                foreach (var file in inside) _store.UpsertFile(folderId, file);

            var known = KnownSignatures(folderId, inside);
            // Este caminho é do Explorador (raiz aberta depois), não do fundo pesado.
            foreach (var file in inside)
                IndexOne(folderId, file, known.GetValueOrDefault(SearchIndexStore.RowKey(folderId, file.RelativePath)), counters);
        }

        return counters.Found;
    }

    internal bool RemoveFile(string folderId, string rootPath, string absolutePath)
    {
        var relativePath = RelativeTo(rootPath, absolutePath);
        if (relativePath is null) return false;
        lock (_store.Gate) return _store.RemoveFile(folderId, relativePath);
    }

    internal int RemoveSubtree(string folderId, string rootPath, string absolutePath)
    {
        var relativePath = RelativeTo(rootPath, absolutePath);
        if (relativePath is null) return 0;
        lock (_store.Gate) return _store.RemoveSubtree(folderId, relativePath);
    }

    private void IndexChunkContent(
        string folderId,
        List<DiscoveredFile> chunk,
        Counters counters,
        CancellationToken cancellationToken,
        Action<DiscoveredFile> aoAvancar = null,
        ConcurrentBag<(DiscoveredFile File, string Known)> adiados = null)
    {
        var known = KnownSignatures(folderId, chunk);

        // Vários arquivos extraídos ao mesmo tempo; a escrita de cada um no índice
        // continua curta e sob a trava.
        var parallel = new ParallelOptions
        {
            MaxDegreeOfParallelism = GrauDeParalelismo,
            CancellationToken = cancellationToken,
            TaskScheduler = Escalonador
        };

        try
        {
            Parallel.ForEach(chunk, parallel, file =>
            {
                using var vaga = Orcamento.Ocupar(cancellationToken);
                var outcome = IndexOne(folderId, file,
                    known.GetValueOrDefault(SearchIndexStore.RowKey(folderId, file.RelativePath)),
                    counters, adiarCaros: adiados is not null);
                if (outcome == FileIndexOutcome.Adiado)
                {
                    adiados.Add((file, known.GetValueOrDefault(SearchIndexStore.RowKey(folderId, file.RelativePath))));
                    return;
                }
                aoAvancar?.Invoke(file);
            });
        }
        catch (AggregateException aggregate) when (aggregate.InnerException is not null)
        {
            // O mesmo comportamento do caminho síncrono: a exceção sobe com a identidade
            // de antes, inclusive a UnauthorizedAccessException.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(aggregate.InnerException).Throw();
        }
    }

    /// <summary>
    /// Lê, numa única consulta sob a trava do índice, as assinaturas de conteúdo já
    /// gravadas para os arquivos do chunk que podem virar texto.
    /// </summary>
    private Dictionary<string, string> KnownSignatures(string folderId, List<DiscoveredFile> chunk)
    {
        var keys = new List<string>(chunk.Count);
        foreach (var file in chunk)
            // Só o que pode virar texto interessa: o resto nunca grava assinatura.
            if (_extraction.CanExtractText(file.AbsolutePath))
                keys.Add(SearchIndexStore.RowKey(folderId, file.RelativePath));

        if (keys.Count == 0) return new Dictionary<string, string>();
        lock (_store.Gate) return _store.ContentSignatures(folderId, keys);
    }

    private FileIndexOutcome IndexOne(
        string folderId,
        DiscoveredFile file,
        string knownSignature,
        Counters counters = null,
        bool adiarCaros = false)
    {
        counters?.Count(FileIndexOutcome.Found);

        if (!_extraction.CanExtractText(file.AbsolutePath))
        {
            counters?.Count(FileIndexOutcome.WithoutExtractor);
            return FileIndexOutcome.WithoutExtractor;
        }

        // A assinatura vive no catálogo (na leitura do chunk); o texto vivo não é relido.
        if (knownSignature == file.Signature)
        {
            counters?.Count(FileIndexOutcome.Unchanged);
            return FileIndexOutcome.Unchanged;
        }

        if (file.IsCloudOnly)
        {
            counters?.Count(FileIndexOutcome.CloudOnly);
            return FileIndexOutcome.CloudOnly;
        }

        // Fora o lock: ler e interpretar o arquivo é o que dura, e a consulta não espera
        // por isso. A escrita é separada e curta.
        var result = _extraction.ExtractText(file.AbsolutePath, adiarCaros);
        if (result.Outcome == TextExtractionOutcome.Adiado)
        {
            // O adiado ainda não conta como encontrado: volta a contar quando for extraído.
            counters?.DescontarEncontrado();
            return FileIndexOutcome.Adiado;
        }
        if (result.Outcome == TextExtractionOutcome.Unreadable)
        {
            counters?.Count(FileIndexOutcome.Unreadable);
            return FileIndexOutcome.Unreadable;
        }

        var hadPreviousContent = knownSignature is not null;

        if (result.Outcome == TextExtractionOutcome.Extracted && !string.IsNullOrEmpty(result.Text))
        {
            lock (_store.Gate)
                _store.IndexContent(folderId, file.RelativePath, result.Text, file.Signature, hadPreviousContent, file.Tamanho, file.ModificadoEm);
            counters?.Count(FileIndexOutcome.Extracted);
            return FileIndexOutcome.Extracted;
        }

        // "Não tem como ler texto aqui" não é falha de leitura — por isso não anda perto
        // do contador de arquivos ilegíveis.
        lock (_store.Gate)
            _store.MarkContentIndexed(folderId, file.RelativePath, file.Signature, hadPreviousContent, file.Tamanho, file.ModificadoEm);
        counters?.Count(FileIndexOutcome.MarkedWithoutText);
        return FileIndexOutcome.MarkedWithoutText;
    }

    /// <summary>
    /// Drena o que foi adiado no scan, em ordem de tamanho, cada extração ocupando uma
    /// vaga de fundo. Cada extração <b>abre do disco</b> de novo — os bytes não são guardados.
    /// </summary>
    private void IndexarAdiados(
        string folderId,
        string folderPath,
        ConcurrentBag<(DiscoveredFile File, string Known)> adiados,
        Counters counters,
        Action<IndexingProgress> progress,
        CancellationToken cancellationToken,
        Action<DiscoveredFile> aoAvancar)
    {
        if (adiados.IsEmpty) return;

        var fila = new List<(DiscoveredFile File, string Known)>(adiados.Count);
        while (adiados.TryTake(out var item)) fila.Add(item);
        // Menor primeiro: os arquivos grandes não seguram a vazão dos pequenos.
        fila.Sort((a, b) => a.File.Tamanho.CompareTo(b.File.Tamanho));

        var parallel = new ParallelOptions
        {
            MaxDegreeOfParallelism = GrauDeParalelismo,
            CancellationToken = cancellationToken,
            TaskScheduler = Escalonador // ver IndexChunkContent
        };

        try
        {
            Parallel.ForEach(fila, parallel, item =>
            {
                using var vaga = Orcamento.Ocupar(cancellationToken);
                IndexOne(folderId, item.File, item.Known, counters, adiarCaros: false);
                aoAvancar?.Invoke(item.File);
            });
        }
        catch (AggregateException aggregate) when (aggregate.InnerException is not null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(aggregate.InnerException).Throw();
        }

        if (progress is not null)
            progress(new IndexingProgress(folderPath, counters.Found, counters.Extracted, fila[^1].File.RelativePath, adiados.Count));
    }

    private static IEnumerable<List<DiscoveredFile>> Chunks(IEnumerable<DiscoveredFile> files)
    {
        var chunk = new List<DiscoveredFile>(ScanChunkSize);
        foreach (var file in files)
        {
            chunk.Add(file);
            if (chunk.Count == ScanChunkSize)
            {
                yield return chunk;
                chunk = new List<DiscoveredFile>(ScanChunkSize);
            }
        }
        if (chunk.Count > 0) yield return chunk;
    }

    /// <summary>
    /// Ordem de extração dentro do chunk: menor custo estimado primeiro, depois o
    /// tamanho, e o caminho para uma ordem estável.
    /// </summary>
    private Comparison<DiscoveredFile> OrdemDeTrabalho => (esquerda, direita) =>
    {
        var porCusto = _extraction.CustoEstimado(esquerda.AbsolutePath)
            .CompareTo(_extraction.CustoEstimado(direita.AbsolutePath));
        if (porCusto != 0) return porCusto;
        var porTamanho = Comparer<long>.Default.Compare(esquerda.Tamanho, direita.Tamanho);
        return porTamanho != 0 ? porTamanho : string.CompareOrdinal(esquerda.RelativePath, direita.RelativePath);
    };

    /// <summary>
    /// O caminho de <paramref name="absolutePath"/> relativo à raiz, com '/' como
    /// separador; <c>null</c> quando fica fora dela.
    /// </summary>
    private static string RelativeTo(string rootPath, string absolutePath)
    {
        var relative = Path.GetRelativePath(rootPath, absolutePath);
        if (relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative)) return null;
        return Path.DirectorySeparatorChar == '/' ? relative : relative.Replace(Path.DirectorySeparatorChar, '/');
    }

    /// <summary>
    /// Counts used from the pool's worker threads as well as the request thread:
    /// tallies are aggregated with <c>Interlocked</c>.
    /// </summary>
    private sealed class Counters
    {
        private int _found, _extracted, _removed;
        private int _withoutExtractor, _unchanged, _markedWithoutText, _unreadable, _cloudOnly;

        internal int Found => Volatile.Read(ref _found);
        internal int Extracted => Volatile.Read(ref _extracted);
        internal int Removed { get => Volatile.Read(ref _removed); set => Volatile.Write(ref _removed, value); }

        /// <summary>
        /// Um arquivo adiado não conta como encontrado: desfaz o <see cref="Count"/>
        /// que foi feito para ele.
        /// </summary>
        internal void DescontarEncontrado() => Interlocked.Decrement(ref _found);

        internal void Count(FileIndexOutcome outcome)
        {
            switch (outcome)
            {
                case FileIndexOutcome.Found: Interlocked.Increment(ref _found); break;
                case FileIndexOutcome.WithoutExtractor: Interlocked.Increment(ref _withoutExtractor); break;
                case FileIndexOutcome.Unchanged: Interlocked.Increment(ref _unchanged); break;
                case FileIndexOutcome.Extracted: Interlocked.Increment(ref _extracted); break;
                case FileIndexOutcome.MarkedWithoutText: Interlocked.Increment(ref _markedWithoutText); break;
                case FileIndexOutcome.Unreadable: Interlocked.Increment(ref _unreadable); break;
                case FileIndexOutcome.CloudOnly: Interlocked.Increment(ref _cloudOnly); break;
            }
        }

        internal IndexingReport ToReport() => new(
            Found, Volatile.Read(ref _withoutExtractor), Volatile.Read(ref _unchanged), Extracted,
            Volatile.Read(ref _markedWithoutText), Volatile.Read(ref _unreadable), Volatile.Read(ref _cloudOnly), Removed);
    }
}

internal readonly record struct IndexingProgress(
    string FolderPath,
    int Found,
    int Extracted,
    string LastRelativePath,
    int Adiados = 0);
