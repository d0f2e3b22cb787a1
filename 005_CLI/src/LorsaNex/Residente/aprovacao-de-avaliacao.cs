using System.Text.Json;
using LorsaNex.Conta;
using LorsaNex.E2EE;
using Valvotra.Autorizacao;

namespace LorsaNex.Residente;

/// <summary>
/// Periodic listener that runs the evaluation approver over this account's ledger and logs only
/// changes of outcome.
/// </summary>
internal sealed class AprovacaoDeAvaliacaoDoAgente
{
    private readonly Func<CancellationToken, Task<CredencialDaConta?>> _credencial;
    private readonly Func<CancellationToken, Task<string>> _reconciliar;
    private readonly IdentidadeDoAparelho _identidade;
    private readonly Func<string?> _configuracao;
    private readonly Action<string> _registrar;
    /// <summary>
    /// Null until the first Anotar, which is why the first outcome is always written.
    /// </summary>
    private string? _ultimoDesfecho;
    private readonly AprovadorDeAvaliacao _aprovador = new AprovadorDeAvaliacao();

    internal AprovacaoDeAvaliacaoDoAgente(
        Func<CancellationToken, Task<CredencialDaConta?>> credencial,
        Func<CancellationToken, Task<string>> reconciliar,
        IdentidadeDoAparelho identidade,
        Action<string> registrar,
        Func<string?>? configuracao = null)
    {
        _credencial = credencial;
        _reconciliar = reconciliar;
        _identidade = identidade;
        _registrar = registrar;
        _configuracao = configuracao ?? (() => ConfiguracaoDeAvaliacao.UserId());
    }

    /// <summary>De vinte em vinte segundos: cada passada lê o que o Supabase <i>tem</i>.</summary>
    internal static readonly TimeSpan Intervalo = TimeSpan.FromSeconds(20);

    /// <summary>Repete a passada a cada <see cref="Intervalo"/> até o cancelamento; uma falha fica
    /// anotada e a escuta segue.</summary>
    internal async Task RunAsync(CancellationToken token)
    {
        try
        {
            // The first pass runs immediately, before any tick. Later passes follow every
            // Intervalo, and PeriodicTimer coalesces ticks missed during a long pass instead of
            // queuing them.
            using var relogio = new PeriodicTimer(Intervalo);
            do
            {
                try
                {
                    await PassadaAsync(token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception e)
                {
                    // Logged by type name only, and the loop continues. Repeated identical
                    // failures are written once because Anotar skips unchanged outcomes.
                    Anotar($"falha ({e.GetType().Name})");
                }
            }
            while (await relogio.WaitForNextTickAsync(token).ConfigureAwait(false));
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }

    /// <summary>Uma passada inteira. Devolve o motivo em texto — o que coube na passada não é erro.</summary>
    internal async Task<string> PassadaAsync(CancellationToken token)
    {
        var configurada = _configuracao();
        // Silent when unconfigured, except as the very first outcome.
        if (configurada is null)
            return Anotar("sem-configuracao", silencioso: true);

        var cred = await _credencial(token).ConfigureAwait(false);
        if (cred is null)
            return Anotar("sem-sessao-coerente");
        // Lowercased so identity, key store and ledger lookups below share one spelling; the
        // comparison with the configured id ignores case anyway.
        var userId = cred.UserId.ToLowerInvariant();
        if (!string.Equals(configurada, userId, StringComparison.OrdinalIgnoreCase))
            return Anotar("sem-configuracao (configuracao de outra conta)");

        if (_identidade.LerParaUsuario(userId) is not { } deviceId)
            return Anotar("sem-identidade");
        // Somente leitura de propósito: quem CRIA a identidade do aparelho é o Conectar.
        // Esta escuta nunca pode gerar uma chave nova.
        var identidade = ConfiancaDoAgente.GuardaSomenteLeitura(userId)
            .AbrirSomenteLeitura(userId, deviceId).Identidade;
        if (identidade is null)
            return Anotar("sem-material-local");
        string ed25519;
        uint epoca;
        // Only the base64 public key and the epoch are needed below, so the key is disposed right
        // after reading them.
        using (identidade.Chave)
        {
            ed25519 = Convert.ToBase64String(identidade.Chave.Publica);
            epoca = identidade.Epoca;
        }

        // O Livro da conta e a identidade DESTE aparelho nele.
        if (CasaDoLivro.AbrirDaContaOuNulo(userId) is not { } livro)
            return Anotar("sem-livro");
        // A assinatura de registro <b>desta</b> máquina.
        var assinador = AssinaturaDoAparelho.AbrirExistente(userId);
        // The finally disposes the signer on every exit, including the early returns inside the
        // try.
        try
        {
            if (assinador is null)
                return Anotar("sem-chave-de-assinatura");
            var eu = IdentidadeDoRegistro.Montar(deviceId, epoca, ed25519, assinador.ParaOLivro());
            var autoridade = FabricaDaAutoridade.Abrir(livro, eu, userId);

            var correio = new CaixaPostalDoSupabase(
                new CorreioDeEventos(Environment.GetEnvironmentVariable("VALVOTRA_SERVIDOR") ?? "https://servidor.example", "SUPABASE_PUBLISHABLE_KEY"),
                new CorreioDeSolicitacoes(Environment.GetEnvironmentVariable("VALVOTRA_SERVIDOR") ?? "https://servidor.example", "SUPABASE_PUBLISHABLE_KEY"),
                () => cred.AccessToken);
            var orquestrador = new OrquestradorDoLivro(autoridade, correio, userId, userId)
            {
                PapelDaSincronizacao = "agent"
            };

            var passada = await _aprovador.PassadaAsync(
                orquestrador,
                new Fonte(userId, configurada, cred.AccessToken,
                    new CorreioDeAvaliacao(Environment.GetEnvironmentVariable("VALVOTRA_SERVIDOR") ?? "https://servidor.example", "SUPABASE_PUBLISHABLE_KEY")),
                token)
                .ConfigureAwait(false);
            // These two outcomes return without Anotar, so they neither log nor replace
            // _ultimoDesfecho.
            if (passada.Motivo is "ocupado" or "sem-novidade")
                return passada.Motivo;

            foreach (var (pedido, raiz) in passada.Aprovados)
                _registrar($"AVALIAÇÃO — pedido {pedido[..Math.Min(8, pedido.Length)]}: {raiz}");

            // Depois de haver aprovação, o Livro é reconciliado já.
            if (passada.Aprovados.Count > 0)
            {
                // Runs only when something was approved. Its result is written directly, not
                // through Anotar, so it is logged every time.
                var re = await _reconciliar(token).ConfigureAwait(false);
                _registrar($"AVALIAÇÃO — Livro reconciliado depois da aprovação: {re}");
            }

            // An "ok" outcome carries the counters, so a change in any counter counts as a new
            // outcome and is logged.
            return Anotar(passada.Motivo == "ok"
                ? $"ok · pendentes={passada.Pendentes} sem-declaracao={passada.SemDeclaracao} declaracao-invalida={passada.DeclaracaoInvalida}"
                : passada.Motivo);
        }
        finally
        {
            assinador?.Dispose();
        }
    }

    /// <summary>
    /// Anota na cola a <b>mudança</b> do desfecho, não a batida — duas contenções "ok" seguidas não
    /// são nada, e quarenta linhas de nada empurram para fora a aprovação de verdade. A primeira
    /// anotação sai sempre, mesmo a silenciosa.
    /// </summary>
    private string Anotar(string desfecho, bool silencioso = false)
    {
        // Example: outcomes "ok", "ok", "falha (X)", "ok" write three lines.
        if (desfecho != _ultimoDesfecho)
        {
            var primeira = _ultimoDesfecho is null;
            _ultimoDesfecho = desfecho;
            if (!silencioso || primeira)
                _registrar($"AVALIAÇÃO — aprovação automática: {desfecho}");
        }
        return desfecho;
    }

    /// <summary>A sessão, a configuração e o correio que a avaliação pede, e nada além do que pede.
    /// O token de acesso é o da sessão desta passada.</summary>
    private sealed class Fonte : IFonteDaAvaliacao
    {
        private readonly string? _accessToken;
        private readonly CorreioDeAvaliacao _correio;
        public Fonte(string? userId, string? configurada, string? accessToken,
            CorreioDeAvaliacao correio)
        {
            UserIdDaSessao = userId;
            UserIdDaConfiguracao = configurada;
            _accessToken = accessToken;
            _correio = correio;
        }

        public string? UserIdDaSessao { get; }
        public string? UserIdDaConfiguracao { get; }

        public Task<bool?> MarcaAtivaAsync(CancellationToken token)
            => _correio.MarcaAtivaAsync(UserIdDaSessao!, _accessToken, token);

        public Task<IReadOnlyList<(string JsonCanonicoP3000, string AssinaturaAut)>> DeclaracoesAsync(CancellationToken token)
            => _correio.DeclaracoesAsync(UserIdDaSessao!, _accessToken, token);

        public async Task<string?> DigitalDosPedidosAsync(CancellationToken token)
            => await _correio.DigitalDosPedidosAsync(UserIdDaSessao!, _accessToken, token);
    }
}
