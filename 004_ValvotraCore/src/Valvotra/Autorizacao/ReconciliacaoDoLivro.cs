namespace Valvotra.Autorizacao;

using System.Linq;
using System.Net.Http;

/// <summary>
/// A reconciliação do Livro: a passada que sincroniza o Livro na nuvem de uma conta com o armazém local.
/// </summary>
public static class ReconciliacaoDoLivro
{
    /// <summary>
    /// O resultado de uma passada do Livro para uma conta, no texto que vai para o diário.
    /// </summary>
    public readonly record struct Resultado(string Texto)
    {
        /// <summary>A passada que deu o texto.</summary>
        public ResultadoDaPassada Passada { get; init; }
    }

    /// <summary>Abre o armazém do Livro da conta e roda a passada; sem armazém, devolve `sem-livro`.</summary>
    public static Task<Resultado> RecolherEIngerirAsync(string contaId, string accessToken,
                                                        CancellationToken token = default,
                                                        string? meuId = null,
                                                        string papel = "janela")
    {
        // A null store means this account has no Livro here, so the pass is skipped and no request
        // is made.
        ArmazemComWAL<EstadoDoLivro>? janela = CasaDoLivro.AbrirDaContaOuNulo(contaId, null);
        if (janela == null)
            return Task.FromResult(new Resultado("sem-livro"));
        // Only the "janela" role gets a presentation file, so only that role stores and reads
        // request dismissals. Any other role passes null and ignores them.
        return RecolherEIngerirNoAsync(janela, contaId, accessToken, token, meuId, papel, null, null, null, null,
            papel == "janela"
                ? new ArquivoDaApresentacao(CasaDoLivro.PastaPadrao(), contaId)
                : null);
    }

    /// <summary>
    /// Roda uma passada do Livro sobre o armazém dado, pela agenda do Livro.
    /// </summary>
    public static async Task<Resultado> RecolherEIngerirNoAsync(ArmazemComWAL<EstadoDoLivro> armazem,
                                                          string contaId, string accessToken,
                                                          CancellationToken token = default,
                                                          string? meuId = null,
                                                          string papel = "agent",
                                                          HttpClient? http = null,
                                                          Func<long>? relogio = null,
                                                          string? urlDoProjeto = null,
                                                          IReadOnlyList<string>? gatilhos = null,
                                                          ArquivoDaApresentacao? apresentacao = null)
    {
        // The server URL comes from the argument first, then the VALVOTRA_SERVIDOR variable, then
        // the fixed default.
        var correio = new CorreioDeEventos(urlDoProjeto ?? Environment.GetEnvironmentVariable("VALVOTRA_SERVIDOR") ?? "https://projeto.example", "SUPABASE_PUBLISHABLE_KEY", http);
        // The token is handed over as a lambda, so the transport reads it whenever it needs it.
        // The default clock counts Unix seconds, not microseconds.
        var passada = Passada(armazem, contaId, meuId, papel,
            correio.Transporte(contaId, contaId, () => accessToken),
            relogio ?? (() => DateTimeOffset.UtcNow.ToUnixTimeSeconds()),
            apresentacao);
        try
        {
            // The scheduler is looked up by the pass's sync file. With no triggers given, it gets
            // an empty list.
            var resultadoDaPassadaBruto = await AgendadorDoLivro.Do(passada.Arquivo).PedirAsync(
                gatilhos ?? Array.Empty<string>(), new AgendadorDoLivro.Passada(passada.RodarAsync), token)
                .ConfigureAwait(false);
            return new Resultado(Texto(resultadoDaPassadaBruto)) { Passada = resultadoDaPassadaBruto };
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // This only runs when the caller's own token was cancelled. Any other cancellation
            // propagates to the caller.
            return new Resultado("indisponivel:" + nameof(OperationCanceledException));
        }
    }

    /// <summary>O texto da passada: `ignorada`, `indisponivel:<causa>` ou
    /// `ok|falhou:<causa> camadas=<camadas>` com `entregues-<n>` quando o céu mandou linhas.</summary>
    public static string Texto(ResultadoDaPassada r)
    {
        // The order of these checks matters: a skipped pass is never reported as unavailable. Both
        // unavailable cases give the same text. For example, Ok with layers [a, b] and 3 delivered
        // gives "ok camadas=a+b entregues-3".
        if (r.Ignorada)
            return "ignorada";
        if (!r.Rodou)
            return "indisponivel:" + r.Falha;
        if (r.ErroDeRede)
            return "indisponivel:" + r.Falha;
        var camadas = string.Join("+", r.Camadas);
        return (r.Ok ? "ok" : "falhou:" + r.Falha)
            + " camadas=" + camadas
            + (r.Entregues > 0 ? " entregues-" + r.Entregues : "");
    }

    /// <summary>A composição da passada: o arquivo da sincronização ao lado do armazém, a ingestão, as
    /// linhas deste aparelho e o tamanho do armazém.</summary>
    internal static PassadaDoLivro Passada(ArmazemComWAL<EstadoDoLivro> armazem, string contaId,
                                           string? meuId, string papel, ITransporteDoLivro transporte,
                                           Func<long> relogio, ArquivoDaApresentacao? apresentacao) =>
        new(ArquivoDaSincronizacao.AoLadoDo(armazem, papel),
            transporte,
            linhas => PortaDeIngestaoDoLivro.Ingerir(armazem, contaId, linhas,
                apresentacao == null ? null : ds =>
                    GuardarDispensasConferidas(apresentacao, ds)),
            meuId == null
                ? () => Array.Empty<LinhaDoLivro>()
                : () =>
                {
                    try
                    {
                        // If reading the dismissals or the store fails, this device offers no
                        // lines of its own, and the pass does not fail.
                        var dispensas = apresentacao?.LerDispensas().Select(x => x.Item1)
                                        ?? Array.Empty<DispensaDePedido>();
                        return PortaDeIngestaoDoLivro.Meus(armazem.Ler().Eventos.Values, contaId,
                            meuId, dispensas);
                    }
                    catch (Exception) { return Array.Empty<LinhaDoLivro>(); }
                },
            PassadaDoLivro.TamanhoDo(armazem,
                apresentacao == null ? null : () => apresentacao.LerDispensas().Count),
            relogio)
        {
            Diario = CasaDoLivro.Diario,
            LivroSemRaiz = PassadaDoLivro.SemRaizNo(armazem),
        };

    /// <summary>
    /// Guarda as dispensas de pedido conferidas pela sincronização e confere que as da conta ficaram guardadas.
    /// </summary>
    internal static void GuardarDispensasConferidas(ArquivoDaApresentacao apresentacao,
                                                    IReadOnlyList<DispensaDePedido> ds)
    {
        // Dismissals are saved as deposited and then read back. Only dismissals for this file's
        // account must be present. The IOException makes the ingestion callback fail.
        apresentacao.GuardarDispensas(ds, depositadas: true);

        var guardadas = apresentacao.LerDispensas().Select(x => x.Item1.Id).ToHashSet(StringComparer.Ordinal);
        if (ds.Any(d => d.ContaId == apresentacao.ContaId && !guardadas.Contains(d.Id)))
            throw new IOException("dispensa nao ficou guardada");
    }
}
