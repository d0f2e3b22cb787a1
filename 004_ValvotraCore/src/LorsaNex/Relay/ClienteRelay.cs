/*
 * Keeps a WebSocket connection to the relay endpoint open for the account's channel and reconnects
 * in a loop with backoff. Over the same object it sends and receives end-to-end sealed search and
 * explore requests between devices, and it reads presence changes and peer signaling from the
 * channel. RunAsync checks the version block, a credential and the usage plan before each attempt.
 * ConectarEServir then joins the topic, announces presence, and runs a receive loop and a
 * maintenance loop (heartbeat, silence watch, token renewal) until either one ends. Outgoing
 * requests are sealed by MontarSelado using the functions wired in LigarBuscaProtegida and are
 * exchanged only through the PerguntarPeloPar callback. Incoming peer requests are queued per
 * requester and answered through the responder kept under their request id.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using LorsaNex.Catalogo;
using LorsaNex.Conta;
using LorsaNex.E2EE;
using LorsaNex.Explorar;
using LorsaNex.Ipc;
using LorsaNex.Par;
using Valvotra.Autorizacao;
using Valvotra.Core.Apresentacao;
using Valvotra.Core.Atualizacao;

namespace LorsaNex.Relay;

/// <summary>
/// Owns at most one live socket at a time, reached through _socketVivo and _topicoVivo, and every
/// outgoing frame is serialised through the _envio semaphore.
/// </summary>
internal sealed class ClienteRelay : IDisposable
{
    /// <summary>
    /// Upper bound for a search or explore. A caller's shorter prazo is kept and a longer one is
    /// clipped: 3 s stays 3 s, while 10 s becomes 6 s.
    /// </summary>
    internal static readonly TimeSpan PrazoDaPergunta = TimeSpan.FromSeconds(6);

    /// <summary>
    /// Heartbeat interval handed to the silence watch in Manter, which turns it into the time left
    /// before the next wake-up. It can be set only at construction.
    /// </summary>
    internal TimeSpan IntervaloDoBatimento { get; init; } = TimeSpan.FromSeconds(25);

    /// <summary>
    /// Silence window for one catalog request. Each fragment received calls Progrediu on the
    /// request's clock, which restarts this window.
    /// </summary>
    internal static readonly TimeSpan PrazoDoCatalogo = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Hard ceiling for one catalog request, which applies even while fragments keep arriving.
    /// </summary>
    internal static readonly TimeSpan TetoDoCatalogo = TimeSpan.FromMinutes(10);

    /// <summary>
    /// A responder stored by AtenderPeloPar that is older than this is dropped the next time a peer
    /// request arrives.
    /// </summary>
    internal static readonly TimeSpan VidaDaRespostaPeloPar
          = TimeSpan.FromMinutes(2);

    private readonly Uri _endereco;
    /// <summary>
    /// When this is null, no peer request is accepted, no queue is built, and LerCapacidade
    /// announces Explorar and BuscaPeloPar as false.
    /// </summary>
    private readonly AtendenteDeBusca? _atendente;

    // Buscas que chegam pelo par, em fila por pesquisador.
    private readonly FilaDeBuscasPorPesquisador? _filaDeBuscas;

    /// <summary>
    /// Called before each channel entry and again by Manter to renew the token. A null result means
    /// there is no usable session.
    /// </summary>
    private readonly Func<CancellationToken, Task<CredencialDeRelay?>> _obterCredencial;
    private readonly Action<string>? _registrar;
    private readonly AtendenteDeCatalogo? _atendenteDeCatalogo;
    /// <summary>
    /// Backoff state. ProximaEspera gives the wait after each failed cycle, ConexaoDurou resets it
    /// after a long-enough connection, and RedeMudou is told about network changes and plan
    /// liberation.
    /// </summary>
    private readonly PoliticaDeReconexao _politica;

    /// <summary>
    /// Receives full presence snapshots, presence diffs, and the loss of the channel.
    /// </summary>
    private SemaforoDeValvotras? _semaforo;
    internal SemaforoDeValvotras? Semaforo { get => _semaforo; set => _semaforo = value; }

    /// <summary>
    /// Read only through LerCapacidade, which turns a missing or throwing delegate into the default
    /// capability.
    /// </summary>
    internal Func<CapacidadeVisual>? LerCapacidadeVisual { get; set; }

    /// <summary>
    /// Invoked once the server confirms the join reply whose ref matches _refDaEntrada.
    /// </summary>
    internal Action? AoEntrarNoCanal { get; set; }

    /// <summary>
    /// Receives null when the broadcast payload is not a JSON object.
    /// </summary>
    internal Action<EnvelopeDeNegociacao?>? AoChegarSignalingDoPar { get; set; }

    internal ISeloDoCatalogo? Selo { get; set; }

    /// <summary>
    /// Sent as the requester in catalog requests and used when assembling catalog replies. An unset
    /// delegate yields an empty string.
    /// </summary>
    internal Func<string>? MinhaIdentidade { get; set; }

    /// <summary>
    /// Millisecond clock behind join time, connection duration, the silence watch and the rate
    /// limit on network-change notices. It can be replaced before use.
    /// </summary>
    internal Func<long> RelogioMs { get; set; } = () => Environment.TickCount64;

    /// <summary>
    /// The only transport for searches and explores; TrocaPara throws at once when this is null.
    /// </summary>
    internal Func<string, string, TimeSpan, CancellationToken, Task<AgentBuscaPeloParPayload>>? PerguntarPeloPar { get; set; }

    /// <summary>
    /// This flag and the next one are set with Interlocked.Exchange, so each "ignored" notice in
    /// AtenderBroadcast is logged once per instance.
    /// </summary>
    private int _catalogoPeloSupabaseAvisado;
    private int _buscaPeloSupabaseAvisado;

    /// <summary>
    /// The id and capability last sent in a track frame, both guarded by _travaDoAnuncio. They are
    /// null while disconnected or when the account has no id.
    /// </summary>
    private string? _idAnunciado;
    private CapacidadeVisual? _anunciada;
    private readonly Lock _travaDoAnuncio = new();
    /// <summary>
    /// The maximum count of 1 merges repeated network changes into one pending wake. A release made
    /// while nothing waits also shortens the next reconnect wait.
    /// </summary>
    private readonly SemaphoreSlim _redeMudou = new(0, 1);
    /// <summary>
    /// Wakes Manter before its deadline so it can probe the connection right after a network
    /// change.
    /// </summary>
    private readonly SemaphoreSlim _acordarManutencao = new(0, 1);

    /// <summary>
    /// Lets only one SendAsync run at a time on the socket, since ClientWebSocket allows one
    /// outstanding send.
    /// </summary>
    private readonly SemaphoreSlim _envio = new(1, 1);

    /// <summary>
    /// These four functions are set by LigarBuscaProtegida and are called again on each use, so
    /// later changes in the mailbox or the book are seen.
    /// </summary>
    private Func<Correio>? _correioDaBusca;
    private Func<IReadOnlyDictionary<string, FixacaoDaConta>>? _livroDaBusca;
    private Func<string>? _euNaBusca;
    private Func<CancellationToken, Task>? _reconciliarBusca;

    /// <summary>
    /// Non-null only from after the join and presence frames are sent until the connection ends.
    /// Readers copy both into locals before use.
    /// </summary>
    private volatile ClientWebSocket? _socketVivo;
    private volatile string? _topicoVivo;
    private int _referencia;
    /// <summary>
    /// The ref of the join frame, compared with each phx_reply to recognise the join confirmation.
    /// </summary>
    private volatile string? _refDaEntrada;
    /// <summary>
    /// Failed cycles since start, counted once per loop pass. Zero means the first listener;
    /// otherwise it is reported as the reconnection number.
    /// </summary>
    private int _tentativas;
    /// <summary>
    /// This flag and the next two make each repeated state (no session, version block, plan denial)
    /// log once, until that state clears.
    /// </summary>
    private bool _semSessao;
    private bool _bloqueadoPelaVersao;
    private bool _negadoPeloPlano;
    private int _entradasTentadas;
    private int _esperasPeloPlano;
    private readonly ControleDoUsoRemoto? _usoRemoto;
    /// <summary>
    /// Gates the verbose narration in Narrativa. RunAsync sets it per attempt, and it is set back
    /// to true after any confirmed join.
    /// </summary>
    private volatile bool _narrarTentativa = true;
    private bool _vigiaLigada;

    /// <summary>
    /// Catalog requests still waiting, keyed by request id. Whoever removes an entry first
    /// completes it, which keeps completion to a single winner.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<RespostaDeCatalogo>> _esperandoCatalogo = new();
    /// <summary>
    /// Fragment reassembly per catalog request, created on the first fragment and removed on
    /// completion or in PerguntarCatalogo's finally block.
    /// </summary>
    private readonly ConcurrentDictionary<string, RemontagemDoCatalogo> _remontando = new();
    private readonly ConcurrentDictionary<string, RelogioDoPedido> _silencioDoCatalogo = new();
    /// <summary>
    /// Accumulates failure lines while reconnecting. Zerar returns a summary once a connection
    /// lasts long enough.
    /// </summary>
    private readonly RegistroDeFalhasDoCanal _falhasNoDiario = new();

    /// <summary>
    /// The last consultaEm per target for which a session recovery was allowed, guarded by
    /// _travaDaRecuperacao.
    /// </summary>
    private readonly Dictionary<string, long> _recuperacaoPorDestino = new(StringComparer.Ordinal);
    private readonly Lock _travaDaRecuperacao = new();

    /// <summary>
    /// Set by a network change and consumed by Manter, which then tells the silence watch that a
    /// probe is under way.
    /// </summary>
    private volatile bool _sondarAgora;

    internal MetasDePresenca Metas { get; } = new();

    /// <summary>
    /// The credential currently on the channel, replaced on renewal, so a token refusal reports the
    /// token actually in use.
    /// </summary>
    private volatile CredencialDeRelay? _credencialEmUso;

    /// <summary>
    /// The silence watch of the current connection. Receber feeds it every full frame, and it is
    /// cleared when the connection ends.
    /// </summary>
    private volatile VigiaDeSilencio? _vigia;

    internal Action<CredencialDeRelay>? AoRecusarCredencial { get; set; }

    internal int FalhasSeguidas => _politica.FalhasSeguidas;

    /// <summary>
    /// Starts at long.MinValue / 2 so that the first subtraction in AvisarMudancaDeRede cannot
    /// overflow and the first notice is logged.
    /// </summary>
    private long _ultimoAvisoDeRedeMs = long.MinValue / 2;

    /// <summary>
    /// Set to -1 while the join is unconfirmed and to the clock value once it is confirmed. A
    /// connection duration is reported only when this is at least zero.
    /// </summary>
    private long _entrouEmMs = -1;

    internal ClienteRelay(
        Uri endereco,
        AtendenteDeBusca? atendente,
        Func<CancellationToken, Task<CredencialDeRelay?>> obterCredencial,
        Action<string>? registrar = null,
        AtendenteDeCatalogo? atendenteDeCatalogo = null,
        PoliticaDeReconexao? politica = null)
    {
        _endereco = endereco;
        _atendente = atendente;
        _obterCredencial = obterCredencial;
        _registrar = registrar;
        _atendenteDeCatalogo = atendenteDeCatalogo;
        // Without a policy, a default one built from null is used.
        _politica = politica ?? new PoliticaDeReconexao(null);
        // The queue runs ExecutarBuscaAsync for each request it dequeues. It exists only when
        // there is a search attendant.
        _filaDeBuscas = atendente is null
            ? null
            : new FilaDeBuscasPorPesquisador(ExecutarBuscaAsync, 2, registrar);
        if (atendente is not null && _filaDeBuscas is { } fila)
        {
            // Gives the attendant a way to call the queue's Retomar.
            atendente.AoNaoSubstituir = fila.Retomar;
        }
    }

    internal ControleDoUsoRemoto? UsoRemoto
    {
        // When no override was given at init, the global controller is read again on every access,
        // so a later change there is seen.
        get => _usoRemoto ?? PortaoDoPlano.Controle;
        init => _usoRemoto = value;
    }

    internal int EntradasTentadas => Volatile.Read(ref _entradasTentadas);

    internal int EsperasPeloPlano => Volatile.Read(ref _esperasPeloPlano);

    internal FilaDeBuscasPorPesquisador? FilaDeBuscas => _filaDeBuscas;

    /// <summary>
    /// Fire-and-forget toward the channel. When no connection is live, the envelope is dropped
    /// without error.
    /// </summary>
    internal async Task EnviarSignalingDoParAsync(EnvelopeDeNegociacao envelope, CancellationToken token)
    {
        if (_socketVivo is not { } socket || _topicoVivo is not { } topico)
        {
            return;
        }

        JsonObject corpo = new();
        foreach (KeyValuePair<string, object> campo in envelope.ParaDicionario())
        {
            // Each field value is sent as a string, whatever its original type.
            corpo[campo.Key] = JsonValue.Create(campo.Value.ToString());
        }

        await Enviar(socket, ProtocoloRelay.MontarBroadcast(topico, "par", corpo, ProximaRef()), token);
    }

    /// <summary>
    /// Any exception, from parsing or from the handler, is logged and swallowed, so a bad signaling
    /// frame cannot end the receive loop.
    /// </summary>
    internal void RotearSignalingDoPar(JsonNode? interno)
    {
        try
        {
            AoChegarSignalingDoPar?.Invoke(LerEnvelopeDoPar(interno?["payload"]));
        }
        catch (Exception ex)
        {
            _registrar?.Invoke("Par — signaling descartado (" + ex.GetType().Name + ").");
        }
    }

    /// <summary>
    /// Keeps only the object's scalar fields. Non-string scalars become null, and nested objects or
    /// arrays are skipped before EnvelopeDeNegociacao.Ler sees them.
    /// </summary>
    private static EnvelopeDeNegociacao? LerEnvelopeDoPar(JsonNode? interno)
    {
        if (interno is not JsonObject objeto)
        {
            return null;
        }

        Dictionary<string, string?> campos = new(StringComparer.Ordinal);
        foreach (KeyValuePair<string, JsonNode?> campo in objeto)
        {
            if (campo.Value is JsonValue valor)
            {
                campos[campo.Key] = valor.TryGetValue<string>(out string? texto) ? texto : null;
            }
        }

        return EnvelopeDeNegociacao.Ler(campos);
    }

    /// <summary>
    /// Opens a sealed search reply for the target and turns each failure into an ErroDeBuscaRemota
    /// with a message for the user. Status "indisponivel" without a sealed body means the device
    /// cannot serve; an empty status means it refused without a reason.
    /// </summary>
    private RespostaDeBusca AbrirResposta(string alvo, RespostaDeBusca bruta, Correio? correio, bool pediuVisual)
    {
        if (string.IsNullOrEmpty(bruta.Selado))
        {
            throw new ErroDeBuscaRemota(
                bruta.Status == "indisponivel"
                    ? "O aparelho não conseguiu buscar: ele não está conseguindo atender buscas protegidas agora. Tente novamente em instantes."
                    : bruta.Status.Length == 0
                        ? "O aparelho não conseguiu buscar: ele não aceitou a busca protegida e não informou o motivo."
                        : "Resposta protegida ausente ou ilegivel.");
        }

        if (correio is null || _livroDaBusca is null)
        {
            throw new ErroDeBuscaRemota("Resposta protegida ausente ou ilegivel.");
        }

        // The book is read afresh, so a device removed since the request was sent is reported as
        // no longer authorised.
        IReadOnlyDictionary<string, FixacaoDaConta> livro = _livroDaBusca();
        if (!livro.TryGetValue(alvo, out FixacaoDaConta? fixacao))
        {
            throw new ErroDeBuscaRemota("Este aparelho deixou de estar autorizado.");
        }

        RespostaPrivada aberta;
        try
        {
            aberta = PortaoDaBusca.AbrirResposta(
                FioDoEnvelope.DoFio(bruta.Selado), alvo, fixacao.Epoca, fixacao.ChaveDeAcordo, livro, correio);
        }
        catch (Exception ex) when (ex is not ErroDeBuscaRemota)
        {
            throw new ErroDeBuscaRemota("Resposta protegida recusada: " + ex.GetType().Name);
        }

        return DaRespostaAberta(bruta, aberta, pediuVisual);
    }

    /// <summary>
    /// Keeps only the results that RegraDaBuscaVisual accepts for whether a visual search was
    /// requested, and carries over the status and visual fields of the opened reply.
    /// </summary>
    internal static RespostaDeBusca DaRespostaAberta(RespostaDeBusca bruta, RespostaPrivada r, bool pediuVisual)
    {
        List<ResultadoRemoto> resultados = new();
        resultados.AddRange(r.Resultados
            .Where(x => RegraDaBuscaVisual.Aceitar(x.AchadoEm, pediuVisual))
            .Select(ResultadoDoPrivado));

        return new RespostaDeBusca(
            bruta.RequestId,
            bruta.From,
            r.Status,
            [.. resultados],
            r.Truncado,
            r.Erro,
            null,
            r.VisualExecutada,
            r.VisualHaMais,
            r.VisualCursor,
            r.VisualMotivo);
    }

    internal static ResultadoRemoto ResultadoDoPrivado(ResultadoPrivado x)
        => new(x.Titulo, x.Caminho, x.Pasta, x.Trecho, x.AchadoEm, x.Localizacao, x.Chave, x.Assinatura);

    /// <summary>
    /// A sealed search is possible only after this call; until then MontarSelado throws
    /// "indisponivel". The optional reconciler gives MontarSelado one retry.
    /// </summary>
    internal void LigarBuscaProtegida(
        Func<Correio> correio,
        Func<IReadOnlyDictionary<string, FixacaoDaConta>> livro,
        Func<string> eu,
        Func<CancellationToken, Task>? reconciliar = null)
    {
        _correioDaBusca = correio;
        _livroDaBusca = livro;
        _euNaBusca = eu;
        _reconciliarBusca = reconciliar;
    }

    internal bool BuscaProtegidaLigada => _correioDaBusca is not null && _livroDaBusca is not null;

    /// <summary>
    /// Sends a new track frame only when connected, after an id was announced, and when the
    /// capability differs from the one last sent. It returns true only when that frame went out.
    /// </summary>
    internal async Task<bool> ReanunciarPresencaSeMudouAsync(CancellationToken token)
    {
        if (_socketVivo is not { } socket || _topicoVivo is not { } topico)
        {
            return false;
        }

        string? id;
        CapacidadeVisual? anunciada;
        // The snapshot is taken under the lock so that the id and the capability match each other.
        lock (_travaDoAnuncio)
        {
            id = _idAnunciado;
            anunciada = _anunciada;
        }

        if (string.IsNullOrEmpty(id))
        {
            return false;
        }

        CapacidadeVisual atual = LerCapacidade();
        if (!PrecisaReanunciar(anunciada, atual))
        {
            return false;
        }

        try
        {
            await Enviar(socket, ProtocoloRelay.MontarTrack(topico, id, ProximaRef(), atual), token);
        }
        catch (Exception)
        {
            // A failed send leaves _anunciada unchanged, so the next call compares against the old
            // value and tries again.
            return false;
        }

        lock (_travaDoAnuncio)
        {
            _anunciada = atual;
        }

        _registrar?.Invoke(
            $"Presença reanunciada — visual suportado={atual.Suportado}, habilitado={atual.Efetiva}"
                + (atual.BuscaPronta is bool pronta
                    ? ", busca_pronta=" + (pronta ? "sim" : "nao") + "."
                    : "."));
        return true;
    }

    /// <summary>
    /// A missing previous announcement always counts as changed; otherwise the two capabilities are
    /// compared by value.
    /// </summary>
    internal static bool PrecisaReanunciar(CapacidadeVisual? anunciada, CapacidadeVisual atual)
    {
        if (anunciada is null)
        {
            return true;
        }

        return anunciada.Value != atual;
    }

    /// <summary>
    /// Overrides the read capability with what this instance can actually serve. With an attendant,
    /// Explorar and BuscaPeloPar are forced true; without one, BuscaPronta, Explorar and
    /// BuscaPeloPar are forced false.
    /// </summary>
    internal CapacidadeVisual LerCapacidade()
    {
        CapacidadeVisual lida;
        try
        {
            lida = LerCapacidadeVisual?.Invoke() ?? default;
        }
        catch (Exception)
        {
            lida = default;
        }

        if (_atendente is not null)
        {
            return lida with { Explorar = true, BuscaPeloPar = true };
        }

        return lida with { BuscaPronta = false, Explorar = false, BuscaPeloPar = false };
    }

    internal async Task<(Correio, PedidoDeBusca)> MontarPedidoSelado(
        string alvo,
        string consulta,
        int limite,
        string requestId,
        CancellationToken token,
        bool visual = false,
        string? filtro = null,
        string? visualApos = null,
        long? consultaEm = null,
        bool novaSessao = false)
    {
        // The query, filter and visual cursor travel only inside the sealed envelope.
        return await MontarSelado(alvo, requestId, limite, token, (f, livro, correio) =>
            PortaoDaBusca.SelarPedido(
                new PedidoPrivado(consulta, limite, visual, filtro, visualApos, consultaEm),
                requestId, alvo, f.Epoca, f.ChaveDeAcordo, livro, correio, novaSessao)).ConfigureAwait(false);
    }

    /// <summary>
    /// Checks its preconditions in order (mailbox and self id, self authorised, target authorised,
    /// target key received), stopping at the first unmet one. On a first failure it runs the
    /// reconciler once and checks again. Example: the target key is missing, reconciliation fetches
    /// it, and the second pass seals; if the key is still missing, it throws that reason.
    /// </summary>
    private async Task<(Correio, PedidoDeBusca)> MontarSelado(
        string alvo,
        string requestId,
        int limite,
        CancellationToken token,
        Func<FixacaoDaConta, IReadOnlyDictionary<string, FixacaoDaConta>, Correio, LorsaNex.E2EE.Envelope> selar)
    {
        if (_correioDaBusca is null || _livroDaBusca is null || _euNaBusca is null)
        {
            throw new ErroDeBuscaRemota("Busca protegida indisponivel neste computador.");
        }

        int tentativa = 0;
        while (true)
        {
            Correio? correio = _correioDaBusca();
            IReadOnlyDictionary<string, FixacaoDaConta> livro = _livroDaBusca();
            string? eu = _euNaBusca();
            string? motivo = correio is null || eu is null
                ? "Busca protegida indisponivel neste computador."
                : !livro.ContainsKey(eu)
                    ? "Este computador está pendente de autorização. Autorize-o em um aparelho já autorizado."
                    : !livro.ContainsKey(alvo)
                        ? "Este aparelho ainda nao foi autorizado."
                        : correio.Cofre.Fixacao.Fixado(alvo) is null
                            ? "A chave deste aparelho ainda nao foi recebida."
                            : null;

            if (motivo is null)
            {
                // Reaching this point implies the mailbox is non-null, because motivo is null only
                // when the mailbox and the self id both exist.
                LorsaNex.E2EE.Envelope envelope = selar(livro[alvo], livro, correio!);
                // The clear query field is left empty and the content travels only in the sealed
                // wire form.
                return (correio!, new PedidoDeBusca(requestId, alvo, "", limite, FioDoEnvelope.ParaOFio(envelope)));
            }

            // A second failure, or no reconciler at all, ends the call with the first unmet
            // reason.
            if (tentativa > 0 || _reconciliarBusca is null)
            {
                throw new ErroDeBuscaRemota(motivo);
            }

            await _reconciliarBusca(token);
            tentativa++;
        }
    }

    internal async Task<RespostaDeExplorar> Explorar(
        string alvo,
        PedidoDeExplorar pedido,
        CancellationToken token,
        TimeSpan? prazo = null)
    {
        TimeSpan espera = prazo is TimeSpan pedido_prazo && pedido_prazo < PrazoDaPergunta
            ? pedido_prazo
            : PrazoDaPergunta;
        return await ExplorarSeladoAsync(alvo, pedido, token, espera, TrocaPara(alvo, "explorar")).ConfigureAwait(false);
    }

    /// <summary>
    /// Serialises the request once and reseals it for each attempt under a new request id. The time
    /// left shrinks across attempts, so a retry gets only what remains of prazo, never less than
    /// zero.
    /// </summary>
    internal async Task<RespostaDeExplorar> ExplorarSeladoAsync(
        string alvo,
        PedidoDeExplorar pedido,
        CancellationToken token,
        TimeSpan prazo,
        TrocaDoPedido trocar)
    {
        byte[] claro = JsonSerializer.SerializeToUtf8Bytes(pedido, ExplorarJson.Default.PedidoDeExplorar);
        Stopwatch total = Stopwatch.StartNew();
        bool novaSessao = false;

        while (true)
        {
            string requestId = Guid.NewGuid().ToString();
            (Correio correio, PedidoDeBusca selado) = await MontarSelado(alvo, requestId, 0, token, (f, livro, c) =>
                PortaoDaBusca.SelarExplorar(claro, requestId, alvo, f.Epoca, f.ChaveDeAcordo, livro, c, novaSessao)).ConfigureAwait(false);
            LorsaNex.E2EE.Envelope enviado = FioDoEnvelope.DoFio(selado.Selado);
            TimeSpan resta = prazo - total.Elapsed;
            RespostaDeBusca bruta = await trocar(selado, resta < TimeSpan.Zero ? TimeSpan.Zero : resta, token).ConfigureAwait(false);

            // Stops after the retry, when the reply is not a refusal of a reused session, or when
            // time is up. The reply is then opened as it is, and a refusal surfaces as its error.
            if (novaSessao || !RecusaDeSessaoReaproveitada(bruta, enviado) || prazo - total.Elapsed <= TimeSpan.Zero)
            {
                RespostaDeExplorar resposta = AbrirListagem(alvo, bruta, correio);
                _registrar?.Invoke(
                    $"EXPLORAR ← req={Curto(requestId)} de={Curto(alvo)} · status={resposta.Status} "
                        + $"· itens={resposta.Lista.Count} · haMais={resposta.HaMais}");
                return resposta;
            }

            // Forgets the refused session only if it still belongs to the target, and then loops
            // once more with a new session.
            bool esquecida = EsquecerSessaoRecusada(correio, alvo, enviado.Sid);
            _registrar?.Invoke(
                "EXPLORAR " + IdCurto.De(alvo) + " sessão reaproveitada recusada · "
                    + (esquecida ? "sessão esquecida" : "sessão já substituída") + " · nova tentativa");
            novaSessao = true;
        }
    }

    /// <summary>
    /// Follows the same checks and error messages as AbrirResposta, then deserialises the opened
    /// listing. A null listing is turned into an error instead of being returned.
    /// </summary>
    private RespostaDeExplorar AbrirListagem(string alvo, RespostaDeBusca bruta, Correio correio)
    {
        if (string.IsNullOrEmpty(bruta.Selado))
        {
            throw new ErroDeBuscaRemota(
                bruta.Status == "indisponivel"
                    ? "O aparelho não conseguiu buscar: ele não está conseguindo atender buscas protegidas agora. Tente novamente em instantes."
                    : bruta.Status.Length == 0
                        ? "O aparelho não conseguiu buscar: ele não aceitou a busca protegida e não informou o motivo."
                        : "Resposta protegida ausente ou ilegivel.");
        }

        if (_livroDaBusca is null)
        {
            throw new ErroDeBuscaRemota("Resposta protegida ausente ou ilegivel.");
        }

        IReadOnlyDictionary<string, FixacaoDaConta> livro = _livroDaBusca();
        if (!livro.TryGetValue(alvo, out FixacaoDaConta? fixacao))
        {
            throw new ErroDeBuscaRemota("Este aparelho deixou de estar autorizado.");
        }

        try
        {
            return JsonSerializer.Deserialize(
                       PortaoDaBusca.AbrirListagem(
                           FioDoEnvelope.DoFio(bruta.Selado), alvo, fixacao.Epoca, fixacao.ChaveDeAcordo, livro, correio),
                       ExplorarJson.Default.RespostaDeExplorar)
                   ?? throw new ErroDeBuscaRemota("Resposta protegida ausente ou ilegivel.");
        }
        catch (Exception ex) when (ex is not ErroDeBuscaRemota)
        {
            throw new ErroDeBuscaRemota("Resposta protegida recusada: " + ex.GetType().Name);
        }
    }

    /// <summary>
    /// Each pass stops at the first missing condition (version block, credential, plan) and waits
    /// without counting a failure. Only a real connection attempt goes through failure
    /// classification, backoff and the reconnect wait.
    /// </summary>
    internal async Task RunAsync(CancellationToken token)
    {
        LigarVigiaDeRede();
        try
        {
            while (!token.IsCancellationRequested)
            {
                CredencialDeRelay? usada = null;
                TimeSpan? durou = null;
                Exception? falha = null;
                try
                {
                    string? bloqueio = PortaoDaAtualizacao.MotivoDoBloqueio;
                    if (bloqueio is not null)
                    {
                        if (!_bloqueadoPelaVersao)
                        {
                            _bloqueadoPelaVersao = true;
                            _registrar?.Invoke("Uso remoto bloqueado pela política de versões — " + bloqueio);
                        }

                        // Waits a minute, or less if the network changes, and then checks the
                        // block again.
                        await EsperarOuRedeMudar(EsperaSemSessao, token);
                        continue;
                    }

                    _bloqueadoPelaVersao = false;
                    CredencialDeRelay? credencial = await _obterCredencial(token);
                    if (credencial is null)
                    {
                        if (!_semSessao)
                        {
                            _semSessao = true;
                            _registrar?.Invoke("Sem sessão utilizável — segue indexando, sem busca remota.");
                        }

                        await EsperarOuRedeMudar(EsperaSemSessao, token);
                        continue;
                    }

                    _semSessao = false;
                    ControleDoUsoRemoto? plano = UsoRemoto;
                    if (plano is not null)
                    {
                        DecisaoDoUsoRemoto decisao = await plano.DecidirAntesDeEntrarAsync(token);
                        if (!decisao.Conectar)
                        {
                            if (!_negadoPeloPlano)
                            {
                                _negadoPeloPlano = true;
                                _registrar?.Invoke(
                                    "Uso remoto NEGADO pelo plano (" + decisao.Motivo
                                        + ") — fora do canal, sem ICE e sem reconexão; a busca e tudo o que é local continuam.");
                            }

                            Interlocked.Increment(ref _esperasPeloPlano);
                            await plano.EsperarLiberacaoAsync(token);
                            continue;
                        }

                        if (_negadoPeloPlano)
                        {
                            _negadoPeloPlano = false;
                            // When the plan lets the loop go on again, the backoff policy is told
                            // as for a network change.
                            _politica.RedeMudou();
                            _registrar?.Invoke("Uso remoto liberado pelo plano (" + decisao.Motivo + ") — entrando no canal.");
                        }
                    }

                    usada = credencial;
                    Interlocked.Increment(ref _entradasTentadas);
                    int falhas = _politica.FalhasSeguidas;
                    // Narrates only when the count of consecutive failures is zero or a power of
                    // two. For counts 1, 2, 4 and 8 the attempt is logged; for 3, 5, 6 and 7 it is
                    // not.
                    _narrarTentativa = falhas == 0 || (falhas & (falhas - 1)) == 0;
                    // The duration callback fires only if the join was confirmed, so a connection
                    // that never joined counts as a plain failure.
                    await ConectarEServir(credencial, token, d => durou = d);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex)
                {
                    falha = ex;
                }

                // Only a connection at least as long as the success threshold resets the backoff
                // and flushes the failure summary.
                if (durou is TimeSpan duracao && duracao >= PoliticaDeReconexao.DuracaoQueContaComoSucesso)
                {
                    _politica.ConexaoDurou(duracao);
                    string? resumo = _falhasNoDiario.Zerar();
                    if (resumo is not null)
                    {
                        _registrar?.Invoke(resumo);
                    }
                }

                // Even a clean end of the connection goes through classification and backoff, as a
                // WebSocket failure.
                falha ??= new WebSocketException("A conexão terminou sem erro.");
                CategoriaDaFalhaDoCanal categoria = FalhaDoCanal.Classificar(falha);

                ControleDoUsoRemoto? planoNaQueda = UsoRemoto;
                if (planoNaQueda is not null)
                {
                    bool negado;
                    try
                    {
                        // A channel refusal is reported to the plan first, and the plan is then
                        // asked again. Any other failure is judged by the plan's current decision.
                        if (falha is RecusaDoRelayException)
                        {
                            planoNaQueda.CanalRecusou();
                            negado = !(await planoNaQueda.DecidirAntesDeEntrarAsync(token)).Conectar;
                        }
                        else
                        {
                            negado = !planoNaQueda.Atual.Conectar;
                        }
                    }
                    catch (OperationCanceledException) when (token.IsCancellationRequested)
                    {
                        return;
                    }

                    if (negado)
                    {
                        _registrar?.Invoke(
                            "Relay: canal encerrado — uso remoto negado pelo plano (" + planoNaQueda.Atual.Motivo
                                + "); sem renovação de token e sem reconexão.");
                        // Skips the token notice and the backoff; the next pass meets the plan's
                        // denial and waits there.
                        continue;
                    }
                }

                // A token-type failure tells the credential owner which token was refused, except
                // when no credential was obtainable at all.
                if (categoria == CategoriaDaFalhaDoCanal.Token
                    && usada is not null
                    && falha is not CredencialIndisponivelException)
                {
                    try
                    {
                        AoRecusarCredencial?.Invoke(_credencialEmUso ?? usada);
                    }
                    catch (Exception ex)
                    {
                        _registrar?.Invoke("Relay: aviso de recusa falhou (" + ex.GetType().Name + ").");
                    }
                }

                TimeSpan espera = _politica.ProximaEspera();
                // Counted after the backoff is computed, so the first failure logs as attempt 1.
                _tentativas++;
                foreach (string linha in _falhasNoDiario.Falhou(categoria, FalhaDoCanal.Descrever(falha), _tentativas, espera))
                {
                    _registrar?.Invoke(linha);
                }

                try
                {
                    await EsperarOuRedeMudar(espera, token);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation during the backoff wait ends the loop. The finally block still
                    // unsubscribes from network events.
                    return;
                }
            }
        }
        finally
        {
            DesligarVigiaDeRede();
        }
    }

    /// <summary>
    /// Logs only when the current attempt is being narrated; see the power-of-two rule in RunAsync.
    /// </summary>
    private void Narrativa(string linha)
    {
        if (_narrarTentativa)
        {
            _registrar?.Invoke(linha);
        }
    }

    /// <summary>
    /// Resets the backoff, asks Manter for a probe, and wakes both waits. The log is limited to one
    /// line per 30 s: notices at 0 s, 10 s and 31 s log at 0 s and 31 s, because the 10 s one
    /// leaves the last-notice time at 0.
    /// </summary>
    internal void AvisarMudancaDeRede(string motivo)
    {
        _politica.RedeMudou();

        _sondarAgora = true;

        long agora = RelogioMs();
        if (agora - Interlocked.Read(ref _ultimoAvisoDeRedeMs) >= 30_000)
        {
            Interlocked.Exchange(ref _ultimoAvisoDeRedeMs, agora);
            _registrar?.Invoke(
                "Relay: a rede mudou (" + motivo + ") — tentando já / sondando a conexão.");
        }

        try
        {
            // A semaphore that is already full means a wake is pending, so the exception is
            // ignored.
            _redeMudou.Release();
        }
        catch (SemaphoreFullException)
        {
        }

        try
        {
            _acordarManutencao.Release();
        }
        catch (SemaphoreFullException)
        {
        }
    }

    /// <summary>
    /// Returns after the timeout or after a network-change release, whichever comes first, and
    /// throws when the token is cancelled. A release made while nothing was waiting ends the next
    /// wait at once.
    /// </summary>
    private async Task EsperarOuRedeMudar(TimeSpan espera, CancellationToken token)
    {
        await _redeMudou.WaitAsync(espera, token);
    }

    /// <summary>
    /// Subscription failures on platforms without network events are logged, and the client then
    /// runs without change notices.
    /// </summary>
    private void LigarVigiaDeRede()
    {
        try
        {
            NetworkChange.NetworkAddressChanged += AoMudarEndereco;
            NetworkChange.NetworkAvailabilityChanged += AoMudarDisponibilidade;
            _vigiaLigada = true;
        }
        catch (Exception ex) when (ex is PlatformNotSupportedException
                                       or InvalidOperationException
                                       or NetworkInformationException)
        {
            _registrar?.Invoke("Relay: aviso de troca de rede indisponível (" + ex.GetType().Name + ").");
        }
    }

    /// <summary>
    /// The flag makes this safe to call both from RunAsync's finally block and from Dispose.
    /// </summary>
    private void DesligarVigiaDeRede()
    {
        if (!_vigiaLigada)
        {
            return;
        }

        _vigiaLigada = false;
        NetworkChange.NetworkAddressChanged -= AoMudarEndereco;
        NetworkChange.NetworkAvailabilityChanged -= AoMudarDisponibilidade;
    }

    private void AoMudarEndereco(object? remetente, EventArgs e)
    {
        AvisarMudancaDeRede("endereço");
    }

    /// <summary>
    /// Only a return to availability triggers a reconnect; losing the network does not.
    /// </summary>
    private void AoMudarDisponibilidade(object? remetente, NetworkAvailabilityEventArgs e)
    {
        if (e.IsAvailable)
        {
            AvisarMudancaDeRede("rede disponível");
        }
    }

    /// <summary>
    /// Connects, joins, announces, then runs the receive and maintenance loops until either ends.
    /// Cleanup then cancels the other loop, clears the shared state, fails pending catalog waits
    /// and empties the search queues. The exception that leaves this method is what RunAsync
    /// classifies.
    /// </summary>
    private async Task ConectarEServir(CredencialDeRelay credencial, CancellationToken token, Action<TimeSpan> durou)
    {
        using ClientWebSocket socket = new();
        using CancellationTokenSource daConexao = CancellationTokenSource.CreateLinkedTokenSource(token);
        using SaidaPeloPortao portao = new(daConexao);
        using SaidaPeloPlano saidaPeloPlano = new(UsoRemoto, daConexao);

        // Reset before connecting so that a duration is reported only if this connection's join is
        // confirmed.
        Interlocked.Exchange(ref _entrouEmMs, -1);
        _credencialEmUso = credencial;
        Narrativa("Conexão iniciada — " + _endereco.Host);
        await socket.ConnectAsync(_endereco, token);
        Narrativa("WebSocket conectado.");

        string topico = ProtocoloRelay.TopicoDaConta(credencial.UserId);
        string refDaEntrada = ProximaRef();
        _refDaEntrada = refDaEntrada;
        await Enviar(socket, ProtocoloRelay.MontarEntrada(topico, credencial.AccessToken, credencial.ValvotraId, refDaEntrada), token);
        Narrativa($"Entrada pedida no canal da conta {credencial.UserId} — ref {refDaEntrada}.");

        // Without an id, the client joins to listen and answer but sends no track frame.
        if (!string.IsNullOrEmpty(credencial.ValvotraId))
        {
            CapacidadeVisual visual = LerCapacidade();
            await Enviar(socket, ProtocoloRelay.MontarTrack(topico, credencial.ValvotraId, ProximaRef(), visual), token);
            lock (_travaDoAnuncio)
            {
                _idAnunciado = credencial.ValvotraId;
                _anunciada = visual;
            }

            Narrativa(
                $"Presença anunciada — este computador é {credencial.ValvotraId} "
                    + $"(visual suportado={visual.Suportado}, habilitado={visual.Efetiva}).");
        }
        else
        {
            _registrar?.Invoke("Sem identidade nesta conta: entra para ouvir e responder, mas não se anuncia.");
        }

        // Published only after the join and track frames are sent, so other senders use the
        // channel only from here on.
        _socketVivo = socket;
        _topicoVivo = topico;

        Task receber = Narrar("RECEPÇÃO", Receber(socket, topico, daConexao.Token));
        Task manter = Narrar("MANUTENÇÃO", Manter(socket, topico, credencial, daConexao.Token));
        _registrar?.Invoke(
            _tentativas == 0
                ? "Listener de pedidos ATIVO."
                : $"Listener de pedidos RESTAURADO — reconexão nº {_tentativas} concluída.");

        Task primeira = await Task.WhenAny(receber, manter);
        // Cancelling the linked source stops whichever loop is still running.
        await daConexao.CancelAsync();

        long entrou = Interlocked.Read(ref _entrouEmMs);
        if (entrou >= 0)
        {
            // The duration runs from the join confirmation, not from the socket connect, and is
            // clamped at zero.
            durou(TimeSpan.FromMilliseconds(Math.Max(0L, RelogioMs() - entrou)));
            _narrarTentativa = true;
        }

        Narrativa(primeira == receber
            ? $"CONEXÃO PERDIDA pid={Environment.ProcessId} — pelo lado da RECEPÇÃO."
            : $"CONEXÃO PERDIDA pid={Environment.ProcessId} — pelo lado da MANUTENÇÃO (batimento/renovação).");

        // Clearing these fields makes EnviarSignalingDoParAsync, ReanunciarPresencaSeMudouAsync
        // and PerguntarCatalogo treat the client as disconnected.
        _socketVivo = null;
        _topicoVivo = null;
        _refDaEntrada = null;
        _vigia = null;
        Semaforo?.PerdemosOCanal();
        Metas.Limpar();
        lock (_travaDoAnuncio)
        {
            _idAnunciado = null;
            _anunciada = null;
        }

        DerrubarEsperas("A conexão com o Relay caiu.");
        _filaDeBuscas?.LimparTudo("conexão com o Relay encerrada");

        try
        {
            // Lets the second loop finish; its cancellation is expected here.
            await Task.WhenAll(receber, manter);
        }
        catch (OperationCanceledException)
        {
        }

        // Propagates the outcome of the loop that ended first.
        await primeira;
    }

    /// <summary>
    /// Logs a non-cancellation failure with the side it came from and rethrows it unchanged.
    /// </summary>
    private async Task Narrar(string lado, Task tarefa)
    {
        try
        {
            await tarefa;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Narrativa($"ERRO DE {lado} ({ex.GetType().Name}): {FalhaDoCanal.Sanitizar(ex.Message)}");
            throw;
        }
    }

    /// <summary>
    /// Collects frame fragments into one message until EndOfMessage, using a 16 KiB buffer, before
    /// parsing it. A Close frame ends the loop with an exception.
    /// </summary>
    private async Task Receber(ClientWebSocket socket, string topico, CancellationToken token)
    {
        byte[] buffer = new byte[16384];
        using MemoryStream mensagem = new();

        while (!token.IsCancellationRequested)
        {
            mensagem.SetLength(0);
            WebSocketReceiveResult recebido;
            do
            {
                recebido = await socket.ReceiveAsync(buffer, token);
                if (recebido.MessageType == WebSocketMessageType.Close)
                {
                    throw new WebSocketException("O servidor fechou o socket.");
                }

                mensagem.Write(buffer, 0, recebido.Count);
            }
            while (!recebido.EndOfMessage);

            // Every complete message counts as a sign of life for the silence watch, before it is
            // parsed.
            _vigia?.QuadroChegou(RelogioMs());
            // A message that is not valid JSON makes Parse throw, which ends this loop and so the
            // connection.
            JsonNode? quadro = JsonNode.Parse(Encoding.UTF8.GetString(mensagem.ToArray()));
            if (quadro is not null)
            {
                Despachar(quadro);
            }
        }
    }

    internal void DespacharParaProva(JsonNode quadro)
    {
        Despachar(quadro);
    }

    /// <summary>
    /// Handles channel-level events. A system error, phx_close, or a non-ok reply to the join
    /// throws and ends the connection; other replies are only logged when their status is not "ok".
    /// </summary>
    private void Despachar(JsonNode quadro)
    {
        string? evento = quadro["event"]?.GetValue<string>();
        JsonNode? corpo = quadro["payload"];

        if (evento == "system" && corpo?["status"]?.GetValue<string>() == "error")
        {
            string detalhe = FalhaDoCanal.Sanitizar(corpo["message"]?.ToString() ?? "sem detalhe");
            Narrativa("CANAL PERDIDO — o Relay recusou o canal: " + detalhe);
            throw new RecusaDoRelayException(
                "Relay recusou o canal: " + detalhe, RecusaDoRelayException.PareceCredencial(detalhe));
        }

        if (evento == "phx_close")
        {
            Narrativa("CANAL PERDIDO — o Relay fechou o canal (phx_close).");
            throw new RecusaDoRelayException("O Relay fechou o canal (phx_close).", false);
        }

        if (evento == "phx_reply")
        {
            string status = corpo?["status"]?.GetValue<string>() ?? "sem status";
            // Only the reply carrying the join frame's ref confirms the join; replies to
            // heartbeats and other sends take the path below.
            if (quadro["ref"]?.ToString() == _refDaEntrada)
            {
                if (status != "ok")
                {
                    string detalhe = FalhaDoCanal.Sanitizar(corpo?["response"]?.ToJsonString() ?? "sem detalhe");
                    throw new RecusaDoRelayException(
                        "Relay RECUSOU a entrada no canal: " + detalhe, RecusaDoRelayException.PareceCredencial(detalhe));
                }

                // Marks the join time that ConectarEServir later uses to measure the connection's
                // duration.
                Interlocked.Exchange(ref _entrouEmMs, RelogioMs());
                _registrar?.Invoke("Relay conectado — entrada confirmada, canal inscrito.");
                AoEntrarNoCanal?.Invoke();
                return;
            }

            if (status != "ok")
            {
                _registrar?.Invoke("Aviso: o Relay respondeu \"" + status + "\" a um envio nosso.");
            }

            return;
        }

        if (evento == "presence_state")
        {
            Semaforo?.RetratoCompleto(Metas.Retrato(corpo));
            return;
        }

        if (evento == "presence_diff")
        {
            // Metas turns the joins and leaves into entries and exits before the semaphore sees
            // them.
            var (entradas, saidas) = Metas.Mudanca(corpo?["joins"], corpo?["leaves"]);
            Semaforo?.Mudanca(entradas, saidas);
            return;
        }

        if (evento == "broadcast")
        {
            AtenderBroadcast(quadro);
        }
    }

    /// <summary>
    /// Search, result and catalog events arriving as channel broadcasts are dropped, each with a
    /// single notice. Only "par" signaling is routed.
    /// </summary>
    private void AtenderBroadcast(JsonNode quadro)
    {
        JsonNode? interno = quadro["payload"];
        string? evento = interno?["event"]?.GetValue<string>();

        if (evento is "busca" or "resultado")
        {
            if (Interlocked.Exchange(ref _buscaPeloSupabaseAvisado, 1) == 0)
            {
                _registrar?.Invoke(
                    "Busca pelo Supabase recebida e ignorada: busca e Explorar só andam pela conexão direta ou pelo relay da VPS.");
            }

            return;
        }

        if (evento is "catalogo" or "catalogo_resposta")
        {
            if (Interlocked.Exchange(ref _catalogoPeloSupabaseAvisado, 1) == 0)
            {
                _registrar?.Invoke(
                    "Catálogo pelo Supabase recebido e ignorado: o catálogo só anda pela conexão direta ou pelo relay da VPS.");
            }

            return;
        }

        if (evento == "par")
        {
            RotearSignalingDoPar(interno);
        }
    }

    /// <summary>
    /// Responders of peer requests being served, keyed by request id with their creation time.
    /// ExecutarBuscaAsync removes an entry to answer it.
    /// </summary>
    private readonly ConcurrentDictionary<
        string,
        (Func<JsonNode, CancellationToken, Task> Responder, DateTimeOffset Criada)
    > _respostaPeloPar = new(StringComparer.Ordinal);

    /// <summary>
    /// Accepts a search that is addressed to this device and whose sealed author is the peer of the
    /// connection it came on. It stores the responder and queues the request under its requester.
    /// It returns false when there is no attendant, the request is not addressed here, or the
    /// author does not match.
    /// </summary>
    internal bool AtenderPeloPar(
        PedidoDeBusca pedido,
        string parDaConexao,
        Func<JsonNode, CancellationToken, Task> responder)
    {
        if (_atendente is null || _filaDeBuscas is null || !_atendente.EhParaMim(pedido))
        {
            return false;
        }

        string pesquisador = PesquisadorDe(pedido);

        // Strips the explore suffix before comparing, so "abc#explorar" is checked as "abc"
        // against the connection's peer.
        string autor = pesquisador.EndsWith(SufixoDaFilaDoExplorar, StringComparison.Ordinal)
            ? pesquisador[..^SufixoDaFilaDoExplorar.Length]
            : pesquisador;
        if (!string.Equals(IdDoFio.Canonico(autor), IdDoFio.Canonico(parDaConexao), StringComparison.Ordinal))
        {
            _registrar?.Invoke(
                "PEDIDO PELO PAR DESCARTADO — " + Curto(pedido.RequestId) + ": o envelope não é do aparelho da conexão");
            return false;
        }

        DateTimeOffset agora = DateTimeOffset.UtcNow;
        // Pruning happens only here, on each new request, using VidaDaRespostaPeloPar.
        foreach (var (id, (_, criada)) in _respostaPeloPar)
        {
            if (agora - criada > VidaDaRespostaPeloPar)
                _respostaPeloPar.TryRemove(id, out _);
        }

        // A repeated request id replaces the previous responder.
        _respostaPeloPar[pedido.RequestId] = (responder, agora);
        _registrar?.Invoke("PEDIDO RECEBIDO PELO PAR — " + pedido.RequestId);
        _filaDeBuscas.Enfileirar(pesquisador, pedido);

        return true;
    }

    internal const string SufixoDaFilaDoExplorar = "#explorar";

    /// <summary>
    /// Uses the sealed envelope's sender as the queue key, with the explore suffix for explore
    /// events, so a requester's searches and explores queue separately. An unreadable envelope gets
    /// a key of its own per request.
    /// </summary>
    private static string PesquisadorDe(PedidoDeBusca pedido)
    {
        if (!string.IsNullOrEmpty(pedido.Selado))
        {
            try
            {
                LorsaNex.E2EE.Envelope env =
                    Valvotra.Autorizacao.FioDoEnvelope.DoFio(pedido.Selado);
                if (!string.IsNullOrEmpty(env.From))
                {
                    return env.Evento == "explorar"
                        ? env.From + SufixoDaFilaDoExplorar
                        : env.From;
                }
            }
            catch (Exception)
            {
            }
        }

        return "pedido:" + pedido.RequestId;
    }

    internal Func<PedidoDeBusca, CancellationToken, RespostaDeBusca>? AtenderParaProva { get; set; }

    /// <summary>
    /// Clears both of the requester's queues, plain and explore.
    /// </summary>
    internal void EsquecerBuscasDe(string valvotraId, string motivo)
    {
        _filaDeBuscas?.Limpar(valvotraId, motivo);
        _filaDeBuscas?.Limpar(valvotraId + SufixoDaFilaDoExplorar, motivo);
    }

    internal void EsquecerTodasAsBuscas(string motivo)
    {
        _filaDeBuscas?.LimparTudo(motivo);
        _respostaPeloPar.Clear();
    }

    /// <summary>
    /// Runs the attendant on the thread pool, or the test hook when one is set. It then hands the
    /// serialised reply to the stored responder. When the responder is gone, the reply is logged
    /// and dropped.
    /// </summary>
    private async Task ExecutarBuscaAsync(PedidoDeBusca pedido, CancellationToken token)
    {
        Func<PedidoDeBusca, CancellationToken, RespostaDeBusca> atender = AtenderParaProva ?? _atendente!.AtenderComCancelamento;

        RespostaDeBusca resposta = await Task.Run(() => atender(pedido, token), token).ConfigureAwait(false);

        // A cancellation that arrived while the search ran stops here, before anything is sent.
        token.ThrowIfCancellationRequested();

        var respostaNode = JsonSerializer.SerializeToNode(resposta, BuscaRemotaJson.Default.RespostaDeBusca)!;

        if (!_respostaPeloPar.TryRemove(pedido.RequestId, out (
            Func<JsonNode, CancellationToken, Task> Responder,
            DateTimeOffset Criada
        ) entregue
        ))
        {
            _registrar?.Invoke(
                "busca " + Curto(pedido.RequestId)
                    + " — resposta descartada: a conexão direta do pedido não está mais aqui"
            );

            return;
        }

        await entregue.Responder(respostaNode, token).ConfigureAwait(false);

        _registrar?.Invoke(
            $"Busca remota atendida — RESPOSTA ENVIADA para {pedido.RequestId}: "
                + $"envelope de {resposta.Selado?.Length ?? 0} chars"
                + " (conteudo selado; os totais estao na linha 'RESPOSTA selada' do atendente)"
        );
    }

    /// <summary>
    /// The first 8 characters, or the whole id when it is shorter.
    /// </summary>
    private static string Curto(string id) => id.Length > 8 ? id[..8] : id;

    /// <summary>
    /// Each cycle waits until the silence watch's next deadline or an early wake, then records a
    /// pending probe. It throws when the channel is judged dead, sends a heartbeat within 15 s, and
    /// renews the token once expiry is within MargemDeRenovacao.
    /// </summary>
    private async Task Manter(ClientWebSocket socket, string topico, CredencialDeRelay credencial, CancellationToken token)
    {
        DateTimeOffset expiraEm = credencial.ExpiraEm;
        VigiaDeSilencio vigia = new(RelogioMs());
        _vigia = vigia;
        _sondarAgora = false;

        while (!token.IsCancellationRequested)
        {
            await _acordarManutencao.WaitAsync(vigia.AteOProximoPrazo(RelogioMs(), IntervaloDoBatimento), token);

            if (_sondarAgora)
            {
                _sondarAgora = false;
                vigia.Sondou(RelogioMs());
            }

            string? morta = vigia.Morta(RelogioMs());
            if (morta is not null)
            {
                throw new FalhaDoCanal.SilencioDoCanalException("Relay em silêncio: " + morta);
            }

            using (CancellationTokenSource prazo = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                prazo.CancelAfter(TimeSpan.FromSeconds(15));
                try
                {
                    await Enviar(socket, ProtocoloRelay.MontarBatimento(ProximaRef()), prazo.Token);
                }
                catch (OperationCanceledException) when (!token.IsCancellationRequested)
                {
                    throw new FalhaDoCanal.SilencioDoCanalException("Relay em silêncio: o batimento não saiu em 15 s");
                }
            }

            // With expiry at T, every cycle from T minus 5 min on asks for a credential until a
            // different token is obtained.
            if (DateTimeOffset.UtcNow >= expiraEm - MargemDeRenovacao)
            {
                CredencialDeRelay? nova = await _obterCredencial(token);
                if (nova is null)
                {
                    throw new CredencialIndisponivelException("A sessão deste computador deixou de valer.");
                }

                // A frame is sent only for a changed token. An identical token leaves expiraEm as
                // it was, so the next cycle asks again.
                if (!string.Equals(nova.AccessToken, _credencialEmUso?.AccessToken, StringComparison.Ordinal))
                {
                    await Enviar(socket, ProtocoloRelay.MontarRenovacao(topico, nova.AccessToken, ProximaRef()), token);
                    _credencialEmUso = nova;
                    expiraEm = nova.ExpiraEm;
                    _registrar?.Invoke("Token do Relay renovado.");
                }
            }
        }
    }

    /// <summary>
    /// Clips the deadline as Explorar does, labels the exchange as a visual or plain search, and
    /// delegates to PerguntarSeladoAsync.
    /// </summary>
    internal async Task<RespostaDeBusca> Perguntar(
        string alvo,
        string consulta,
        int limite,
        CancellationToken token,
        bool visual = false,
        string? filtro = null,
        string? visualApos = null,
        long? consultaEm = null,
        TimeSpan? prazo = null,
        Func<bool>? vigente = null)
    {
        TimeSpan espera = prazo is TimeSpan pedido_prazo && pedido_prazo < PrazoDaPergunta
            ? pedido_prazo
            : PrazoDaPergunta;
        return await PerguntarSeladoAsync(
            alvo, consulta, limite, token, visual, filtro, visualApos, consultaEm, espera,
            TrocaPara(alvo, visual ? "busca visual" : "busca"), vigente).ConfigureAwait(false);
    }

    /// <summary>
    /// Captures the callback when called, so a later change does not affect an exchange already
    /// built. A missing callback fails before any sealing.
    /// </summary>
    private TrocaDoPedido TrocaPara(string alvo, string oQue)
    {
        Func<string, string, TimeSpan, CancellationToken, Task<AgentBuscaPeloParPayload>>? peloPar = PerguntarPeloPar;
        if (peloPar is null)
        {
            _registrar?.Invoke($"BUSCA × alvo={Curto(alvo)} {oQue} via=par sem conexão (não ligada nesta janela)");
            throw new ErroDeBuscaRemota(
                "Não foi possível conectar ao aparelho: nem a conexão direta nem o servidor de retransmissão ficaram disponíveis. Tente novamente.");
        }

        return (pedido, espera, ct) => TrocarPeloParAsync(peloPar, alvo, oQue, pedido, espera, ct);
    }

    /// <summary>
    /// Sends the serialised request through the peer callback and maps its state. "ok" with a body
    /// returns the reply, "sem-resposta" means no answer, and "sem-conexao" is checked for the
    /// update and plan reasons. Every other outcome, including "ok" without a body, ends in the
    /// generic no-connection error.
    /// </summary>
    private async Task<RespostaDeBusca> TrocarPeloParAsync(
        Func<string, string, TimeSpan, CancellationToken, Task<AgentBuscaPeloParPayload>> peloPar,
        string alvo,
        string oQue,
        PedidoDeBusca pedido,
        TimeSpan espera,
        CancellationToken token)
    {
        string pedidoNoFio = JsonSerializer.Serialize(pedido, BuscaRemotaJson.Default.PedidoDeBusca);
        Stopwatch cronometro = Stopwatch.StartNew();
        _registrar?.Invoke($"BUSCA → req={Curto(pedido.RequestId)} alvo={Curto(alvo)} {oQue} via=par");

        AgentBuscaPeloParPayload recebido = await peloPar(alvo, pedidoNoFio, espera, token).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();

        switch (recebido.Estado)
        {
            case "ok" when recebido.Resposta is not null:
                RespostaDeBusca? resposta;
                try
                {
                    resposta = JsonSerializer.Deserialize(recebido.Resposta, BuscaRemotaJson.Default.RespostaDeBusca);
                }
                catch (JsonException)
                {
                    resposta = null;
                }

                if (resposta is null)
                {
                    throw new ErroDeBuscaRemota("Resposta ilegível pela conexão direta.");
                }

                _registrar?.Invoke(
                    $"BUSCA ← req={Curto(pedido.RequestId)} via=par caminho={recebido.Caminho ?? "?"} em {cronometro.ElapsedMilliseconds} ms");
                return resposta;

            case "sem-resposta":
                _registrar?.Invoke(
                    $"BUSCA × req={Curto(pedido.RequestId)} via=par caminho={recebido.Caminho ?? "?"} sem resposta em {cronometro.ElapsedMilliseconds} ms");
                throw new ErroDeBuscaRemota("O aparelho não respondeu. Verifique se está ligado e conectado.");

            case "sem-conexao":
                if (recebido.Motivo == "atualizacao-obrigatoria")
                {
                    _registrar?.Invoke(
                        "BUSCA × req=" + Curto(pedido.RequestId) + " via=par não enviada: atualização obrigatória pendente");
                    throw new ErroDeBuscaRemota("Atualização obrigatória pendente — uso entre aparelhos desligado");
                }

                string? motivoDoPlano = AgentBuscaPeloParPayload.MotivoDoPlano(recebido.Motivo);
                if (motivoDoPlano is not null)
                {
                    _registrar?.Invoke(
                        $"BUSCA × req={Curto(pedido.RequestId)} via=par não enviada: uso remoto negado pelo plano ({motivoDoPlano})");
                    throw new ErroDeBuscaRemota(PermissaoDoUsoRemoto.Frase(motivoDoPlano, false).Item1);
                }

                // A no-connection state without a known reason falls through to the generic error
                // below.
                break;
        }

        _registrar?.Invoke(
            $"BUSCA × req={Curto(pedido.RequestId)} via=par sem conexão ({recebido.Motivo ?? "?"}) em {cronometro.ElapsedMilliseconds} ms");
        throw new ErroDeBuscaRemota(
            "Não foi possível conectar ao aparelho: nem a conexão direta nem o servidor de retransmissão ficaram disponíveis. Tente novamente.");
    }

    /// <summary>
    /// A refused reused session is recognised by a reply that has neither a sealed body nor a
    /// status, to an envelope sent in the "sessao" phase.
    /// </summary>
    internal static bool RecusaDeSessaoReaproveitada(RespostaDeBusca bruta, LorsaNex.E2EE.Envelope enviado)
    {
        return string.IsNullOrEmpty(bruta.Selado)
            && string.IsNullOrEmpty(bruta.Status)
            && string.Equals(enviado.Fase, "sessao", StringComparison.Ordinal);
    }

    /// <summary>
    /// Destroys the session only if it exists and belongs to the target; false means it was already
    /// gone or replaced.
    /// </summary>
    internal static bool EsquecerSessaoRecusada(Correio correio, string alvo, string sid)
    {
        var sessao = correio.Sessoes.PorSid(sid);
        if (sessao is null || !string.Equals(sessao.Par, alvo, StringComparison.Ordinal))
        {
            return false;
        }

        correio.Sessoes.Destruir(sid);
        return true;
    }

    /// <summary>
    /// Allows at most one session recovery per target and consultaEm value. For target A, 42 is
    /// allowed once, a second 42 is refused, and 43 is allowed. A request without consultaEm is
    /// always allowed.
    /// </summary>
    private bool ReservarRecuperacao(string alvo, long? consultaEm)
    {
        if (consultaEm is not long consulta)
        {
            return true;
        }

        lock (_travaDaRecuperacao)
        {
            if (_recuperacaoPorDestino.TryGetValue(alvo, out long anterior) && anterior == consulta)
            {
                return false;
            }

            _recuperacaoPorDestino[alvo] = consulta;
            return true;
        }
    }

    /// <summary>
    /// Same retry shape as ExplorarSeladoAsync, with two more conditions: the caller's vigente
    /// check must still hold, and ReservarRecuperacao must allow the recovery. cronometro times
    /// only the last exchange, so "aberta em" in the log is the time spent opening the reply.
    /// </summary>
    internal async Task<RespostaDeBusca> PerguntarSeladoAsync(
        string alvo,
        string consulta,
        int limite,
        CancellationToken token,
        bool visual,
        string? filtro,
        string? visualApos,
        long? consultaEm,
        TimeSpan prazoDestaPergunta,
        TrocaDoPedido trocar,
        Func<bool>? vigente = null)
    {
        Stopwatch total = Stopwatch.StartNew();
        bool novaSessao = false;
        string requestId;
        Correio correioDaVez;
        Stopwatch cronometro;
        RespostaDeBusca bruta;
        long ms;

        while (true)
        {
            requestId = Guid.NewGuid().ToString();
            (correioDaVez, PedidoDeBusca selado) = await MontarPedidoSelado(
                alvo, consulta, limite, requestId, token, visual, filtro, visualApos, consultaEm, novaSessao).ConfigureAwait(false);
            LorsaNex.E2EE.Envelope enviado = FioDoEnvelope.DoFio(selado.Selado);
            TimeSpan resta = prazoDestaPergunta - total.Elapsed;
            cronometro = Stopwatch.StartNew();
            bruta = await trocar(selado, resta < TimeSpan.Zero ? TimeSpan.Zero : resta, token).ConfigureAwait(false);
            ms = cronometro.ElapsedMilliseconds;

            if (novaSessao
                || !RecusaDeSessaoReaproveitada(bruta, enviado)
                || prazoDestaPergunta - total.Elapsed <= TimeSpan.Zero)
            {
                break;
            }

            // A query no longer current, or a recovery already spent for this consultaEm, keeps
            // the refusal, which then surfaces as an error from AbrirResposta.
            if (!(vigente?.Invoke() ?? true) || !ReservarRecuperacao(alvo, consultaEm))
            {
                break;
            }

            bool esquecida = EsquecerSessaoRecusada(correioDaVez, alvo, enviado.Sid);
            _registrar?.Invoke(
                "BUSCA " + IdCurto.De(alvo) + " sessão reaproveitada recusada · "
                    + (esquecida ? "sessão esquecida" : "sessão já substituída") + " · nova tentativa");
            novaSessao = true;
        }

        RespostaDeBusca resposta;
        try
        {
            resposta = AbrirResposta(alvo, bruta, correioDaVez, visual);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _registrar?.Invoke($"BUSCA × req={Curto(requestId)} resposta chegou em {ms} ms e NÃO abriu: {ex.GetType().Name}");
            throw;
        }

        // Counts the results found by image, for the log only.
        int porImagem = resposta.Resultados.Count(r => r.AchadoEm == "visual");
        _registrar?.Invoke(
            $"BUSCA ← req={Curto(requestId)} de={Curto(alvo)} em {ms} ms (aberta em {cronometro.ElapsedMilliseconds - ms} ms) "
                + $"· status={resposta.Status} · resultados={resposta.Resultados.Count} (por imagem {porImagem}) · truncado={resposta.Truncado}");
        return resposta;
    }

    /// <summary>
    /// Registers the waiter before sending so that a fast reply finds it. It then waits until the
    /// reply completes or the per-request clock fires, with a reason for shutdown, the hard ceiling
    /// or fragment silence. The finally block removes the request from all three maps, whichever
    /// way it ended.
    /// </summary>
    internal async Task<RespostaDeCatalogo> PerguntarCatalogo(string alvo, long desde, CancellationToken token)
    {
        if (_socketVivo is not { } socket || _topicoVivo is not { } topico)
        {
            throw new ErroDeBuscaRemota("Este computador não está conectado ao Relay.");
        }

        string requestId = Guid.NewGuid().ToString();
        TaskCompletionSource<RespostaDeCatalogo> espera = new(TaskCreationOptions.RunContinuationsAsynchronously);
        _esperandoCatalogo[requestId] = espera;
        try
        {
            JsonNode? pedido = JsonSerializer.SerializeToNode(
                new PedidoDeCatalogo(requestId, alvo, desde, MinhaIdentidade?.Invoke() ?? ""),
                CatalogoNoFioJson.Default.PedidoDeCatalogo);
            await Enviar(socket, ProtocoloRelay.MontarBroadcast(topico, "catalogo", pedido, ProximaRef()), token);

            using RelogioDoPedido relogio = new(token, PrazoDoCatalogo, TetoDoCatalogo);
            _silencioDoCatalogo[requestId] = relogio;
            using CancellationTokenRegistration registro = relogio.Token.Register(() =>
            {
                // If the reply already removed the waiter, the timer has nothing to fail.
                if (!_esperandoCatalogo.TryRemove(requestId, out TaskCompletionSource<RespostaDeCatalogo>? pendente))
                {
                    return;
                }

                string motivo = token.IsCancellationRequested
                    ? "o computador está encerrando."
                    : relogio.EstourouOTeto
                        ? $"passou do teto de {TetoDoCatalogo.TotalMinutes:0} min para uma resposta só, mesmo recebendo fragmentos."
                        : $"ficou {PrazoDoCatalogo.TotalSeconds:0} s SEM ENVIAR FRAGMENTO.";
                pendente.TrySetException(new ErroDeBuscaRemota("O pedido de catálogo não se completou: " + motivo));
            });

            return await espera.Task;
        }
        finally
        {
            _esperandoCatalogo.TryRemove(requestId, out _);
            _remontando.TryRemove(requestId, out _);
            _silencioDoCatalogo.TryRemove(requestId, out _);
        }
    }

    /// <summary>
    /// Ignores fragments that cannot be parsed or that belong to no waiting request. Each accepted
    /// fragment restarts the silence window and is added to its reassembly under a lock on that
    /// object. When the set is complete, the waiter gets either the assembled reply or an empty one
    /// with the error status.
    /// </summary>
    private void ReceberRespostaDeCatalogo(JsonNode? interno)
    {
        FragmentoDoCatalogo? fragmento;
        try
        {
            JsonNode? corpo = interno?["payload"];
            fragmento = corpo is null
                ? null
                : JsonSerializer.Deserialize(corpo, FragmentoJson.Default.FragmentoDoCatalogo);
        }
        catch (JsonException)
        {
            return;
        }

        if (fragmento is null || !_esperandoCatalogo.ContainsKey(fragmento.RequestId))
        {
            return;
        }

        if (_silencioDoCatalogo.TryGetValue(fragmento.RequestId, out RelogioDoPedido? relogio))
        {
            relogio.Progrediu();
        }

        RemontagemDoCatalogo remontagem = _remontando.GetOrAdd(fragmento.RequestId, _ => new RemontagemDoCatalogo());
        bool completa;
        lock (remontagem)
        {
            completa = remontagem.Receber(fragmento);
        }

        if (!completa)
        {
            return;
        }

        RespostaDeCatalogo resposta = fragmento.Status == "ok"
            ? Montar(remontagem)
            : new RespostaDeCatalogo(
                fragmento.RequestId, fragmento.From, fragmento.Status, Array.Empty<LoteNoFio>(), fragmento.VersaoFinal, "");

        // TryRemove makes this race safely with the timeout callback; only the one that removes
        // the entry completes it.
        if (_esperandoCatalogo.TryRemove(fragmento.RequestId, out TaskCompletionSource<RespostaDeCatalogo>? pendente))
        {
            pendente.TrySetResult(resposta);
        }

        _remontando.TryRemove(fragmento.RequestId, out _);
    }

    private RespostaDeCatalogo Montar(RemontagemDoCatalogo remontagem)
    {
        return AberturaDaResposta.Montar(remontagem, Selo, MinhaIdentidade?.Invoke() ?? "", _registrar);
    }

    /// <summary>
    /// Answers a catalog request addressed to this device. It fragments the reply on the thread
    /// pool and sends each fragment as a broadcast. Failures are only logged, and nothing is sent
    /// if the connection dropped while fragmenting.
    /// </summary>
    private void AtenderCatalogo(JsonNode? interno)
    {
        AtendenteDeCatalogo? atendente = _atendenteDeCatalogo;
        if (interno is null || atendente is null)
        {
            _registrar?.Invoke(
                $"CATÁLOGO RX — handler presente: {(atendente is null ? "NÃO" : "sim")}; "
                    + $"payload presente: {(interno is null ? "NÃO" : "sim")}. Descartado.");
            return;
        }

        PedidoDeCatalogo? pedido;
        try
        {
            JsonNode? corpo = interno["payload"];
            pedido = corpo is null
                ? null
                : JsonSerializer.Deserialize(corpo, CatalogoNoFioJson.Default.PedidoDeCatalogo);
        }
        catch (JsonException ex)
        {
            _registrar?.Invoke("CATÁLOGO RX — desserialização FALHOU (" + ex.GetType().Name + ").");
            return;
        }

        if (pedido is null)
        {
            _registrar?.Invoke("CATÁLOGO RX — desserialização devolveu nulo. Descartado.");
            return;
        }

        if (!atendente.EhParaMim(pedido))
        {
            _registrar?.Invoke("CATÁLOGO RX — target NÃO é este computador; " + pedido.RequestId + " descartado.");
            return;
        }

        _registrar?.Invoke("CATÁLOGO RX — encaminhando ao handler (" + pedido.RequestId + ").");
        _registrar?.Invoke($"PEDIDO DE CATÁLOGO RECEBIDO — {pedido.RequestId} (desde {pedido.Desde}).");

        _ = Task.Run(async () =>
        {
            try
            {
                List<FragmentoDoCatalogo> fragmentos = atendente.Fragmentar(pedido);
                if (_socketVivo is not { } socket || _topicoVivo is not { } topico)
                {
                    return;
                }

                foreach (FragmentoDoCatalogo fragmento in fragmentos)
                {
                    JsonNode? corpo = JsonSerializer.SerializeToNode(fragmento, FragmentoJson.Default.FragmentoDoCatalogo);
                    // Sent without cancellation, so a reply in progress is not cut by a caller's
                    // token; a closed socket still makes the send fail.
                    await Enviar(socket, ProtocoloRelay.MontarBroadcast(topico, "catalogo_resposta", corpo, ProximaRef()), CancellationToken.None);
                }
            }
            catch (Exception ex)
            {
                _registrar?.Invoke("Catálogo — falha ao responder (" + ex.GetType().Name + ").");
            }
        });
    }

    /// <summary>
    /// Fails every pending catalog wait with the given reason. TryRemove keeps this from clashing
    /// with a reply or timeout completing at the same moment.
    /// </summary>
    private void DerrubarEsperas(string motivo)
    {
        foreach (string requestId in _esperandoCatalogo.Keys)
        {
            if (_esperandoCatalogo.TryRemove(requestId, out TaskCompletionSource<RespostaDeCatalogo>? pendente))
            {
                pendente.TrySetException(new ErroDeBuscaRemota(motivo));
            }
        }
    }

    /// <summary>
    /// Serialises the frame before taking the send lock, which keeps the locked section short, and
    /// releases the lock even when the send fails. Cancellation passes through without being
    /// logged.
    /// </summary>
    private async Task Enviar(ClientWebSocket socket, JsonObject quadro, CancellationToken token)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(quadro.ToJsonString());
        await _envio.WaitAsync(token);
        try
        {
            await socket.SendAsync(bytes, WebSocketMessageType.Text, true, token);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Narrativa("ERRO DE ENVIO (" + ex.GetType().Name + "): " + FalhaDoCanal.Sanitizar(ex.Message));
            throw;
        }
        finally
        {
            _envio.Release();
        }
    }

    /// <summary>
    /// Thread-safe, increasing frame refs starting at "1", shared by all frames on all connections
    /// of this instance.
    /// </summary>
    private string ProximaRef()
    {
        return Interlocked.Increment(ref _referencia).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Fails pending catalog waits, disposes the search queue, unsubscribes from network events and
    /// releases the semaphores.
    /// </summary>
    public void Dispose()
    {
        DerrubarEsperas("A busca foi encerrada.");
        _filaDeBuscas?.Dispose();
        DesligarVigiaDeRede();
        _envio.Dispose();
        _redeMudou.Dispose();
        _acordarManutencao.Dispose();
    }

    /// <summary>
    /// How long before token expiry Manter starts renewing.
    /// </summary>
    private static readonly TimeSpan MargemDeRenovacao = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Wait between checks while blocked by version or without a session, cut short by a network
    /// change.
    /// </summary>
    private static readonly TimeSpan EsperaSemSessao = TimeSpan.FromMinutes(1);

    /// <summary>
    /// One request-reply exchange with a deadline. TrocaPara builds one over the peer path, and the
    /// retry loops call it once per attempt.
    /// </summary>
    internal delegate Task<RespostaDeBusca> TrocaDoPedido(PedidoDeBusca pedido, TimeSpan espera, CancellationToken token);
}
