/*
 * Runs one ledger synchronization pass while holding the sync file's lock, and reports the outcome
 * as a ResultadoDaPassada. RodarAsync takes the lock and builds a fresh
 * MotorDaSincronizacaoDoLivro over the locked state. It runs that engine's pass and turns any
 * failure or cancellation into result fields. A process-wide set of file paths makes the first
 * locked pass for each path carry an extra startup trigger. The rest of the code moves
 * authorization events through a mailbox, converts decisions to and from text, and declares the
 * data types they use.
 */
using System.Collections.Concurrent;

namespace Valvotra.Autorizacao;

/// <summary>Uma passada de sincronizacao do livro, sob a trava do arquivo de sincronizacao.</summary>
public sealed class PassadaDoLivro
{
    private ArquivoDaSincronizacao arquivo;
    private ITransporteDoLivro transporte;
    private Action<IReadOnlyList<LinhaDoLivro>> ingerir;
    private Func<IReadOnlyList<LinhaDoLivro>> meus;
    private Func<long?> tamanhoLocal;
    private Func<long> agoraS;

    /// <summary>
    /// Holds paths of sync files that have already had a locked pass in this process. Only key
    /// presence matters; the byte value is unused. Ordinal comparison means paths that differ only
    /// by case are counted separately.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> Partiram = new(StringComparer.Ordinal);

    public PassadaDoLivro(ArquivoDaSincronizacao arquivo, ITransporteDoLivro transporte, Action<IReadOnlyList<LinhaDoLivro>> ingerir, Func<IReadOnlyList<LinhaDoLivro>> meus, Func<long?> tamanhoLocal, Func<long> agoraS)
    {
        this.arquivo = arquivo;
        this.transporte = transporte;
        this.ingerir = ingerir;
        this.meus = meus;
        this.tamanhoLocal = tamanhoLocal;
        this.agoraS = agoraS;
        // By default the pass waits up to 15 seconds for the lock and uses a page size of 500.
        // EsperaDaTrava can be overridden through init, and Pagina is copied into each engine.
        EsperaDaTrava = TimeSpan.FromSeconds(15);
        Pagina = 500;
    }

    public Action<string>? Diario { get; init; }

    public TimeSpan EsperaDaTrava { get; init; }

    public ArquivoDaSincronizacao Arquivo => arquivo;

    internal int Pagina { get; set; }

    public Func<bool>? LivroSemRaiz { get; init; }

    public static Func<bool> SemRaizNo(ArmazemComWAL<EstadoDoLivro> armazem) => () =>
    {
        // Returns true only when the stored state reads and its root is empty. A read failure
        // yields false, so an unreadable store is never treated as rootless.
        try { return armazem.Ler().Raiz.Length == 0; }
        catch (Exception) { return false; }
    };

    /// <summary>
    /// Removing the path lets the next locked pass on it carry the startup trigger again.
    /// </summary>
    internal static void EsquecerPartida(string caminho) => Partiram.TryRemove(caminho, out _);

    /// <param name="gatilhos">O porque da passada; a primeira passada deste arquivo acrescenta "partida".</param>
    public async Task<ResultadoDaPassada> RodarAsync(IReadOnlyList<string> gatilhos, CancellationToken t)
    {
        // The triggers are copied so that adding the startup trigger never changes the caller's
        // list, and so that every result can report the final trigger list.
        List<string> g = gatilhos.ToList();
        try
        {
            (bool rodou, ResultadoDaPassada resultado) = await arquivo.SobTravaAsync<ResultadoDaPassada>(async (EstadoDaSincronizacao estado) =>
            {
                // The path is marked inside the lock, so a pass that finds the lock busy does not
                // use up the startup trigger. The Contains check keeps the trigger from appearing
                // twice.
                if (Partiram.TryAdd(arquivo.Caminho, 0) && !g.Contains(ConstantesDaSincronizacao.GatilhoPartida))
                    g.Add(ConstantesDaSincronizacao.GatilhoPartida);

                MotorDaSincronizacaoDoLivro m = new(transporte, ingerir, meus, arquivo.GravadorDoQueMudou(estado), estado)
                {
                    TamanhoLocal = tamanhoLocal,
                    Alerta = Diario,
                    Pagina = Pagina,
                    LivroSemRaiz = LivroSemRaiz,
                };
                IReadOnlyList<string> camadas = Array.Empty<string>();
                long livroAntes = estado.LivroN;
                try
                {
                    (camadas, bool convergiu) = await m.PassadaAsync(agoraS(), g, t).ConfigureAwait(false);
                    Exception? falha = m.FalhaDaPassada;
                    // A network error reports its own cause name, any other failure reports its
                    // type name, and no failure gives null.
                    string? causa = falha switch
                    {
                        null => null,
                        ErroDeRedeDoLivro rede => rede.NomeDaCausa,
                        _ => falha.GetType().Name,
                    };
                    if (falha is not null && falha is not ErroDeRedeDoLivro)
                        Diario?.Invoke("livro: passada parou sem erro de rede (" + falha.GetType().Name + "); a pagina volta na proxima.");
                    // A network failure is flagged separately from convergence. IngeriuEvento is
                    // true when the ledger counter grew during the pass, e.g. LivroN 12 before and
                    // 14 after.
                    return new ResultadoDaPassada(true, convergiu, falha is ErroDeRedeDoLivro, camadas, [.. g], causa, m.Entregues)
                    {
                        IngeriuEvento = m.Estado.LivroN > livroAntes,
                    };
                }
                catch (OperationCanceledException)
                {
                    // Cancellation after the lock was taken still counts as a pass that ran.
                    // camadas is still empty here because the deconstruction never completed, but
                    // the deliveries the engine counted are kept.
                    return new ResultadoDaPassada(true, false, true, camadas, [.. g], "PrazoDaPassada", m.Entregues)
                    {
                        IngeriuEvento = m.Estado.LivroN > livroAntes,
                    };
                }
            }, EsperaDaTrava, t).ConfigureAwait(false);
            // rodou is false when the lock was not obtained within EsperaDaTrava, which is
            // reported as a busy pass with the gathered triggers.
            return rodou ? resultado : ResultadoDaPassada.Ocupada(g);
        }
        catch (OperationCanceledException)
        {
            // Cancellation outside the locked body is reported as a pass that did not run, with
            // zero deliveries.
            return new ResultadoDaPassada(false, false, true, Array.Empty<string>(), [.. g], "PrazoDaPassada", 0);
        }
    }

    public static Func<long?> TamanhoDo(ArmazemComWAL<EstadoDoLivro> armazem, Func<int>? dispensas = null) => () =>
    {
        // The size is the stored event count plus the optional extra count, e.g. 40 events and 3
        // from dispensas give 43. A read failure gives null rather than a partial number.
        try { return (long)armazem.Ler().Eventos.Count + (dispensas?.Invoke() ?? 0); }
        catch (Exception) { return null; }
    };
}

/// <summary>Recolhe os eventos de autorizacao da conta e os ingere, ou deposita eventos no correio.</summary>
public sealed class SincronizadorDoLivro
{
    private CorreioDeEventos correio;
    private string contaId;

    public SincronizadorDoLivro(CorreioDeEventos correio, string contaId)
    {
        this.correio = correio;
        this.contaId = contaId;
    }

    public async Task<string> RecolherEIngerirAsync(AutoridadeDaConta autoridade, string accessToken, CancellationToken token = default)
    {
        // The returned string is whatever the authority's ingestion returns for the collected
        // events.
        List<EventoP3> eventos = await correio.RecolherAsync(contaId, accessToken, token);
        return autoridade.Ingerir(eventos);
    }

    public async Task DepositarAsync(IEnumerable<EventoP3> eventos, string userId, string accessToken, CancellationToken token = default)
    {
        // Events are deposited one at a time, in order. An exception stops the loop, so earlier
        // events stay deposited and later ones are not sent.
        foreach (EventoP3 evento in eventos)
            await correio.DepositarAsync(evento, contaId, userId, accessToken, token);
    }
}

public static class DecisaoP3Texto
{
    /// <summary>
    /// Any value other than Autorizar or Negar, including an undefined one, maps to "remover".
    /// </summary>
    public static string Texto(this DecisaoP3 d) => d switch
    {
        DecisaoP3.Autorizar => "autorizar",
        DecisaoP3.Negar => "negar",
        _ => "remover",
    };
    /// <summary>
    /// True for Negar and Remover, and false for Autorizar and any other value.
    /// </summary>
    public static bool EhLapide(this DecisaoP3 d) => d is DecisaoP3.Negar or DecisaoP3.Remover;
    /// <summary>
    /// Works as the inverse of Texto, using exact, case-sensitive matching. Unknown text gives null
    /// instead of throwing.
    /// </summary>
    public static DecisaoP3? De(string s) => s switch
    {
        "autorizar" => DecisaoP3.Autorizar,
        "negar" => DecisaoP3.Negar,
        "remover" => DecisaoP3.Remover,
        _ => null,
    };
}

public sealed record EventoP3(
    string ContaId,
    string RequestId,
    string AutorizadorId,
    uint AutorizadorEpoca,
    string AutorizadorPkAssinatura,
    string SolicitadoId,
    uint SolicitadoEpoca,
    string SolicitadoPkAcordo,
    string SolicitadoPkAssinatura,
    DecisaoP3 Decisao,
    long EmitidoEm,
    IReadOnlyList<string> EventosVistos,
    string Assinatura)
{
    public const string Versao = "v3";
}

public sealed record FixacaoDaConta(
    string ValvotraId,
    uint Epoca,
    string ChaveDeAcordo,
    string ChaveDeAssinatura,
    string Fingerprint,
    string PorEvento,
    long AutorizadoEm);

/// <summary>
/// Each instance names a table and its key column. The Publica flag separates the public events
/// table from the non-public requests table.
/// </summary>
public sealed record TabelaDoLivro(string Nome, string ColunaId, bool Publica)
{
    public static readonly TabelaDoLivro Eventos = new("eventos_de_autorizacao", "id", Publica: true);

    public static readonly TabelaDoLivro Solicitacoes = new("solicitacoes_de_autorizacao", "request_id", Publica: false);
}
