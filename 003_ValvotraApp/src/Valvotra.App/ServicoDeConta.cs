/*
 * Connects the shell's account features to the session, device identity, device registry and
 * subscription clients, and reports results as strings, tuples and nullable values for the screen.
 * The main path is RegistrarEListar. It refreshes the session and reconciles the authorization
 * ledger. It then lets ConsultaDeAparelhos decide between the cached device list and a network
 * register-and-list. After that it publishes this device's E2EE public key, pins the other devices
 * and makes sure the ledger has this device's first request. The list cache, guarded by
 * _travaDaLista, is reset whenever RegistrarEListar sees a different account. The search mailbox,
 * guarded by _travaDaBusca, is built once and cleared by Sair. While the commercial test
 * environment is active, plan and trial calls use the test account instead of the real session.
 */
using LorsaNex.Conta;
using LorsaNex.E2EE;
using LorsaNex.Ipc;
using Valvotra.App.Visual;
using LorsaNex.Relay;
using Valvotra.Autorizacao;
using Valvotra.Core.Apresentacao;

namespace Valvotra.App;

// A ligação da conta na shell. Nada de tela: só o portal e o armazenamento atrás dele.
// As regras de conta/sessão/passe ficam no código compartilhado do Agent — aqui só fica a cola.
internal sealed class ServicoDeConta
{
    /// <summary>
    /// Read once, when the type is initialized, from VALVOTRA_SERVIDOR; the literal is used only
    /// when that variable is unset.
    /// </summary>
    private static readonly string Url = Environment.GetEnvironmentVariable("VALVOTRA_SERVIDOR") ?? "https://projeto.supabase.example";
    /// <summary>
    /// Passed together with Url to every client built here: authentication, registry, subscription,
    /// event and request mail, anchor publication, and the confirmation and recovery flows.
    /// </summary>
    private const string ChavePublicavel = "SUPABASE_PUBLISHABLE_KEY_PLACEHOLDER";

    /// <summary>
    /// Every access token in this class is read through this session, usually right after
    /// RenovarSeNecessario.
    /// </summary>
    private readonly ServicoDeSessao _sessao;
    private readonly IdentidadeDoAparelho _identidade;
    private readonly RegistroDeAparelhos _registro;
    private readonly AssinaturaSupabase _assinatura;
    /// <summary>
    /// Set by AvaliarPasse from the stored user id. It lets UserId and ModoOffline work when there
    /// is no live session, and Sair clears it.
    /// </summary>
    private string? _contaLocal;
    /// <summary>
    /// Becomes true only after a refresh attempt completes in RevalidarAsync or RegistrarEListar;
    /// until then ModoOffline stays false whatever the session state.
    /// </summary>
    private bool _tentouOnline;
    // Cachê curto da lista "meus aparelhos", por conta.
    private string? _contaDaLista;
    /// <summary>
    /// Last list fetched for _contaDaLista. Null means nothing is cached, so the next
    /// RegistrarEListar must go to the network.
    /// </summary>
    private IReadOnlyList<AparelhoRegistrado>? _ultimaLista;
    /// <summary>
    /// Whether registration succeeded in the pass that produced _ultimaLista; it is handed to the
    /// first-device logic as registradoNaConta.
    /// </summary>
    private bool _registradoNaConta;

    /// <summary>
    /// Returned by GarantirPrimeiroPedido when the first-device attempt cannot tell whether the
    /// server applied it.
    /// </summary>
    internal const string PrimeiroAparelhoIndeterminado = "primeiro-aparelho-por-confirmar";

    /// <summary>
    /// Built lazily by CorreioDaBusca and cleared by Sair, both under _travaDaBusca; FixarPares
    /// reloads this vault's pinning after each pass.
    /// </summary>
    private Cofre? _cofreDaBusca;
    private Correio? _correioDaBusca;

    /// <summary>
    /// Starts as "no session" with no detail; each AvaliarPasse replaces it and Sair resets it.
    /// </summary>
    private AvaliacaoDoPasse _passeAvaliado = new(SituacaoDoPasse.SemSessao, null);

    /// <summary>
    /// ComercialDeTeste asks this selector, loaded from a file, for the test account valid at the
    /// current UTC time.
    /// </summary>
    private readonly SeletorComercial _seletorComercial = SeletorComercial.DoArquivo(DiarioDaJanela.Escrever);
    /// <summary>
    /// Decides whether the device list needs the network. It is told to forget on an account change
    /// and is fed Consultou or NaoConsultou after each attempt.
    /// </summary>
    private readonly ConsultaDeAparelhos _consultaDeAparelhos = new(null);
    /// <summary>
    /// Guards _contaDaLista, _ultimaLista and _registradoNaConta so the snapshot and write-back in
    /// RegistrarEListar see a consistent trio.
    /// </summary>
    private readonly Lock _travaDaLista = new();

    /// <summary>
    /// The three diagnostic texts below hold "ainda-nao" until the first RegistrarEListar pass
    /// fills them.
    /// </summary>
    internal string UltimaDecisaoDaLista { get; private set; } = "ainda-nao";
    internal string UltimaReconciliacaoDoLivro { get; private set; } = "ainda-nao";
    internal string UltimoPrimeiroPedido { get; private set; } = "ainda-nao";
    // O resultado do primeiro aparelho, para a tela.
    internal string UltimoPrimeiroAparelho { get; private set; } = "ainda-nao";

    // A busca: uma abertura do cofre por conta, reaproveitada.
    private readonly Lock _travaDaBusca = new();
    /// <summary>
    /// GarantirPrimeiroPedido runs its ledger body through ExecutarAsync on this instance, together
    /// with the text "em-andamento".
    /// </summary>
    private readonly ExecucaoUnica _primeiroPedido = new();

    /// <summary>
    /// Copied from the last identity opening in PublicarMaterialE2EE; it stays "nenhum" until one
    /// happens.
    /// </summary>
    internal string OndeMoraAChave { get; private set; } = "nenhum";
    // O que aconteceu com cada outro aparelho desde a última fixação.
    internal IReadOnlyDictionary<Guid, SegurancaDoPar> SegurancaDosPares { get; private set; } =
        new Dictionary<Guid, SegurancaDoPar>();

    // Os testes injetam armazenamento e dependências por estes parâmetros; com armazenamento
    // injetado não há guarda do passe de produto.
    internal ServicoDeConta(IArmazenamentoDeSessao? armazenamento = null,
        IdentidadeDoAparelho? identidade = null,
        RegistroDeAparelhos? registro = null,
        AssinaturaSupabase? assinatura = null)
    {
        // With injected storage the pass guard is null; otherwise DPAPI storage and the product
        // pass guard are used, both logging to the window diary.
        _sessao = new ServicoDeSessao(
            new AutenticacaoSupabase(Url, ChavePublicavel),
            armazenamento ?? new ArmazenamentoDPAPI(),
            DiarioDaJanela.Escrever,
            armazenamento is not null ? null : GuardaDoPasse.DoProduto(DiarioDaJanela.Escrever));
        // Each dependency not supplied by a caller is created against the same Url and publishable
        // key.
        _identidade = identidade ?? new IdentidadeDoAparelho();
        _registro = registro ?? new RegistroDeAparelhos(Url, ChavePublicavel);
        _assinatura = assinatura ?? new AssinaturaSupabase(Url, ChavePublicavel);
        // O livro escreve no diário desta janela, se ninguém ligou outro antes.
        CasaDoLivro.Diario ??= DiarioDaJanela.Escrever;
    }

    // Identidade aqui é a do APARELHO, não a do usuário.
    internal Guid? ValvotraId { get; private set; }

    /// <summary>
    /// These three properties forward to the session; UserId prefers the live session and falls
    /// back to the account read from disk.
    /// </summary>
    internal bool TemSessaoGravada => _sessao.TemSessaoGravada;
    internal EstadoDaConta Estado => _sessao.Estado;
    /// <summary>
    /// After AvaliarPasse, this keeps the account id available offline even when SessaoAtual is
    /// null.
    /// </summary>
    internal string? UserId => _sessao.SessaoAtual?.UserId ?? _contaLocal;

    /// <summary>
    /// Reads the stored account, evaluates its pass and caches the result in _passeAvaliado.
    /// ValvotraId is filled only when it is still unknown, so this method never replaces an
    /// existing device id.
    /// </summary>
    internal AvaliacaoDoPasse AvaliarPasse()
    {
        // Lê a conta gravada no disco e avalia o passe dela agora.
        _contaLocal = _sessao.UserIdGravado;
        var passe = _sessao.PasseAgora();
        _passeAvaliado = passe;
        if (_contaLocal is not null && ValvotraId is null)
            ValvotraId = _identidade.LerParaUsuario(_contaLocal);
        return passe;
    }
    /// <summary>
    /// Example: a refresh was attempted, the state is not Validada, and a stored account exists, so
    /// the result is offline mode. Before any attempt the result is always false.
    /// </summary>
    internal bool ModoOffline =>
        _tentouOnline && _sessao.Estado != EstadoDaConta.Validada && _contaLocal is not null;
    /// <summary>
    /// A valid pass alone unlocks the catalogs, so an offline shell with a good pass keeps them.
    /// </summary>
    internal bool CatalogosLiberados =>
        _sessao.Estado == EstadoDaConta.Validada || _passeAvaliado.Valido;
    /// <summary>
    /// The band text exists only in offline mode; otherwise it is null.
    /// </summary>
    internal string? FaixaOffline => ModoOffline
        ? RegraDoPasseOffline.Faixa(_passeAvaliado, null)
        : null;
    internal AvaliacaoDoPasse PasseAvaliado => _passeAvaliado;

    /// <summary>
    /// If the refresh throws, the exception reaches the caller, _tentouOnline keeps its value and
    /// the pass is not re-evaluated.
    /// </summary>
    internal async Task<EstadoDaConta> RevalidarAsync(CancellationToken token = default)
    {
        var estado = await _sessao.RenovarSeNecessario(token);
        _tentouOnline = true;
        AvaliarPasse();
        return estado;
    }

    /// <summary>
    /// Null when the session has no token usable right now.
    /// </summary>
    internal string? AccessTokenAgora => _sessao.AcessoUtilizavelAgora();

    // A mensagem de limite de aparelhos vinda do último registro recusado (null = sem aviso).
    internal string? AvisoDeLimiteDeAparelhos { get; private set; }

    // A conta comercial de teste, se o ambiente de teste estiver ativo neste computador.
    internal ContaComercialDeTeste? ComercialDeTeste() => _seletorComercial.Teste(DateTimeOffset.UtcNow);

    // null = entrou; senão, a mensagem para a tela.
    internal async Task<string?> EntrarNoTesteAsync(string email, string senha, CancellationToken token = default)
    {
        // Re-checks the test account at call time, because the environment may have expired since
        // the screen opened.
        var teste = ComercialDeTeste();
        if (teste is null) return "O ambiente de teste não está mais ativo neste computador.";
        try
        {
            // Only authentication errors are turned into screen messages; other exceptions reach
            // the caller.
            await teste.EntrarAsync(email, senha, token);
            DiarioDaJanela.Escrever("comercial: entrou com a conta de TESTE (sessão só em memória)");
            return null;
        }
        catch (ErroDeAutenticacao ex)
        {
            return MensagensDaEntrada.Para(ex.Motivo);
        }
    }

    /// <summary>
    /// Does nothing when the test environment is no longer active.
    /// </summary>
    internal void SairDoTeste() => ComercialDeTeste()?.Sair();

    /// <summary>
    /// In the test environment the test account's token and subscription client are used and the
    /// real session is untouched. A missing test token becomes SemSessao.
    /// </summary>
    internal async Task<(DadosDoPlano? Plano, FalhaDaConsultaDoPlano? Falha)> ConsultarPlanoAsync(
        CancellationToken token = default)
    {
        var teste = ComercialDeTeste();
        if (teste is not null)
        {
            var acessoDoTeste = await teste.AcessoAsync(token);
            if (acessoDoTeste is null) return (null, FalhaDaConsultaDoPlano.SemSessao);
            try
            {
                var planoDoTeste = await teste.Assinatura.ConsultarAsync(acessoDoTeste, token);
                return (planoDoTeste, null);
            }
            catch (ErroDaAssinatura ex) { return (null, ex.Falha); }
        }

        // Any refresh failure except cancellation becomes Rede; cancellation still reaches the
        // caller.
        try
        {
            // o turno de consulta é o momento do refresh
            await _sessao.RenovarSeNecessario(token);
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { return (null, FalhaDaConsultaDoPlano.Rede); }

        // Read after the refresh, so a renewed token is the one sent.
        var requerente = AccessTokenAgora;
        if (requerente is null) return (null, FalhaDaConsultaDoPlano.SemSessao);
        try
        {
            var plano = await _assinatura.ConsultarAsync(requerente, token);
            return (plano, null);
        }
        catch (ErroDaAssinatura ex) { return (null, ex.Falha); }
    }

    // O token da sessão depois do refresh; null se a renovação falhou ou não há sessão.
    private async Task<string?> AcessoRealAsync(CancellationToken token)
    {
        // Cancellation reaches the caller; any other refresh failure yields null, and so does a
        // session without a usable token.
        try
        {
            await _sessao.RenovarSeNecessario(token);
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { return null; }
        return AccessTokenAgora;
    }

    // Sem sessão ou sem rede, a chamada responde null.
    internal async Task<IReadOnlyList<AparelhoNoPlano>?> AparelhosNoPlanoAsync(
        CancellationToken token = default)
    {
        // Null covers both a missing token and subscription or HTTP failures; other exception
        // types still reach the caller.
        try
        {
            var requerente = await AcessoRealAsync(token);
            return requerente is null
                ? null
                : await _assinatura.MeusAparelhosNoPlanoAsync(requerente, token);
        }
        catch (Exception ex) when (ex is ErroDaAssinatura or HttpRequestException) { return null; }
    }

    // Escolha explícita: gravada SÓ na confirmação do usuário — o servidor recusa excesso.
    internal async Task<bool> EscolherAparelhosAsync(
        IReadOnlyCollection<Guid> ids, CancellationToken token = default)
    {
        // False means either no token or a rejection from the server; only the exception type name
        // reaches the diary.
        try
        {
            var requerente = await AcessoRealAsync(token);
            if (requerente is null) return false;
            await _assinatura.EscolherMeusAparelhosAsync(requerente, ids, token);
            // Only the number of chosen ids is logged.
            DiarioDaJanela.Escrever($"comercial: escolha de aparelhos gravada ({ids.Count})");
            return true;
        }
        catch (Exception ex) when (ex is ErroDaAssinatura or HttpRequestException)
        {
            // a tela mantém o modo de escolha aberto; o motivo fica no diário
            DiarioDaJanela.Escrever($"comercial: escolha de aparelhos recusada ou sem conexão ({ex.GetType().Name})");
            return false;
        }
    }

    // Ativação e troca do teste grátis: gravam SÓ no aceite explícito da tela. Nulo é falha.
    internal Task<ResultadoDoTeste?> AtivarTesteAsync(string plano, CancellationToken token = default)
        => PedidoDoTeste((assinatura, acesso, t) => assinatura.AtivarTesteAsync(acesso, plano, t), token);

    internal Task<ResultadoDoTeste?> TrocarPlanoDoTesteAsync(string plano, CancellationToken token = default)
        => PedidoDoTeste((assinatura, acesso, t) => assinatura.TrocarPlanoDoTesteAsync(acesso, plano, t), token);

    /// <summary>
    /// The delegate picks the operation and gets the client and token, so activation and plan
    /// change share one routine. The test account is used first when active. Refresh failures of
    /// types other than the two caught here reach the caller.
    /// </summary>
    private async Task<ResultadoDoTeste?> PedidoDoTeste(
        Func<AssinaturaSupabase, string, CancellationToken, Task<ResultadoDoTeste>> pedir,
        CancellationToken token)
    {
        try
        {
            var teste = ComercialDeTeste();
            if (teste is not null)
            {
                var acessoDoTeste = await teste.AcessoAsync(token);
                return acessoDoTeste is null ? null : await pedir(teste.Assinatura, acessoDoTeste, token);
            }
            await _sessao.RenovarSeNecessario(token);
            var acesso = AccessTokenAgora;
            return acesso is null ? null : await pedir(_assinatura, acesso, token);
        }
        catch (Exception ex) when (ex is ErroDaAssinatura or HttpRequestException)
        {
            return null;
        }
    }

    /// <summary>
    /// Straight delegation to the session.
    /// </summary>
    internal Task<EstadoDaConta> Restaurar(CancellationToken token = default) => _sessao.Restaurar(token);

    // string? = a falha vinda do servidor (já traduzida); null = deu certo.
    // O flag diz "precisa de confirmação do e-mail".
    internal async Task<(string? Falha, bool PrecisaConfirmar)> Entrar(string email, string senha)
    {
        // Traduzir also writes the failure to the diary. PrecisaConfirmar is true only for
        // EmailNaoConfirmado.
        try
        {
            await _sessao.Entrar(email, senha);
            return (null, false);
        }
        catch (ErroDeAutenticacao ex)
        {
            return (Traduzir(ex), ex.Motivo == MotivoDaFalhaDeEntrada.EmailNaoConfirmado);
        }
    }

    /// <summary>
    /// Each call returns a new flow on the same server and key; recovery below works the same way.
    /// </summary>
    internal FluxoDaConfirmacaoDoEmail NovaConfirmacao() => new(Url, ChavePublicavel);

    // A confirmação com sucesso entrega a sessão de uma vez.
    internal void AdotarSessaoConfirmada(SessaoValvotra sessao) => _sessao.Adotar(sessao);

    internal FluxoDeRecuperacao NovaRecuperacao() => new(Url, ChavePublicavel);

    // ----- Os meus aparelhos -----

    internal Task<IReadOnlyList<AparelhoRegistrado>> RegistrarEListar(CancellationToken token = default)
        => RegistrarEListar("tela_abriu", token);

    // O registro e a lista saem do cachê quando a decisão da consulta dispensa a ida à rede;
    // depois publica o material E2EE e garante o primeiro pedido no livro.
    internal async Task<IReadOnlyList<AparelhoRegistrado>> RegistrarEListar(
        string motivo,
        CancellationToken token = default)
    {
        // Refresh errors are not caught here and reach the caller. The refresh comes first so the
        // pass and the session read next are current.
        await _sessao.RenovarSeNecessario(token);
        _tentouOnline = true;
        AvaliarPasse();
        var sessao = _sessao.SessaoAtual;
        // Without a session nothing cached is touched and the list is empty.
        if (sessao is null) return [];

        // Only a known device id for this account lets the rest run; it is also stored in
        // ValvotraId.
        var id = _identidade.ParaUsuario(sessao.UserId);
        if (id is null) return [];
        ValvotraId = id;

        // The ledger is reconciled before the decision, because an ingested event is one of the
        // reasons to query again.
        var reconciliacao = await ReconciliacaoDoLivro.RecolherEIngerirAsync(
            sessao.UserId, sessao.AccessToken, token,
            id.Value.ToString("d"), "janela");
        UltimaReconciliacaoDoLivro = reconciliacao.Texto;

        IReadOnlyList<AparelhoRegistrado>? listaRecente;
        bool registrado;
        // On an account change, the decision memory, cached list and registration flag are reset
        // together. The snapshot is taken under the lock and network work happens outside it.
        lock (_travaDaLista)
        {
            if (_contaDaLista != sessao.UserId)
            {
                _consultaDeAparelhos.Esquecer();
                _contaDaLista = sessao.UserId;
                _ultimaLista = null;
                _registradoNaConta = false;
            }
            listaRecente = _ultimaLista;
            registrado = _registradoNaConta;
        }

        // Example: opening the screen after a pass that ingested an event gives ["tela_abriu",
        // "ingeriu_evento"].
        var motivos = new List<string> { motivo };
        if (reconciliacao.Passada?.IngeriuEvento == true) motivos.Add("ingeriu_evento");
        var decisao = _consultaDeAparelhos.Decidir(motivos);
        UltimaDecisaoDaLista = decisao.Texto;

        IReadOnlyList<AparelhoRegistrado> aparelhos;
        // The cache is used only when the decision skips the network and a list exists, so the
        // first pass for an account always hits the network.
        if (!decisao.Consultar && listaRecente is not null)
        {
            aparelhos = listaRecente;
        }
        else
        {
            // Reset so that a failed registration is reported as not registered.
            registrado = false;

            try
            {
                // A registration failure does not stop the listing. Only a plan-limit message
                // updates AvisoDeLimiteDeAparelhos; other failures leave the previous notice as it
                // was.
                await _registro.Registrar(
                    id.Value,
                    IdentidadeDoAparelho.NomeLegivel(id.Value),
                    "windows",
                    sessao.AccessToken,
                    token);
                registrado = true;
                AvisoDeLimiteDeAparelhos = null;
            }
            catch (ErroDeRegistro ex)
            {
                // o limite de aparelhos é regra de plano: a mensagem humana vem de lá
                if (PlanoEAssinatura.MensagemDeLimiteDeAparelhos(ex.Message) is { } limite)
                    AvisoDeLimiteDeAparelhos = limite;
            }

            try
            {
                // A listing failure tells the decision it did not query and returns an empty list,
                // skipping key publication and the ledger request.
                aparelhos = await _registro.Listar(sessao.AccessToken, token);
            }
            catch (ErroDeRegistro)
            {
                _consultaDeAparelhos.NaoConsultou(decisao);
                return [];
            }
            _consultaDeAparelhos.Consultou(decisao);
            // Written back only if _contaDaLista still names this session's account.
            lock (_travaDaLista)
            {
                if (_contaDaLista == sessao.UserId)
                {
                    _ultimaLista = aparelhos;
                    _registradoNaConta = registrado;
                }
            }
            // The on-disk remembered-device cache for this user is written only after a successful
            // network listing.
            new CacheDeAparelhos(null, sessao.UserId).Guardar(
                aparelhos.Select(a => new AparelhoLembrado(a.ValvotraId.ToString("d"), a.Nome, a.Apelido, a.Plataforma)));
        }

        // A morada da chave é calculada antes de a tela mostrar a segurança dos pares.
        var (aparelhosAtualizados, materialPublicado) =
            await PublicarMaterialE2EE(id.Value, sessao.UserId, sessao.AccessToken, aparelhos, token);

        // Replaces the cached list with the copy carrying the newly published key, but only when a
        // list is cached for this account.
        lock (_travaDaLista)
        {
            if (_contaDaLista == sessao.UserId && _ultimaLista is not null)
                _ultimaLista = aparelhosAtualizados;
        }

        // This device's nickname comes from the list before publication and goes into the
        // presentable name.
        var rotulo = aparelhos.FirstOrDefault(a => a.ValvotraId == id)?.Apelido;
        // Pinnings are taken before and after the ledger request. Only a difference triggers a
        // trust recalculation and a background Agent reconcile that the caller does not wait for.
        var estadoAntesDoPulso = CasaDoLivro.FixacoesOuNenhuma(sessao.UserId);
        UltimoPrimeiroPedido = await GarantirPrimeiroPedido(id.Value, sessao.UserId, materialPublicado, IdentidadeDoAparelho.NomeLegivel(id.Value, rotulo), registrado, token);
        // Se o pedido mudou as fixações do livro, recalcula a confiança e avisa o Agent.
        var estadoDepoisDoPulso = CasaDoLivro.FixacoesOuNenhuma(sessao.UserId);
        if (CasaDoLivro.FixacoesDiferentes(estadoAntesDoPulso, estadoDepoisDoPulso))
        {
            RecalcularConfianca(aparelhos);
            _ = Task.Run(() => new AgentClient().ReconciliarLivro());
        }
        // Returns the updated list even when the cache was not updated.
        return aparelhosAtualizados;
    }

    /// <summary>
    /// Set when a first-device attempt ends indeterminate; cleared once the local key is found
    /// approved.
    /// </summary>
    internal bool PrimeiroAparelhoPorConfirmar { get; private set; }

    /// <summary>
    /// A ledger counts as empty only with no pending migration, an empty root, no events and no
    /// account pinnings.
    /// </summary>
    private static bool LivroVirgem(ArmazemComWAL<EstadoDoLivro> armazem)
    {
        var estado = armazem.Ler();
        return !estado.PrecisaMigracao
            && estado.Raiz.Length == 0
            && estado.Eventos.Count == 0
            && estado.FixacoesDaConta.Count == 0;
    }

    /// <summary>
    /// Stores "Desfecho · Detalhe" for the screen, sets the confirmation flag only for
    /// INDETERMINADO, and logs the outcome's diary line.
    /// </summary>
    private void RegistrarPrimeiroAparelho(PrimeiroAparelhoAutomatico.Resultado r)
    {
        UltimoPrimeiroAparelho = $"{r.Desfecho} · {r.Detalhe}";
        PrimeiroAparelhoPorConfirmar = r.Desfecho ==
            PrimeiroAparelhoAutomatico.Desfecho.INDETERMINADO;
        DiarioDaJanela.Escrever(r.LinhaDoDiario());
    }

    /// <summary>
    /// Updated only inside GarantirPrimeiroPedido's ledger path, after each approval check.
    /// </summary>
    internal bool AutorizadoComChaveAtual { get; private set; }

    // Uma abertura do cofre por conta, reaproveitada pela busca.
    internal Correio? CorreioDaBusca()
    {
        // Returns the mailbox already built if there is one. Otherwise it needs both UserId and
        // ValvotraId; a missing identity returns null without caching, so the next call tries
        // again. Errors from the guard reach the caller.
        lock (_travaDaBusca)
        {
            if (_correioDaBusca != null) return _correioDaBusca;
            var conta = UserId;
            if (conta is null || ValvotraId is not { } id) return null;
            var guarda = ConfiancaDoAgente.GuardaSomenteLeitura(conta);
            var identidade = guarda.AbrirSomenteLeitura(conta, id).Identidade;
            if (identidade is null) return null;
            _cofreDaBusca = new Cofre(identidade, guarda.LerFixacao(identidade));
            _correioDaBusca = new Correio(_cofreDaBusca);
            return _correioDaBusca;
        }
    }

    /// <summary>
    /// Runs the full pass with the reason "presenca_desconhecida".
    /// </summary>
    internal async Task ReconciliarAsync(CancellationToken token = default)
        => await RegistrarEListar("presenca_desconhecida", token);

    /// <summary>
    /// The list is cached only if the account still matches. Consultou is then called without a
    /// decision, and the list is returned either way.
    /// </summary>
    private IReadOnlyList<AparelhoRegistrado> AnotarListaDaAcao(
        string? userId,
        IReadOnlyList<AparelhoRegistrado> lista)
    {
        lock (_travaDaLista)
        {
            if (_contaDaLista != userId) return lista;
            _ultimaLista = lista;
        }
        _consultaDeAparelhos.Consultou();
        return lista;
    }

    // Garante, uma vez por processo, o primeiro pedido deste aparelho no livro de autorização;
    // quando a chave local ainda não está aprovada, tenta antes entrar como primeiro aparelho.
    private async Task<string> GarantirPrimeiroPedido(
        Guid id, string userId, (string ChavePublica, uint Epoca)? material, string nomeParaApresentar, bool registradoNaConta, CancellationToken token)
    {
        // Without published material no ledger entry is made. An empty local ledger is recorded as
        // INDETERMINADO; a missing or unreadable ledger counts as not empty and gives
        // NAO_E_O_PRIMEIRO.
        if (material is not { } publicado)
        {
            // Sem material publicado não há entrada no livro; só anota o estado.
            bool virgem;
            try
            {
                var livroLocal = CasaDoLivro.AbrirDaContaOuNulo(userId);
                virgem = livroLocal is not null && LivroVirgem(livroLocal);
            }
            catch (Exception)
            {
                virgem = false;
            }
            RegistrarPrimeiroAparelho(virgem
                ? new PrimeiroAparelhoAutomatico.Resultado(PrimeiroAparelhoAutomatico.Desfecho.INDETERMINADO,
                    "aparelho ainda não registrado na conta")
                : new PrimeiroAparelhoAutomatico.Resultado(PrimeiroAparelhoAutomatico.Desfecho.NAO_E_O_PRIMEIRO,
                    "livro local existente"));
            return "sem-material-publicado";
        }
        // From here on, every exit returns a status string, and failures become "indisponivel:"
        // plus the exception type name.
        var (chavePublica, epoca) = publicado;
        try
        {
            // Inside the body, a missing ledger or signing key returns a status string without
            // touching the ledger.
            return await _primeiroPedido.ExecutarAsync(async () =>
            {
                var armazem = CasaDoLivro.AbrirDaContaOuNulo(userId);
                if (armazem is null) return "sem-livro";
                // The signer is disposed in the inner finally on every exit, including the early
                // return when there is no key.
                var assinador = AssinaturaDoAparelho.AbrirOuCriar(userId);
                try
                {
                    if (assinador is null) return "sem-chave-de-assinatura";
                    // "eu" ties the device id, epoch and public key to this device's ledger
                    // signer; approval is checked against it.
                    var eu = IdentidadeDoRegistro.Montar(id, epoca, chavePublica, assinador.ParaOLivro());
                    var autoridade = FabricaDaAutoridade.Abrir(armazem, eu, userId);
                    // The token is read through a lambda so each send uses whatever token is
                    // current at that moment.
                    var caixa = new CaixaPostalDoSupabase(
                        new CorreioDeEventos(Url, ChavePublicavel),
                        new CorreioDeSolicitacoes(Url, ChavePublicavel),
                        () => AccessTokenAgora);
                    var orquestrador = new OrquestradorDoLivro(autoridade, caixa, userId, userId);
                    // A key not yet approved first tries to enter as the account's first device,
                    // using whether registration succeeded.
                    if (!ChaveLocalAprovada(autoridade, eu))
                    {
                        PrimeiroAparelhoAutomatico.Resultado fechadura;
                        try
                        {
                            fechadura = await orquestrador.EntrarComoPrimeiroSeForAsync(
                                new PublicacaoDaAncora(Url, ChavePublicavel),
                                () => AccessTokenAgora,
                                registradoNaConta,
                                token);
                        }
                        catch (Exception erro) when (erro is not OperationCanceledException)
                        {
                            // Any failure except cancellation is treated as indeterminate, with
                            // the exception type name as the detail.
                            fechadura = new PrimeiroAparelhoAutomatico.Resultado(
                                PrimeiroAparelhoAutomatico.Desfecho.INDETERMINADO,
                                $"falha: {erro.GetType().Name}");
                        }
                        RegistrarPrimeiroAparelho(fechadura);
                        // Indeterminado = o servidor pode ter aplicado sem a resposta chegar.
                        if (fechadura.Desfecho == PrimeiroAparelhoAutomatico.Desfecho.INDETERMINADO)
                        {
                            AutorizadoComChaveAtual = false;
                            return PrimeiroAparelhoIndeterminado;
                        }
                        // When a root was created, the authority is reopened to see it and
                        // approval is recomputed; the ordinary request is skipped. Any other
                        // outcome falls through to it.
                        if (fechadura.CriouRaiz)
                        {
                            autoridade = FabricaDaAutoridade.Abrir(armazem, eu, userId);
                            AutorizadoComChaveAtual = ChaveLocalAprovada(autoridade, eu);
                            return $"primeiro-aparelho:{fechadura.Desfecho}";
                        }
                    }
                    else
                    {
                        // Already approved, so there is no first device to confirm.
                        PrimeiroAparelhoPorConfirmar = false;
                    }
                    // The ordinary first request carries the presentable name for other devices to
                    // see.
                    var resultado = await new OrquestradorDoLivro(autoridade, caixa, userId, userId)
                    {
                        NomeParaApresentar = nomeParaApresentar
                    }.GarantirPrimeiroPedidoAsync(token);
                    // Relê a autorização do mesmo livro se a chave ainda não aparece aprovada.
                    if (!ChaveLocalAprovada(autoridade, eu))
                    {
                        // Reopened from the same store so that an approval written by the request
                        // becomes visible.
                        autoridade = FabricaDaAutoridade.Abrir(armazem, eu, userId);
                    }
                    // Pedido de atualização só para quem já tem fixação na conta.
                    if (autoridade.FixacoesDaConta().ContainsKey(eu.ValvotraId))
                    {
                        var atualizacao = await new OrquestradorDoLivro(autoridade, caixa, userId, userId)
                        {
                            NomeParaApresentar = nomeParaApresentar
                        }.GarantirPedidoDeAtualizacaoAsync(token);
                        // Example: "ok" becomes "ok; atualizacao: pedido-enviado";
                        // "atualizacao-em-dia" adds nothing.
                        if (atualizacao != "atualizacao-em-dia") resultado += $"; atualizacao: {atualizacao}";
                    }
                    // The final approval check uses the latest authority instance.
                    AutorizadoComChaveAtual = ChaveLocalAprovada(autoridade, eu);
                    return resultado;
                }
                finally { assinador?.Dispose(); }
            }, "em-andamento");
        }
        catch (OperationCanceledException) { return "indisponivel:cancelado"; }
        catch (Exception ex) { return $"indisponivel:{ex.GetType().Name}"; }
    }

    /// <summary>
    /// Null unless the last identity opening gave a reason for having no E2EE.
    /// </summary>
    internal LorsaNex.E2EE.MotivoSemE2EE? SemE2EE { get; private set; }

    // A identidade E2EE é deste APARELHO; a chave pública é publicada no registro com a época
    // a publicar. Devolve a lista (atualizada se publicou) e o material, ou null sem material.
    private async Task<(IReadOnlyList<AparelhoRegistrado> Lista, (string ChavePublica, uint Epoca)? Material)>
        PublicarMaterialE2EE(
        Guid id, string userId, string accessToken, IReadOnlyList<AparelhoRegistrado> aparelhos,
        CancellationToken token)
    {
        // "meu" is this device's server entry; "empenho" is the epoch pinned for it in the ledger,
        // if any.
        var meu = aparelhos.FirstOrDefault(a => a.ValvotraId == id);
        var empenho = CasaDoLivro.FixacoesOuNenhuma(userId).TryGetValue(id.ToString("d"), out var fixacao)
            ? (uint?)fixacao.Epoca : null;
        // The epoch to publish comes from the server epoch and the pinned epoch. The last argument
        // says whether the server already holds a key.
        var aberta = new IdentidadeDoValvotra(
                IdentidadeDoValvotra.CaminhoPadrao(userId))
            .AbrirOuCriar(
                userId, id,
                IdentidadeDoValvotra.EpocaAPublicar(meu?.Epoca, empenho),
                meu?.ChavePublica is not null);
        SemE2EE = aberta.Motivo;
        OndeMoraAChave = aberta.OndeMora;
        var identidade = aberta.Identidade;
        // No identity means no material, and the list comes back unchanged.
        if (identidade is null) return (aparelhos, null);
        // The key is disposed when the method ends, after pinning and publication.
        using var _ = identidade.Chave;
        // Peers are pinned even when nothing needs publishing.
        FixarPares(identidade, userId, id, aparelhos);
        var chave = Convert.ToBase64String(identidade.Chave.Publica);
        // If the server already has the same key and epoch, publishing is skipped but the material
        // is still returned.
        if (meu?.ChavePublica == chave && meu?.Epoca == identidade.Epoca) return (aparelhos, (chave, identidade.Epoca));
        // A publish failure returns no material, which sends GarantirPrimeiroPedido down its
        // no-material path.
        try { await _registro.PublicarMaterial(id, chave, identidade.Epoca, accessToken, token); }
        catch (ErroDeRegistro) { return (aparelhos, null); }
        // A new list where only this device's entry carries the new key and epoch.
        var atualizados = new List<AparelhoRegistrado>();
        atualizados.AddRange(aparelhos.Select(a =>
            a.ValvotraId == id ? a with { ChavePublica = chave, Epoca = identidade.Epoca } : a));
        var lista = atualizados;
        return (lista, (chave, identidade.Epoca));
    }

    // O material público local (chave e época), ou null se não houver.
    internal (string ChavePublica, uint Epoca)? MaterialLocal()
    {
        // Any failure, or a missing device id, account or identity, yields null.
        try
        {
            if (ValvotraId is not { } id || UserId is not { } userId) return null;
            var identidade = ConfiancaDoAgente.GuardaSomenteLeitura(userId).AbrirSomenteLeitura(userId, id).Identidade;
            if (identidade is null) return null;
            using (identidade.Chave)
            {
                return (Convert.ToBase64String(identidade.Chave.Publica), identidade.Epoca);
            }
        }
        catch (Exception) { return null; }
    }

    // Recalcula a segurança dos pares com a identidade local, sem rede.
    internal void RecalcularConfianca(IReadOnlyList<AparelhoRegistrado> aparelhos)
    {
        // Uses only the local identity and ledger pinnings. Any failure leaves SegurancaDosPares
        // as it was.
        try
        {
            if (ValvotraId is not { } id || UserId is not { } userId) return;
            var identidade = ConfiancaDoAgente.GuardaSomenteLeitura(userId).AbrirSomenteLeitura(userId, id).Identidade;
            if (identidade is null) return;
            using (identidade.Chave)
            {
                FixarPares(identidade, userId, id, aparelhos);
            }
        }
        catch (Exception) { }
    }

    // ----- Confiança entre aparelhos -----

    private void FixarPares(
        Identidade identidade, string userId, Guid meuId, IReadOnlyList<AparelhoRegistrado> aparelhos)
    {
        // The read, evaluation and write all happen under the per-user pinning lock. Each other
        // device gets either its evaluated safety or SemMaterial, and this device is skipped.
        TravaDaFixacao.Executar(userId, () =>
        {
            var cartao = new IdentidadeDoValvotra(
                IdentidadeDoValvotra.CaminhoPadrao(userId));
            // Leitura + fixação debaixo da mesma trava.
            var fixacao = cartao.LerFixacao(identidade);
            var retrato = TravaDaFixacao.Retrato(fixacao);
            var confianca = new Cofre(identidade, fixacao);
            var seguras = new Dictionary<Guid, SegurancaDoPar>();
            var conhecidas = CasaDoLivro.FixacoesOuNenhuma(userId);
            foreach (var outro in aparelhos)
            {
                if (outro.ValvotraId == meuId) continue;
                seguras[outro.ValvotraId] = outro.Material is { } publicado
                    ? SegurancaDoPar.Aplicar(publicado, confianca, conhecidas)
                    : new SegurancaDoPar.SemMaterial();
            }
            // Replaced as a whole dictionary, so readers never see a half-filled map.
            SegurancaDosPares = seguras;
            _cofreDaBusca?.RecarregarDe(confianca.Fixacao);
            // Só grava se a fixação mudou; o Agent em execução a toma na passada do livro.
            if (!string.Equals(retrato, TravaDaFixacao.Retrato(confianca.Fixacao), StringComparison.Ordinal)
                && cartao.Gravar(identidade, confianca.Fixacao))
                _ = Task.Run(() => new AgentClient().ReconciliarLivro());
        });
    }

    // ----- O token para o relay -----
    internal async Task<CredencialDeRelay?> CredencialParaRelay(CancellationToken token = default)
    {
        // Refresh errors reach the caller. Without a session the result is null; otherwise it
        // carries the user id, token and expiry.
        await _sessao.RenovarSeNecessario(token);
        var sessao = _sessao.SessaoAtual;
        return sessao is null ? null
            : new CredencialDeRelay(sessao.UserId, sessao.AccessToken, sessao.ExpiraEm);
    }

    // ----- Remover e renomear -----
    internal async Task<IReadOnlyList<AparelhoRegistrado>> Renomear(
        Guid valvotraId, string? apelido, CancellationToken token = default)
    {
        // Uses the current session without a refresh. A rename failure is ignored and the list is
        // still reloaded; a listing failure returns an empty list.
        var sessao = _sessao.SessaoAtual;
        if (sessao is null) return [];
        try { await _registro.Renomear(valvotraId, apelido, sessao.AccessToken, token); }
        catch (ErroDeRegistro) { }
        try
        {
            // Captura do UserId antes da leitura: a lista fica na conta que pediu.
            var userId = sessao.UserId;
            var lista = await _registro.Listar(sessao.AccessToken, token);
            return AnotarListaDaAcao(userId, lista);
        }
        catch (ErroDeRegistro) { return []; }
    }

    // Revoga um aparelho no livro de autorização assinado por este aparelho.
    internal async Task<string> RevogarNoLivroAsync(
        string alvo, AcaoHumanaLocal toque, CancellationToken token = default)
    {
        // Refuses without an account or device id, and also when no local public material can be
        // read.
        if (ValvotraId is not { } id || UserId is not { } userId)
            return "recusado-sem-conta";
        if (MaterialLocal() is not { } material)
            return "recusado-nao-sou-autorizado";
        var (chavePublica, epoca) = material;
        var armazem = CasaDoLivro.AbrirDaContaOuNulo(userId);
        // Without a ledger for this account the refusal is the same as having no account.
        if (armazem is null) return "recusado-sem-conta";
        var assinador = AssinaturaDoAparelho.AbrirOuCriar(userId);
        try
        {
            if (assinador is null) return "recusado-nao-sou-autorizado";
            var eu = IdentidadeDoRegistro.Montar(id, epoca, chavePublica, assinador.ParaOLivro());
            var autoridade = FabricaDaAutoridade.Abrir(armazem, eu, userId);
            var caixa = new CaixaPostalDoSupabase(
                new CorreioDeEventos(Url, ChavePublicavel),
                new CorreioDeSolicitacoes(Url, ChavePublicavel),
                () => AccessTokenAgora);
            // The signer is disposed in the finally, whatever RemoverAsync returns or throws.
            var resultado = await new OrquestradorDoLivro(autoridade, caixa, userId, userId)
                .RemoverAsync(alvo, toque, token);
            // o Agent reconcilia o livro depois, sem segurar a resposta
            _ = Task.Run(() => new AgentClient().ReconciliarLivro());
            return resultado;
        }
        finally { assinador?.Dispose(); }
    }

    /// <summary>
    /// Same shape as Renomear: a removal failure is ignored, and the reloaded list is cached only
    /// for the account that asked.
    /// </summary>
    internal async Task<IReadOnlyList<AparelhoRegistrado>> Remover(
        Guid valvotraId, CancellationToken token = default)
    {
        var sessao = _sessao.SessaoAtual;
        if (sessao is null) return [];
        try { await _registro.Remover(valvotraId, sessao.AccessToken, token); }
        catch (ErroDeRegistro) { }
        try
        {
            // Captura do UserId antes da leitura: a lista fica na conta que pediu.
            var userId = sessao.UserId;
            var lista = await _registro.Listar(sessao.AccessToken, token);
            return AnotarListaDaAcao(userId, lista);
        }
        catch (ErroDeRegistro) { return []; }
    }

    /// <summary>
    /// Clears the session, the stored account, the pass, the device id and the search objects. The
    /// device list cache is left alone and resets when RegistrarEListar sees a different account.
    /// </summary>
    internal void Sair()
    {
        _sessao.Sair();
        _contaLocal = null;
        _passeAvaliado = new AvaliacaoDoPasse(SituacaoDoPasse.SemSessao, null);
        ValvotraId = null;
        lock (_travaDaBusca)
        {
            _correioDaBusca = null;
            _cofreDaBusca = null;
        }
    }

    // Os dois jeitos conhecidos de reclamar (e-mail já registrado, senha curta) viram
    // linguagem do produto; o resto segue na voz do MensagensDaEntrada.
    private static string? Traduzir(ErroDeAutenticacao erro)
    {
        // Every failure is logged before it is translated.
        DiarioDaJanela.Escrever("Conta: " + erro.ParaDiario("entrar"));
        // These text matches apply only to SolicitacaoInvalida and ignore case; everything else
        // uses MensagensDaEntrada.
        if (erro.Motivo == MotivoDaFalhaDeEntrada.SolicitacaoInvalida
            && erro.Message.Contains("already registered", StringComparison.OrdinalIgnoreCase))
            return "Já existe uma conta com este e-mail. Escolha Entrar.";
        if (erro.Motivo == MotivoDaFalhaDeEntrada.SolicitacaoInvalida
            && erro.Message.Contains("Password should be", StringComparison.OrdinalIgnoreCase))
            return "A senha precisa ter pelo menos 6 caracteres.";
        return MensagensDaEntrada.Para(erro.Motivo);
    }

    /// <summary>
    /// Looks up this device's pinning, using the default when it is absent, and asks the
    /// orchestrator whether it approves the current key.
    /// </summary>
    private static bool ChaveLocalAprovada(AutoridadeDaConta autoridade, IdentidadeDaConta eu)
        => OrquestradorDoLivro.ChaveAtualAprovada(
            autoridade.FixacoesDaConta().GetValueOrDefault(eu.ValvotraId), eu);
}
