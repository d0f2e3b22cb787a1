namespace LorsaNex.Conta;

/// <summary>
/// A sessão da conta neste processo: restaura a gravada, renova antes de vencer, entra, sai e
/// emite o passe offline a cada confirmação do servidor. Uma renovação recusada de vez acaba a
/// sessão; rede ou serviço fora deixam a sessão gravada como <see cref="EstadoDaConta.NaoValidada"/>.
/// </summary>
internal sealed class ServicoDeSessao
{
    /// <summary>O diário de quem não recebeu um pelo construtor (o Agent liga o dele na partida).</summary>
    internal static Action<string>? Diario { get; set; }

    private readonly AutenticacaoSupabase _auth;
    private readonly IArmazenamentoDeSessao _armazenamento;
    private readonly Action<string>? _diario;
    private readonly GuardaDoPasse? _guarda;
    private readonly SemaphoreSlim _exclusivo = new(1, 1);

    // Muda a cada Adotar/Sair: uma renovação que termina depois disso não ressuscita a sessão antiga.
    private int _geracao;

    internal ServicoDeSessao(
        AutenticacaoSupabase auth,
        IArmazenamentoDeSessao armazenamento,
        Action<string>? diario = null,
        GuardaDoPasse? guarda = null)
    {
        _auth = auth;
        _armazenamento = armazenamento;
        _diario = diario;
        _guarda = guarda;
    }

    internal EstadoDaConta Estado { get; private set; } = EstadoDaConta.SemSessao;

    internal SessaoValvotra? SessaoAtual { get; private set; }

    internal bool TemSessaoGravada => SessaoAtual is not null || _armazenamento.Ler() is not null;

    internal string? UserIdGravado => SessaoAtual?.UserId ?? _armazenamento.Ler()?.UserId;

    /// <summary>Lê a sessão gravada e a confirma com o servidor.</summary>
    internal async Task<EstadoDaConta> Restaurar(CancellationToken token = default)
    {
        SessaoAtual ??= _armazenamento.Ler();
        return await RenovarSeNecessario(token);
    }

    /// <summary>
    /// Renova a sessão se ela está perto de vencer ou ainda não foi confirmada nesta execução.
    /// Não lança por falha do servidor: o estado diz o que houve.
    /// </summary>
    internal async Task<EstadoDaConta> RenovarSeNecessario(CancellationToken token = default)
    {
        await _exclusivo.WaitAsync(token);
        try
        {
            var atual = SessaoAtual ??= _armazenamento.Ler();
            if (atual is null)
                return Estado = EstadoDaConta.SemSessao;
            if (Estado == EstadoDaConta.Validada && !atual.PrecisaRenovar)
                return Estado;

            var geracao = _geracao;
            try
            {
                var renovada = await _auth.Renovar(atual.RefreshToken, token);
                if (geracao == _geracao)
                    Confirmada(renovada);
            }
            catch (ErroDeAutenticacao ex) when (ex.RecusaDefinitivaDaRenovacao)
            {
                Escrever("Conta: " + ex.ParaDiario("renovar") + " — sessão encerrada");
                if (geracao == _geracao)
                    Esquecer();
            }
            catch (ErroDeAutenticacao ex)
            {
                Escrever("Conta: " + ex.ParaDiario("renovar"));
                if (geracao == _geracao)
                    Estado = EstadoDaConta.NaoValidada;
            }
            return Estado;
        }
        finally
        {
            _exclusivo.Release();
        }
    }

    /// <summary>Entra com e-mail e senha. Lança <see cref="ErroDeAutenticacao"/> na recusa.</summary>
    internal async Task Entrar(string email, string senha)
    {
        var sessao = await _auth.Entrar(email, senha);
        Adotar(sessao);
    }

    /// <summary>Adota uma sessão que acabou de vir do servidor (entrada ou confirmação do e-mail).</summary>
    internal void Adotar(SessaoValvotra sessao)
    {
        Interlocked.Increment(ref _geracao);
        Confirmada(sessao);
    }

    internal void Sair()
    {
        Interlocked.Increment(ref _geracao);
        Esquecer();
    }

    /// <summary>O token de acesso enquanto ele não venceu; null sem sessão ou vencido.</summary>
    internal string? AcessoUtilizavelAgora() => SessaoAtual is { Expirado: false } sessao ? sessao.AccessToken : null;

    /// <summary>O passe offline da conta gravada, avaliado agora.</summary>
    internal AvaliacaoDoPasse PasseAgora()
    {
        var conta = UserIdGravado;
        if (conta is null)
            return new AvaliacaoDoPasse(SituacaoDoPasse.SemSessao, null);
        return _guarda?.Avaliar(conta) ?? new AvaliacaoDoPasse(SituacaoDoPasse.Ausente, null);
    }

    private void Confirmada(SessaoValvotra sessao)
    {
        SessaoAtual = sessao;
        Estado = EstadoDaConta.Validada;
        try
        {
            _armazenamento.Gravar(sessao);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            Escrever($"Conta: a sessão não foi gravada ({ex.GetType().Name}); vale só nesta execução.");
        }
        _guarda?.Emitir(sessao.UserId);
    }

    private void Esquecer()
    {
        SessaoAtual = null;
        Estado = EstadoDaConta.SemSessao;
        _armazenamento.Apagar();
        _guarda?.Apagar();
    }

    private void Escrever(string linha) => (_diario ?? Diario)?.Invoke(linha);
}
