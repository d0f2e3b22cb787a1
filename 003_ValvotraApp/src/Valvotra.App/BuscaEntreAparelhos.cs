/*
 * Sends searches to another device through a relay client and turns each reply into a state record
 * for the UI. The constructor builds the client and links protected search to the account, and
 * LigarConexaoDireta can later add a direct path to the peer. Perguntar runs the first search, and
 * PerguntarMais fetches further visual batches from a cursor. ContinuacaoDasFotos picks the footer
 * text and action for the photo list. A single cancellation source is shared by every call and is
 * cancelled on Dispose.
 */
using LorsaNex.Catalogo;
using LorsaNex.E2EE;
using LorsaNex.Explorar;
using LorsaNex.Relay;
using Valvotra.App.Visual;
using Valvotra.Autorizacao;

namespace Valvotra.App;

internal sealed record ContinuacaoDasFotos(string Chave, string Texto, string? Acao)
{
    /// <summary>
    /// The flags are checked in priority order: loading, then failure, then more available. "No
    /// more results" appears only after an extra batch has been loaded. For example, haMais=false
    /// with jaCarregouMais=false returns null, so no footer is shown.
    /// </summary>
    internal static ContinuacaoDasFotos? Para(
        string chave, bool haMais, bool carregando, bool falhou, bool jaCarregouMais)
    {
        if (carregando)
            return new(chave, "Carregando…", null);
        if (falhou)
            return new(chave, "Não foi possível carregar mais fotos.", "Tentar novamente");
        if (haMais)
            return new(chave, "", "Carregar mais");
        if (jaCarregouMais)
            return new(chave, "Não há mais resultados.", null);
        return null;
    }
}

internal sealed record EstadoDaBuscaRemota(
    IReadOnlyList<ResultadoRemoto> Resultados, bool Buscando, string? Erro,
    bool Truncado = false,
    bool VisualHaMais = false, string? VisualCursor = null,
    bool CarregandoMaisVisual = false, bool FalhaAoCarregarMaisVisual = false,
    int LotesVisuaisExtras = 0,
    bool PediuVisual = false, bool? VisualExecutada = null, string? VisualMotivo = null,
    bool VisualPendente = false)
{
    /// <summary>
    /// This is the starting state: no results, Buscando set to true, and no error.
    /// </summary>
    internal static EstadoDaBuscaRemota Perguntando() =>
        new(Array.Empty<ResultadoRemoto>(), true, Erro: null);

    /// <summary>
    /// Nothing was sent, so Buscando is false and the error names the device.
    /// </summary>
    internal static EstadoDaBuscaRemota ForaDoAr(string nome) =>
        new(Array.Empty<ResultadoRemoto>(), false, nome + ": fora do ar — a busca não foi enviada.");
}

internal sealed class BuscaEntreAparelhos : IDisposable
{
    /// <summary>
    /// The same cap is passed on both the first search and each further visual batch.
    /// </summary>
    internal const int LimiteDeResultados = 200;

    private readonly ClienteRelay _cliente;
    /// <summary>
    /// When this is cancelled in Dispose, pending calls end with OperationCanceledException, which
    /// both search methods catch.
    /// </summary>
    private readonly CancellationTokenSource _parar = new();

    internal BuscaEntreAparelhos(ServicoDeConta conta)
    {
        // The relay address comes from an environment variable, with a built-in fallback when the
        // variable is unset.
        _cliente = new ClienteRelay(
            ProtocoloRelay.Endereco(Environment.GetEnvironmentVariable("VALVOTRA_SERVIDOR") ?? "https://projeto-relay.example", "SUPABASE_PUBLISHABLE_KEY"),
            atendente: null, obterCredencial: conta.CredencialParaRelay, registrar: DiarioDaJanela.Escrever);
        _cliente.LigarBuscaProtegida(
            conta.CorreioDaBusca,
            () => CasaDoLivro.FixacoesOuNenhuma(conta.UserId),
            eu: () => conta.ValvotraId?.ToString(),
            reconciliar: conta.ReconciliarAsync);
    }

    internal void LigarConexaoDireta(IndexService agente)
    {
        // The wait is converted to whole milliseconds, rounded up, with a minimum of 1. For
        // example, 0.2 ms becomes 1 and 1500.4 ms becomes 1501.
        _cliente.PerguntarPeloPar = (alvo, selado, espera, ct) =>
            Task.Run(() => agente.Cliente().BuscaPeloPar(
                alvo, selado, Math.Max(1, (int)Math.Ceiling(espera.TotalMilliseconds))), ct);
    }

    internal async Task<EstadoDaBuscaRemota> Perguntar(
        Guid alvo, string nome, string consulta, bool visual,
        FiltroDeConteudo filtro = FiltroDeConteudo.Todos,
        long? consultaEm = null, TimeSpan? prazo = null, Func<bool>? vigente = null)
    {
        try
        {
            var resposta = await _cliente.Perguntar(
                alvo.ToString(), consulta, LimiteDeResultados, _parar.Token, visual,
                filtro: FamiliaDoArquivo.NoFio(filtro),
                consultaEm: consultaEm, prazo: prazo, vigente: vigente);
            // Any status other than "ok" becomes an error, and "sem detalhe" is used when the
            // relay gives no message.
            if (resposta.Status != "ok")
                return new([], Buscando: false,
                    nome + " não conseguiu buscar: " + (resposta.Erro ?? "sem detalhe"));
            return new(
                resposta.Resultados, Buscando: false, Erro: null, Truncado: resposta.Truncado,
                VisualHaMais: resposta.VisualHaMais == true && resposta.VisualCursor is not null,
                VisualCursor: resposta.VisualCursor,
                PediuVisual: visual, VisualExecutada: resposta.VisualExecutada,
                VisualMotivo: resposta.VisualMotivo);
        }
        catch (ErroDeBuscaRemota ex)
        {
            return new([], Buscando: false, nome + ": " + ex.Message);
        }
        catch (OperationCanceledException)
        {
            // Cancellation returns an empty state with no error.
            return new([], Buscando: false, Erro: null);
        }
    }

    internal async Task<LoteVisualRemoto> PerguntarMais(
        Guid alvo, string consulta, FiltroDeConteudo filtro, string apos,
        long? consultaEm = null)
    {
        try
        {
            var resposta = await _cliente.Perguntar(
                alvo.ToString(), consulta, LimiteDeResultados, _parar.Token, true,
                filtro: FamiliaDoArquivo.NoFio(filtro), visualApos: apos,
                consultaEm: consultaEm);
            // A null Novos marks a failure, which keeps it distinct from an empty batch.
            if (resposta.Status != "ok" || resposta.VisualExecutada != true)
                return new(null, false, null);
            var novos = new List<ResultadoRemoto>();
            // Only results tagged "visual" are kept, compared by ordinal match.
            novos.AddRange(resposta.Resultados.Where(r => string.Equals(r.AchadoEm, "visual", StringComparison.Ordinal)));
            return new(novos.AsReadOnly(), resposta.VisualHaMais == true && resposta.VisualCursor is not null, resposta.VisualCursor);
        }
        catch (Exception ex) when (ex is ErroDeBuscaRemota or OperationCanceledException)
        {
            return new(null, false, null);
        }
    }

    internal Task<RespostaDeExplorar> Explorar(Guid alvo, PedidoDeExplorar pedido) =>
        _cliente.Explorar(alvo.ToString(), pedido, _parar.Token);

    public void Dispose()
    {
        // The source is cancelled before it is released, and the client is disposed last.
        _parar.Cancel();
        _parar.Dispose();
        _cliente.Dispose();
    }
}

/// <summary>
/// Novos is null when the fetch failed or the visual search did not run.
/// </summary>
internal sealed record LoteVisualRemoto(
    IReadOnlyList<ResultadoRemoto>? Novos,
    bool HaMais,
    string? Cursor);
