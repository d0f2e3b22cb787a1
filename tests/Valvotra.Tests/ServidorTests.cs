using System.Net;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using LorsaNex.Conta;
using Microsoft.AspNetCore.Builder;

namespace Valvotra.Tests;

/// <summary>
/// O servidor local que faz as vezes do serviço de fora: a conta pelo próprio cliente do Auth
/// (cadastro, código do correio, entrada, renovação de uso único), o teto de aparelhos do plano sem
/// pagamento e o relé do canal da conta entre dois computadores.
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

    private async Task<SessaoValvotra> ContaConfirmada(string email)
    {
        var auth = new AutenticacaoSupabase(_url, "chave", _http);
        await Assert.ThrowsAsync<ErroDeAutenticacao>(() => auth.Cadastrar(email, "senha-boa"));
        return await auth.ConfirmarEmail(email, UltimoCodigo(email));
    }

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

    private async Task<HttpResponseMessage> RegistrarAparelho(SessaoValvotra s, Guid id)
    {
        using var pedido = new HttpRequestMessage(HttpMethod.Post, _url + "/rest/v1/aparelhos");
        pedido.Headers.Add("apikey", "chave");
        pedido.Headers.Authorization = new AuthenticationHeaderValue("Bearer", s.AccessToken);
        pedido.Headers.TryAddWithoutValidation("Prefer", "resolution=merge-duplicates,return=minimal");
        pedido.Content = new StringContent($$"""[{"valvotra_id":"{{id}}","nome":"PC","plataforma":"windows"}]""", Encoding.UTF8, "application/json");
        return await _http.SendAsync(pedido);
    }

    private async Task<HttpStatusCode> PedirIce(SessaoValvotra s)
    {
        using var pedido = new HttpRequestMessage(HttpMethod.Get, _url + "/functions/v1/ice?quem=x");
        pedido.Headers.Authorization = new AuthenticationHeaderValue("Bearer", s.AccessToken);
        return (await _http.SendAsync(pedido)).StatusCode;
    }

    [Fact]
    public async Task SemPagamentoOSegundoAparelhoEORemotoSaoRecusadosAteOPlanoMudar()
    {
        var s = await ContaConfirmada("bia@exemplo.com");
        Assert.Equal(HttpStatusCode.Created, (await RegistrarAparelho(s, Guid.NewGuid())).StatusCode);

        var segundo = Guid.NewGuid();
        var recusa = await RegistrarAparelho(s, segundo);
        Assert.Equal(HttpStatusCode.BadRequest, recusa.StatusCode);
        Assert.Contains("valvotra_limite_de_aparelhos", await recusa.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.Forbidden, await PedirIce(s));

        var pago = await _http.PutAsync(_url + "/admin/v1/plano?email=bia@exemplo.com",
            new StringContent("""{"plano":"personal","uso_remoto":true}""", Encoding.UTF8, "application/json"));
        Assert.True(pago.IsSuccessStatusCode);
        Assert.Equal(HttpStatusCode.Created, (await RegistrarAparelho(s, segundo)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, await PedirIce(s));
    }

    private async Task<ClientWebSocket> Entrar(SessaoValvotra s, string topico, string aparelho = "")
    {
        var ws = new ClientWebSocket();
        await ws.ConnectAsync(new Uri(_url.Replace("http://", "ws://") + "/realtime/v1/websocket?apikey=chave&vsn=1.0.0"), default);
        await Mandar(ws, new JsonObject
        {
            ["topic"] = topico, ["event"] = "phx_join", ["ref"] = "1",
            ["payload"] = new JsonObject
            {
                ["config"] = new JsonObject
                {
                    ["broadcast"] = new JsonObject { ["self"] = false }, ["private"] = true,
                    ["presence"] = new JsonObject { ["enabled"] = true, ["key"] = aparelho },
                },
                ["access_token"] = s.AccessToken,
            },
        });
        return ws;
    }

    private static Task Mandar(ClientWebSocket ws, JsonObject q) =>
        ws.SendAsync(Encoding.UTF8.GetBytes(q.ToJsonString()), WebSocketMessageType.Text, true, default);

    private static async Task<JsonNode> Esperar(ClientWebSocket ws, string evento)
    {
        using var prazo = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var buffer = new byte[65536];
        while (true)
        {
            var r = await ws.ReceiveAsync(buffer, prazo.Token);
            var q = JsonNode.Parse(Encoding.UTF8.GetString(buffer, 0, r.Count))!;
            if ((string?)q["event"] == evento) return q;
        }
    }

    [Fact]
    public async Task OBroadcastDeUmComputadorChegaAoOutroDoCanalDaConta()
    {
        var s = await ContaConfirmada("caio@exemplo.com");
        var topico = "realtime:valvotra:conta:" + s.UserId;
        using var a = await Entrar(s, topico, "pc-a");
        using var b = await Entrar(s, topico, "pc-b");
        Assert.Equal("ok", (string?)(await Esperar(a, "phx_reply"))["payload"]!["status"]);
        Assert.Equal("ok", (string?)(await Esperar(b, "phx_reply"))["payload"]!["status"]);

        await Mandar(a, new JsonObject
        {
            ["topic"] = topico, ["event"] = "broadcast", ["ref"] = "2",
            ["payload"] = new JsonObject { ["type"] = "broadcast", ["event"] = "busca", ["payload"] = new JsonObject { ["q"] = "nota" } },
        });
        var chegou = await Esperar(b, "broadcast");
        Assert.Equal("busca", (string?)chegou["payload"]!["event"]);
        Assert.Equal("nota", (string?)chegou["payload"]!["payload"]!["q"]);

        await Mandar(a, new JsonObject
        {
            ["topic"] = topico, ["event"] = "presence", ["ref"] = "3",
            ["payload"] = new JsonObject { ["type"] = "presence", ["event"] = "track", ["payload"] = new JsonObject { ["valvotra_id"] = "pc-a" } },
        });
        var presenca = await Esperar(b, "presence_diff");
        Assert.Equal("pc-a", (string?)presenca["payload"]!["joins"]!["pc-a"]!["metas"]![0]!["valvotra_id"]);

        // O canal privado de outra conta é recusado.
        using var intruso = await Entrar(await ContaConfirmada("dora@exemplo.com"), topico);
        Assert.Equal("error", (string?)(await Esperar(intruso, "phx_reply"))["payload"]!["status"]);
    }
}
