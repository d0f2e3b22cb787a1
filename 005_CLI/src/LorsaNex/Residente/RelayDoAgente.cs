using LorsaNex.Catalogo;
using LorsaNex.Conta;
using LorsaNex.Ipc;
using LorsaNex.Par;
using LorsaNex.Relay;
using Valvotra.Autorizacao;
using Valvotra.Core.Visual;

namespace LorsaNex.Residente;

/// <summary>
/// O que liga este Agent aos outros aparelhos da conta: o canal do relay (presença,
/// buscas atendidas e perguntadas, catálogo), o livro de autorização, os envios e a
/// impressão. É a peça que o Agent monta depois do canal local.
///
/// <para>As ligações diretas entre aparelhos (downloads, miniaturas remotas, busca
/// pelo par, impressão na origem) ainda não estão ligadas aqui: enquanto não estão,
/// os membros delas respondem que este computador não está pronto.</para>
/// </summary>
internal sealed class RelayDoAgente : IDisposable
{
    private const string ProjetoPadrao = "https://projeto.example";
    private const string ChavePadrao = "<SUPABASE_PUBLISHABLE_KEY>";

    private readonly Action<string> _registrar;
    private readonly ServicoDeSessao _sessao;
    private readonly IdentidadeDoAparelho _identidade;
    private readonly SemaforoDeValvotras _semaforo = new();
    private readonly CatalogoStore? _catalogo;
    private readonly ClienteRelay _cliente;
    private readonly CancellationTokenSource _vida = new();
    private volatile string? _userId;
    private DateTimeOffset? _desde;

    /// <param name="caminhoDoIndice">O índice deste computador; null é o de fábrica.</param>
    /// <param name="urlDoProjeto">O projeto da conta; null é o do produto (ou o de <c>VALVOTRA_SERVIDOR</c>).</param>
    /// <param name="chavePublicavel">A chave publicável do projeto; null é a do produto.</param>
    /// <param name="registrar">Para onde vai o diário do relay.</param>
    /// <param name="identidade">O id deste aparelho por conta; null é o de fábrica.</param>
    /// <param name="sessao">A sessão da conta; null é a gravada neste computador.</param>
    /// <param name="politica">A cadência de reconexão; null é a do produto.</param>
    /// <param name="buscaVisual">A busca visual pedida por outro aparelho, quando o Visual existe.</param>
    /// <param name="capacidadeVisual">O que a presença anuncia do Visual.</param>
    /// <param name="miniaturas">O produtor das miniaturas servidas a outros aparelhos.</param>
    internal RelayDoAgente(
        string? caminhoDoIndice,
        string? urlDoProjeto,
        string? chavePublicavel,
        Action<string> registrar,
        IdentidadeDoAparelho? identidade,
        ServicoDeSessao? sessao,
        PoliticaDeReconexao? politica,
        Func<string, CancellationToken, Task<ResultadoDaBuscaVisual>>? buscaVisual,
        Func<CapacidadeVisual>? capacidadeVisual,
        ProdutorDeMiniaturasRemotas? miniaturas)
    {
        var projeto = urlDoProjeto ?? Environment.GetEnvironmentVariable("VALVOTRA_SERVIDOR") ?? ProjetoPadrao;
        var chave = chavePublicavel ?? ChavePadrao;
        _registrar = registrar;
        _identidade = identidade ?? new IdentidadeDoAparelho(null);
        _sessao = sessao ?? new ServicoDeSessao(
            new AutenticacaoSupabase(projeto, chave, null),
            new ArmazenamentoDPAPI(null),
            null,
            GuardaDoPasse.DoProduto(registrar));
        Miniaturas = miniaturas;

        var caminhoDoBanco = caminhoDoIndice ?? Index.SearchIndexStore.DefaultDatabasePath();
        try
        {
            _catalogo = new CatalogoStore(Path.Combine(Path.GetDirectoryName(caminhoDoBanco)!, "catalogo.sqlite"));
        }
        catch (Exception erro) when (erro is IOException or UnauthorizedAccessException or Microsoft.Data.Sqlite.SqliteException)
        {
            registrar($"catálogo indisponível para os outros aparelhos: {erro.Message}");
        }

        var atendente = new AtendenteDeBusca(Eu, caminhoDoBanco, anotar: registrar, buscaVisual: buscaVisual);
        var atendenteDoCatalogo = _catalogo is null
            ? null
            : new AtendenteDeCatalogo(Eu, () => new RegistroDeAlteracoes(_catalogo), registrar);
        _cliente = new ClienteRelay(
            ProtocoloRelay.Endereco(projeto, chave), atendente, CredencialDoRelayAsync, registrar, atendenteDoCatalogo, politica)
        {
            Semaforo = _semaforo,
            LerCapacidadeVisual = capacidadeVisual,
            MinhaIdentidade = Eu,
            AoEntrarNoCanal = () => _desde = DateTimeOffset.Now,
        };

        Envio = new EnvioDoAgente(
            Eu,
            autorizadoAgora: _ => false,
            autorizados: () => [],
            nomeDe: id => id,
            recebe: _cliente.Metas.RecebeArquivos,
            reanunciar: ReanunciarPresenca,
            registrar: registrar);
    }

    /// <summary>Se o canal está de pé, desde quando, e o atendimento.</summary>
    internal EstadoDoRelay Estado => new(
        _semaforo.TemCanal,
        _desde,
        0,
        _cliente.FilaDeBuscas is null ? null : "buscas");

    /// <summary>A cor de cada aparelho da conta no placar.</summary>
    internal IReadOnlyDictionary<string, string> Cores() => _semaforo.Cores();

    /// <summary>Quando cada aparelho da conta foi visto pela última vez.</summary>
    internal (bool Conectado, IReadOnlyDictionary<string, DateTimeOffset>? Porapelho) UltimaPresenca() =>
        (_semaforo.TemCanal, _semaforo.UltimasPresencas());

    internal IReadOnlyDictionary<string, bool> VisualHabilitado() => _cliente.Metas.VisualHabilitado();

    internal IReadOnlyDictionary<string, bool> BuscaNaoPronta() => _cliente.Metas.BuscaNaoPronta();

    internal IReadOnlyDictionary<string, bool> ExplorarPorAparelho() => _cliente.Metas.ExplorarPorAparelho();

    internal IReadOnlyDictionary<string, bool> BuscaPeloParPorAparelho() => _cliente.Metas.BuscaPeloParPorAparelho();

    internal IReadOnlyDictionary<string, bool> MiniaturasSuportadas() => _cliente.Metas.MiniaturasSuportadas();

    /// <summary>Os downloads de outros aparelhos: chegam com as ligações diretas.</summary>
    internal DownloadsDoAgente? Downloads => null;

    /// <summary>As miniaturas pedidas a outros aparelhos: chegam com as ligações diretas.</summary>
    internal MiniaturasDoAgente? MiniaturasRemotas => null;

    /// <summary>O que este computador serve de miniatura aos outros.</summary>
    internal ProdutorDeMiniaturasRemotas? Miniaturas { get; }

    /// <summary>Os envios e os arquivos recebidos.</summary>
    internal EnvioDoAgente Envio { get; }

    /// <summary>O destino de impressão deste computador, quando ligado.</summary>
    internal ImpressaoDoAgente? Impressao { get; private set; }

    /// <summary>A origem de impressão: chega com as ligações diretas.</summary>
    internal ImpressaoDaOrigem? OrigemDeImpressao => null;

    /// <summary>
    /// Liga o destino de impressão. Até as ligações diretas chegarem, nenhum aparelho é
    /// dado como autorizado e nenhuma chave vira arquivo: nada é impresso a pedido de fora.
    /// </summary>
    internal void LigarImpressao(ImpressaoDoAgente impressao)
    {
        impressao.Ligar(_ => false, _ => null);
        Impressao = impressao;
    }

    /// <summary>A pergunta ao outro aparelho pela ligação direta: sem ligação, a recusa.</summary>
    internal Task<AgentBuscaPeloParPayload> PerguntarBuscaPeloParAsync(
        string valvotraId, string corpo, TimeSpan prazo, CancellationToken token) =>
        Task.FromResult(new AgentBuscaPeloParPayload("sem-par", Motivo: "não há ligação direta com este aparelho"));

    /// <summary>A credencial da conta que está gravada, renovada se preciso.</summary>
    internal async Task<CredencialDaConta?> CredencialDaContaCoerenteAsync(CancellationToken token)
    {
        if (!_sessao.TemSessaoGravada)
        {
            return null;
        }

        await _sessao.RenovarSeNecessario(token);
        return _sessao.SessaoAtual is { } atual ? new CredencialDaConta(atual.UserId, atual.AccessToken) : null;
    }

    /// <summary>A passada do livro pedida pela janela (e pela vigia da rede).</summary>
    internal async Task<string> ReconciliarLivroPelaJanelaAsync(CancellationToken token)
    {
        var credencial = await CredencialDaContaCoerenteAsync(token);
        if (credencial is null)
        {
            return "sem-sessao";
        }

        var resultado = await ReconciliacaoDoLivro.RecolherEIngerirAsync(
            credencial.UserId, credencial.AccessToken, token, Eu(), papel: "agent");
        return resultado.Texto;
    }

    /// <summary>O plano negou o uso remoto: as buscas em curso com os outros aparelhos param.</summary>
    internal void EncerrarSessoesPeloPlano(string? motivo) =>
        _cliente.EsquecerTodasAsBuscas("plano: " + (motivo ?? "negado"));

    /// <summary>Os aparelhos com sessão direta aberta agora.</summary>
    internal IReadOnlyCollection<string> ParesComSessao() => [];

    /// <summary>Encerra o que houver aberto com um aparelho que o plano deixou de fora.</summary>
    internal void EncerrarSessoesDoParPeloPlano(string valvotraId, string motivo) =>
        _cliente.EsquecerBuscasDe(valvotraId, "plano: " + motivo);

    /// <summary>A capacidade do Visual mudou: a presença é anunciada de novo se precisar.</summary>
    internal void ReanunciarPresenca() => _ = _cliente.ReanunciarPresencaSeMudouAsync(_vida.Token);

    /// <summary>Sem ligações diretas, não há miniatura servida a revogar.</summary>
    internal void RevogarMiniaturasSeIndisponiveis()
    {
    }

    internal async Task RunAsync(CancellationToken token)
    {
        using var ambos = CancellationTokenSource.CreateLinkedTokenSource(token, _vida.Token);
        await _cliente.RunAsync(ambos.Token);
    }

    public void Dispose()
    {
        _vida.Cancel();
        _cliente.Dispose();
        _catalogo?.Dispose();
    }

    private string Eu() => _userId is { } conta && _identidade.ParaUsuario(conta) is { } id ? id.ToString() : "";

    private async Task<CredencialDeRelay?> CredencialDoRelayAsync(CancellationToken token)
    {
        var credencial = await CredencialDaContaCoerenteAsync(token);
        if (credencial is null || _sessao.SessaoAtual is not { } atual)
        {
            return null;
        }

        if (_userId != credencial.UserId)
        {
            _userId = credencial.UserId;
            _semaforo.UsarConta(credencial.UserId);
        }

        return new CredencialDeRelay(credencial.UserId, credencial.AccessToken, atual.ExpiraEm, Eu());
    }
}
