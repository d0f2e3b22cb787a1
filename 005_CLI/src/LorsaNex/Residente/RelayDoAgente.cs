using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using LorsaNex.Catalogo;
using LorsaNex.Conta;
using LorsaNex.E2EE;
using LorsaNex.Ipc;
using LorsaNex.Par;
using LorsaNex.Relay;
using Valvotra.Autorizacao;
using Valvotra.Core.Apresentacao;
using Valvotra.Core.Atualizacao;
using Valvotra.Core.Visual;

namespace LorsaNex.Residente;

/// <summary>
/// O que liga este Agent aos outros aparelhos da conta: o canal do relay (presença,
/// buscas atendidas e perguntadas, catálogo), o livro de autorização, os envios e a
/// impressão. É a peça que o Agent monta depois do canal local.
///
/// <para>As ligações diretas entre aparelhos (downloads, miniaturas remotas, busca
/// pelo par, envios, impressão) passam pelo <see cref="OrquestradorDoPar"/>, negociado
/// pelo trilho do relay e selado pelo cofre da conta. Só os aparelhos que o livro da
/// conta endossa trocam conteúdo; sem cofre aberto (sem identidade E2EE neste
/// computador) não há ligação direta e esses membros respondem que não há par.</para>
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
    private readonly string _projeto;
    private readonly string _caminhoDoBanco;
    private readonly CofreVivoDoAgente _cofre;
    private readonly ConcurrentDictionary<string, PeerTransport> _conectados = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, ArquivoNoPar> _produtores = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, BuscaNoPar> _buscas = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, CatalogoNoPar> _catalogos = new(StringComparer.Ordinal);
    private readonly AtendenteDeCatalogo? _atendenteDoCatalogo;
    private readonly SessoesDeImpressao _sessoesDeImpressao;
    private readonly Lock _travaDasLigacoes = new();
    private volatile Ligacoes? _ligacoes;
    private volatile string? _userId;
    private volatile string? _eu;
    private DateTimeOffset? _desde;

    /// <summary>O que nasce com o cofre da conta: o selo, o orquestrador, a discagem e o correio das buscas seladas.</summary>
    private sealed record Ligacoes(Cofre Cofre, ISeloDoPar Selo, OrquestradorDoPar Orquestrador, DiscagemCompartilhadaDoPar Discagem, ResolvedorDeIce Ice, Correio Correio);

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
        var projeto = _projeto = urlDoProjeto ?? Environment.GetEnvironmentVariable("VALVOTRA_SERVIDOR") ?? ProjetoPadrao;
        var chave = chavePublicavel ?? ChavePadrao;
        _registrar = registrar;
        _identidade = identidade ?? new IdentidadeDoAparelho(null);
        _sessao = sessao ?? new ServicoDeSessao(
            new AutenticacaoSupabase(projeto, chave, null),
            new ArmazenamentoDPAPI(null),
            null,
            GuardaDoPasse.DoProduto(registrar));
        Miniaturas = miniaturas;

        var caminhoDoBanco = _caminhoDoBanco = caminhoDoIndice ?? Index.SearchIndexStore.DefaultDatabasePath();
        try
        {
            _catalogo = new CatalogoStore(Path.Combine(Path.GetDirectoryName(caminhoDoBanco)!, "catalogo.sqlite"));
        }
        catch (Exception erro) when (erro is IOException or UnauthorizedAccessException or Microsoft.Data.Sqlite.SqliteException)
        {
            registrar($"catálogo indisponível para os outros aparelhos: {erro.Message}");
        }

        // As buscas seladas abrem-se no correio do cofre desta conta, contra o livro dela.
        var atendente = new AtendenteDeBusca(Eu, caminhoDoBanco, anotar: registrar, buscaVisual: buscaVisual,
            livro: () => CasaDoLivro.FixacoesOuNenhuma(_userId),
            correioAtual: () => (Ligado() ?? Religar(_cofre.Conferir("busca")))?.Correio);
        // O catálogo vai selado pelo cofre da conta para quem o pede.
        var atendenteDoCatalogo = _atendenteDoCatalogo = _catalogo is null
            ? null
            : new AtendenteDeCatalogo(Eu, () => new RegistroDeAlteracoes(_catalogo), registrar,
                corpos: chaves => Arquivo.ResolvedorDeArquivo.Textos(caminhoDoBanco, chaves),
                seloAtual: () => Ligado() is { } ligadas ? new SeloPeloCofre(ligadas.Cofre) : null);
        _cliente = new ClienteRelay(
            ProtocoloRelay.Endereco(projeto, chave), atendente, CredencialDoRelayAsync, registrar, atendenteDoCatalogo, politica)
        {
            Semaforo = _semaforo,
            // O anúncio leva, além do Visual, se este computador recebe envios e se imprime para os outros.
            LerCapacidadeVisual = () => (capacidadeVisual?.Invoke() ?? default) with
            {
                RecebeArquivos = PreferenciaDeRecebimento.Permitido(),
                Imprime = Impressao?.Servico.AnunciaCapacidade() ?? false,
            },
            MinhaIdentidade = Eu,
            AoEntrarNoCanal = () => _desde = DateTimeOffset.Now,
            AoChegarSignalingDoPar = envelope =>
            {
                if (Ligado() is { } ligacoes)
                    _ = ligacoes.Orquestrador.AoChegarSignalingAsync(envelope, _vida.Token);
            },
        };

        // O cofre da conta, lido da identidade E2EE deste computador, sem criar nem gravar.
        _cofre = new CofreVivoDoAgente(
            () => _userId ?? "",
            conta => _identidade.LerParaUsuario(conta) is { } meu
                && ConfiancaDoAgente.GuardaSomenteLeitura(conta).EpocaGravada(meu) is { } epoca
                    ? (meu.ToString("d"), epoca) : null,
            AbrirCofre,
            registrar)
        {
            AoTrocar = (_, novo) => Religar(novo),
        };

        Downloads = new DownloadsDoAgente(DiscarAsync("download"), Eu, () => Ligado()?.Selo, null, registrar);
        MiniaturasRemotas = new MiniaturasDoAgente(DiscarAsync("miniatura"), Eu, () => Ligado()?.Selo, registrar);
        _sessoesDeImpressao = new SessoesDeImpressao(Eu, registrar);
        Envio = new EnvioDoAgente(
            Eu,
            autorizadoAgora: Autorizado,
            autorizados: Autorizados,
            nomeDe: NomeDe,
            recebe: _cliente.Metas.RecebeArquivos,
            reanunciar: ReanunciarPresenca,
            registrar: registrar);
        Downloads.Estante = Envio;
        Envio.LigarDiscagem(
            DiscarOuNulo("envio", "ENVIO"),
            par => _produtores.TryGetValue(IdDoFio.Canonico(par), out var produtor) ? produtor : null!);
        OrigemDeImpressao = new ImpressaoDaOrigem(
            () => [.. Autorizados()],
            NomeDe,
            _cliente.Metas.Imprime,
            _sessoesDeImpressao.Sessao,
            Eu,
            Envio.Enviador,
            registrar);
        OrigemDeImpressao.LigarDiscagem(DiscarOuNulo("impressao", "IMPRESSAO"));
        PortaoDaAtualizacao.Fechou += AoFecharOPortaoDaAtualizacao;
    }

    /// <summary>Se o canal está de pé, desde quando, e o atendimento: sem o cofre da conta aberto
    /// ou sem o livro dela, as buscas seladas não se abrem aqui.</summary>
    internal EstadoDoRelay Estado => new(
        _semaforo.TemCanal,
        _desde,
        0,
        Ligado() is null ? "sem-cofre"
            : CasaDoLivro.FixacoesOuNenhuma(_userId).Count == 0 ? "sem-livro"
            : "pronto");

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

    /// <summary>Os downloads pedidos a outros aparelhos.</summary>
    internal DownloadsDoAgente? Downloads { get; }

    /// <summary>As miniaturas pedidas a outros aparelhos.</summary>
    internal MiniaturasDoAgente? MiniaturasRemotas { get; }

    /// <summary>O que este computador serve de miniatura aos outros.</summary>
    internal ProdutorDeMiniaturasRemotas? Miniaturas { get; }

    /// <summary>Os envios e os arquivos recebidos.</summary>
    internal EnvioDoAgente Envio { get; }

    /// <summary>O destino de impressão deste computador, quando ligado.</summary>
    internal ImpressaoDoAgente? Impressao { get; private set; }

    /// <summary>A origem de impressão: os trabalhos que este computador manda imprimir em outro.</summary>
    internal ImpressaoDaOrigem? OrigemDeImpressao { get; }

    /// <summary>
    /// Liga o destino de impressão: só aparelhos endossados pelo livro imprimem aqui, e a chave
    /// de um pedido vira arquivo só pelo índice deste computador.
    /// </summary>
    internal void LigarImpressao(ImpressaoDoAgente impressao)
    {
        impressao.Ligar(Autorizado, chave =>
            Arquivo.ResolvedorDeArquivo.Resolver(_caminhoDoBanco, chave, out _)?.CaminhoAbsoluto,
            par => Downloads?.ReceptorDe(par));
        impressao.AoMudarEscolha = ReanunciarPresenca;
        Impressao = impressao;
        // O plano e a versão valem a cada pedido de impressão, como nos arquivos.
        _sessoesDeImpressao.AdmitirPedido = _ => PortaoDoPlano.Negado is null && !PortaoDaAtualizacao.RemotoBloqueado;
        _sessoesDeImpressao.AtenderCom(impressao);
    }

    /// <summary>A pergunta de busca ao outro aparelho pela ligação direta, no canal de busca.</summary>
    internal async Task<AgentBuscaPeloParPayload> PerguntarBuscaPeloParAsync(
        string valvotraId, string corpo, TimeSpan prazo, CancellationToken token)
    {
        JsonNode? pedido;
        try { pedido = JsonNode.Parse(corpo); }
        catch (JsonException) { pedido = null; }
        if (pedido is not JsonObject objeto)
            return new AgentBuscaPeloParPayload(AgentBuscaPeloParPayload.SemResposta, Motivo: "pedido ilegível");
        var requestId = objeto["request_id"]?.GetValue<string>() ?? Guid.NewGuid().ToString();
        objeto["request_id"] = requestId;

        ITransporteDoPar transporte;
        try
        {
            transporte = await DiscarAsync("busca")(valvotraId, token);
        }
        catch (Exception erro) when (erro is not OperationCanceledException || !token.IsCancellationRequested)
        {
            return new AgentBuscaPeloParPayload(AgentBuscaPeloParPayload.SemConexao, Motivo: erro.Message);
        }
        if (!_buscas.TryGetValue(IdDoFio.Canonico(valvotraId), out var busca)
            || !ReferenceEquals(busca.Transporte, transporte) || !busca.CanalAberto)
            return new AgentBuscaPeloParPayload(AgentBuscaPeloParPayload.SemConexao, Motivo: "o canal de busca não abriu");

        var resposta = await busca.PerguntarAsync(requestId, objeto, prazo, token);
        return resposta is null
            ? new AgentBuscaPeloParPayload(AgentBuscaPeloParPayload.SemResposta)
            : new AgentBuscaPeloParPayload(AgentBuscaPeloParPayload.Ok, resposta.ToJsonString(),
                ClassificacaoDoCaminho.Rotulo(transporte.CaminhoSelecionado));
    }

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
        // As fixações que a janela gravou valem já no cofre aberto, sem esperar outra época.
        if (_cofre.Atual is { } retrato)
            retrato.Cofre.RecarregarDe(ConfiancaDoAgente.GuardaSomenteLeitura(retrato.Conta).LerFixacao(retrato.Cofre.Eu));
        return resultado.Texto;
    }

    /// <summary>O plano negou o uso remoto: as buscas em curso e as ligações diretas param.</summary>
    internal void EncerrarSessoesPeloPlano(string? motivo)
    {
        _cliente.EsquecerTodasAsBuscas("plano: " + (motivo ?? "negado"));
        foreach (var par in ParesComSessao()) Ligado()?.Orquestrador.EncerrarPar(par, "plano: " + (motivo ?? "negado"));
    }

    /// <summary>Os aparelhos com sessão direta aberta agora.</summary>
    internal IReadOnlyCollection<string> ParesComSessao() => [.. _conectados.Keys];

    /// <summary>Encerra o que houver aberto com um aparelho que o plano deixou de fora.</summary>
    internal void EncerrarSessoesDoParPeloPlano(string valvotraId, string motivo)
    {
        _cliente.EsquecerBuscasDe(valvotraId, "plano: " + motivo);
        Ligado()?.Orquestrador.EncerrarPar(valvotraId, "plano: " + motivo);
    }

    /// <summary>A capacidade do Visual mudou: a presença é anunciada de novo se precisar.</summary>
    internal void ReanunciarPresenca() => _ = _cliente.ReanunciarPresencaSeMudouAsync(_vida.Token);

    /// <summary>O Visual deixou de servir miniaturas: as prévias em produção são revogadas.</summary>
    internal void RevogarMiniaturasSeIndisponiveis()
    {
        if (Miniaturas?.VisualDisponivel() ?? false) return;
        foreach (var produtor in _produtores.Values) produtor.RevogarMiniaturas();
    }

    internal async Task RunAsync(CancellationToken token)
    {
        using var ambos = CancellationTokenSource.CreateLinkedTokenSource(token, _vida.Token);
        await _cliente.RunAsync(ambos.Token);
    }

    public void Dispose()
    {
        _vida.Cancel();
        PortaoDaAtualizacao.Fechou -= AoFecharOPortaoDaAtualizacao;
        Downloads?.Dispose();
        MiniaturasRemotas?.Dispose();
        if (_ligacoes is { } ligacoes) Desligar(ligacoes);
        _cliente.Dispose();
        _catalogo?.Dispose();
    }

    // O id deste aparelho na conta: lido do disco uma vez por conta, não a cada quadro que o pede.
    private string Eu() => _eu ?? "";

    private async Task<CredencialDeRelay?> CredencialDoRelayAsync(CancellationToken token)
    {
        var credencial = await CredencialDaContaCoerenteAsync(token);
        if (credencial is null || _sessao.SessaoAtual is not { } atual)
        {
            return null;
        }

        if (_userId != credencial.UserId)
        {
            _eu = null;
            _userId = credencial.UserId;
            _semaforo.UsarConta(credencial.UserId);
        }
        if (_eu is null && _identidade.ParaUsuario(credencial.UserId) is { } id)
        {
            _eu = id.ToString();
        }
        _cofre.Conferir("relay");

        return new CredencialDeRelay(credencial.UserId, credencial.AccessToken, atual.ExpiraEm, Eu());
    }

    private Ligacoes? Ligado() => _ligacoes;

    /// <summary>O aparelho está endossado pelo livro da conta e fixado no cofre agora.</summary>
    private bool Autorizado(string valvotraId) => Ligado()?.Selo.Confiavel(valvotraId) ?? false;

    /// <summary>Os aparelhos da conta que o livro endossa e o cofre conhece (menos este).</summary>
    private IEnumerable<string> Autorizados()
    {
        var eu = Eu();
        return CasaDoLivro.FixacoesOuNenhuma(_userId).Keys
            .Where(id => !string.Equals(IdDoFio.Canonico(id), IdDoFio.Canonico(eu), StringComparison.Ordinal) && Autorizado(id))
            .ToArray();
    }

    private string NomeDe(string valvotraId) =>
        _userId is { } conta && ConfiancaDoAgente.CachePorConta(conta).NomeDe(valvotraId) is { Length: > 0 } nome
            ? nome : valvotraId;

    /// <summary>A discagem compartilhada pelo motivo; sem cofre, não há com quem discar.</summary>
    private Func<string, CancellationToken, Task<ITransporteDoPar>> DiscarAsync(string motivo) =>
        (par, token) =>
        {
            if (PortaoDaAtualizacao.MotivoDoBloqueio is { } bloqueio)
                return Task.FromException<ITransporteDoPar>(new ErroDeIce("uso remoto bloqueado pela política de versões: " + bloqueio));
            if (PortaoDoPlano.Negado is { } negado)
                return Task.FromException<ITransporteDoPar>(new ErroDeIce("uso remoto negado pelo plano: " + negado.Motivo));
            return (Ligado() ?? Religar(_cofre.Conferir(motivo))) is { } ligacoes
                ? ligacoes.Discagem.ObterAsync(par, motivo, token)
                : Task.FromException<ITransporteDoPar>(new InvalidOperationException("sem identidade E2EE neste computador"));
        };

    /// <summary>A discagem de quem trata a falha como "sem ligação": o erro vai ao diário e volta null.</summary>
    private Func<string, CancellationToken, Task<ITransporteDoPar?>> DiscarOuNulo(string motivo, string setor) =>
        async (par, token) =>
        {
            try { return await DiscarAsync(motivo)(par, token); }
            catch (Exception erro) when (erro is not OperationCanceledException || !token.IsCancellationRequested)
            {
                _registrar($"{setor} — sem ligação direta com {par} ({erro.GetType().Name}).");
                return null;
            }
        };

    /// <summary>Abre o cofre da conta pela identidade gravada, só leitura.</summary>
    private Cofre? AbrirCofre(string conta)
    {
        if (_identidade.LerParaUsuario(conta) is not { } meu) return null;
        var guarda = ConfiancaDoAgente.GuardaSomenteLeitura(conta);
        var identidade = guarda.AbrirSomenteLeitura(conta, meu).Identidade;
        return identidade is null ? null : new Cofre(identidade, guarda.LerFixacao(identidade));
    }

    /// <summary>O cofre mudou (ou abriu): o orquestrador e a discagem nascem de novo com o selo novo.</summary>
    private Ligacoes? Religar(RetratoDoCofre? retrato)
    {
        if (retrato is null) return null;
        lock (_travaDasLigacoes)
        {
            if (_ligacoes is { } atual && ReferenceEquals(atual.Cofre, retrato.Cofre)) return atual;
            var conta = retrato.Conta;
            var selo = new SeloDoParEndossado(new SeloDoParPeloCofre(retrato.Cofre), retrato.Cofre,
                () => CasaDoLivro.FixacoesOuNenhuma(conta), _registrar);
            var ice = new ResolvedorDeIce(
                Environment.GetEnvironmentVariable("VALVOTRA_ICE") is { Length: > 0 } lab
                    ? new DevIceConfigProvider(new Uri(lab), retrato.Cofre.Eu.Id) : null,
                new ProvedorDeIceDoValvotra(new Uri(new Uri(_projeto), "/functions/v1/ice"), retrato.Cofre.Eu.Id,
                    async token => (await CredencialDaContaCoerenteAsync(token))?.AccessToken ?? "")
                {
                    AssinarPedido = PedidoDoAparelho.AssinarComAChaveDoLivro,
                },
                new CacheDeIce(CacheDeIce.CaminhoPadrao(conta)),
                _registrar);
            var orquestrador = new OrquestradorDoPar(retrato.Cofre.Eu.Id, selo, ice, _cliente.EnviarSignalingDoParAsync, _registrar)
            {
                PortaoDoPlanoDoPar = (par, _) => Task.FromResult(PortaoDoPlano.Negado is null
                    && !PortaoDaAtualizacao.RemotoBloqueado
                    && (PortaoDoPlano.Pares is not { } pares
                        || PlanoDosPares.Decidir(pares.Leitura, par, DateTimeOffset.UtcNow).Veredito != VereditoDoPar.Recusa)),
            };
            orquestrador.AoConectar = t => AoConectar(t, selo);
            orquestrador.AoPerderPar = AoPerderPar;
            orquestrador.AoChegarArquivo = AoChegarArquivo;
            orquestrador.AoChegarCatalogo = (t, dados) =>
            {
                if (_catalogos.TryGetValue(IdDoFio.Canonico(t.Par), out var catalogo) && ReferenceEquals(catalogo.Transporte, t))
                    catalogo.AoChegarQuadro(dados);
            };
            orquestrador.AoChegarBusca = (t, dados) =>
            {
                if (_buscas.TryGetValue(IdDoFio.Canonico(t.Par), out var busca) && ReferenceEquals(busca.Transporte, t))
                    busca.AoChegarQuadro(dados);
            };
            var discagem = new DiscagemCompartilhadaDoPar(
                par => _conectados.TryGetValue(par, out var t) ? t : null,
                async (par, _, token) => await orquestrador.DiscarAsync(par, token),
                _registrar,
                PrazosDaNegociacao.Total);
            var antigas = _ligacoes;
            _ligacoes = new Ligacoes(retrato.Cofre, selo, orquestrador, discagem, ice, new Correio(retrato.Cofre));
            if (antigas is not null) Desligar(antigas);
            return _ligacoes;
        }
    }

    private void Desligar(Ligacoes ligacoes)
    {
        ligacoes.Discagem.Dispose();
        ligacoes.Orquestrador.Dispose();
        ligacoes.Ice.Dispose();
        ligacoes.Selo.EncerrarTodasAsSessoes();
    }

    private void AoConectar(PeerTransport transporte, ISeloDoPar selo)
    {
        var par = IdDoFio.Canonico(transporte.Par);
        _conectados[par] = transporte;
        var produtor = ArquivoNoPar.Criar(transporte, Eu, selo, () => _caminhoDoBanco, _registrar, Miniaturas);
        if (produtor is not null)
        {
            // O plano e a versão valem a cada pedido, não só na negociação.
            produtor.AdmitirPedido = () => PortaoDoPlano.Negado is null && !PortaoDaAtualizacao.RemotoBloqueado;
            if (_produtores.TryGetValue(par, out var anterior)) anterior.Fechar("o par reconectou");
            _produtores[par] = produtor;
        }
        if (BuscaNoPar.Criar(transporte, _cliente.AtenderPeloPar, _registrar) is { } busca)
        {
            if (_buscas.TryGetValue(par, out var anterior)) anterior.Fechar("o par reconectou");
            _buscas[par] = busca;
        }
        if (_atendenteDoCatalogo is { } atendenteDoCatalogo
            && CatalogoNoPar.Criar(transporte, Eu, () => new SeloPeloCofre(Ligado()!.Cofre), () => atendenteDoCatalogo, _registrar) is { } catalogo)
        {
            if (_catalogos.TryGetValue(par, out var anterior)) anterior.Fechar("o par reconectou");
            _catalogos[par] = catalogo;
            _ = TrazerCatalogoAsync(par, catalogo);
        }
        Downloads?.AoConectar(transporte);
        MiniaturasRemotas?.AoConectar(transporte);
        Envio.AoConectar(transporte, selo, produtor, p => Downloads?.ReceptorDe(p));
        _sessoesDeImpressao.AoConectar(transporte, selo);
    }

    private void AoPerderPar(PeerTransport transporte)
    {
        var par = IdDoFio.Canonico(transporte.Par);
        _conectados.TryRemove(new KeyValuePair<string, PeerTransport>(par, transporte));
        if (_produtores.TryGetValue(par, out var produtor) && ReferenceEquals(produtor.Transporte, transporte)
            && _produtores.TryRemove(new KeyValuePair<string, ArquivoNoPar>(par, produtor)))
            produtor.Fechar("a conexão com o par acabou");
        if (_buscas.TryGetValue(par, out var busca) && ReferenceEquals(busca.Transporte, transporte)
            && _buscas.TryRemove(new KeyValuePair<string, BuscaNoPar>(par, busca)))
            busca.Fechar("a conexão com o par acabou");
        if (_catalogos.TryGetValue(par, out var catalogo) && ReferenceEquals(catalogo.Transporte, transporte)
            && _catalogos.TryRemove(new KeyValuePair<string, CatalogoNoPar>(par, catalogo)))
            catalogo.Fechar("a conexão com o par acabou");
        Downloads?.AoPerderPar(transporte);
        MiniaturasRemotas?.AoPerderPar(transporte);
        Envio.AoPerder(transporte);
        _sessoesDeImpressao.AoPerder(transporte);
    }

    /// <summary>
    /// O catálogo do par, pedido ao conectar desde a última versão guardada e aplicado sobre o que
    /// este computador já sabia dele: é o que a busca encontra quando o par está fora do ar.
    /// </summary>
    private async Task TrazerCatalogoAsync(string par, CatalogoNoPar catalogo)
    {
        try
        {
            var aplicador = new AplicadorDeDeltas(_catalogo!);
            var resposta = await catalogo.PerguntarAsync(aplicador.VersaoDe(par), _vida.Token);
            if (resposta is not { Status: "ok" })
            {
                _registrar($"CATÁLOGO PAR — {par}: {resposta?.Status ?? "sem resposta"}; nada aplicado.");
                return;
            }
            var lotes = resposta.Lotes.Select(l => new LoteDeAlteracoes(l.Versao, DateTimeOffset.UtcNow,
                [.. l.Alteracoes.Select(a => new AlteracaoDoLote(
                    a.Sequencia, (OperacaoDoCatalogo)a.Operacao, a.RowKey, a.Titulo, a.Caminho, a.Assinatura,
                    a.Origem, a.LocalizacaoId, a.LocalizacaoNome, a.Tamanho, a.ModificadoEm, (EstadoDoCorpo)a.Corpo, a.Texto))])).ToList();
            var aplicado = aplicador.Aplicar(par, lotes, geracao: resposta.Geracao);
            _registrar($"CATÁLOGO PAR — {par}: {aplicado.Desfecho} até a versão {aplicado.VersaoFinal} ({aplicado.Aplicados} alteração(ões)).");
        }
        catch (Exception erro) when (erro is not OperationCanceledException)
        {
            _registrar($"CATÁLOGO PAR — {par}: não deu para trazer o catálogo ({erro.GetType().Name}).");
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>Um quadro do canal de arquivo vai a todos os que falam nele; cada um confere o seu.</summary>
    private void AoChegarArquivo(PeerTransport transporte, byte[] dados)
    {
        if (_produtores.TryGetValue(IdDoFio.Canonico(transporte.Par), out var produtor) && ReferenceEquals(produtor.Transporte, transporte))
            produtor.AoChegarQuadro(dados);
        Downloads?.AoChegarQuadro(transporte, dados);
        MiniaturasRemotas?.AoChegarQuadro(transporte, dados);
        Envio.AoChegarQuadro(transporte, dados);
        _sessoesDeImpressao.AoChegarQuadro(transporte, dados);
    }

    /// <summary>A política de versões fechou o remoto: as ligações diretas abertas caem.</summary>
    private void AoFecharOPortaoDaAtualizacao()
    {
        foreach (var par in ParesComSessao()) Ligado()?.Orquestrador.EncerrarPar(par, "versão abaixo da exigida");
    }
}
