/*
 * Runs a local visual photo search feature end to end. It turns the feature on by saving the
 * preference and asking the model manager to fetch three artifacts. It then scans the authorized
 * folders in one background task and answers local and remote search queries a page at a time. It
 * also builds thumbnails and reports the capability it can advertise. Most mutable state sits
 * under `_trava`, while `_travaDoEscopo` guards a scope generation counter that stops a scan
 * started for an old folder set from writing after the set changes. `Dispose` cancels every
 * activity, waits for the scan and then releases the coordinator and the index.
 */
using System.Diagnostics;
using System.Threading;
using System.Threading.Channels;
using LorsaNex.Walking;
using Valvotra.Core.Torre;

namespace Valvotra.Core.Visual;

public sealed partial class ServicoVisualDoAgente : IDisposable
{
    /// <summary>
    /// Opens the index store; `Indice()` calls it lazily on first use, and a null factory makes
    /// `Habilitado` false.
    /// </summary>
    private readonly Func<IndiceVisualStore> _abrirIndice;
    /// <summary>
    /// Source of tower sessions; `Coordenador()` wraps it lazily, and `RemoverModelos` reads its
    /// live session count before deleting model files.
    /// </summary>
    private readonly IFabricaDeTorres _fabrica;
    /// <summary>
    /// Besides decoding, it is tested at run time for `IMiniaturistaJpeg` and `IMiniaturista`, and
    /// its `ExtensoesSuportadas` decides which files become scan candidates.
    /// </summary>
    private readonly IDecodificadorDeImagem _decodificador;
    /// <summary>
    /// Invoked as a function that returns the current folder list; every caller reads it again
    /// rather than keeping a copy.
    /// </summary>
    private readonly PastasAutorizadas _pastas;
    /// <summary>
    /// Optional; without it `AtivarAsync` ends in "erro-recuperavel" and `RemoverModelos` refuses
    /// to run.
    /// </summary>
    private readonly GerenciadorDeModelosVisuais? _gerenciador;
    /// <summary>
    /// Maps an artifact name to its installed path, or null when it is not installed; the gate, the
    /// size measure and the tokenizer loader all go through it.
    /// </summary>
    private readonly Func<string, string?> _caminhoDoArtefato;
    /// <summary>
    /// The next three delegates default to `PreferenciaVisual`'s static load, save and existence
    /// check when the constructor gets null.
    /// </summary>
    private readonly Func<PreferenciaVisual> _lerPreferencia;
    private readonly Action<PreferenciaVisual> _gravarPreferencia;
    private readonly Func<bool> _preferenciaExiste;
    /// <summary>
    /// Once set, `Apresentacao()` returns the cached `_apresentacao` and `_usoAnterior` without
    /// reading the preference again.
    /// </summary>
    private bool _apresentacaoResolvida;
    /// <summary>
    /// Also overwritten by `RegistrarApresentacao`, by `AtivarAsync` (Adiou to Aceitou) and by
    /// `Desativar` (Adiou to Recusou), so the cache follows what was written to the preference.
    /// </summary>
    private RespostaDaApresentacao _apresentacao;
    private bool _usoAnterior;

    /// <summary>
    /// Created on first use by `Coordenador()`.
    /// </summary>
    private CoordenadorDeTorres? _coordenador;
    /// <summary>
    /// Null until first opened and again after `ApagarIndice` deletes the database files.
    /// </summary>
    private IndiceVisualStore? _indice;
    /// <summary>
    /// Set to the deleted database path by `ApagarIndice` and cleared when `Indice()` opens a store
    /// again.
    /// </summary>
    private volatile string? _caminhoApagado;
    /// <summary>
    /// Cached by `Tokenizador()`; `RemoverModelos` clears it so the next search loads the tokenizer
    /// again.
    /// </summary>
    private TokenizadorVisual? _tokenizador;
    /// <summary>
    /// Each of these three sources is replaced with a new source linked to the caller's token when
    /// its activity starts.
    /// </summary>
    private CancellationTokenSource? _download;
    private CancellationTokenSource? _indexacao;
    private CancellationTokenSource? _busca;
    /// <summary>
    /// Photo count found by the last planning pass; zeroed on scope change, on index deletion and
    /// when there are no folders.
    /// </summary>
    private int _totalDescoberto;
    /// <summary>
    /// These two sizes are a cache that `Ocupacao` reuses while `_medidoEm` is younger than
    /// `ValidadeDaMedida`.
    /// </summary>
    private long _bytesDosModelos;
    private long _bytesDoIndice;
    private static readonly TimeSpan ValidadeDaMedida = TimeSpan.FromSeconds(15);
    /// <summary>
    /// A scan counts as running while this task is not completed; `RemoverModelos`, `ApagarIndice`
    /// and `Dispose` wait on it with a timeout.
    /// </summary>
    private Task? _tarefaDeIndexacao;
    /// <summary>
    /// Incremented in the scan's finally only when every folder went through without an exception.
    /// </summary>
    public int VarredurasConcluidas { get; private set; }
    /// <summary>
    /// Set by `Despertar` just before it starts a scan.
    /// </summary>
    public string? UltimoMotivoDeInicio { get; private set; }
    /// <summary>
    /// The setter also hands the same sink to `_ordensRemotas`, so remote order messages land in
    /// the same log.
    /// </summary>
    public Action<string>? Diario
    {
        get => _diario;
        set { _diario = value; _ordensRemotas.Anotar = value; }
    }
    private Action<string>? _diario;
    /// <summary>
    /// Every log line from this class carries the "Visual · " prefix.
    /// </summary>
    private void Anotar(string m) => Diario?.Invoke("Visual · " + m);

    /// <summary>
    /// After a failed scan, `_naoAntesDe` is set to now plus this delay and `Despertar` refuses to
    /// start until then.
    /// </summary>
    public static readonly TimeSpan EsperaAposFalha = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Guards state, reason, download counters, progress, the cancellation sources and the scan
    /// task reference.
    /// </summary>
    private readonly Lock _trava = new();
    /// <summary>
    /// MinValue makes the first `Ocupacao` call measure the disk.
    /// </summary>
    private DateTimeOffset _medidoEm = DateTimeOffset.MinValue;
    private string? _motivo;
    private long _bytesBaixados;
    private long _bytesTotais;
    private string? _artefatoEmCurso;
    /// <summary>
    /// Values written here: "nao-ativado", "verificando", "baixando", "pronto", "cancelado" and
    /// "erro-recuperavel".
    /// </summary>
    private string _estado = "nao-ativado";
    private IndexadorVisual? _indexador;
    private string? _motivoDaUltimaCessao;
    private long _buscaFriaMs;
    private long _buscaQuenteMs;
    /// <summary>
    /// True while `AtivarAsync` runs; a second call made meanwhile returns at once.
    /// </summary>
    private bool _baixando;
    /// <summary>
    /// Incremented by each `BuscarAsync` and returned with its result so the client can drop
    /// answers from superseded searches.
    /// </summary>
    private long _geracaoDaBusca;
    /// <summary>
    /// Set when `Despertar` arrives during a running scan; the scan's finally turns it into a
    /// restart unless the scan was cancelled.
    /// </summary>
    private bool _despertarPendente;
    /// <summary>
    /// Minimum gap between intermediate download progress notifications in `RelatarProgresso`.
    /// </summary>
    private const int IntervaloDoProgressoMs = 250;
    /// <summary>
    /// Progress of the current scan, added up across folders; it never goes down in `Vistos`
    /// through `Avancar`.
    /// </summary>
    private ProgressoVisual _progresso = ProgressoVisual.Zero;
    private readonly Stopwatch _relogioDoProgresso = Stopwatch.StartNew();

    /// <summary>
    /// Drops any report that has seen fewer photos than the stored one, so a late
    /// `Progress&lt;T&gt;` callback cannot move the display backwards; with 120 seen stored, a
    /// report of 80 is ignored.
    /// </summary>
    private void Avancar(ProgressoVisual novo)
    {
        using (_trava.EnterScope())
        {
            if (novo.Vistos < _progresso.Vistos) return;
            _progresso = novo;
        }
    }
    /// <summary>
    /// Counts add up, but the duration takes the larger value; 10 seen in 300 ms plus 5 seen in 200
    /// ms gives 15 seen and 300 ms.
    /// </summary>
    private static ProgressoVisual Somar(ProgressoVisual a, ProgressoVisual b) => new(
        a.Vistos + b.Vistos, a.Indexados + b.Indexados, a.Pulados + b.Pulados,
        a.Falhas + b.Falhas, a.NaoSuportados + b.NaoSuportados, a.Removidos + b.Removidos,
        Math.Max(a.DuracaoMs, b.DuracaoMs));

    /// <summary>
    /// Only the artifact path lookup is required; leaving out the factory, decoder or index opener
    /// keeps the service present but disabled.
    /// </summary>
    public ServicoVisualDoAgente(
        Func<string, string?> caminhoDoArtefato,
        Func<PreferenciaVisual>? lerPreferencia = null,
        Action<PreferenciaVisual>? gravarPreferencia = null,
        Func<bool>? preferenciaExiste = null,
        Func<IndiceVisualStore>? abrirIndice = null,
        IFabricaDeTorres? fabrica = null,
        IDecodificadorDeImagem? decodificador = null,
        PastasAutorizadas? pastas = null,
        GerenciadorDeModelosVisuais? gerenciador = null)
    {
        _caminhoDoArtefato = caminhoDoArtefato;
        _lerPreferencia = lerPreferencia ?? (() => PreferenciaVisual.Carregar());
        _gravarPreferencia = gravarPreferencia ?? (p => p.Gravar());
        _preferenciaExiste = preferenciaExiste ?? (() => PreferenciaVisual.Existe());
        _abrirIndice = abrirIndice;
        _fabrica = fabrica;
        _decodificador = decodificador;
        _pastas = pastas;
        _gerenciador = gerenciador;
    }

    /// <summary>
    /// Builds a new gate on each call from the artifact lookup, the preference reader and the
    /// index's space, which reads as null when the index cannot be read.
    /// </summary>
    private DisponibilidadeVisual Portao() => new(_caminhoDoArtefato, _lerPreferencia,
        () => LerDoIndice(x => x.EspacoDoIndice(), null));

    /// <summary>
    /// Opens the store on first use and throws `InvalidOperationException` when there is no opener;
    /// clearing `_caminhoApagado` records that a live store exists again.
    /// </summary>
    private IndiceVisualStore Indice()
    {
        if (_indice is null)
        {
            _indice = (_abrirIndice ?? throw new InvalidOperationException("Visual indisponível")).Invoke();
            _caminhoApagado = null;
        }
        return _indice;
    }

    /// <summary>
    /// Lazily creates the coordinator and throws when no factory was given.
    /// </summary>
    private CoordenadorDeTorres Coordenador() => _coordenador ??= new CoordenadorDeTorres(
        _fabrica ?? throw new InvalidOperationException("Visual indisponível"));

    /// <summary>
    /// Zero when no factory is present.
    /// </summary>
    public int MaximoDeSessoesObservado => _fabrica?.MaximoDeSessoesVivas ?? 0;

    /// True quando há fábrica, decodificador e índice — tudo ligado pela
    /// composição. Falso mantém o serviço ausente de propósito.
    public bool Habilitado => _fabrica is not null && _decodificador is not null && _abrirIndice is not null;

    /// Avisada quando a capacidade visual anunciada pode ter mudado.
    public event Action? CapacidadeTalvezMudou;

    /// <summary>
    /// Disabled gives the default value; thumbnail support is computed outside the try, and a
    /// failed preference or gate read still advertises the module but with search off.
    /// </summary>
    internal LorsaNex.Relay.CapacidadeVisual CapacidadeParaAnuncio()
    {
        if (!Habilitado) return default;
        bool porta = MiniaturasRemotasSuportadas;
        try
        {
            bool busca = _lerPreferencia().Ativado && Portao().PodeBuscar;
            return new LorsaNex.Relay.CapacidadeVisual(true, busca, porta);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        { return new LorsaNex.Relay.CapacidadeVisual(true, false, porta); }
    }

    // ─── Miniaturas remotas ───

    /// Só o decodificador que fabrica miniaturas JPEG anuncia o lado remoto.
    public bool MiniaturasRemotasSuportadas => Habilitado && _decodificador is IMiniaturistaJpeg;

    /// A miniatura exige a busca remota: sem ela a miniatura não seria
    /// servida de qualquer jeito.
    public bool MiniaturasRemotasDisponiveis()
    {
        // Remote thumbnails need both decoder support and the same conditions as remote search.
        if (!MiniaturasRemotasSuportadas) return false;
        try
        {
            return _lerPreferencia().Ativado && Portao().PodeBuscar;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        { return false; }
    }

    /// Lê o estoque local; uma preferência que não abre conta como falso.
    public bool MostrarMiniaturasRemotas()
    {
        // Any listed read failure counts as "do not show".
        try { return _lerPreferencia().MostrarMiniaturasRemotas; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        { return false; }
    }

    /// (miniatura, falha) — exatamente uma das duas é não-nula.
    public (MiniaturaJpeg? Miniatura, FalhaDaMiniaturaRemota? Falha) GerarMiniaturaRemota(
        string caminhoAbsoluto, int lado, CancellationToken token)
    {
        // The decoder is copied to a local and tested once for the JPEG capability, so a decoder
        // without it gives `NaoDecodificavel`.
        var decodificador = _decodificador;
        var artista = decodificador as IMiniaturistaJpeg;
        if (artista is null)
            return (null, FalhaDaMiniaturaRemota.NaoDecodificavel);
        // `Produzir` gets a function of side and quality and chooses the values itself, along with
        // the cancellation.
        return MiniaturaRemota.Produzir((l, q) => artista.GerarJpeg(caminhoAbsoluto, l, q), lado, token);
    }

    /// False quando a preferência não pôde ser lida ou gravada.
    public bool DefinirMiniaturasRemotas(bool mostrar)
    {
        // Read-modify-write of the whole preference; a failure at either step returns false and
        // leaves the change unsaved.
        try
        {
            var preferencia = _lerPreferencia();
            preferencia.MostrarMiniaturasRemotas = mostrar;
            _gravarPreferencia(preferencia);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        { return false; }
    }

    /// <summary>
    /// Held across "is the generation still current?" and the index write that follows, so
    /// `EscopoMudou` cannot bump the generation between the two.
    /// </summary>
    private readonly object _travaDoEscopo = new();
    /// <summary>
    /// Earliest time `Despertar` may start a scan; pushed forward by `EsperaAposFalha` after a
    /// failure.
    /// </summary>
    private DateTimeOffset _naoAntesDe = DateTimeOffset.MinValue;
    /// <summary>
    /// Full result orders for this window, keyed by query and folder set, so later pages skip
    /// inference.
    /// </summary>
    private readonly OrdemVisual.Guardadas _ordensDaJanela = new();
    /// <summary>
    /// Remote search orders kept per account and served by cursor; disposed in `Dispose`.
    /// </summary>
    private readonly OrdensRemotasVisuais _ordensRemotas = new();

    // Varredura pedida com pasta trocada no meio recomeça no fim, para nunca
    // sair página misturada de dois escopos — e ela tem de NOTAR a troca.
    private long _geracaoDoEscopo;
    /// <summary>
    /// Set by `EscopoMudou` while a scan runs; the scan's finally always turns it into a restart,
    /// even after cancellation.
    /// </summary>
    private bool _recomecarPorEscopo;

    /// <summary>
    /// Written in the scan's finally and read and cleared by the continuation that may call
    /// `Despertar` again.
    /// </summary>
    private bool _refazerAoTerminar;
    /// <summary>
    /// Set first in `Dispose` so the scan's continuation does not start a new scan on a disposed
    /// service.
    /// </summary>
    private volatile bool _descartado;

    /// <summary>
    /// Builds a snapshot with the given state and reason and fixed default values in every other
    /// field.
    /// </summary>
    private static RetratoVisual Vazio(string estado, string motivo)
        => new(estado, false, false, false, motivo, 0, 0, null,
            0, 0, 0, 0, false, "Nenhuma", 0, 0, 0, 0, 0, null, 0,
            0, 0, 0, 0, 0, null, 0, 0, 2, true, 0, 0, "ausente", false);

    /// Pedido interativo: baixa os modelos, confere e publica.
    public async Task AtivarAsync(Action<RetratoVisual>? progresso = null, CancellationToken ct = default)
    {
        // Returns quietly when disabled or when a download is already running; otherwise it resets
        // the byte counters and moves to "verificando".
        if (!Habilitado) return;
        using (_trava.EnterScope())
        {
            if (_baixando) return;
            _baixando = true;
            _download?.Dispose();
            // Linked to the caller's token, so both the caller and `CancelarDownload` can stop the
            // download.
            _download = CancellationTokenSource.CreateLinkedTokenSource(ct);
            _estado = "verificando";
            _motivo = null;
            _bytesBaixados = 0;
            _bytesTotais = 0;
        }
        try
        {
            // The preference is saved as enabled before any download, so the choice stays even if
            // the download then fails.
            var preferencia = _lerPreferencia();
            preferencia.Ativado = true;
            preferencia.Recusado = false;
            if (preferencia.RespostaDaApresentacao is RespostaDaApresentacao.Adiou)
            {
                preferencia.RespostaDaApresentacao = RespostaDaApresentacao.Aceitou;
                using (_trava.EnterScope()) _apresentacao = RespostaDaApresentacao.Aceitou;
            }
            // Unix seconds; `Sinais` treats any value above zero as "was enabled at some point".
            preferencia.AtivadoEm = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            _gravarPreferencia(preferencia);

            // Without a manager the preference stays enabled, but the state shows that models
            // cannot be fetched.
            if (_gerenciador is null)
            {
                using (_trava.EnterScope())
                { _estado = "erro-recuperavel"; _motivo = "este Valvotra não sabe baixar os modelos visuais"; }
                return;
            }
            using (_trava.EnterScope()) _estado = "baixando";

            // Espaço do índice já gravado (ou null quando ainda não há índice).
            string? vigente = null;
            // The manager compares this space with the offered models; no index yet leaves it null
            // and that check has nothing to compare.
            try { vigente = Indice().EspacoDoIndice(); }
            catch (IndiceVisualIndisponivelException) { }
            // Asks for three artifacts; progress per artifact goes through `RelatarProgresso`, and
            // cancellation uses `_download`'s token.
            var resultado = await _gerenciador.AtualizarAsync(
                ["tokenizer", "image_encoder", "text_encoder"], vigente,
                (artefato, fracao) => RelatarProgresso(artefato, fracao, progresso), _download.Token).ConfigureAwait(false);
            // Only "already up to date" and "updated" count as ready; a downgrade or a space
            // mismatch leaves the installed models as they were and stores a reason.
            using (_trava.EnterScope())
            {
                (_estado, _motivo) = resultado.Tipo switch
                {
                    TipoDoResultado.JaEstavaEmDia or TipoDoResultado.Atualizado => ("pronto", null),
                    TipoDoResultado.RecusadoPorDowngrade => ("erro-recuperavel",
                        $"o servidor ofereceu a geração {resultado.GeracaoOfertada}, mais antiga que a {resultado.GeracaoAceita} já instalada — nada foi trocado"),
                    TipoDoResultado.RecusadoPorEspaco => ("erro-recuperavel",
                        $"os modelos oferecidos são de outro espaço ({resultado.EspacoDoManifesto}) e não combinam com o índice já gravado ({resultado.EspacoDoIndice}) — apague o índice visual antes de trocar de modelo"),
                    _ => ("erro-recuperavel", "não foi possível ativar"),
                };
                _artefatoEmCurso = null;
            }
            // Com os modelos prontos, a indexação já pode começar.
            if (_estado == "pronto") Despertar("ativação concluída");
        }
        catch (OperationCanceledException)
        { using (_trava.EnterScope()) { _estado = "cancelado"; _artefatoEmCurso = null; } }
        catch (Exception ex) when (ex is ErroDoManifestoException or ErroDaAssinaturaException)
        {
            // Nada do servidor ganha crédito.
            using (_trava.EnterScope())
            { _estado = "erro-recuperavel"; _motivo = "os modelos oferecidos pelo servidor não foram aceitos: " + ex.Message; }
        }
        catch (ErroDoDownloadException ex)
        { using (_trava.EnterScope())
          { _estado = "erro-recuperavel"; _motivo = "o download não conferiu: " + ex.Message; } }
        catch (Exception ex) when (ex is IOException or HttpRequestException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Sem tipo público para disco cheio: a mensagem é o que resta
            // para reconhecê-lo.
            using (_trava.EnterScope())
            {
                // Without a dedicated exception type, a disk-full `IOException` is recognised by
                // "space" in its message; any other case shows the message itself.
                _estado = "erro-recuperavel";
                _motivo = ex is IOException && ex.Message.Contains("space", StringComparison.OrdinalIgnoreCase)
                    ? "não há espaço em disco suficiente" : ex.Message;
            }
        }
        finally
        {
            using (_trava.EnterScope())
            {
                // Any state still in an intermediate step here means the method left by a path
                // that never set a result, so it becomes a recoverable error with a default
                // reason.
                if (_estado is "baixando" or "verificando" or "verificando-integridade")
                { _estado = "erro-recuperavel"; _motivo ??= "a ativação terminou sem concluir"; }
                _artefatoEmCurso = null;
                _baixando = false;
            }
            // The final snapshot and the capability event fire on every exit, including
            // cancellation and errors.
            progresso?.Invoke(Retrato());
            CapacidadeTalvezMudou?.Invoke();
        }
    }

    /// <summary>
    /// Stores the fraction on a 0 to 1000 scale in the byte fields rather than as real bytes; 0.437
    /// gives 437 of 1000, and a value below 0 clamps to 0.
    /// </summary>
    private void RelatarProgresso(string artefato, double fracao, Action<RetratoVisual>? progresso)
    {
        using (_trava.EnterScope())
        {
            _artefatoEmCurso = artefato;
            _bytesTotais = 1000;
            _bytesBaixados = (long)(Math.Clamp(fracao, 0, 1) * 1000);
            // Limita a frequência dos avisos; o início e o fim passam sempre.
            if (_relogioDoProgresso.ElapsedMilliseconds < IntervaloDoProgressoMs && fracao > 0 && fracao < 1) return;
            _relogioDoProgresso.Restart();
        }
        progresso?.Invoke(Retrato());
    }

    /// <summary>
    /// Only cancels; the state change happens when `AtivarAsync` catches the cancellation.
    /// </summary>
    public void CancelarDownload()
    {
        using (_trava.EnterScope()) _download?.Cancel();
    }

    /// Desligar também solta a torre, para o recurso parar de consumir memória.
    public void Desativar()
    {
        // Cancels scan and download and sets the state before the preference is written; errors
        // from reading or writing the preference are not caught here.
        using (_trava.EnterScope()) { _indexacao?.Cancel(); _download?.Cancel(); _estado = "nao-ativado"; }
        var preferencia = _lerPreferencia();
        preferencia.Ativado = false;
        if (preferencia.RespostaDaApresentacao is RespostaDaApresentacao.Adiou)
        {
            preferencia.RespostaDaApresentacao = RespostaDaApresentacao.Recusou;
            using (_trava.EnterScope()) _apresentacao = RespostaDaApresentacao.Recusou;
        }
        _gravarPreferencia(preferencia);
        // Blocks on the coordinator's release so the tower no longer holds memory when this
        // returns.
        _coordenador?.LiberarAsync(CancellationToken.None).GetAwaiter().GetResult();
        CapacidadeTalvezMudou?.Invoke();
    }

    /// <summary>
    /// Returns null on success or a message for the user; the order is cancel, wait for the scan,
    /// release the tower, check live sessions, and only then delete files.
    /// </summary>
    public string? RemoverModelos()
    {
        if (!Habilitado || _gerenciador is null) return "este Valvotra não tem o módulo visual";
        using (_trava.EnterScope())
        {
            _download?.Cancel();
            _indexacao?.Cancel();
            _busca?.Cancel();
        }
        // A varredura cancelada tem de parar ANTES de os arquivos irem embora.
        Task? indexando;
        using (_trava.EnterScope()) indexando = _tarefaDeIndexacao;
        // Waits at most 10 seconds; a scan still running after that does not stop the removal.
        try { indexando?.Wait(TimeSpan.FromSeconds(10)); }
        catch (AggregateException) { }

        // Solta a torre antes: sessão viva prende os arquivos dos modelos.
        _coordenador?.LiberarAsync(CancellationToken.None).GetAwaiter().GetResult();
        // A live session keeps model files open, so the removal gives up with a message instead of
        // deleting only some of them.
        if ((_fabrica?.SessoesVivas ?? 0) != 0)
            return "há uma sessão de modelo ainda ativa; tente de novo em instantes";

        // The result lists removed generations and folders that could not be deleted; only the
        // failures decide the returned message.
        var (removidos, falhas) = _gerenciador.RemoverTudo("siglip2-visual");
        // Drops the cached tokenizer, since its file may be gone.
        _tokenizador = null;
        using (_trava.EnterScope())
        {
            _estado = "nao-ativado";
            _motivo = falhas.Count == 0 ? null : $"{falhas.Count} pasta(s) de modelo não puderam ser removidas";
        }
        // O outro aparelho não deve esperar o próximo relatório para saber
        // que o recurso sumiu.
        CapacidadeTalvezMudou?.Invoke();
        return falhas.Count == 0 ? null
            : $"{removidos.Count} geração(ões) removida(s), mas {falhas.Count} resistiu(ram) — "
            + "provavelmente há arquivo em uso por outro programa";
    }

    /// Apaga o índice; a próxima varredura regrava o banco.
    public bool ApagarIndice()
    {
        // Cancels the scan and waits up to 10 seconds for it to stop before deleting files it may
        // be writing.
        if (!Habilitado) return false;
        using (_trava.EnterScope()) _indexacao?.Cancel();
        Task? indexando;
        using (_trava.EnterScope()) indexando = _tarefaDeIndexacao;
        try { indexando?.Wait(TimeSpan.FromSeconds(10)); }
        catch (AggregateException) { }
        try
        {
            // Reading the path through `Indice()` opens the store if it was closed, then disposes
            // it so the files can be deleted.
            string caminho = Indice().CaminhoDoBanco;
            _indice?.Dispose();
            _indice = null;
            // Deletes the database file and its SQLite WAL and shared-memory companions when
            // present.
            foreach (string sufixo in new[] { "", "-wal", "-shm" })
                if (File.Exists(caminho + sufixo)) File.Delete(caminho + sufixo);
            _progresso = ProgressoVisual.Zero;
            // Guarda o caminho apagado até o índice ser aberto de novo.
            _caminhoApagado = caminho;
            // Zeroes the found count and expires the size cache so the next `Ocupacao` measures
            // again.
            using (_trava.EnterScope()) { _totalDescoberto = 0; _medidoEm = DateTimeOffset.MinValue; }
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { using (_trava.EnterScope()) _motivo = ex.Message; return false; }
    }

    /// Acorda a indexação quando o recurso está ativo e os modelos prontos;
    /// com uma varredura em curso, marca para refazer ao fim.
    public bool Despertar(string motivo, CancellationToken ct = default)
    {
        // Returns true when a scan started or one is already running; false for disabled,
        // sleeping, in backoff, unreadable folders or no folders.
        if (!Habilitado || _pastas is null) return false;
        var portao = Portao();
        if (!portao.Ativado)
        {
            Anotar("dormindo — recurso desativado (gatilho: " + motivo + ")");
            return false;
        }
        if (!portao.PodeIndexar)
        {
            Anotar("dormindo — modelos incompletos (gatilho: " + motivo + ")");
            return false;
        }
        IReadOnlyList<PastaVisual> pastas;
        using (_trava.EnterScope())
        {
            // A running scan is not interrupted; the request is remembered and turned into a
            // restart when that scan ends.
            if (_tarefaDeIndexacao is { IsCompleted: false })
            {
                _despertarPendente = true;
                return true;
            }
            // Inside the failure backoff the request is logged and dropped; nothing remembers it
            // for later.
            if (DateTimeOffset.UtcNow < _naoAntesDe)
            {
                Anotar($"adiado até {_naoAntesDe:HH:mm:ss} (gatilho: {motivo})");
                return false;
            }
        }
        // The folder list is read outside the lock, and a read error leaves the index untouched.
        try { pastas = _pastas(); }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            Anotar("não deu para ler as pastas (" + ex.GetType().Name + ") — nada foi tocado");
            return false;
        }
        // An empty folder list removes every index row, since no row belongs to any authorized
        // folder.
        if (pastas.Count == 0)
        {
            using (_trava.EnterScope()) _totalDescoberto = 0;
            // Sem pasta autorizada, toda linha do índice é órfã.
            try
            {
                int limpos = Indice().RemoverPastasForaDaLista(Array.Empty<string>());
                if (limpos > 0) Anotar($"nenhuma pasta autorizada — {limpos} linha(s) órfã(s) removida(s)");
                else Anotar("ocioso — nenhuma pasta autorizada (gatilho: " + motivo + ")");
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or IndiceVisualIndisponivelException)
            { Anotar("ocioso — nenhuma pasta autorizada; limpeza adiada (" + ex.GetType().Name + ")"); }
            return false;
        }
        UltimoMotivoDeInicio = motivo;
        Anotar($"iniciando — {pastas.Count} pasta(s) · gatilho: {motivo}");
        // The gate check in `IniciarIndexacao` runs again before it starts the task.
        return IniciarIndexacao(ct);
    }

    /// A pasta mudou de conjunto: a varredura em curso não pode terminar em
    /// cima da nova escolha, então é cancelada e recomeça com as atuais.
    public bool EscopoMudou(string motivo)
    {
        // The generation is bumped before anything else, so any scan step that checks it from now
        // on sees a mismatch.
        if (!Habilitado || _pastas is null) return false;
        lock (_travaDoEscopo) _geracaoDoEscopo++; // barreira da verdade antiga
        bool indexando;
        using (_trava.EnterScope())
        {
            // Found count and progress are zeroed even when nothing is running, since they
            // belonged to the old folder set.
            indexando = _tarefaDeIndexacao is { IsCompleted: false };
            _totalDescoberto = 0;
            _progresso = ProgressoVisual.Zero;
            if (indexando)
            {
                // A tarefa do escopo antigo respeita o cancelamento e refaz
                // sozinha com as pastas atuais ao terminar.
                _recomecarPorEscopo = true;
                _indexacao?.Cancel();
            }
        }
        // The running scan is only cancelled here; its continuation calls `Despertar` once it
        // stops.
        if (indexando)
        { Anotar("pastas mudaram durante a varredura — cancelando e recomeçando com as atuais (gatilho: " + motivo + ")"); return true; }
        return Despertar(motivo);
    }

    /// <summary>
    /// Unlike `Despertar`, this does not look at the backoff or the folder list; it only checks the
    /// gate and whether a scan already runs.
    /// </summary>
    public bool IniciarIndexacao(CancellationToken ct = default)
    {
        if (!Habilitado || _pastas is null) return false;
        var portao = Portao();
        if (!portao.Ativado || !portao.PodeIndexar) return false;
        using (_trava.EnterScope())
        {
            // A running scan counts as success and no second task starts.
            if (_tarefaDeIndexacao is { IsCompleted: false }) return true;
            _indexacao?.Dispose();
            _indexacao = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var token = _indexacao.Token;
            long geracao;
            // The generation seen at start is the one this scan may write under; any later
            // `EscopoMudou` makes it stale.
            lock (_travaDoEscopo) geracao = _geracaoDoEscopo;
            // The decoder is asserted non-null because `Habilitado`, checked above, requires it.
            _indexador = new IndexadorVisual(Indice(), Coordenador(), _decodificador!)
            {
                Marco = m => Anotar(m),
                // A checagem e o insert da geração em curso ficam presos numa
                // mesma trava: é isso que impede a varredura antiga de carimbar
                // a linha recém-apagada depois que a nova mudança chegou.
                TravaDoEscopo = _travaDoEscopo,
                AindaNoEscopo = () => _geracaoDoEscopo == geracao,
            };

            // The whole scan runs on the thread pool; the method returns true as soon as the task
            // is created.
            _tarefaDeIndexacao = Task.Run(async () =>
            {
                // True only after every folder is indexed; it decides both the scan counter and
                // the "concluded" log line.
                bool completa = false;
                // Onde estamos, para a queda não ser muda: frase da tela e
                // anotação do diário leem do mesmo lugar.
                string etapa = "planejamento";
                try
                {
                    // Folders are read again inside the task, so the plan uses the list current
                    // when the task runs.
                    var pastas = _pastas();
                    var planos = new List<(PastaVisual Pasta, List<CandidatoVisual> Candidatos, bool Confiavel)>(pastas.Count);
                    int total = 0;
                    // Plans every folder first, so the total photo count is known before indexing
                    // starts.
                    foreach (var pasta in pastas)
                    {
                        token.ThrowIfCancellationRequested();
                        etapa = "candidatos da pasta " + pasta.FolderId;
                        // O planejamento guarda também se a passagem inteira
                        // saiu confiável.
                        var (candidatos, confiavel) = Candidatos(pasta, token);
                        planos.Add((pasta, candidatos, confiavel));
                        total += candidatos.Count;
                    }
                    etapa = "limpeza das pastas removidas";
                    // Linhas de pasta que saiu da lista vão embora antes de indexar.
                    var listaAtual = new System.Collections.Generic.HashSet<string>(pastas.Select(x => x.FolderId), StringComparer.Ordinal);
                    bool geracaoAindaValida;
                    // Under the scope lock: stop if cancelled, stop if the generation moved, then
                    // publish the total and delete rows of folders no longer listed.
                    lock (_travaDoEscopo)
                    {
                        token.ThrowIfCancellationRequested();
                        geracaoAindaValida = _geracaoDoEscopo == geracao;
                        // A stale generation is treated like a cancellation, so it reaches the
                        // cancellation handler below.
                        if (!geracaoAindaValida) throw new OperationCanceledException();
                        using (_trava.EnterScope()) _totalDescoberto = total;
                        int removidos = Indice().RemoverPastasForaDaLista(listaAtual);
                        if (removidos > 0) Anotar($"{removidos} linha(s) de pasta removida foram limpas");
                    }
                    Anotar($"planejamento concluído — {pastas.Count} pasta(s), {total} foto(s) encontradas");
                    var somatorio = ProgressoVisual.Zero;
                    // Progress restarts at zero for this pass, after planning.
                    using (_trava.EnterScope()) _progresso = somatorio;
                    foreach (var plano in planos)
                    {
                        var (pasta, candidatos, confiavel) = plano;
                        token.ThrowIfCancellationRequested();
                        Anotar($"pasta {pasta.FolderId}: {candidatos.Count} candidato(s)"
                               + (confiavel ? "" : " · passagem incompleta (indisponível ou ilegível) — nenhum vetor sai"));
                        etapa = "indexação da pasta " + pasta.FolderId;
                        var antesDaPasta = somatorio;
                        // Reports from one folder are shifted by the folders already done; after
                        // folders with 40 and 60 seen, a report of 7 from the third shows 107.
                        var soDaPasta = new Progress<ProgressoVisual>(pr => Avancar(Somar(antesDaPasta, pr)));
                        // The reliability flag from planning is passed to the indexer together
                        // with the candidates.
                        var fechamento = await _indexador.IndexarPastaAsync(pasta.FolderId, candidatos, soDaPasta, token, confiavel).ConfigureAwait(false);
                        // The folder's final totals replace its intermediate reports in the
                        // running sum.
                        somatorio = Somar(antesDaPasta, fechamento);
                        Avancar(somatorio);
                        Anotar($"pasta {pasta.FolderId}: +{fechamento.Indexados} · pulados {fechamento.Pulados} " +
                               $"· falhas {fechamento.Falhas} · sem suporte {fechamento.NaoSuportados} " +
                               $"· órfãos {fechamento.Removidos}");
                    }
                    etapa = "limpeza de órfãos";
                    // Set before the final cleanup, so an exception there still counts the scan as
                    // complete.
                    completa = true;
                    // Depois de todas as pastas, limpa de novo o que saiu da
                    // lista — salvo se o escopo mudou no meio.
                    var lista = new System.Collections.Generic.HashSet<string>(pastas.Select(x => x.FolderId), StringComparer.Ordinal);
                    // The second cleanup runs only if the folder set has not changed since the
                    // scan started.
                    lock (_travaDoEscopo)
                        if (_geracaoDoEscopo == geracao)
                        {
                            int limpos = Indice().RemoverPastasForaDaLista(lista);
                            if (limpos > 0) Anotar($"{limpos} linha(s) de pasta removida foram limpas");
                        }
                }
                catch (OperationCanceledException) { Anotar("cancelada — o que foi gravado vale, e a retomada é pelo banco"); }
                catch (ObjectDisposedException) { Anotar("encerrada — o serviço visual foi descartado"); }
                catch (ErroDaTorreException ex)
                {
                    // A torre caiu: nenhuma foto é marcada com defeito, e a
                    // espera impede que o gatilho vire laço.
                    using (_trava.EnterScope())
                    {
                        _estado = "erro-recuperavel";
                        _motivo = $"a torre de imagem falhou em {ex.Etapa} "
                            + $"({ex.InnerException?.GetType().Name ?? ex.GetType().Name}) — "
                            + "nenhuma foto está com defeito";
                        _naoAntesDe = DateTimeOffset.UtcNow.Add(EsperaAposFalha);
                    }
                    Anotar($"ABORTADA em '{etapa}' — torre falhou em {ex.Etapa}: {ex.InnerException?.GetType().Name ?? ex.GetType().Name} "
                           + $"· nova tentativa só após {EsperaAposFalha.TotalMinutes:F0} min");
                }
                catch (Exception ex)
                {
                    using (_trava.EnterScope())
                    {
                        _estado = "erro-recuperavel";
                        _motivo = $"a indexação parou em '{etapa}' ({ex.GetType().Name})";
                        _naoAntesDe = DateTimeOffset.UtcNow.Add(EsperaAposFalha);
                    }
                    Anotar($"FALHOU em '{etapa}': {ex.GetType().Name} "
                           + $"— nova tentativa só após {EsperaAposFalha.TotalMinutes:F0} min");
                }
                finally
                {
                    using (_trava.EnterScope())
                    {
                        if (completa) VarredurasConcluidas++;
                        // A scope change always asks for a restart; a pending `Despertar` asks for
                        // one only when this scan was not cancelled.
                        _refazerAoTerminar = _recomecarPorEscopo
                                             || (_despertarPendente && !token.IsCancellationRequested);
                        _recomecarPorEscopo = false;
                        _despertarPendente = false;
                    }
                    if (completa) Anotar($"varredura concluída (#{VarredurasConcluidas})");
                }
            }, token);
            // Runs after the task ends in any state; it reads and clears the restart flag and
            // skips it once the service is disposed.
            _tarefaDeIndexacao.ContinueWith(_ =>
            {
                bool refazer;
                using (_trava.EnterScope()) { refazer = _refazerAoTerminar && !_descartado; _refazerAoTerminar = false; }
                if (!refazer) return;
                Anotar("recomeçando com as pastas atuais");
                // Goes through `Despertar`, so the gate, the backoff and the folder list are all
                // checked again.
                Despertar("gatilho durante varredura");
            }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
        }
        return true;
    }

    /// Passagem única e síncrona pela área autorizada. Trabalho de lista
    /// fica aqui; a inferência por foto fica no indexador.
    private (List<CandidatoVisual> Candidatos, bool Confiavel) Candidatos(
        PastaVisual pasta, CancellationToken ct = default)
    {
        // Walks the folder once; the flag returned next to the list is false whenever the walk
        // could not see everything.
        var candidatos = new List<CandidatoVisual>();
        // A missing folder gives no candidates and is marked unreliable.
        if (!Directory.Exists(pasta.CaminhoAbsoluto)) return (candidatos, false);
        var walker = new FileWalker();
        var diag = new WalkDiagnostics();
        bool alguemSumiu = false;
        foreach (var achado in walker.Walk(pasta.CaminhoAbsoluto, diag))
        {
            ct.ThrowIfCancellationRequested();
            // O filtro é por extensão suportada pelo decodificador.
            if (!EhCandidataVisual(achado, _decodificador!.ExtensoesSuportadas))
                continue;
            // Sumiu depois do passe do walker: a passagem deixa de ser confiável.
            System.IO.FileInfo info;
            try
            {
                info = new System.IO.FileInfo(achado.AbsolutePath);
                // A file that the walker found but that is gone now is skipped and marks the pass
                // unreliable.
                if (!info.Exists) { alguemSumiu = true; continue; }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { alguemSumiu = true; continue; }
            // Each candidate keeps its absolute path, folder id, relative path, last write time
            // and size.
            candidatos.Add(new CandidatoVisual(achado.AbsolutePath, pasta.FolderId, achado.RelativePath,
                info.LastWriteTimeUtc, info.Length));
        }
        // Reliable only when nothing vanished and the walker reported no unreadable folders or
        // files.
        bool confiavel = !alguemSumiu
                         && diag.UnreadableFolders == 0 && diag.UnreadableFiles == 0;
        return (candidatos, confiavel);
    }

    /// Candidata é a foto local (não só na nuvem) com extensão suportada.
    internal static bool EhCandidataVisual(
        LorsaNex.Walking.DiscoveredFile achado, IReadOnlyCollection<string> extensoes)
        => !achado.IsCloudOnly && extensoes.Contains(
               Path.GetExtension(achado.AbsolutePath).ToLowerInvariant());


    /// <summary>
    /// Only cancels; the task runs its handlers and finally on its own.
    /// </summary>
    public void PararIndexacao()
    {
        using (_trava.EnterScope()) _indexacao?.Cancel();
    }

    /// Substitui a inferência da busca remota nos testes.
    internal Func<string, CancellationToken, Task<ResultadoDaBuscaVisual>>? InferenciaRemotaDeTeste { get; set; }

    /// Recorta a página da ordem completa a partir do cursor, só com linhas
    /// que ainda estão disponíveis no índice.
    private ResultadoDaBuscaVisual Fatiar(ResultadoDaBuscaVisual inteira, string? apos)
    {
        // The index is read once per page; an unreadable index gives null, and the page is then
        // cut without the eligibility filter.
        var indice = LerDoIndice(x => x, null);
        var (acertos, cursor, haMais) = OrdemVisual.Pagina(
            inteira.Acertos, OrdemVisual.Cursor.DoFio(apos),
            ServicoDeBuscaVisual.TetoDeResultados,
            indice is null ? null : a => AindaElegivel(indice, a));
        // Returns a copy of the full result with only the page, the cursor string and the "more"
        // flag changed.
        return inteira with { Acertos = acertos, Cursor = cursor?.Fio, HaMais = haMais };
    }

    private static bool AindaElegivel(IndiceVisualStore indice, AcertoVisual a)
    {
        // Leitura que falhou NÃO entra: o contrato de não repetir vale mais
        // que a página cheia.
        try
        {
            // A row counts only if it still exists, is available and still belongs to the same
            // folder; a row that fails to read is left out.
            var linha = indice.Linha(a.RowKey);
            return linha is not null && linha.Estado == EstadoVisual.Disponivel
                   // A mesma rowKey regravada com outra pasta é de outra época.
                   && string.Equals(linha.FolderId, a.FolderId, StringComparison.Ordinal);
        }
        catch (Exception ex) when (ex is ObjectDisposedException or Microsoft.Data.Sqlite.SqliteException)
        { return false; }
    }

    /// <summary>
    /// The generation returned with a page from the cached order is the current one, not a new one,
    /// since no search was started.
    /// </summary>
    public async Task<(long Geracao, ResultadoDaBuscaVisual Resultado)> BuscarMaisAsync(
        string consulta, IReadOnlyCollection<string> pastas, string? apos, CancellationToken ct = default)
    {
        // Sem cursor é a primeira página: busca completa.
        if (apos is null) return await BuscarAsync(consulta, pastas, ct).ConfigureAwait(false);
        // The cache key is built from the query and the folder set, so a different folder set
        // misses the cache.
        var halo = _ordensDaJanela.Guardada(OrdemVisual.Guardadas.Chave(consulta, pastas));
        if (halo is not null)
        {
            // A ordem guardada serve a página seguinte sem repetir a inferência.
            long tecelagem;
            using (_trava.EnterScope()) tecelagem = _geracaoDaBusca;
            // The whole cached order is wrapped as a result whose total is its count and then cut
            // at the cursor.
            return (tecelagem, Fatiar(new ResultadoDaBuscaVisual(halo, halo.Count, 0, null, null, false), apos));
        }
        // On a cache miss the full search runs again and is then cut at the cursor.
        return await BuscarAsync(consulta, pastas, ct, apos).ConfigureAwait(false);
    }

    public async Task<(long Geracao, ResultadoDaBuscaVisual Resultado)> BuscarAsync(
        string consulta, IReadOnlyCollection<string> pastas,
        CancellationToken ct = default, string? apos = null)
    {
        // A busca mais nova cancela a anterior; a geração diz ao cliente qual
        // resposta vale.
        long geracao;
        CancellationTokenSource fonte;
        using (_trava.EnterScope())
        {
            // Cancels and disposes the previous search's source under the lock before the new
            // generation is taken.
            _busca?.Cancel();
            _busca?.Dispose();
            fonte = _busca = CancellationTokenSource.CreateLinkedTokenSource(ct);
            geracao = ++_geracaoDaBusca;
        }
        // The generation is consumed even when the module is disabled.
        if (!Habilitado) return (geracao, ResultadoDaBuscaVisual.Vazio("este Valvotra não tem o módulo visual"));
        try
        {
            // Medido ANTES da chamada: depois dela a torre é sempre quente.
            bool fria = _coordenador?.Residente != TipoDeTorre.Texto;
            ResultadoDaBuscaVisual resultado;
            long medido;
            using (_trava.EnterScope()) _motivoDaUltimaCessao = "busca visual pediu prioridade";
            // A new search service per call; `Tokenizador` and `Indice` are passed as method
            // groups so each is loaded only when needed.
            var service = new ServicoDeBuscaVisual(Coordenador(), Tokenizador, Indice, Portao(), Diario);
            var relogio = Stopwatch.StartNew();
            resultado = await service.BuscarAsync(consulta, pastas, fonte.Token).ConfigureAwait(false);
            medido = relogio.ElapsedMilliseconds;
            using (_trava.EnterScope())
            {
                if (fria) _buscaFriaMs = medido;
                else _buscaQuenteMs = medido;
            }
            // Results marked unavailable are returned as they are and never cached.
            if (resultado.Indisponivel is not null) return (geracao, resultado);
            // The full order is cached before cutting, so later pages come from memory.
            _ordensDaJanela.Guardar(OrdemVisual.Guardadas.Chave(consulta, pastas), resultado.Acertos);
            return (geracao, Fatiar(resultado, apos));
        }
        catch (OperationCanceledException)
        { return (geracao, ResultadoDaBuscaVisual.Vazio(null)); }
        catch (Exception ex) when (ex is IOException or InvalidOperationException
                                       or ErroDoModeloException or ErroDaTorreException)
        { return (geracao, ResultadoDaBuscaVisual.Vazio("a busca visual falhou: " + ex.Message)); }
    }

    /// Busca pedida por outro aparelho: a ordem é guardada por conta e
    /// servida em páginas pelo mesmo cursor.
    public Task<ResultadoDaBuscaVisual> BuscarParaOutroAparelhoAsync(
        string consulta, CancellationToken ct)
        => BuscarParaOutroAparelhoAsync(consulta, null, ct);

    public Task<ResultadoDaBuscaVisual> BuscarParaOutroAparelhoAsync(
        string consulta, string? apos, CancellationToken ct)
        => BuscarParaOutroAparelhoAsync(consulta, apos, null, ct);

    public async Task<ResultadoDaBuscaVisual> BuscarParaOutroAparelhoAsync(
        string consulta, string? apos, string? conta, CancellationToken ct)
    {
        // Checks in order: module present, preference enabled, non-blank query, then the gate's
        // reason for unavailability.
        if (!Habilitado) return ResultadoDaBuscaVisual.Vazio("este Valvotra não tem o módulo visual");
        if (!_lerPreferencia().Ativado) return ResultadoDaBuscaVisual.Vazio("nao-ativado");
        if (string.IsNullOrWhiteSpace(consulta)) return ResultadoDaBuscaVisual.Vazio(null);
        try
        {
            var indisponivel = Portao().MotivoDeIndisponibilidade();
            if (indisponivel is not null) return ResultadoDaBuscaVisual.Vazio(indisponivel);
            // The remote order store gets the cursor, the account, a reader for the index's
            // content mark and an inference function that searches with no folder filter.
            var (resultado, _) = await _ordensRemotas.OrdemAsync(
                consulta, conta, apos, () => LerDoIndice(x => x.MarcaDeConteudo(), null),
                t => (InferenciaRemotaDeTeste
                      ?? ((c, tk) => new ServicoDeBuscaVisual(
                          Coordenador(), Tokenizador, Indice, Portao(), Diario).BuscarAsync(c, null, tk)))(consulta, t),
                ct).ConfigureAwait(false);
            if (resultado.Indisponivel is not null) return resultado;
            // Confirma de novo, depois da inferência, que o recurso segue
            // ativo e disponível.
            if (!_lerPreferencia().Ativado) return ResultadoDaBuscaVisual.Vazio("nao-ativado");
            var motivo = Portao().MotivoDeIndisponibilidade();
            if (motivo is not null) return ResultadoDaBuscaVisual.Vazio(motivo);
            return Fatiar(resultado, apos);
        }
        catch (OperationCanceledException)
        {
            // O outro aparelho recebe um motivo claro em vez de uma falha.
            return ResultadoDaBuscaVisual.Vazio("tempo-esgotado");
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException
                                       or ErroDoModeloException or ErroDaTorreException)
        { return ResultadoDaBuscaVisual.Vazio("a busca visual falhou: " + ex.GetType().Name); }
    }

    /// <summary>
    /// Reuses the cached sizes for 15 seconds; measured at t, a call at t+14 s returns the cache
    /// and one at t+16 s measures again.
    /// </summary>
    private (long Artefatos, long Indice) Ocupacao()
    {
        var agora = DateTimeOffset.UtcNow;
        using (_trava.EnterScope())
            if (agora - _medidoEm < ValidadeDaMedida) return (_bytesDosModelos, _bytesDoIndice);

        long artefatos = 0;
        // Adds up the size of every registered artifact that has an installed path.
        foreach (var artefato in RegistroDeModelosVisuais.Artefatos)
        {
            var caminho = _caminhoDoArtefato(artefato);
            if (caminho is not null) artefatos += TamanhoDe(caminho);
        }
        long indice = 0;
        // Sem índice aberto, mede o caminho padrão.
        try
        {
            // Without an open store the default path is measured, with the same WAL and
            // shared-memory companions.
            string? caminhoIndice = _indice?.CaminhoDoBanco ?? IndiceVisualStore.CaminhoPadrao();
            foreach (var sufixo in new[] { "", "-wal", "-shm" })
            {
                var info = new FileInfo(caminhoIndice + sufixo);
                if (info.Exists) indice += info.Length;
            }
        }
        catch (Exception ex)
            when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        { indice = 0; }
        using (_trava.EnterScope())
        {
            _bytesDosModelos = artefatos;
            _bytesDoIndice = indice;
            _medidoEm = agora;
        }
        return (artefatos, indice);
    }

    /// <summary>
    /// A file gives its length, a folder gives the sum of its files found recursively, and anything
    /// else gives 0.
    /// </summary>
    private static long TamanhoDe(string caminho)
    {
        try
        {
            var arquivo = new FileInfo(caminho);
            if (arquivo.Exists) return arquivo.Length;
            if (!Directory.Exists(caminho)) return 0;
            long total = 0;
            foreach (var item in Directory.EnumerateFiles(caminho, "*",
                         new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }))
            {
                // A file that fails while being read is skipped and the rest still count.
                try { total += new FileInfo(item).Length; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
            return total;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                       or ArgumentException or NotSupportedException)
        { return 0; }
    }

    /// <summary>
    /// Any failure returns the default, which says a preference already existed and no other sign
    /// was found.
    /// </summary>
    private SinaisDeUsoAnterior Sinais()
    {
        // Na dúvida, conta como preferência já existente.
        var omisso = new SinaisDeUsoAnterior(true, false, false, false, false, false);
        PreferenciaVisual preferencia;
        bool existia;
        try
        {
            preferencia = _lerPreferencia();
            existia = _preferenciaExiste();
        }
        catch (Exception) { return omisso; }
        bool pastasReais;
        // True only when the folder list has at least one entry.
        try { pastasReais = (_pastas?.Invoke().Count ?? 0) > 0; }
        catch (Exception) { return omisso; }
        try
        {
            // Gathers whether the preference existed, was ever enabled, was refused, whether
            // models are ready, whether the index has rows and whether folders exist.
            return new SinaisDeUsoAnterior(
                existia,
                preferencia.AtivadoEm > 0,
                preferencia.Recusado,
                Portao().ModelosProntos,
                LerDoIndice(x => x.ContarIndexadas(), 0) > 0,
                pastasReais);
        }
        catch (Exception) { return omisso; }
    }

    /// <summary>
    /// An unreadable preference counts as refused; a migrated answer is used even when writing it
    /// fails.
    /// </summary>
    private RespostaDaApresentacao ResolverApresentacao(SinaisDeUsoAnterior sinais)
    {
        PreferenciaVisual preferencia;
        try { preferencia = _lerPreferencia(); }
        catch (Exception) { return RespostaDaApresentacao.Recusou; }
        var atual = preferencia.RespostaDaApresentacao;
        var migrada = ApresentacaoDaBuscaVisual.Migrar(atual, sinais);
        if (migrada is { } nova)
        {
            // A migração é gravada para não ser recalculada a cada leitura.
            preferencia.RespostaDaApresentacao = nova;
            try { _gravarPreferencia(preferencia); atual = nova; }
            catch (Exception) { atual = nova; }
        }
        return atual;
    }

    /// <summary>
    /// Computes the answer and the prior-use flag once and then serves both from the cache.
    /// </summary>
    private (RespostaDaApresentacao Resposta, bool UsoAnterior) Apresentacao()
    {
        using (_trava.EnterScope())
            if (_apresentacaoResolvida) return (_apresentacao, _usoAnterior);
        var sinais = Sinais();
        var resposta = ResolverApresentacao(sinais);
        bool usoAnterior = ApresentacaoDaBuscaVisual.HouveUsoAnterior(sinais);
        using (_trava.EnterScope())
        {
            _apresentacao = resposta;
            _usoAnterior = usoAnterior;
            _apresentacaoResolvida = true;
        }
        return (resposta, usoAnterior);
    }

    /// True quando gravou; false quando o arquivo não pôde ser lido ou gravado.
    public bool RegistrarApresentacao(RespostaDaApresentacao resposta)
    {
        try
        {
            var preferencia = _lerPreferencia();
            preferencia.RespostaDaApresentacao = resposta;
            _gravarPreferencia(preferencia);
            using (_trava.EnterScope()) { _apresentacao = resposta; _apresentacaoResolvida = true; }
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    /// Miniatura da foto para o cliente visual. Nula quando o decodificador
    /// não sabe fazê-la, o caminho não é autorizado, ou a leitura falha: o
    /// cliente desenha marcador em vez de uma exceção cair na porta pública.
    public byte[]? Miniatura(string folderId, string caminhoRelativo, int lado)
    {
        var miniaturista = _decodificador as IMiniaturista;
        if (miniaturista is null || _pastas is null) return null;
        IReadOnlyList<PastaVisual> pastas;
        try { pastas = _pastas(); }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
        { return null; }
        var absoluto = CaminhoAutorizado.Resolver(pastas, folderId, caminhoRelativo);
        if (absoluto is null) return null;
        // The side is normalized before the call, and any exception from the thumbnail maker
        // becomes null.
        try { return miniaturista.MiniaturaPng(absoluto, TamanhosDeMiniatura.Normalizar(lado)); }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Only cancels; `BuscarAsync` turns that into an empty result with no reason.
    /// </summary>
    public void CancelarBusca()
    {
        using (_trava.EnterScope()) _busca?.Cancel();
    }

    // O artefato do tokenizer pode ser a pasta ou o próprio arquivo.
    private TokenizadorVisual Tokenizador()
        => _tokenizador ??= _caminhoDoArtefato("tokenizer") is { } pasta
               ? TokenizadorVisual.Carregar(Directory.Exists(pasta)
                     ? System.IO.Path.Combine(pasta, "tokenizer.model") : pasta)
               : throw new InvalidOperationException("o tokenizer não está instalado");

    /// <summary>
    /// Marks disposal first, cancels all three activities, waits up to 30 seconds for the scan,
    /// then disposes sources, remote orders, coordinator and index.
    /// </summary>
    public void Dispose()
    {
        _descartado = true;
        _download?.Cancel();
        _indexacao?.Cancel();
        _busca?.Cancel();
        try { _tarefaDeIndexacao?.Wait(TimeSpan.FromSeconds(30)); }
        catch (AggregateException) { }
        _download?.Dispose();
        _indexacao?.Dispose();
        _busca?.Dispose();
        _ordensRemotas.Dispose();
        _coordenador?.Dispose();
        _indice?.Dispose();
    }

}
