/*
 * Runs the real server in-process and drives it with the product's own account, plan and device
 * clients. `xUnit` builds a fresh instance per test, so each test gets its own server, bound to a
 * free loopback port, and its own data folder. The `--permitir-teste` flag is passed at startup,
 * and confirmation codes are read back from the `correio.jsonl` file the server writes into that
 * folder. One test walks sign-up, code confirmation, sign-in and single-use refresh. The other
 * shows the free plan refusing remote use and the trial, then sets a paid plan and hits the device
 * limit.
 */
using System.Text.Json.Nodes;
using LorsaNex.Conta;
using Microsoft.AspNetCore.Builder;

namespace Valvotra.Tests;

/// <summary>
/// A conta e o plano pelos próprios clientes do produto contra o servidor local: cadastro, código
/// do correio, entrada, renovação de uso único; o plano sem pagamento e o que um teste contrata.
/// </summary>
public sealed class ServidorTests : IAsyncLifetime
{
    // Fora de TMPDIR/HOME: outros testes os trocam (e apagam) em paralelo.
    private readonly string _dados = Path.Combine(AppContext.BaseDirectory, "servidor-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Assigned in `InitializeAsync`, which `xUnit` runs before each test body.
    /// </summary>
    private WebApplication _app = null!;
    private string _url = "";
    private readonly HttpClient _http = new();

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS pick a free port, so parallel test classes do not collide.
        _app = Valvotra.Servidor.Programa.Construir(
            ["--urls", "http://127.0.0.1:0", "--dados", _dados, "--permitir-teste"]);
        await _app.StartAsync();
        // The bound address, with its real port, is read only after `StartAsync`.
        _url = _app.Urls.First();
    }

    public async Task DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
        // Deleted only after the server has stopped and been disposed.
        Directory.Delete(_dados, true);
    }

    /// <summary>
    /// Each line of the mail file is one JSON object. This takes the last message whose "para"
    /// equals `email` exactly and returns its "codigo", so a resent code wins over an earlier one.
    /// </summary>
    private string UltimoCodigo(string email) =>
        File.ReadAllLines(Path.Combine(_dados, "correio.jsonl"))
            .Select(l => JsonNode.Parse(l)!)
            .Last(l => (string?)l["para"] == email)["codigo"]!.GetValue<string>();

    [Fact]
    public async Task CadastroConfirmadoPeloCodigoDoCorreioEntraERenovaUmaVezSo()
    {
        var auth = new AutenticacaoSupabase(_url, "chave", _http);

        // Sign-up uses mixed case while every later step uses lower case, and the code lookup
        // matches "para" exactly. The server is therefore expected to lowercase the address.
        var cadastro = await Assert.ThrowsAsync<ErroDeAutenticacao>(() => auth.Cadastrar("Ana@Exemplo.com", "senha-boa"));
        Assert.Equal(FalhaDeAutenticacao.PrecisaConfirmarEmail, cadastro.Falha);
        var antes = await Assert.ThrowsAsync<ErroDeAutenticacao>(() => auth.Entrar("ana@exemplo.com", "senha-boa"));
        Assert.Equal(MotivoDaFalhaDeEntrada.EmailNaoConfirmado, antes.Motivo);
        // The code "000000" gives `Recusado`, not a sign-in.
        var errado = await Assert.ThrowsAsync<ErroDeAutenticacao>(() => auth.ConfirmarEmail("ana@exemplo.com", "000000"));
        Assert.Equal(FalhaDeAutenticacao.Recusado, errado.Falha);

        var confirmada = await auth.ConfirmarEmail("ana@exemplo.com", UltimoCodigo("ana@exemplo.com"));
        var entrou = await auth.Entrar("ana@exemplo.com", "senha-boa");
        Assert.Equal(confirmada.UserId, entrou.UserId);
        var senhaErrada = await Assert.ThrowsAsync<ErroDeAutenticacao>(() => auth.Entrar("ana@exemplo.com", "outra-senha"));
        Assert.Equal(MotivoDaFalhaDeEntrada.CredenciaisInvalidas, senhaErrada.Motivo);

        // Refreshing keeps the user but issues a new refresh token. Reusing the old token is
        // refused with a definitive-refusal flag.
        var renovada = await auth.Renovar(entrou.RefreshToken);
        Assert.Equal(entrou.UserId, renovada.UserId);
        Assert.NotEqual(entrou.RefreshToken, renovada.RefreshToken);
        var reuso = await Assert.ThrowsAsync<ErroDeAutenticacao>(() => auth.Renovar(entrou.RefreshToken));
        Assert.True(reuso.RecusaDefinitivaDaRenovacao);
    }

    [Fact]
    public async Task SemPagamentoNaoHaRemotoNemTeste_ComOPlanoPagoORemotoValeEOAparelhoAMaisERecusado()
    {
        var auth = new AutenticacaoSupabase(_url, "chave", _http);
        // Sign-up always ends in the confirm-email error here; the session comes from
        // `ConfirmarEmail`.
        await Assert.ThrowsAsync<ErroDeAutenticacao>(() => auth.Cadastrar("bia@exemplo.com", "senha-boa"));
        var s = await auth.ConfirmarEmail("bia@exemplo.com", UltimoCodigo("bia@exemplo.com"));
        var assinatura = new AssinaturaSupabase(_url, "chave", _http);
        var registro = new RegistroDeAparelhos(_url, "chave", _http);
        var primeiro = Guid.NewGuid();
        await registro.Registrar(primeiro, "Sala", "windows", s.AccessToken);

        var plano = await assinatura.ConsultarAsync(s.AccessToken);
        Assert.Equal(Valvotra.Core.Apresentacao.PlanoEAssinatura.Gratuito, plano.Resumo.Plano);
        Assert.False((await assinatura.PerguntarUsoRemotoAsync(s.AccessToken, primeiro, DateTimeOffset.UtcNow)).Permitido);
        // The "personal" trial is refused, and its motivo maps to the message the UI shows.
        var teste = await assinatura.AtivarTesteAsync(s.AccessToken, "personal");
        Assert.False(teste.Ok);
        Assert.Equal("O teste gratuito ainda não está disponível.",
            Valvotra.Core.Apresentacao.PlanoEAssinatura.MensagensDoTeste[teste.Motivo!]);

        // Sets the plan through the server's admin route, keyed by email, in place of a payment; a
        // non-success status fails the test.
        using (var pago = await _http.PutAsync(_url + "/admin/v1/plano?email=bia@exemplo.com", new StringContent(
            """{"plano":"personal","status":"active","uso_remoto":true,"permitido":true,"motivo":null}""",
            System.Text.Encoding.UTF8, "application/json")))
            pago.EnsureSuccessStatusCode();
        Assert.True((await assinatura.PerguntarUsoRemotoAsync(s.AccessToken, primeiro, DateTimeOffset.UtcNow)).Permitido);
        await registro.Registrar(Guid.NewGuid(), "Escritório", "windows", s.AccessToken);
        await registro.Registrar(Guid.NewGuid(), "Notebook", "windows", s.AccessToken);
        // Three devices were accepted (the first plus two more), so the fourth is refused. The
        // refusal message is one the UI recognises as the device limit.
        var aMais = await Assert.ThrowsAsync<ErroDeRegistro>(() => registro.Registrar(Guid.NewGuid(), "Quarto", "windows", s.AccessToken));
        Assert.NotNull(Valvotra.Core.Apresentacao.PlanoEAssinatura.MensagemDeLimiteDeAparelhos(aMais.Message));
    }
}
