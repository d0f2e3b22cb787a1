using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using LorsaNex.Conta;
using LorsaNex.E2EE;
using LorsaNex.Ipc;
using LorsaNex.Residente;
using Microsoft.AspNetCore.Builder;
using Valvotra.Autorizacao;

namespace Valvotra.Tests;

/// <summary>
/// A chave do aparelho fora do Windows (o substituto do CNG) e dois computadores da mesma conta
/// no servidor local: o primeiro vira raiz do livro, o segundo pede, o primeiro aprova e o
/// segundo passa a estar autorizado; o Agent de A, em execução, passa a discar para B sem reiniciar.
/// Cada computador é um LocalApplicationData próprio.
/// </summary>
[Collection(nameof(Console))]
public sealed class DoisComputadoresTests : IAsyncLifetime
{
    /// <summary>
    /// Each test gets its own temporary root, holding the server's data and one folder per
    /// computer; DisposeAsync deletes all of it.
    /// </summary>
    private readonly string _raiz = Directory.CreateTempSubdirectory("valvotra-dois-").FullName;
    /// <summary>
    /// XDG_DATA_HOME is process-wide and Computador overwrites it, so the value from before the
    /// test is kept for DisposeAsync to put back.
    /// </summary>
    private readonly string? _dadosAntes = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private WebApplication _app = null!;
    private string _url = "";
    private readonly HttpClient _http = new();

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS pick a free port; the real address is only known from _app.Urls after
        // StartAsync.
        _app = Valvotra.Servidor.Programa.Construir(
            ["--urls", "http://127.0.0.1:0", "--dados", Path.Combine(_raiz, "servidor"), "--permitir-teste"]);
        await _app.StartAsync();
        _url = _app.Urls.First();
    }

    public async Task DisposeAsync()
    {
        // Restored before the folder it may point into is deleted.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dadosAntes);
        await _app.StopAsync();
        await _app.DisposeAsync();
        Directory.Delete(_raiz, true);
    }

    /// <summary>Passa a ser o computador <paramref name="nome"/>: o LocalApplicationData dele.</summary>
    private string Computador(string nome)
    {
        // Every later read of LocalApplicationData resolves through this variable. A test must
        // call Computador again before acting as the other machine.
        var dados = Directory.CreateDirectory(Path.Combine(_raiz, nome)).FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dados);
        return dados;
    }

    [Fact]
    public void AChaveDoAparelhoAcordaAssinaEReabreDoDiscoSemDeixarSairAPrivada()
    {
        Computador("a");
        var id = Guid.NewGuid();
        var guarda = new IdentidadeDoValvotra(IdentidadeDoValvotra.CaminhoPadrao("conta"));

        var aberta = guarda.AbrirOuCriar("conta", id, null, false);
        Assert.Equal(MotivoSemE2EE.Nenhum, aberta.Motivo);
        byte[] publica;
        using (var chave = aberta.Identidade!.Chave)
        using (var outro = new ChaveDeSoftware())
        {
            // The private half of the device key is never handed out.
            Assert.Null(chave.PrivadaExportavel);
            // Both sides of the key agreement must derive the same secret.
            Assert.Equal(outro.Acordo(chave.Publica), chave.Acordo(outro.Publica));
            publica = chave.Publica;
        }
        // A separate read-only guard opened from disk must see the same public key that was
        // created above.
        var reaberta = ConfiancaDoAgente.GuardaSomenteLeitura("conta").AbrirSomenteLeitura("conta", id).Identidade!;
        using (reaberta.Chave) Assert.Equal(publica, reaberta.Chave.Publica);

        string assinatura, pk;
        using (var assinador = AssinaturaDoAparelho.AbrirOuCriar("conta")!)
        {
            assinatura = assinador.Assinar("pedido de entrada");
            pk = assinador.PublicaB64();
        }
        using (var existente = AssinaturaDoAparelho.AbrirExistente("conta")!)
            Assert.Equal(pk, existente.PublicaB64());
        Assert.True(AssinaturaP3.Confere("pedido de entrada", assinatura, pk));
        // AbrirExistente gives null for an account that never had a signing key, instead of
        // creating one.
        Assert.Null(AssinaturaDoAparelho.AbrirExistente("outra-conta"));

        // O servidor publica uma época maior: a identidade avança e as fixações gravadas continuam.
        var parceiro = new Identidade(Guid.NewGuid().ToString("d"), 1, new ChaveDeSoftware());
        var fixacao = new Fixacao();
        fixacao.FixarAutomaticamente(parceiro.Material);
        Assert.True(guarda.Gravar(guarda.AbrirOuCriar("conta", id, null, false).Identidade!, fixacao));
        var avancada = guarda.AbrirOuCriar("conta", id, 2, true).Identidade!;
        Assert.Equal(2u, avancada.Epoca);
        Assert.NotNull(guarda.LerFixacao(avancada).Fixado(parceiro.Id));

        // Uma chave adulterada no disco não abre: sem chave, sem identidade.
        var arquivo = Directory.GetFiles(Path.Combine(_raiz, "a", "Valvotra", "chaves"), "Valvotra-E2EE-*").Single();
        var bytes = File.ReadAllBytes(arquivo);
        // Flips the lowest bit of the last byte.
        bytes[^1] ^= 1;
        File.WriteAllBytes(arquivo, bytes);
        var semChave = ConfiancaDoAgente.GuardaSomenteLeitura("conta").AbrirSomenteLeitura("conta", id);
        // A tampered key is reported with the same reason as an unavailable key store.
        Assert.Equal(MotivoSemE2EE.CngIndisponivel, semChave.Motivo);
    }

    /// <summary>Um computador da conta: o livro dele, aberto com a identidade e a assinatura do aparelho.</summary>
    private async Task<(AutoridadeDaConta Livro, OrquestradorDoLivro Orquestrador, Identidade Identidade)> Entrar(
        string nome, SessaoValvotra sessao)
    {
        Computador(nome);
        // ParaUsuario returns a nullable value; .Value throws if it is absent.
        var id = new IdentidadeDoAparelho().ParaUsuario(sessao.UserId)!.Value;
        // The device is registered on the server before its identity and ledger are opened.
        await new RegistroDeAparelhos(_url, "chave", _http).Registrar(id, nome, "windows", sessao.AccessToken);
        var identidade = new IdentidadeDoValvotra(IdentidadeDoValvotra.CaminhoPadrao(sessao.UserId))
            .AbrirOuCriar(sessao.UserId, id, null, false).Identidade!;
        var eu = IdentidadeDoRegistro.Montar(id, identidade.Epoca, Convert.ToBase64String(identidade.Chave.Publica),
            AssinaturaDoAparelho.AbrirOuCriar(sessao.UserId)!.ParaOLivro());
        var livro = FabricaDaAutoridade.Abrir(CasaDoLivro.AbrirDaContaOuNulo(sessao.UserId)!, eu, sessao.UserId);
        var caixa = new CaixaPostalDoSupabase(new CorreioDeEventos(_url, "chave", _http),
            new CorreioDeSolicitacoes(_url, "chave", _http), () => sessao.AccessToken);
        return (livro, new OrquestradorDoLivro(livro, caixa, sessao.UserId, sessao.UserId), identidade);
    }

    /// <summary>A conta criada e confirmada pelo código do correio, com o plano pago pela rota de teste.</summary>
    private async Task<SessaoValvotra> ContaPaga(string email)
    {
        var auth = new AutenticacaoSupabase(_url, "chave", _http);
        // Signing up does not yield a session. The code comes from the mail log the server writes,
        // and the last line is this signup's, since each test starts a fresh server.
        await Assert.ThrowsAsync<ErroDeAutenticacao>(() => auth.Cadastrar(email, "senha-boa"));
        var codigo = File.ReadAllLines(Path.Combine(_raiz, "servidor", "correio.jsonl"))
            .Select(l => JsonNode.Parse(l)!).Last()["codigo"]!.GetValue<string>();
        var sessao = await auth.ConfirmarEmail(email, codigo);
        (await _http.PutAsJsonAsync(_url + "/admin/v1/plano?email=" + email,
            new { plano = "personal", status = "active", uso_remoto = true, permitido = true })).EnsureSuccessStatusCode();
        return sessao;
    }

    [Fact]
    public async Task OPrimeiroViraRaizEAutorizaOSegundoPeloServidorLocal()
    {
        var sessao = await ContaPaga("dois@exemplo.com");
        var (a, orqA, _) = await Entrar("a", sessao);
        var raiz = await orqA.EntrarComoPrimeiroSeForAsync(
            new PublicacaoDaAncora(_url, "chave", _http), () => sessao.AccessToken, true);
        Assert.True(raiz.CriouRaiz, raiz.Detalhe);

        // O segundo recebe a âncora, adota-a provisória e pede entrada: ainda não está autorizado.
        var (b, orqB, _) = await Entrar("b", sessao);
        Assert.Equal(PrimeiroPedido.Publicado, await orqB.GarantirPrimeiroPedidoAsync());
        Assert.True((await orqB.SincronizarSemRepublicarAsync()).MeuPedidoPendente);
        Assert.False(b.EstouAutorizado());

        // Entrar("b") left B's data folder current, so A's is selected again before A syncs and
        // authorizes.
        Computador("a");
        var pendente = (await orqA.SincronizarSemRepublicarAsync()).Pendentes.Single();
        Assert.Equal("ok-autorizado", await orqA.AutorizarAsync(pendente, AcaoHumanaLocal.APENAS_TESTE_ToqueNaTela()));

        // O endosso da raiz chega a B pelo servidor; a âncora é promovida só porque ele fixa as chaves de B.
        Computador("b");
        Assert.True((await orqB.SincronizarSemRepublicarAsync()).SouAutorizado);
        Assert.True(b.EstouAutorizado());
        // B now serves content to A's exact identity, epoch and agreement key.
        Assert.Equal(AutoridadeDaConta.Liberado, b.PodeFornecerConteudo(a.Eu.ValvotraId, a.Eu.Epoca, a.Eu.PkAcordoB64()));
    }

    [Fact]
    public async Task OAgenteEmExecucaoTomaAFixacaoNovaSemReiniciar()
    {
        var sessao = await ContaPaga("tres@exemplo.com");
        var (_, orqA, identidadeA) = await Entrar("a", sessao);
        Assert.True((await orqA.EntrarComoPrimeiroSeForAsync(
            new PublicacaoDaAncora(_url, "chave", _http), () => sessao.AccessToken, true)).CriouRaiz);
        // Saved while A's data folder is still current; Entrar("b") below switches away from it.
        new ArmazenamentoDPAPI().Gravar(sessao);
        var (_, orqB, identidadeB) = await Entrar("b", sessao);
        Assert.Equal(PrimeiroPedido.Publicado, await orqB.GarantirPrimeiroPedidoAsync());

        // O Agent de A como o LorsaNex agente o monta: o cofre abre ao entrar no canal da conta, ainda sem B.
        var dados = Computador("a");
        var servidorAntes = Environment.GetEnvironmentVariable("VALVOTRA_SERVIDOR");
        // Restored in the finally block.
        Environment.SetEnvironmentVariable("VALVOTRA_SERVIDOR", _url);
        var diario = new ConcurrentQueue<string>();
        using var parar = new CancellationTokenSource();
        using var relay = new RelayDoAgente(Path.Combine(dados, "index.sqlite"), null, null, diario.Enqueue,
            null, null, null, null, null, null);
        // Not awaited; the relay runs until parar is cancelled in finally.
        _ = relay.RunAsync(parar.Token);
        try
        {
            // The relay is ready only once it has left "sem-cofre".
            await Esperar(() => relay.Estado.Atendimento != "sem-cofre");
            var b = identidadeB.Id;
            Assert.Equal(AgentBuscaPeloParPayload.SemConexao,
                (await relay.PerguntarBuscaPeloParAsync(b, "{}", TimeSpan.FromSeconds(1), CancellationToken.None)).Estado);
            Assert.Contains("Par — discagem recusada: par NÃO FIXADO " + b, diario);

            // A autoriza B; a janela de A fixa B no disco e pede ao Agent a passada do livro.
            var pendente = (await orqA.SincronizarSemRepublicarAsync()).Pendentes.Single();
            Assert.Equal("ok-autorizado", await orqA.AutorizarAsync(pendente, AcaoHumanaLocal.APENAS_TESTE_ToqueNaTela()));
            var cartao = new IdentidadeDoValvotra(IdentidadeDoValvotra.CaminhoPadrao(sessao.UserId));
            var confianca = new Cofre(identidadeA, cartao.LerFixacao(identidadeA));
            // The pin must succeed before it is written for the Agent to read.
            Assert.True(SegurancaDoPar.Aplicar(identidadeB.Material, confianca, CasaDoLivro.FixacoesOuNenhuma(sessao.UserId)).PodeFalarCifrado);
            cartao.Gravar(identidadeA, confianca.Fixacao);
            // The running relay picks up the pin written above without restarting.
            await relay.ReconciliarLivroPelaJanelaAsync(CancellationToken.None);

            // Sem reiniciar, o Agent de A já disca para B.
            _ = relay.PerguntarBuscaPeloParAsync(b, "{}", TimeSpan.FromSeconds(1), parar.Token);
            await Esperar(() => diario.Any(l => l.StartsWith("Par — discando", StringComparison.Ordinal) && l.EndsWith(b, StringComparison.Ordinal)));
        }
        finally
        {
            // Stops the relay before VALVOTRA_SERVIDOR is put back.
            parar.Cancel();
            Environment.SetEnvironmentVariable("VALVOTRA_SERVIDOR", servidorAntes);
        }
    }

    private static async Task Esperar(Func<bool> condicao)
    {
        // Polls every 100 ms and fails the test after 30 s.
        for (var ate = DateTime.UtcNow.AddSeconds(30); !condicao(); await Task.Delay(100))
            Assert.True(DateTime.UtcNow < ate, "a condição não chegou em 30 s");
    }
}
