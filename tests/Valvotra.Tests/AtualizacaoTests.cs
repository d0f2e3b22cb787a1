using System.Net;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Valvotra.Core.Atualizacao;
using Valvotra.Core.Visual;

namespace Valvotra.Tests;

/// <summary>
/// A atualização pelo orquestrador: o manifesto assinado chega, o instalador é baixado e conferido pelo sha256 e
/// entregue para instalar; o que não confere (sha256, prazo, assinatura) é recusado; a exigência acima deste build
/// fecha o portão do remoto; e a agenda da consulta.
/// </summary>
[Collection(nameof(PortaoDaAtualizacao))]
public sealed class AtualizacaoTests : IDisposable
{
    private readonly DirectoryInfo _pasta = Directory.CreateTempSubdirectory("atualizacao-");
    private readonly Ed25519PrivateKeyParameters _chave;
    private readonly ChaveiroDeModelos _chaveiro;
    private readonly Servidor _servidor = new();
    /// <summary>
    /// Only its sha256 and length go into the manifest, so the content can be random.
    /// </summary>
    private readonly byte[] _instalador = RandomNumberGenerator.GetBytes(4096);
    private int _transferencias;

    public AtualizacaoTests()
    {
        _chave = NovaChave();
        // The key id must match key_id in the envelope that Publicar writes.
        _chaveiro = new ChaveiroDeModelos(new Dictionary<string, byte[]> { ["teste"] = _chave.GeneratePublicKey().GetEncoded() });
        // Same address as the installer url in the manifest.
        _servidor.Arquivos["https://updates.example/valvotra-120.exe"] = _instalador;
    }

    public void Dispose() => _pasta.Delete(true);

    /// <summary>O servidor de atualizações: serve o que estiver em <see cref="Arquivos"/> e conta os pedidos.</summary>
    private sealed class Servidor : HttpMessageHandler
    {
        internal readonly Dictionary<string, byte[]> Arquivos = new();
        internal readonly List<string> Pedidos = new();

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage pedido, CancellationToken ct)
        {
            var url = pedido.RequestUri!.AbsoluteUri;
            // Every request is recorded, so a test can assert that the installer was never
            // fetched.
            lock (Pedidos) Pedidos.Add(url);
            return Task.FromResult(Arquivos.TryGetValue(url, out var corpo)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(corpo) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
        }
    }

    private sealed class SemAssinatura : IConferenciaDeAuthenticode
    {
        /// <summary>
        /// Reports the installer as unsigned; the first test still expects it ready, so the
        /// manifest's sha256 is what lets it through.
        /// </summary>
        public ResultadoDoAuthenticode Conferir(string arquivo) => new(false, false, "", "", "sem assinatura");
    }

    private static Ed25519PrivateKeyParameters NovaChave()
    {
        var gerador = new Ed25519KeyPairGenerator();
        gerador.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
        return (Ed25519PrivateKeyParameters)gerador.GenerateKeyPair().Private;
    }

    private static string Sha(byte[] b) => Convert.ToHexString(SHA256.HashData(b)).ToLowerInvariant();

    /// <summary>Publica o manifesto do canal estável, assinado por <paramref name="chave"/> (a do teste, sem ela).</summary>
    private void Publicar(string sha256, DateTimeOffset validoAte, string exigencias = "[]", Ed25519PrivateKeyParameters? chave = null)
    {
        // emitido_em is 30 days before valido_ate. The signature covers exactly these bytes, which
        // the envelope carries in base64.
        var manifesto = Encoding.UTF8.GetBytes($$"""
            {"formato": 1, "produto": "valvotra", "canal": "estavel", "geracao": 7,
             "emitido_em": "{{validoAte.AddDays(-30):O}}", "valido_ate": "{{validoAte:O}}", "aprovado_por": "equipe",
             "plataformas": {"windows": {"build": 120, "versao": "1.2.0", "reversao_minima": 100,
               "requisitos": {"build_minimo_para_atualizar": 90, "arquitetura": "x64", "sistema_minimo": "10.0.19041"},
               "instalador": {"url": "https://updates.example/valvotra-120.exe", "tamanho": {{_instalador.Length}}, "sha256": "{{sha256}}"},
               "par": {"janela": "{{Sha([1])}}", "agent": "{{Sha([2])}}"},
               "exigencias": {{exigencias}} } } }
            """);
        var assinante = new Ed25519Signer();
        // Another key gives a valid signature that the keyring, which knows only "teste", cannot
        // verify.
        assinante.Init(true, chave ?? _chave);
        assinante.BlockUpdate(manifesto, 0, manifesto.Length);
        _servidor.Arquivos[CanalDeAtualizacao.Url("estavel").AbsoluteUri] = Encoding.UTF8.GetBytes($$"""
            {"envelope_version": 1, "key_id": "teste", "algorithm": "ed25519",
             "manifest_b64": "{{Convert.ToBase64String(manifesto)}}", "signature_b64": "{{Convert.ToBase64String(assinante.GenerateSignature())}}"}
            """);
    }

    private OrquestradorDaAtualizacao Orquestrador(int instalado) =>
        new(new ClienteDeVersoes(_servidor), new ArmazemDaAtualizacao(_pasta.FullName), "estavel", instalado,
            new Version(10, 0, 19045, 0), new SemAssinatura(), _chaveiro, () => _transferencias);

    [Fact]
    public async Task VersaoNovaEhBaixadaConferidaPeloSha256EEntregueParaInstalar()
    {
        Publicar(Sha(_instalador), DateTimeOffset.UtcNow.AddDays(30));
        // Installed 100 is above build_minimo_para_atualizar 90 and below 120, with no
        // requirements, so the update is optional.
        var orquestrador = Orquestrador(100);

        var r = await orquestrador.VerificarAsync(CancellationToken.None, permitirHoje: true);

        Assert.Equal(TipoDaSituacao.DisponivelOpcional, r.Situacao.Tipo);
        Assert.Equal(120, r.Situacao.BuildDisponivel);
        Assert.NotNull(r.UltimaConsulta);
        Assert.True(r.InstaladorPronto);
        Assert.True(r.MostrarAviso);

        // Com uma transferência em andamento a instalação não começa.
        _transferencias = 1;
        Assert.False(orquestrador.PrepararInstalacao(_pasta.FullName).Pronta);
        _transferencias = 0;
        var preparacao = orquestrador.PrepararInstalacao(_pasta.FullName);
        Assert.True(preparacao.Pronta);
        Assert.Equal(_instalador, File.ReadAllBytes(preparacao.Instalador));
    }

    [Fact]
    public async Task InstaladorComSha256ErradoEhRecusado()
    {
        // The hash of other bytes, so the downloaded installer does not match.
        Publicar(Sha([9, 9, 9]), DateTimeOffset.UtcNow.AddDays(30));
        var orquestrador = Orquestrador(100);

        var r = await orquestrador.VerificarAsync(CancellationToken.None, permitirHoje: true);

        Assert.Equal("erro", r.Fase);
        Assert.Contains("sha256", r.Erro);
        Assert.False(r.InstaladorPronto);
        Assert.False(orquestrador.PrepararInstalacao(_pasta.FullName).Pronta);
        // The pattern also matches names with a suffix after .exe.
        Assert.Empty(_pasta.GetFiles("*.exe*"));
    }

    [Theory]
    [InlineData("vencido")]
    [InlineData("chave desconhecida")]
    public async Task ManifestoVencidoOuMalAssinadoEhRecusado(string defeito)
    {
        // Expired one minute ago.
        if (defeito == "vencido") Publicar(Sha(_instalador), DateTimeOffset.UtcNow.AddMinutes(-1));
        else Publicar(Sha(_instalador), DateTimeOffset.UtcNow.AddDays(30), chave: NovaChave());

        var r = await Orquestrador(100).VerificarAsync(CancellationToken.None, permitirHoje: true);

        Assert.Equal("erro", r.Fase);
        Assert.Null(r.UltimaConsulta);
        Assert.Null(r.Situacao.BuildDisponivel);
        // Refused before download: the installer address is never requested.
        Assert.DoesNotContain("https://updates.example/valvotra-120.exe", _servidor.Pedidos);
    }

    [Fact]
    public async Task ExigenciaDoRemotoAcimaDesteBuildFechaOPortaoInclusiveNaPartidaSeguinte()
    {
        // Requires 115 for the remote: above the installed 110, below the available 120.
        Publicar(Sha(_instalador), DateTimeOffset.UtcNow.AddDays(30), """
            [{"recurso": "remoto", "motivo": "seguranca", "build_minimo": 115, "mensagem": "Atualize para usar entre aparelhos."}]
            """);
        // The gate is static; the finally clears it so other tests start open.
        try
        {
            var orquestrador = Orquestrador(110);
            var r = await orquestrador.VerificarAsync(CancellationToken.None);

            Assert.True(PortaoDaAtualizacao.RemotoBloqueado);
            Assert.Equal("Atualize para usar entre aparelhos.", PortaoDaAtualizacao.MotivoDoBloqueio);
            Assert.Equal(TipoDaSituacao.Obrigatoria, r.Situacao.Tipo);
            // A mandatory update cannot be postponed.
            Assert.Null(orquestrador.Adiar().AdiadoAte);

            // Sem rede, a partida seguinte aplica o portão pelo manifesto guardado.
            PortaoDaAtualizacao.Definir(null);
            // With nothing to serve, the gate can only come from the stored manifest.
            _servidor.Arquivos.Clear();
            Orquestrador(110).AplicarPortao();
            Assert.True(PortaoDaAtualizacao.RemotoBloqueado);
        }
        finally
        {
            PortaoDaAtualizacao.Definir(null);
        }
    }

    [Fact]
    public void AgendaConsultaUmaVezPorDiaERecuaDepoisDeFalha()
    {
        // 15:00 local; amanha is the next local midnight, 9 hours later; hojeCedo is 09:00 today
        // and ontem 22:00 the day before.
        var agora = new DateTimeOffset(new DateTime(2026, 12, 10, 15, 0, 0, DateTimeKind.Local));
        var amanha = new DateTimeOffset(new DateTime(2026, 12, 11, 0, 0, 0, DateTimeKind.Local));
        var hojeCedo = agora.AddHours(-6);
        var ontem = agora.AddHours(-17);

        Assert.True(AgendaDaConsulta.JaConsultouHoje(agora, hojeCedo));
        Assert.False(AgendaDaConsulta.DeveConsultarAoAbrir(agora, hojeCedo, ultimaFalhou: false));
        Assert.True(AgendaDaConsulta.DeveConsultarAoAbrir(agora, hojeCedo, ultimaFalhou: true));
        // Already checked today, so the check at startup waits until midnight.
        Assert.True(AgendaDaConsulta.NaPartida(agora, hojeCedo, 0) >= amanha);
        Assert.True(AgendaDaConsulta.DeveConsultarAoAbrir(agora, ontem, ultimaFalhou: false));
        // With the last check yesterday, even 0.99 places it within 10 minutes.
        Assert.InRange(AgendaDaConsulta.NaPartida(agora, ontem, 0.99), agora, agora.AddMinutes(10));

        Assert.Equal(agora + AgendaDaConsulta.RecuoDepoisDeFalha, AgendaDaConsulta.Proxima(agora, falhou: true, 0.5));
        // A success moves the next check into the following day, between the two midnights.
        Assert.InRange(AgendaDaConsulta.Proxima(agora, falhou: false, 0.99), amanha, amanha.AddDays(1));
    }
}
