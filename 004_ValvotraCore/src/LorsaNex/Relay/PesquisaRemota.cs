/*
 * Supports remote searches: it matches file names and SQL rows to content filters, runs each
 * searcher's search requests one after another under a shared concurrency cap, and turns a
 * device's results into grouped display rows. Enfileirar keys every searcher by IdDoFio.Canonico
 * and starts one worker per key, which runs the current request and then whatever is pending. A
 * newer request replaces the pending one and cancels the running one. Retomar, Limpar, LimparTudo
 * and Dispose change the same per-searcher state under one lock, while cancellations and log calls
 * happen after the lock is released.
 */
using System.Text.Json.Serialization;
using LorsaNex.Par;

namespace LorsaNex.Relay;

/// <summary>Falha de uma busca remota, com a mensagem que volta ao pesquisador.</summary>
internal sealed class ErroDeBuscaRemota : Exception
{
    public ErroDeBuscaRemota(string mensagem) : base(mensagem)
    {
    }
}

/// <summary>
/// Famílias de arquivo do filtro de conteúdo: as extensões de cada uma, a cláusula SQL que as
/// seleciona e o nome que cada filtro usa no fio.
/// </summary>
internal static class FamiliaDoArquivo
{
    /// <summary>
    /// Entries are lowercase because Admite lowercases the extension and compares ordinally.
    /// </summary>
    internal static readonly string[] Documentos =
    {
        "pdf", "doc", "docx", "docm", "txt", "rtf", "pages", "key", "ppt", "pptx", "pptm",
        "xls", "xlsx", "xlsm", "csv", "md", "odt", "ods", "odp", "html", "htm",
    };

    internal static readonly string[] Fotos = { "jpg", "jpeg", "png", "heic", "heif", "gif", "tiff", "bmp", "webp" };

    internal static readonly string[] Videos = { "mp4", "mov", "m4v", "avi", "mkv", "3gp" };

    internal static readonly string[] Audios = { "mp3", "m4a", "wav", "aac", "flac", "aiff" };

    /// <summary>As extensões do filtro; nulo quando o filtro admite tudo.</summary>
    internal static IReadOnlyList<string>? ExtensoesDe(FiltroDeConteudo filtro) => filtro switch
    {
        FiltroDeConteudo.Documentos => Documentos,
        FiltroDeConteudo.Imagens => Fotos,
        FiltroDeConteudo.Videos => Videos,
        FiltroDeConteudo.Audio => Audios,
        _ => null,
    };

    /// <summary>
    /// Returns true for filters with no extension list. Otherwise the dot is stripped and the
    /// extension lowercased, so "Relatorio.PDF" becomes "pdf" and passes Documentos, while "LEIAME"
    /// has an empty extension and is rejected.
    /// </summary>
    internal static bool Admite(FiltroDeConteudo filtro, string nome)
    {
        IReadOnlyList<string>? extensoes = ExtensoesDe(filtro);
        if (extensoes is null) return true;
        string extensao = Path.GetExtension(nome).TrimStart('.').ToLowerInvariant();
        return extensao.Length > 0 && extensoes.Contains(extensao, StringComparer.Ordinal);
    }

    /// <summary>A condição SQL sobre <paramref name="coluna"/>; nula quando o filtro admite tudo.</summary>
    internal static string? ClausulaSql(FiltroDeConteudo filtro, string coluna)
    {
        IReadOnlyList<string>? extensoes = ExtensoesDe(filtro);
        if (extensoes is null) return null;
        // For Audio and column "nome" this yields "(lower(nome) LIKE '%.mp3' OR lower(nome) LIKE
        // '%.m4a' OR ...)". The column text is inserted exactly as given.
        return "(" + string.Join(" OR ", extensoes.Select(e => $"lower({coluna}) LIKE '%.{e}'")) + ")";
    }

    internal static string? NoFio(FiltroDeConteudo filtro) => filtro switch
    {
        FiltroDeConteudo.Documentos => "documentos",
        FiltroDeConteudo.Imagens => "fotos",
        FiltroDeConteudo.Videos => "videos",
        FiltroDeConteudo.Audio => "audios",
        _ => null,
    };

    internal static FiltroDeConteudo DoFio(string? valor) => valor switch
    {
        "documentos" => FiltroDeConteudo.Documentos,
        "fotos" => FiltroDeConteudo.Imagens,
        "videos" => FiltroDeConteudo.Videos,
        "audios" => FiltroDeConteudo.Audio,
        _ => FiltroDeConteudo.Todos,
    };
}

/// <summary>
/// Fila de buscas remotas por pesquisador: cada um tem no máximo uma busca em execução e uma
/// pendente; uma busca nova supera a pendente e cancela a que está rodando. Um teto global limita
/// quantas buscas rodam ao mesmo tempo.
/// </summary>
internal sealed class FilaDeBuscasPorPesquisador : IDisposable
{
    /// <summary>
    /// Default number of searches that may run at once across all searchers.
    /// </summary>
    internal const int LimiteGlobalPadrao = 2;

    /// <summary>
    /// The search work itself; its token is cancelled either when a newer request supersedes it or
    /// when the searcher is cleared.
    /// </summary>
    private readonly Func<PedidoDeBusca, CancellationToken, Task> _executar;
    /// <summary>
    /// Initial and maximum count both equal the limit, so at most that many _executar calls run at
    /// the same time.
    /// </summary>
    private readonly SemaphoreSlim _global;
    private readonly Action<string>? _registrar;
    /// <summary>
    /// Guards the dictionary, the task set, _descartada and every Estado field.
    /// </summary>
    private readonly Lock _trava = new();
    private readonly Dictionary<string, Estado> _porPesquisador = new(StringComparer.Ordinal);
    /// <summary>
    /// Worker tasks still running; each one removes itself through its continuation, and
    /// AguardarOciosaAsync waits on a snapshot of this set.
    /// </summary>
    private readonly HashSet<Task> _tarefas = new();
    private bool _descartada;
    /// <summary>
    /// These counters are changed only with Interlocked and read through Volatile by the properties
    /// below.
    /// </summary>
    private int _superadas;
    private int _executadas;
    private int _falhas;
    private int _canceladas;

    internal FilaDeBuscasPorPesquisador(
        Func<PedidoDeBusca, CancellationToken, Task> executar,
        int limiteGlobal = LimiteGlobalPadrao,
        Action<string>? registrar = null)
    {
        // A limit below 1 would make a semaphore that never grants a slot.
        ArgumentOutOfRangeException.ThrowIfLessThan(limiteGlobal, 1);
        _executar = executar;
        _global = new SemaphoreSlim(limiteGlobal, limiteGlobal);
        _registrar = registrar;
    }

    internal int Superadas => Volatile.Read(ref _superadas);

    internal int Executadas => Volatile.Read(ref _executadas);

    internal int Falhas => Volatile.Read(ref _falhas);

    internal int Canceladas => Volatile.Read(ref _canceladas);

    /// <summary>
    /// Counts keys that still have an entry, including a worker that is finishing its last request.
    /// </summary>
    internal int PesquisadoresAtivos
    {
        get
        {
            lock (_trava)
            {
                return _porPesquisador.Count;
            }
        }
    }

    internal void Enfileirar(string pesquisador, PedidoDeBusca pedido)
    {
        string chave = IdDoFio.Canonico(pesquisador);
        PedidoDeBusca? superada = null;
        CancellationTokenSource? cancelar = null;
        lock (_trava)
        {
            // Once disposed, new requests are dropped without any log entry.
            if (_descartada) return;

            Estado? estado;
            if (_porPesquisador.TryGetValue(chave, out estado))
            {
                // The new request always becomes pending. The request it displaces is recorded
                // together with the new request's id so that Retomar can restore it: that is the
                // old pending one if there was one, otherwise the running one if it is not yet
                // cancelled.
                superada = estado.Pendente;
                estado.Pendente = pedido;
                PedidoDeBusca? desbancado = superada
                    ?? (estado.Execucao is not null && estado.CanceladaPor is null ? estado.Atual : null);
                if (desbancado is not null)
                {
                    estado.Desbancado = desbancado;
                    estado.DesbancadoPor = pedido.RequestId;
                }
                // CanceladaPor is set only once per execution, so the first newer request is the
                // one named in the log. The Cancel call itself runs at the end of this method,
                // outside the lock.
                if (estado.Execucao is not null && estado.CanceladaPor is null)
                {
                    estado.CanceladaPor = pedido.RequestId;
                    cancelar = estado.Execucao;
                }
            }
            else
            {
                // The entry is registered under the lock before the worker starts, so a concurrent
                // Enfileirar for the same key sees it and queues behind it instead of starting a
                // second worker.
                Estado novo = new();
                _porPesquisador[chave] = novo;
                Task tarefa = Task.Run(() => ServirAsync(chave, novo, pedido));
                novo.Tarefa = tarefa;
                _tarefas.Add(tarefa);
                // Runs synchronously on completion and takes the lock to remove the finished task
                // from the set.
                tarefa.ContinueWith(
                    t =>
                    {
                        lock (_trava)
                        {
                            _tarefas.Remove(t);
                        }
                    },
                    CancellationToken.None,
                    TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
            }
        }

        // Only replacing a pending request counts as superseded here; a cancelled running search
        // is counted in ServirAsync instead.
        if (superada is not null)
        {
            Interlocked.Increment(ref _superadas);
            _registrar?.Invoke($"busca {Curto(superada.RequestId)} — superada por {Curto(pedido.RequestId)}");
        }
        if (cancelar is not null) CancelarSemLancar(cancelar);
    }

    private async Task ServirAsync(string chave, Estado estado, PedidoDeBusca primeiro)
    {
        PedidoDeBusca? atual = primeiro;
        // Lifetime token for this searcher, cancelled by Limpar or LimparTudo; each run's token is
        // linked to it.
        CancellationToken vida = estado.Cancelar.Token;
        while (atual is not null)
        {
            CancellationTokenSource execucao;
            lock (_trava)
            {
                // A linked source lets either a supersession (cancelling Execucao) or a clear
                // (cancelling vida) stop this run.
                execucao = CancellationTokenSource.CreateLinkedTokenSource(vida);
                estado.Execucao = execucao;
                estado.CanceladaPor = null;
                estado.Atual = atual;
            }

            CancellationToken token = execucao.Token;
            bool comVaga = false;
            try
            {
                // Being cancelled while still waiting for a slot also counts as cancelled; comVaga
                // makes sure the slot is released only if it was taken.
                await _global.WaitAsync(token).ConfigureAwait(false);
                comVaga = true;
                await _executar(atual, token).ConfigureAwait(false);
                Interlocked.Increment(ref _executadas);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                Interlocked.Increment(ref _canceladas);
                string? canceladaPor;
                lock (_trava)
                {
                    canceladaPor = estado.CanceladaPor;
                }
                // The superseding request is named only when the lifetime token is intact, meaning
                // the cancel came from Enfileirar and not from a clear.
                _registrar?.Invoke(canceladaPor is not null && !vida.IsCancellationRequested
                    ? $"busca {Curto(atual.RequestId)} — cancelada por {Curto(canceladaPor)}"
                    : $"busca {Curto(atual.RequestId)} — cancelada");
            }
            catch (Exception ex)
            {
                Interlocked.Increment(ref _falhas);
                _registrar?.Invoke($"busca {Curto(atual.RequestId)} — falhou ({ex.GetType().Name})");
            }
            finally
            {
                // The slot is released and the running fields are reset before the source is
                // disposed. A Cancel arriving late from Enfileirar then hits a disposed source,
                // which CancelarSemLancar ignores.
                if (comVaga) _global.Release();
                lock (_trava)
                {
                    estado.Execucao = null;
                    estado.CanceladaPor = null;
                    estado.Atual = null;
                }
                execucao.Dispose();
            }

            lock (_trava)
            {
                // After a clear, any leftover pending request is dropped and the loop ends.
                if (vida.IsCancellationRequested)
                {
                    estado.Pendente = null;
                    atual = null;
                    continue;
                }
                atual = estado.Pendente;
                estado.Pendente = null;
                // The entry is removed only if it still belongs to this Estado. After a Limpar,
                // the same key may already hold a fresh state with its own worker, and that state
                // must stay.
                if (atual is null
                    && _porPesquisador.TryGetValue(chave, out Estado? registrado)
                    && ReferenceEquals(registrado, estado))
                {
                    _porPesquisador.Remove(chave);
                }
            }
        }
        // The lifetime source is disposed only when the worker exits; a later Limpar cancel on it
        // is swallowed.
        estado.Cancelar.Dispose();
    }

    /// <summary>
    /// Devolve à fila a busca desbancada por <paramref name="porRequestId"/> quando esse pedido não
    /// a substituía e nada novo está pendente.
    /// </summary>
    internal void Retomar(string pesquisador, string porRequestId)
    {
        // Example: A is running and B arrives, so A is cancelled with Desbancado=A and
        // DesbancadoPor=B. Retomar(p, B) with nothing pending sets A as pending again, and it runs
        // after B. Every call clears the record, so a displaced request gets only one chance to be
        // restored.
        string chave = IdDoFio.Canonico(pesquisador);
        PedidoDeBusca? retomada = null;
        lock (_trava)
        {
            if (_descartada || !_porPesquisador.TryGetValue(chave, out Estado? estado)) return;
            PedidoDeBusca? desbancado = estado.Desbancado;
            if (desbancado is not null
                && string.Equals(estado.DesbancadoPor, porRequestId, StringComparison.Ordinal)
                && estado.Pendente is null)
            {
                estado.Pendente = desbancado;
                retomada = desbancado;
            }
            estado.Desbancado = null;
            estado.DesbancadoPor = null;
        }

        if (retomada is not null)
        {
            _registrar?.Invoke($"busca {Curto(retomada.RequestId)} — retomada ({Curto(porRequestId)} nao a substituia)");
        }
    }

    /// <summary>
    /// Pending work is discarded under the lock, but the lifetime is cancelled outside it. The
    /// worker then sees vida cancelled and exits without touching any newer entry for the key.
    /// </summary>
    internal void Limpar(string pesquisador, string motivo)
    {
        string chave = IdDoFio.Canonico(pesquisador);
        Estado? estado;
        lock (_trava)
        {
            if (!_porPesquisador.Remove(chave, out estado)) return;
            DescartarPendente(estado);
        }
        CancelarSemLancar(estado);
        _registrar?.Invoke($"buscas de {Curto(chave)} — limpas ({motivo})");
    }

    /// <summary>
    /// The states are snapshotted and the map emptied under the lock, then each is cancelled
    /// outside it. A log line is written only if at least one searcher was cleared.
    /// </summary>
    internal void LimparTudo(string motivo)
    {
        List<Estado> estados;
        lock (_trava)
        {
            estados = _porPesquisador.Values.ToList();
            _porPesquisador.Clear();
            foreach (Estado estado in estados)
            {
                DescartarPendente(estado);
            }
        }

        foreach (Estado estado in estados)
        {
            CancelarSemLancar(estado);
        }
        if (estados.Count > 0)
        {
            _registrar?.Invoke($"buscas remotas — {estados.Count} pesquisador(es) limpo(s) ({motivo})");
        }
    }

    /// <summary>
    /// Tasks started after the snapshot is taken are not awaited.
    /// </summary>
    internal Task AguardarOciosaAsync()
    {
        Task[] tarefas;
        lock (_trava)
        {
            tarefas = _tarefas.ToArray();
        }
        return Task.WhenAll(tarefas);
    }

    /// <summary>
    /// A dropped pending request counts as cancelled even though it never ran.
    /// </summary>
    private void DescartarPendente(Estado estado)
    {
        if (estado.Pendente is null) return;
        estado.Pendente = null;
        Interlocked.Increment(ref _canceladas);
    }

    private static void CancelarSemLancar(Estado estado) => CancelarSemLancar(estado.Cancelar);

    private static void CancelarSemLancar(CancellationTokenSource fonte)
    {
        try
        {
            fonte.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Shortens ids for log lines: a 36-character id keeps its first 8 characters, and shorter ids
    /// are left as they are.
    /// </summary>
    private static string Curto(string id) => id.Length > 8 ? id.Substring(0, 8) : id;

    public void Dispose()
    {
        lock (_trava)
        {
            // Setting the flag first makes Enfileirar and Retomar ignore any calls that arrive
            // while LimparTudo is running.
            _descartada = true;
        }
        LimparTudo("encerramento");
    }

    /// <summary>
    /// Per-searcher state, read and written only under _trava. Pendente is the next request and
    /// Atual/Execucao describe the running one. CanceladaPor names the request that cancelled it.
    /// Desbancado/DesbancadoPor hold the displaced request for Retomar. Cancelar is the searcher's
    /// lifetime source.
    /// </summary>
    private sealed class Estado
    {
        internal PedidoDeBusca? Pendente;
        internal Task? Tarefa;
        internal CancellationTokenSource? Execucao;
        internal string? CanceladaPor;
        internal PedidoDeBusca? Atual;
        internal PedidoDeBusca? Desbancado;
        internal string? DesbancadoPor;
        internal readonly CancellationTokenSource Cancelar = new();
    }
}

/// <summary>Uma linha da lista agrupada de resultados: cabeçalho de grupo ou item.</summary>
internal readonly record struct LinhaDoGrupo(
    TipoDeLinhaDoGrupo Tipo,
    string Chave,
    int Contagem,
    bool Recolhido,
    object? Item);

/// <summary>
/// Monta a hierarquia de um aparelho: o aparelho, o grupo dos arquivos e o das fotos parecidas,
/// cada um podendo estar recolhido.
/// </summary>
internal static class HierarquiaDoGrupo
{
    internal const string TituloDosArquivos = "Arquivos";

    /// <summary>
    /// Suffixing the device key gives each group of each device its own collapsed state.
    /// </summary>
    internal static string ChaveDasFotos(string chaveDoAparelho) => chaveDoAparelho + "::fotos-parecidas";

    internal static string ChaveDosArquivos(string chaveDoAparelho) => chaveDoAparelho + "::arquivos";

    /// <summary>
    /// With 3 items, 2 photos and nothing collapsed, this returns 8 rows: device, Arquivos(3),
    /// three Item rows, Fotos(2), two Foto rows. A collapsed device returns only its own row, and
    /// an empty group gets no header. Item rows carry their group's key.
    /// </summary>
    internal static IReadOnlyList<LinhaDoGrupo> Montar(
        string chaveDoAparelho,
        IReadOnlyList<object> itens,
        IReadOnlyList<object> fotos,
        Func<string, bool> recolhido)
    {
        bool aparelhoRecolhido = recolhido(chaveDoAparelho);
        List<LinhaDoGrupo> linhas = new()
        {
            new LinhaDoGrupo(TipoDeLinhaDoGrupo.Aparelho, chaveDoAparelho, 0, aparelhoRecolhido, null),
        };
        if (aparelhoRecolhido) return linhas;

        if (itens.Count > 0)
        {
            string chaveDosArquivos = ChaveDosArquivos(chaveDoAparelho);
            bool arquivosRecolhidos = recolhido(chaveDosArquivos);
            linhas.Add(new LinhaDoGrupo(TipoDeLinhaDoGrupo.Arquivos, chaveDosArquivos, itens.Count, arquivosRecolhidos, null));
            if (!arquivosRecolhidos)
            {
                linhas.AddRange(itens.Select(i => new LinhaDoGrupo(TipoDeLinhaDoGrupo.Item, chaveDosArquivos, 0, false, i)));
            }
        }

        if (fotos.Count == 0) return linhas;

        string chaveDasFotos = ChaveDasFotos(chaveDoAparelho);
        bool fotosRecolhidas = recolhido(chaveDasFotos);
        linhas.Add(new LinhaDoGrupo(TipoDeLinhaDoGrupo.Fotos, chaveDasFotos, fotos.Count, fotosRecolhidas, null));
        if (!fotosRecolhidas)
        {
            linhas.AddRange(fotos.Select(f => new LinhaDoGrupo(TipoDeLinhaDoGrupo.Foto, chaveDasFotos, 0, false, f)));
        }
        return linhas;
    }
}

/// <summary>Um pedido de busca remota como chega no fio.</summary>
internal sealed record PedidoDeBusca(
    [property: JsonPropertyName("request_id")] string RequestId,
    [property: JsonPropertyName("target")] string Target,
    [property: JsonPropertyName("query")] string Query,
    [property: JsonPropertyName("limit")] int Limit = 50,
    [property: JsonPropertyName("e2ee")] string? Selado = null)
{
    /// <summary>Quando o pedido foi recebido.</summary>
    [JsonIgnore]
    internal DateTimeOffset ChegouEm { get; init; } = DateTimeOffset.UtcNow;
}
