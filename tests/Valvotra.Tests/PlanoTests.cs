/*
 * Covers the remote-use plan from the client side. A fake message handler stands in for the
 * server: it answers by request path, records what the client sent, and can be swapped mid-test.
 * `ControleDoUsoRemoto` and `PortariaDoPlano` get a clock delegate that reads a local variable, so
 * advancing that variable crosses re-read and validity windows. Other tests check that the
 * trial-environment file expires, that the manifest-driven update gate opens and closes, and that
 * the installer signal file only counts while fresh. Tests in the `PortaoDaAtualizacao` collection
 * do not run in parallel with one another, and some of them touch that gate's static state.
 */
using System.Net;
using System.Text;
using LorsaNex.Conta;
using LorsaNex.Instalacao;
using Valvotra.Core.Apresentacao;
using Valvotra.Core.Atualizacao;

namespace Valvotra.Tests;

/// <summary>
/// O plano sobre o uso remoto: a pergunta ao servidor e a decisão do controle (com a falha aberta de uma resposta
/// velha), os pares fora do plano, o ambiente comercial de teste que vence, o portão da versão e o sinal do
/// instalador.
/// </summary>
[Collection(nameof(PortaoDaAtualizacao))]
public sealed class PlanoTests
{
    /// <summary>O servidor do plano: responde por função, e guarda o último pedido.</summary>
    private sealed class Servidor : HttpMessageHandler
    {
        /// <summary>
        /// Receives the request's absolute path and returns a status and a JSON body. Returning
        /// status 0 makes `SendAsync` throw `HttpRequestException`, which simulates no network. The
        /// default reply is 200 with an empty object.
        /// </summary>
        internal Func<string, (HttpStatusCode, string)> Responder = _ => (HttpStatusCode.OK, "{}");
        /// <summary>
        /// These are recorded before a reply is chosen, so they reflect the latest request even
        /// when that request then fails as "no network". Setting `UltimoCaminho` to null lets a
        /// test see whether any request was made afterwards.
        /// </summary>
        internal string? UltimoCaminho, UltimoCorpo, UltimoToken;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage pedido, CancellationToken ct)
        {
            UltimoCaminho = pedido.RequestUri!.AbsolutePath;
            UltimoCorpo = await pedido.Content!.ReadAsStringAsync(ct);
            UltimoToken = pedido.Headers.Authorization?.Parameter;
            var (status, corpo) = Responder(UltimoCaminho);
            // Status 0 is not a real HTTP code. Here it means the connection itself failed, so it
            // surfaces as the exception type an `HttpClient` raises on network errors.
            if (status == 0) throw new HttpRequestException("sem rede");
            return new HttpResponseMessage(status) { Content = new StringContent(corpo, Encoding.UTF8, "application/json") };
        }
    }

    /// <summary>
    /// A fixed id lets the assertions look for its "d" form (hyphenated, no braces) inside the
    /// request body.
    /// </summary>
    private static readonly Guid EsteAparelho = Guid.Parse("11111111-2222-3333-4444-555555555555");

    [Fact]
    public async Task AgentePerguntaAoPlanoENegacaoCortaOCanal()
    {
        var servidor = new Servidor();
        var assinatura = new AssinaturaSupabase("https://projeto.supabase.example", "chave", new HttpClient(servidor));
        // The clock is a captured local, so later changes to `agora` move both the time sent with
        // each question and what the controller reads as now.
        var agora = new DateTimeOffset(2026, 12, 10, 12, 0, 0, TimeSpan.Zero);
        using var controle = new ControleDoUsoRemoto(
            ct => assinatura.PerguntarUsoRemotoAsync("token-da-conta", EsteAparelho, agora, ct), () => agora);
        var negou = 0;
        // Counts `Negou` events; only the later denial should raise it, so the count ends at 1.
        controle.Negou += () => negou++;

        servidor.Responder = _ => (HttpStatusCode.OK, """{"permitido": true, "motivo": "dentro_do_limite", "plano": "pro"}""");
        // A permitted answer gives `Conectar` true. The recorded request shows the RPC path, the
        // device id in the body and the account token as the Authorization parameter.
        Assert.True((await controle.DecidirAntesDeEntrarAsync(CancellationToken.None)).Conectar);
        Assert.Equal("/rest/v1/rpc/pode_usar_remoto", servidor.UltimoCaminho);
        Assert.Contains(EsteAparelho.ToString("d"), servidor.UltimoCorpo);
        Assert.Equal("token-da-conta", servidor.UltimoToken);

        servidor.Responder = _ => (HttpStatusCode.OK,
            """{"permitido": false, "motivo": "limite_de_aparelhos", "plano": "personal", "aparelhos_na_conta": 4, "limite": 3}""");
        agora += TimeSpan.FromMinutes(2);
        // A denial with `limite_de_aparelhos` maps to `PermissaoDoUsoRemoto.LimiteDeAparelhos`,
        // returns `Conectar` false and raises `Negou` once.
        var negada = await controle.PerguntarAsync("teste", CancellationToken.None);
        Assert.False(negada.Conectar);
        Assert.Equal(PermissaoDoUsoRemoto.LimiteDeAparelhos, negada.Motivo);
        Assert.Equal(1, negou);
        // After that denial, the static plan gate, once attached to this controller, reports a
        // non-null `Negado` decision.
        Assert.NotNull(PortaoDoPlanoNegaria(controle));
    }

    /// <summary>
    /// Attaches the controller to the static `PortaoDoPlano` only long enough to read `Negado`. It
    /// detaches in `finally` so later tests do not see a gate still bound to this controller.
    /// </summary>
    private static DecisaoDoUsoRemoto? PortaoDoPlanoNegaria(ControleDoUsoRemoto controle)
    {
        PortaoDoPlano.Ligar(controle);
        try { return PortaoDoPlano.Negado; }
        finally { PortaoDoPlano.Desligar(); }
    }

    [Fact]
    public async Task RespostaVelhaFalhaAbertaMasAFalhaDaPerguntaNaoLiberaAntes()
    {
        var servidor = new Servidor
        {
            Responder = _ => (HttpStatusCode.OK, """{"permitido": false, "motivo": "plano_sem_remoto"}"""),
        };
        var assinatura = new AssinaturaSupabase("https://projeto.supabase.example", "chave", new HttpClient(servidor));
        var agora = new DateTimeOffset(2026, 12, 10, 12, 0, 0, TimeSpan.Zero);
        // `recebidaEm` stays at the start time and is what every question passes as its time,
        // while `agora` advances. The stored answer therefore ages as the clock moves.
        var recebidaEm = agora;
        using var controle = new ControleDoUsoRemoto(
            ct => assinatura.PerguntarUsoRemotoAsync("t", EsteAparelho, recebidaEm, ct), () => agora);
        // The first answer is a denial, and it becomes the last known answer.
        Assert.False((await controle.DecidirAntesDeEntrarAsync(CancellationToken.None)).Conectar);

        // Sem rede: a negação de pouco tempo atrás continua valendo.
        servidor.Responder = _ => (0, "");
        // One hour later the network fails. The denial is still within `Validade`, so the decision
        // stays closed instead of failing open.
        agora += TimeSpan.FromHours(1);
        Assert.False((await controle.PerguntarAsync("teste", CancellationToken.None)).Conectar);

        // Passadas 24 h da última resposta, o nó conecta sem resposta.
        agora = recebidaEm + PermissaoDoUsoRemoto.Validade + TimeSpan.FromMinutes(1);
        // Once the clock is one minute past `recebidaEm + Validade` and the network still fails,
        // the old denial no longer counts. The node connects with `SemResposta`.
        var velha = await controle.PerguntarAsync("teste", CancellationToken.None);
        Assert.True(velha.Conectar);
        Assert.Equal(PermissaoDoUsoRemoto.SemResposta, velha.Motivo);

        // O servidor sem a função (404): servidor antigo, conecta. Sessão recusada (401) não é servidor antigo.
        servidor.Responder = _ => (HttpStatusCode.Unauthorized, "{}");
        // Asking the client directly shows that a 401 throws `ErroDaPerguntaDoUsoRemoto` with
        // `SemSessao`, rather than being read as a server without the function.
        var semSessao = await Assert.ThrowsAsync<ErroDaPerguntaDoUsoRemoto>(
            () => assinatura.PerguntarUsoRemotoAsync("t", EsteAparelho, agora, CancellationToken.None));
        Assert.Equal(FalhaDaPerguntaDoUsoRemoto.SemSessao, semSessao.Falha);
        // A 404 with this body makes the controller treat the server as lacking the function, so
        // it connects with motivo `ServidorAntigo`.
        servidor.Responder = _ => (HttpStatusCode.NotFound, """{"code": "PGRST202"}""");
        agora += TimeSpan.FromMinutes(2);
        var antigo = await controle.PerguntarAsync("teste", CancellationToken.None);
        Assert.True(antigo.Conectar);
        Assert.Equal(PermissaoDoUsoRemoto.ServidorAntigo, antigo.Motivo);
    }

    [Fact]
    public async Task PortariaEncerraSoOsParesForaDoPlanoEUmaLeituraQueFalhaNaoMudaNada()
    {
        // Two random peer ids: the server lists the first as active and the second as inactive
        // with `fora_do_plano`.
        var dentro = Guid.NewGuid();
        var fora = Guid.NewGuid();
        // The `$$` raw string keeps single braces as literal JSON, while `{{...}}` interpolates
        // the ids.
        var servidor = new Servidor
        {
            Responder = _ => (HttpStatusCode.OK, $$"""
                [{"valvotra_id": "{{dentro}}", "nome": "A", "ativo": true, "motivo": "escolhido", "limite": 3},
                 {"valvotra_id": "{{fora}}", "nome": "B", "ativo": false, "motivo": "fora_do_plano", "limite": 3}]
                """),
        };
        var assinatura = new AssinaturaSupabase("https://projeto.supabase.example", "chave", new HttpClient(servidor));
        var agora = new DateTimeOffset(2026, 12, 10, 12, 0, 0, TimeSpan.Zero);
        var portaria = new PortariaDoPlano(ct => assinatura.MeusAparelhosNoPlanoAsync("t", ct), () => agora);
        var encerrados = new List<(string Par, string Motivo)>();
        // These are hooks: `ParesAbertos` supplies the open peer ids, and `Encerrar` receives each
        // peer to close along with the server's motivo.
        portaria.ParesAbertos = () => [dentro.ToString("d"), fora.ToString("d")];
        portaria.Encerrar = (par, motivo) => encerrados.Add((par, motivo));

        await portaria.LerAsync("teste", CancellationToken.None);
        // Only the inactive peer is closed, and it carries the server's motivo unchanged.
        Assert.Equal([(fora.ToString("d"), "fora_do_plano")], encerrados);
        Assert.Equal([fora.ToString("d")], portaria.ForaDoPlanoNaTela());

        // Cedo demais para reler: não pergunta de novo.
        servidor.UltimoCaminho = null;
        // A second read at the same clock time sends no request, which the cleared `UltimoCaminho`
        // makes visible.
        await portaria.LerAsync("teste", CancellationToken.None);
        Assert.Null(servidor.UltimoCaminho);

        servidor.Responder = _ => (0, "");
        // Five minutes later the portaria asks again, but the network fails. It closes nothing,
        // records `SemConexao` in `Leitura.Falha` and keeps the previous out-of-plan list on
        // screen.
        agora += TimeSpan.FromMinutes(5);
        encerrados.Clear();
        await portaria.LerAsync("teste", CancellationToken.None);
        Assert.Empty(encerrados);
        Assert.Equal(FalhaDaPerguntaDoUsoRemoto.SemConexao, portaria.Leitura.Falha);
        Assert.Equal([fora.ToString("d")], portaria.ForaDoPlanoNaTela());
    }

    [Fact]
    public void AmbienteComercialDeTesteValeSoAteExpirar()
    {
        // Each run gets its own temporary folder, which `finally` deletes with its contents.
        var pasta = Directory.CreateTempSubdirectory("plano-");
        try
        {
            var caminho = Path.Combine(pasta.FullName, AmbienteComercialDeTeste.NomeDoArquivo);
            // With no file at the path, `Ler` returns null and reports the state "ausente".
            Assert.Null(AmbienteComercialDeTeste.Ler(DateTimeOffset.UtcNow, out var estado, caminho));
            Assert.Equal("ausente", estado);

            File.WriteAllText(caminho, """
                {"projeto_de_teste": "loja-teste", "url": "https://teste.supabase.example",
                 "chave_publicavel": "pk", "expira_em": "2026-12-31T00:00:00Z"}
                """);
            // One hour before `expira_em`, the environment is returned with its project name.
            var antes = AmbienteComercialDeTeste.Ler(new DateTimeOffset(2026, 12, 30, 23, 0, 0, TimeSpan.Zero), out estado, caminho);
            Assert.Equal("loja-teste", antes?.ProjetoDeTeste);
            // At the exact `expira_em` instant it already reads as "vencido", so validity ends
            // before that moment, not at it.
            Assert.Null(AmbienteComercialDeTeste.Ler(new DateTimeOffset(2026, 12, 31, 0, 0, 0, TimeSpan.Zero), out estado, caminho));
            Assert.Equal("vencido", estado);
        }
        finally { pasta.Delete(true); }
    }

    [Fact]
    public void ExigenciaDoManifestoFechaOPortaoDoRemotoAbaixoDoBuildMinimo()
    {
        // Sixty-four hex characters, the length of a SHA-256 hex digest; this value replaces every
        // SHA placeholder in the manifest.
        var sha = new string('a', 64);
        // Parsed for channel "estavel". The windows entry carries one `exigencia`: feature
        // "remoto" needs build 115.
        var manifesto = LeitorDoManifestoDeVersoes.Ler(Encoding.UTF8.GetBytes("""
            {"formato": 1, "produto": "valvotra", "canal": "estavel", "geracao": 7,
             "emitido_em": "2026-12-01T00:00:00Z", "valido_ate": "2026-12-31T00:00:00Z", "aprovado_por": "equipe",
             "plataformas": {"windows": {"build": 120, "versao": "1.2.0", "reversao_minima": 100,
               "requisitos": {"build_minimo_para_atualizar": 90, "arquitetura": "x64"},
               "instalador": {"url": "https://updates.example/valvotra-120.exe", "tamanho": 1000, "sha256": "SHA"},
               "par": {"janela": "SHA", "agent": "SHA"},
               "exigencias": [{"recurso": "remoto", "motivo": "seguranca", "build_minimo": 115,
                               "mensagem": "Atualize para usar entre aparelhos."}]}}}
            """.Replace("SHA", sha)), "estavel");

        var fechou = 0;
        void AoFechar() => fechou++;
        // The event is static, so the handler is removed in `finally` to keep it from counting in
        // other tests.
        PortaoDaAtualizacao.Fechou += AoFechar;
        try
        {
            // Build 115 leaves remote use open, so the minimum is inclusive. Build 110 blocks it
            // with the `exigencia`'s message.
            PortaoDaAtualizacao.Aplicar(manifesto, 115);
            Assert.False(PortaoDaAtualizacao.RemotoBloqueado);
            PortaoDaAtualizacao.Aplicar(manifesto, 110);
            Assert.True(PortaoDaAtualizacao.RemotoBloqueado);
            Assert.Equal("Atualize para usar entre aparelhos.", PortaoDaAtualizacao.MotivoDoBloqueio);
            // Applying the same manifest and build again does not raise `Fechou` a second time, so
            // the event fires only when the gate changes to closed.
            PortaoDaAtualizacao.Aplicar(manifesto, 110);
            Assert.Equal(1, fechou);
        }
        finally
        {
            PortaoDaAtualizacao.Fechou -= AoFechar;
            // Resets the static gate so the next test in the collection starts with remote use
            // unblocked.
            PortaoDaAtualizacao.Definir(null);
        }
    }

    [Fact]
    public void SinalDoInstaladorPrendeSoEnquantoRecente()
    {
        var pasta = Directory.CreateTempSubdirectory("instalador-");
        try
        {
            var agora = new DateTime(2026, 12, 10, 12, 0, 0, DateTimeKind.Utc);
            Assert.False(SinalDoInstalador.Ativo(pasta.FullName, agora, out _));

            // The signal file's first line is a UTC timestamp and its second line is the reason
            // shown.
            File.WriteAllLines(Path.Combine(pasta.FullName, SinalDoInstalador.NomeDoArquivo),
                ["2026-12-10T11:55:00Z", "atualizando para 1.2.0"]);
            // Five minutes after that timestamp the signal is active, and `motivo` is the second
            // line.
            Assert.True(SinalDoInstalador.Ativo(pasta.FullName, agora, out var motivo));
            Assert.Equal("atualizando para 1.2.0", motivo);

            // Um instalador que morreu no meio não prende o app para sempre.
            Assert.False(SinalDoInstalador.Ativo(pasta.FullName, agora.AddHours(1), out _));
        }
        finally { pasta.Delete(true); }
    }
}
