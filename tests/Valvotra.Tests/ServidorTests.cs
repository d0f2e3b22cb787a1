using System.Text.Json.Nodes;
using LorsaNex.Conta;
using Microsoft.AspNetCore.Builder;

namespace Valvotra.Tests;

/// <summary>
/// A conta pelo próprio cliente do Auth contra o servidor local: cadastro, código do correio,
/// entrada, renovação de uso único.
/// </summary>
public sealed class ServidorTests : IAsyncLifetime
{
    // Fora de TMPDIR/HOME: outros testes os trocam (e apagam) em paralelo.
    private readonly string _dados = Path.Combine(AppContext.BaseDirectory, "servidor-" + Guid.NewGuid().ToString("N"));
    private WebApplication _app = null!;
    private string _url = "";
    private readonly HttpClient _http = new();

    public async Task InitializeAsync()
    {
        _app = Valvotra.Servidor.Programa.Construir(
            ["--urls", "http://127.0.0.1:0", "--dados", _dados, "--permitir-teste"]);
        await _app.StartAsync();
        _url = _app.Urls.First();
    }

    public async Task DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
        Directory.Delete(_dados, true);
    }

    private string UltimoCodigo(string email) =>
        File.ReadAllLines(Path.Combine(_dados, "correio.jsonl"))
            .Select(l => JsonNode.Parse(l)!)
            .Last(l => (string?)l["para"] == email)["codigo"]!.GetValue<string>();

    [Fact]
    public async Task CadastroConfirmadoPeloCodigoDoCorreioEntraERenovaUmaVezSo()
    {
        var auth = new AutenticacaoSupabase(_url, "chave", _http);

        var cadastro = await Assert.ThrowsAsync<ErroDeAutenticacao>(() => auth.Cadastrar("Ana@Exemplo.com", "senha-boa"));
        Assert.Equal(FalhaDeAutenticacao.PrecisaConfirmarEmail, cadastro.Falha);
        var antes = await Assert.ThrowsAsync<ErroDeAutenticacao>(() => auth.Entrar("ana@exemplo.com", "senha-boa"));
        Assert.Equal(MotivoDaFalhaDeEntrada.EmailNaoConfirmado, antes.Motivo);
        var errado = await Assert.ThrowsAsync<ErroDeAutenticacao>(() => auth.ConfirmarEmail("ana@exemplo.com", "000000"));
        Assert.Equal(FalhaDeAutenticacao.Recusado, errado.Falha);

        var confirmada = await auth.ConfirmarEmail("ana@exemplo.com", UltimoCodigo("ana@exemplo.com"));
        var entrou = await auth.Entrar("ana@exemplo.com", "senha-boa");
        Assert.Equal(confirmada.UserId, entrou.UserId);
        var senhaErrada = await Assert.ThrowsAsync<ErroDeAutenticacao>(() => auth.Entrar("ana@exemplo.com", "outra-senha"));
        Assert.Equal(MotivoDaFalhaDeEntrada.CredenciaisInvalidas, senhaErrada.Motivo);

        var renovada = await auth.Renovar(entrou.RefreshToken);
        Assert.Equal(entrou.UserId, renovada.UserId);
        Assert.NotEqual(entrou.RefreshToken, renovada.RefreshToken);
        var reuso = await Assert.ThrowsAsync<ErroDeAutenticacao>(() => auth.Renovar(entrou.RefreshToken));
        Assert.True(reuso.RecusaDefinitivaDaRenovacao);
    }
}
