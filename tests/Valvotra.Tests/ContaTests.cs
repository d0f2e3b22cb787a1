/*
 * Tests the account rules against in-memory stores and a canned HTTP handler, so nothing touches
 * disk or network. The offline pass guard reads and writes through IArmazenamentoDoPasse and takes
 * the time from a delegate. Each test moves time by reassigning the local that the delegate
 * captures. The session service sits on AutenticacaoSupabase, whose HttpClient answers every
 * request with one fixed status and body, which drives its renewal-failure paths.
 */
using System.Net;
using LorsaNex.Conta;

namespace Valvotra.Tests;

/// <summary>
/// As regras da conta em que o resto se apoia: quando a sessão pede renovação, o passe offline de
/// 30 dias (e o relógio que volta), e o que uma falha de entrada quer dizer.
/// </summary>
public sealed class ContaTests
{
    /// <summary>
    /// Seconds in a day (24 × 3600); every pass amount below is in seconds, so 10 * Dia is 864000.
    /// </summary>
    private const long Dia = 86400;

    /// <summary>
    /// The field is open to the tests so they can inspect what the guard wrote, and Apagar nulls it
    /// so removal can be asserted.
    /// </summary>
    private sealed class PasseEmMemoria : IArmazenamentoDoPasse
    {
        internal PasseOffline? Passe;
        public PasseOffline? Ler() => Passe;
        public void Gravar(PasseOffline passe) => Passe = passe;
        public void Apagar() => Passe = null;
    }

    /// <summary>
    /// Tests seed Sessao before building the service and check afterwards whether it was kept or
    /// cleared.
    /// </summary>
    private sealed class SessaoEmMemoria : IArmazenamentoDeSessao
    {
        internal SessaoValvotra? Sessao;
        public SessaoValvotra? Ler() => Sessao;
        public void Gravar(SessaoValvotra sessao) => Sessao = sessao;
        public void Apagar() => Sessao = null;
    }

    /// <summary>
    /// Ignores the request and always returns the same status and body, so the client's error
    /// handling runs without a server.
    /// </summary>
    private sealed class Responde(HttpStatusCode status, string corpo) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage pedido, CancellationToken token) =>
            Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(corpo) });
    }

    [Fact]
    public void SessaoPedeRenovacaoAntesDeVencer()
    {
        var folgada = new SessaoValvotra("u", "a", "r", DateTimeOffset.UtcNow.AddHours(1));
        // With two minutes left the session must renew but is not yet expired, so the renewal
        // margin lies above two minutes and at or below one hour.
        var perto = folgada with { ExpiraEm = DateTimeOffset.UtcNow.AddMinutes(2) };
        var vencida = folgada with { ExpiraEm = DateTimeOffset.UtcNow.AddMinutes(-1) };

        Assert.False(folgada.PrecisaRenovar);
        Assert.True(perto.PrecisaRenovar);
        Assert.False(perto.Expirado);
        Assert.True(vencida.PrecisaRenovar);
        Assert.True(vencida.Expirado);
    }

    [Fact]
    public void PasseOfflineValeTrintaDiasEContaOTempoGasto()
    {
        var disco = new PasseEmMemoria();
        // The lambda captures this local, so each later assignment to agora is what the guard sees
        // on its next call.
        var agora = new ObservacaoDoTempo(1_800_000_000, 1000, "boot-1");
        var guarda = new GuardaDoPasse(disco, () => agora);

        guarda.Emitir("conta-a");
        // Both clocks advance together within the same boot: 10 days consumed, 30 − 10 = 20 days
        // left.
        agora = agora with { RelogioS = agora.RelogioS + 10 * Dia, MonotonicoS = agora.MonotonicoS + 10 * Dia };
        var avaliacao = guarda.Avaliar("conta-a");

        Assert.Equal(SituacaoDoPasse.Valido, avaliacao.Situacao);
        Assert.Equal(20 * Dia, avaliacao.RestanteS);
        // Evaluation writes the consumed time back to the store, which is what a later boot adds
        // to.
        Assert.Equal(10 * Dia, disco.Passe!.ConsumidoS);
        // A pass issued to conta-a is reported as belonging to another account when asked for
        // conta-b, not as missing.
        Assert.Equal(SituacaoDoPasse.DeOutraConta, guarda.Avaliar("conta-b").Situacao);

        // Outra partida, 21 dias depois: soma aos 10 já gastos e vence.
        agora = new ObservacaoDoTempo(agora.RelogioS + 21 * Dia, 60, "boot-2");
        Assert.Equal(SituacaoDoPasse.Vencido, guarda.Avaliar("conta-a").Situacao);
        // A second evaluation gives the same verdict, so expiry is not a one-off result of the
        // first call.
        Assert.Equal(SituacaoDoPasse.Vencido, guarda.Avaliar("conta-a").Situacao);
    }

    [Fact]
    public void RelogioQueVoltaNaoRenovaOPasse()
    {
        var disco = new PasseEmMemoria();
        var agora = new ObservacaoDoTempo(1_800_000_000, 5000, "boot-1");
        var guarda = new GuardaDoPasse(disco, () => agora);
        guarda.Emitir("conta-a");
        // 25 of 30 days spent in one boot, so the pass is still valid with 5 days left.
        agora = agora with { RelogioS = agora.RelogioS + 25 * Dia, MonotonicoS = agora.MonotonicoS + 25 * Dia };
        Assert.True(guarda.Avaliar("conta-a").Valido);
        // Keeps the stored object itself so the next assertion can check that it was not replaced.
        var gravado = disco.Passe;

        // Reinicia com o relógio atrasado 20 dias: inconsistente, e a âncora gravada fica.
        agora = new ObservacaoDoTempo(agora.RelogioS - 20 * Dia, 30, "boot-2");
        Assert.Equal(SituacaoDoPasse.RelogioInconsistente, guarda.Avaliar("conta-a").Situacao);
        // Assert.Same compares references, so not even an equal copy was written back on the
        // inconsistent clock.
        Assert.Same(gravado, disco.Passe);
    }

    [Fact]
    public void ClassificaAFalhaDeEntrada()
    {
        // The cases show the mapping: error_code decides for 400, invalid_grant plus the message
        // means unconfirmed email, the rate-limit code and status 429 both mean too many tries,
        // 503 means unavailable, and 422 means an invalid request.
        Assert.Equal(MotivoDaFalhaDeEntrada.CredenciaisInvalidas, ClassificacaoDaEntrada.Classificar(400, "invalid_credentials", null));
        Assert.Equal(MotivoDaFalhaDeEntrada.EmailNaoConfirmado, ClassificacaoDaEntrada.Classificar(400, "invalid_grant", "Email not confirmed"));
        Assert.Equal(MotivoDaFalhaDeEntrada.MuitasTentativas, ClassificacaoDaEntrada.Classificar(400, "over_request_rate_limit", null));
        Assert.Equal(MotivoDaFalhaDeEntrada.MuitasTentativas, ClassificacaoDaEntrada.Classificar(429, "", null));
        Assert.Equal(MotivoDaFalhaDeEntrada.ServicoIndisponivel, ClassificacaoDaEntrada.Classificar(503, "", null));
        Assert.Equal(MotivoDaFalhaDeEntrada.SessaoRecusada, ClassificacaoDaEntrada.Classificar(400, "refresh_token_not_found", null));
        Assert.Equal(MotivoDaFalhaDeEntrada.SolicitacaoInvalida, ClassificacaoDaEntrada.Classificar(422, "", "Password should be at least 6 characters"));
    }

    [Fact]
    public async Task RenovacaoRecusadaEncerraASessaoEOPasse()
    {
        // One minute from expiry, so Restaurar has to try a renewal, which the handler then
        // refuses.
        var sessoes = new SessaoEmMemoria { Sessao = new("u", "a", "r", DateTimeOffset.UtcNow.AddMinutes(1)) };
        var disco = new PasseEmMemoria();
        var guarda = new GuardaDoPasse(disco, () => new ObservacaoDoTempo(1_800_000_000, 10, "b"));
        guarda.Emitir("u");
        var auth = new AutenticacaoSupabase("https://auth.invalid", "chave", new HttpClient(
            new Responde(HttpStatusCode.BadRequest, """{"error_code":"refresh_token_not_found","msg":"Invalid Refresh Token"}""")));
        var servico = new ServicoDeSessao(auth, sessoes, null, guarda);

        // A refused refresh token clears both the stored session and the offline pass, and the
        // pass then reports no session.
        Assert.Equal(EstadoDaConta.SemSessao, await servico.Restaurar());
        Assert.Null(sessoes.Sessao);
        Assert.Null(disco.Passe);
        Assert.Equal(SituacaoDoPasse.SemSessao, servico.PasseAgora().Situacao);
    }

    [Fact]
    public async Task ServicoForaDoArGuardaASessaoSemValidar()
    {
        var sessoes = new SessaoEmMemoria { Sessao = new("u", "a", "r", DateTimeOffset.UtcNow.AddMinutes(1)) };
        var auth = new AutenticacaoSupabase("https://auth.invalid", "chave", new HttpClient(
            new Responde(HttpStatusCode.ServiceUnavailable, "")));
        var servico = new ServicoDeSessao(auth, sessoes);

        // A 503 keeps the stored session unvalidated, and its access token "a" is still handed
        // out.
        Assert.Equal(EstadoDaConta.NaoValidada, await servico.Restaurar());
        Assert.NotNull(sessoes.Sessao);
        Assert.Equal("a", servico.AcessoUtilizavelAgora());
    }
}
