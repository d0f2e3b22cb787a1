/*
 * Exercises the peer layer in three ways. First, two SIPSorcery peer connections in one process
 * negotiate a data channel and swap one frame through PeerTransport. Second, the wire codecs for
 * file frames, control frames, negotiation envelopes, and error and thumbnail bodies are
 * round-tripped and then fed altered bytes, and each kind of rejection is checked. Third, two
 * OrquestradorDoPar instances, wired by an in-memory signaling callback, run a download that
 * succeeds only once the serving side's ledger endorses the requester. Ponta bundles each test
 * agent's identity, vault, ledger and orchestrator. Separate tests check file names that come from
 * the wire and duplicate names in the received folder.
 */
using System.Security.Cryptography;
using System.Text;
using LorsaNex.E2EE;
using LorsaNex.Index;
using LorsaNex.Indexing;
using LorsaNex.Ipc;
using LorsaNex.Par;
using LorsaNex.Residente;
using SIPSorcery.Net;
using Valvotra.Autorizacao;

namespace Valvotra.Tests;

/// <summary>
/// O par: dois transportes trocam um quadro pelos canais de dados; os formatos do fio (quadro de
/// arquivo, quadro de controle, envelope de negociação, corpos de erro e de miniatura) vão e voltam
/// e recusam o que chega malformado; o nome que vem do fio não sai da pasta de recebidos; dois
/// orquestradores negociam pelo trilho e o download passa entre eles só com o endosso do livro.
/// </summary>
public sealed class ParTests
{
    [Fact]
    public async Task DoisAgentesNegociamEODownloadPassaSoComOEndossoDoLivro()
    {
        var raiz = Directory.CreateTempSubdirectory("valvotra-par-").FullName;
        try
        {
            // B tem um arquivo no índice; A baixa de B.
            var pasta = Directory.CreateDirectory(Path.Combine(raiz, "docs")).FullName;
            // The body is 6000 × 17 fixed bytes plus 22,890 digit characters, 124,890 bytes in
            // all. The test later expects at least one Transferindo progress report for it.
            var conteudo = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Range(0, 6000).Select(i => $"relatorio linha {i} ")));
            File.WriteAllBytes(Path.Combine(pasta, "relatorio.txt"), conteudo);
            var banco = Path.Combine(raiz, "index.sqlite");
            string rowKey;
            // Indexing B's folder first gives the real row key that the download request must
            // name.
            using (var store = new SearchIndexStore(banco))
            using (var worker = new IndexWorker(store, null, null, null, _ => { }, descobrirImagens: false))
            {
                worker.Start();
                using var scan = new ScanRequest();
                worker.EnqueueFullScan(store.EnsureFolder(pasta), pasta, scan);
                Assert.True(scan.Wait(TimeSpan.FromSeconds(30)));
                // Single requires exactly one hit for "relatorio". Its RowKey identifies the file
                // in B's index.
                lock (store.Gate) rowKey = Assert.Single(store.Search("relatorio")).RowKey;
            }

            var a = new Ponta(Guid.NewGuid().ToString());
            var b = new Ponta(Guid.NewGuid().ToString());
            // Both agents pin each other's key material in their vaults, but at first only A's
            // ledger endorses B. B must therefore refuse to serve A.
            a.Fixar(b);
            b.Fixar(a);
            a.Endossar(b);
            // Ligar builds each orchestrator with a signaling callback into the other agent. That
            // callback reads outra.Orquestrador only when it sends, so binding A before B is fine
            // as long as both are bound before any dial.
            a.Ligar(b);
            b.Ligar(a);
            // Stays null until B's orchestrator reports a connection, and the ?. call below drops
            // file frames that arrive before that.
            ArquivoNoPar? produtor = null;
            // B is the serving side: each connection creates an ArquivoNoPar that reads B's index
            // at the banco path and signs with B's seal.
            b.Orquestrador.AoConectar = t => produtor = ArquivoNoPar.Criar(t, () => b.Id, b.Selo, () => banco, null);
            b.Orquestrador.AoChegarArquivo = (_, dados) => produtor?.AoChegarQuadro(dados);

            // A is the downloader: DownloadsDoAgente dials B through A's orchestrator and saves
            // into "recebidos" inside the test root.
            using var downloads = new DownloadsDoAgente(async (par, token) => await a.Orquestrador.DiscarAsync(par, token), () => a.Id, () => a.Selo, Path.Combine(raiz, "recebidos"));
            a.Orquestrador.AoConectar = downloads.AoConectar;
            a.Orquestrador.AoChegarArquivo = downloads.AoChegarQuadro;

            // O livro de B ainda não endossa A: B recusa a oferta e nada chega.
            var pedido = new PedidoDeDownload(b.Id, "relatorio.txt", "relatorio.txt", rowKey, "");
            // Without B's endorsement the request ends as Falhou, and nothing is listed as
            // received.
            var recusado = await downloads.BaixarAsync(pedido, null, CancellationToken.None);
            Assert.Equal(AgentDownloadPayload.Falhou, recusado.Estado);
            Assert.Empty(downloads.Recebidos());

            // B's seal reads a fresh copy of the ledger on each call, so this endorsement applies
            // to the very next request.
            b.Endossar(a);
            var progresso = new List<AgentDownloadPayload>();
            var baixado = await downloads.BaixarAsync(pedido, progresso.Add, CancellationToken.None);
            Assert.Equal(AgentDownloadPayload.Recebido, baixado.Estado);
            Assert.Equal(conteudo, File.ReadAllBytes(baixado.CaminhoFinal!));
            // Checks that both the returned final path and the single Recebidos entry hold exactly
            // the source bytes.
            Assert.Equal(SHA256.HashData(conteudo), SHA256.HashData(File.ReadAllBytes(Assert.Single(downloads.Recebidos()).Caminho)));
            Assert.Contains(progresso, p => p.Estado == AgentDownloadPayload.Transferindo);

            // Uma chave que não está no índice de B é recusada por B.
            var fora = await downloads.BaixarAsync(pedido with { Identidade = "nada:fora.txt" }, null, CancellationToken.None);
            // "nada:fora.txt" is not a row key in B's index. The reason returned must be the text
            // that MotivoDaRecusa gives for NaoEncontrado.
            Assert.Equal((AgentDownloadPayload.Falhou, DownloadsDoAgente.MotivoDaRecusa(CodigoDeErroDeArquivo.NaoEncontrado)), (fora.Estado, fora.Motivo));

            // The orchestrators are disposed before the test folder is deleted.
            a.Orquestrador.Dispose();
            b.Orquestrador.Dispose();
        }
        finally
        {
            Directory.Delete(raiz, recursive: true);
        }
    }

    /// <summary>Um agente do teste: identidade, cofre, o livro que ele lê e o orquestrador.</summary>
    internal sealed class Ponta
    {
        private readonly Cofre _cofre;
        /// <summary>
        /// The account ledger as this agent sees it, keyed by peer id with ordinal comparison.
        /// Endossar writes to it directly.
        /// </summary>
        private readonly Dictionary<string, FixacaoDaConta> _livro = new(StringComparer.Ordinal);

        internal Ponta(string id)
        {
            Id = id;
            _cofre = new Cofre(new Identidade(id, 1, new ChaveDeSoftware()));
            // Wraps the vault-based seal with an endorsement check. Its callback copies the ledger
            // on every call, so later Endossar calls are seen and the live dictionary never leaves
            // the agent.
            Selo = new SeloDoParEndossado(new SeloDoParPeloCofre(_cofre), _cofre, () => new Dictionary<string, FixacaoDaConta>(_livro));
        }

        internal string Id { get; }
        internal ISeloDoPar Selo { get; }
        /// <summary>
        /// Stays null until Ligar runs, so Ligar has to come before anything touches the
        /// orchestrator.
        /// </summary>
        internal OrquestradorDoPar Orquestrador { get; private set; } = null!;
        internal MaterialPublico Material => _cofre.Eu.Material;

        /// <summary>
        /// Pins the other agent's public material in this vault without a user step. This is
        /// separate from endorsement in the ledger, which Endossar handles.
        /// </summary>
        internal void Fixar(Ponta outra) => _cofre.AutorizarAutomaticamente(outra.Material);

        /// <summary>
        /// The epoch and base64 key come from the other agent's material. The remaining fields are
        /// fixed test values.
        /// </summary>
        internal void Endossar(Ponta outra) => _livro[outra.Id] = new FixacaoDaConta(
            outra.Id, outra.Material.Epoca, Convert.ToBase64String(outra.Material.Chave), "", "", "teste", 0);

        // O trilho do relay, em memória: cada envelope chega ao outro na ordem em que saiu.
        internal void Ligar(Ponta outra) => Orquestrador = new OrquestradorDoPar(Id, Selo, new IceFixo(),
            (envelope, token) => outra.Orquestrador.AoChegarSignalingAsync(envelope, token));
    }

    private sealed class IceFixo : IIceConfigProvider
    {
        /// <summary>
        /// Returns version 0 and a single STUN URL on the loopback address, with no credentials.
        /// </summary>
        public Task<ConfiguracaoIce> ObterAsync(CancellationToken cancelar) =>
            Task.FromResult(new ConfiguracaoIce(0, [new ServidorIce(["stun:127.0.0.1:3478"], null, null, 0)]));
    }

    [Fact]
    public async Task DoisTransportesTrocamUmQuadroPeloCanalDeArquivo()
    {
        var oferece = new RTCPeerConnection(new RTCConfiguration());
        var responde = new RTCPeerConnection(new RTCConfiguration());
        // The answering transport reuses the offering transport's Sid, so both ends name the same
        // session.
        var deLa = new PeerTransport(oferece, "AparelhoB", Guid.NewGuid().ToString(), null);
        var daqui = new PeerTransport(responde, "AparelhoA", deLa.Sid, null);
        var candidatos = new List<RTCIceCandidate>();
        // The offerer's gathered candidates are collected so they can be folded into the offer
        // SDP, because this test sends one offer without trickling candidates.
        oferece.onicecandidate += candidatos.Add;
        // The answering side learns about the file channel only when it arrives, and it registers
        // the channel whose label matches.
        responde.ondatachannel += canal =>
        {
            if (canal.label == NomesDeCanal.De(CanalDoPar.Arquivo)) daqui.Registrar(CanalDoPar.Arquivo, canal);
        };
        // RunContinuationsAsynchronously keeps the awaiting test code off the receive callback's
        // thread.
        var chegouAqui = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        var chegouLa = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        daqui.AoReceber += (canal, dados) => { if (canal == CanalDoPar.Arquivo) chegouAqui.TrySetResult(dados); };
        deLa.AoReceber += (canal, dados) => { if (canal == CanalDoPar.Arquivo) chegouLa.TrySetResult(dados); };

        // The channel is created before createOffer so that the offer describes a data channel.
        deLa.Registrar(CanalDoPar.Arquivo, await oferece.createDataChannel(NomesDeCanal.De(CanalDoPar.Arquivo)));
        var oferta = oferece.createOffer();
        await oferece.setLocalDescription(oferta);
        responde.setRemoteDescription(new RTCSessionDescriptionInit
        {
            type = RTCSdpType.offer,
            sdp = OrquestradorDoPar.ComporNaoTrickle(oferta.sdp, candidatos),
        });
        var resposta = responde.createAnswer();
        await responde.setLocalDescription(resposta);
        oferece.setRemoteDescription(resposta);

        // Polls every 10 ms, up to 500 times (about 5 seconds), until both file channels are open
        // and the offering transport is usable.
        for (var i = 0; i < 500 && !(daqui.EstadoDoCanal(CanalDoPar.Arquivo) == "open"
            && deLa.EstadoDoCanal(CanalDoPar.Arquivo) == "open" && deLa.Utilizavel); i++)
            await Task.Delay(10);
        Assert.True(deLa.Utilizavel);
        // Both ends are in one process, so the selected path must be Direto.
        Assert.Equal(CaminhoDoPar.Direto, deLa.CaminhoSelecionado);

        deLa.Enviar(CanalDoPar.Arquivo, "pedido"u8);
        Assert.Equal("pedido", Encoding.UTF8.GetString(await chegouAqui.Task.WaitAsync(TimeSpan.FromSeconds(5))));
        daqui.Enviar(CanalDoPar.Arquivo, "inicio"u8);
        Assert.Equal("inicio", Encoding.UTF8.GetString(await chegouLa.Task.WaitAsync(TimeSpan.FromSeconds(5))));

        // Quem fecha derruba o canal do outro lado.
        var fechou = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        daqui.AoFecharCanal += _ => fechou.TrySetResult();
        // Disposing one end must close the channel at the other end and raise AoFecharCanal there.
        deLa.Dispose();
        await fechou.Task.WaitAsync(TimeSpan.FromSeconds(5));
        // Once its channel is closed, daqui throws InvalidOperationException when sending on the
        // control channel.
        Assert.Throws<InvalidOperationException>(() => daqui.Enviar(CanalDoPar.Controle, "x"u8));
        daqui.Dispose();
    }

    [Fact]
    public void OPasseDevolvidoPeloUltimoUsuarioNaoQuebraSemAvisoDeOcioso()
    {
        var transporte = new PeerTransport(new RTCPeerConnection(new RTCConfiguration()), "AparelhoB", Guid.NewGuid().ToString(), null);
        // No idle handler is attached. Giving back the only usage right away must not throw, and
        // the count must return to zero.
        transporte.Adquirir("catalogo:AparelhoB").Dispose();
        Assert.Equal(0, transporte.Posse.QuantosUsuarios);
        transporte.Dispose();
    }

    [Fact]
    public void QuadroDeArquivoVaiEVoltaERecusaOMalformado()
    {
        var sid = Guid.NewGuid();
        var transferId = Guid.NewGuid();
        var nonce = new byte[FormatoDeArquivo.NonceBytes];
        var cifrado = Enumerable.Range(0, 40).Select(i => (byte)i).ToArray();
        // A chunk frame at offset 4096, with a zero nonce of NonceBytes length and 40 ciphertext
        // bytes valued 0 through 39.
        var quadro = FormatoDeArquivo.Escrever(TipoDeQuadroDeArquivo.Chunk, sid, transferId, 4096, nonce, cifrado)!;

        Assert.Equal(ErroDeQuadroDeArquivo.Nenhum, FormatoDeArquivo.Ler(quadro, out var lido));
        Assert.Equal((TipoDeQuadroDeArquivo.Chunk, sid, transferId, 4096UL), (lido.Tipo, lido.Sid, lido.TransferId, lido.Offset));
        // The reader returns positions inside the frame: the ciphertext starts at CifradoInicio
        // and runs for CifradoTamanho bytes.
        Assert.Equal(cifrado, quadro.AsSpan(lido.CifradoInicio, lido.CifradoTamanho).ToArray());

        // Offset só num chunk; nonce tem 12 bytes.
        Assert.Null(FormatoDeArquivo.Escrever(TipoDeQuadroDeArquivo.Pedido, sid, transferId, 1, nonce, cifrado));
        // Escrever returns null for a frame it cannot build: an offset on a non-chunk type, or an
        // 8-byte nonce.
        Assert.Null(FormatoDeArquivo.Escrever(TipoDeQuadroDeArquivo.Chunk, sid, transferId, 0, new byte[8], cifrado));

        // Each altered copy changes a single byte, so each rejection comes from one field.
        byte[] Mexido(int posicao, byte valor) { var copia = (byte[])quadro.Clone(); copia[posicao] = valor; return copia; }
        // Per these cases, byte 1 belongs to the magic, byte 2 is the version, byte 3 is the type,
        // and byte 38 is reserved and must be zero.
        Assert.Equal(ErroDeQuadroDeArquivo.MagicInvalido, FormatoDeArquivo.Ler(Mexido(1, (byte)'X'), out _));
        Assert.Equal(ErroDeQuadroDeArquivo.VersaoInvalida, FormatoDeArquivo.Ler(Mexido(2, 9), out _));
        Assert.Equal(ErroDeQuadroDeArquivo.TipoDesconhecido, FormatoDeArquivo.Ler(Mexido(3, 200), out _));
        Assert.Equal(ErroDeQuadroDeArquivo.ReservadoNaoZero, FormatoDeArquivo.Ler(Mexido(38, 1), out _));
        Assert.Equal(ErroDeQuadroDeArquivo.CurtoDemais, FormatoDeArquivo.Ler(quadro.AsSpan(0, FormatoDeArquivo.CabecalhoChunk + 20), out _));
        // An all-zero buffer one byte over QuadroMax gives LongoDemais rather than MagicInvalido,
        // so the length is checked before the magic.
        Assert.Equal(ErroDeQuadroDeArquivo.LongoDemais, FormatoDeArquivo.Ler(new byte[FormatoDeArquivo.QuadroMax + 1], out _));
    }

    [Fact]
    public void QuadroDeControleVaiEVoltaERecusaONonceIncoerente()
    {
        var sid = Guid.NewGuid();
        // A Ping frame with a 12-byte zero nonce and "selado" as its sealed payload.
        var quadro = FormatoDeControle.Escrever(TipoDeControle.Ping, sid, new byte[12], "selado"u8)!;
        Assert.Equal(ErroDeQuadroDeControle.Nenhum, FormatoDeControle.Ler(quadro, out var lido));
        Assert.Equal((TipoDeControle.Ping, sid), (lido.Tipo, lido.Sid));
        Assert.Equal("selado", Encoding.UTF8.GetString(quadro, lido.CifradoInicio, lido.CifradoTamanho));

        var semNonce = (byte[])quadro.Clone();
        // Here byte 20 carries the nonce size. Both 0 and 255 disagree with the frame's actual
        // length, so each gives TamanhoIncoerente.
        semNonce[20] = 0;
        Assert.Equal(ErroDeQuadroDeControle.TamanhoIncoerente, FormatoDeControle.Ler(semNonce, out _));
        var nonceAlemDoFim = (byte[])quadro.Clone();
        nonceAlemDoFim[20] = 255;
        Assert.Equal(ErroDeQuadroDeControle.TamanhoIncoerente, FormatoDeControle.Ler(nonceAlemDoFim, out _));
        // Ten bytes are too few to hold the header.
        Assert.Equal(ErroDeQuadroDeControle.CurtoDemais, FormatoDeControle.Ler(quadro.AsSpan(0, 10), out _));
    }

    [Fact]
    public void EnvelopeDeNegociacaoPassaPeloFioEORuimViraNull()
    {
        var envelope = new EnvelopeDeNegociacao(TipoDeNegociacao.Oferta, Guid.NewGuid().ToString(), "a", "b",
            [4, 1, 2], [9, 9], [7, 7, 7], null);
        // Turns the envelope into the string dictionary that travels through the relay, using each
        // value's ToString.
        var fio = envelope.ParaDicionario().ToDictionary(c => c.Key, c => (string?)c.Value.ToString());

        var lido = EnvelopeDeNegociacao.Ler(fio)!;
        Assert.Equal((envelope.Tipo, envelope.Sid, envelope.De, envelope.Para, envelope.Motivo),
            (lido.Tipo, lido.Sid, lido.De, lido.Para, lido.Motivo));
        Assert.Equal(envelope.Cifrado, lido.Cifrado);
        Assert.Equal(envelope.EfemeroPublico, lido.EfemeroPublico);

        var recusa = new EnvelopeDeNegociacao(TipoDeNegociacao.Recusa, "s", "a", "b", null, null, null, "sem_confianca");
        Assert.Equal("sem_confianca", EnvelopeDeNegociacao.Ler(
            recusa.ParaDicionario().ToDictionary(c => c.Key, c => (string?)c.Value.ToString()))!.Motivo);

        // Ler returns null when the type is "2", when the nonce is not base64, or when the sid is
        // missing.
        Assert.Null(EnvelopeDeNegociacao.Ler(new Dictionary<string, string?>(fio) { ["tipo"] = "2" }));
        Assert.Null(EnvelopeDeNegociacao.Ler(new Dictionary<string, string?>(fio) { ["nonce"] = "não é base64" }));
        Assert.Null(EnvelopeDeNegociacao.Ler(new Dictionary<string, string?>(fio) { ["sid"] = null }));
    }

    [Fact]
    public void CorposDeErroEDeMiniaturaVaoEVoltam()
    {
        Assert.Equal(CodigoDeErroDeArquivo.Ocupado, CorposDeArquivo.LerErro(CorposDeArquivo.Erro(CodigoDeErroDeArquivo.Ocupado)));
        // An unrecognised code in a two-byte body maps to Desconhecido, while a one-byte body
        // cannot be read and gives null.
        Assert.Equal(CodigoDeErroDeArquivo.Desconhecido, CorposDeArquivo.LerErro(new byte[] { 0xFF, 0xF0 }));
        Assert.Null(CorposDeArquivo.LerErro(new byte[] { 1 }));

        var pedido = CorposDeArquivo.PedidoDeMiniatura("pasta:foto.jpg", "sig", 256, CorposDeArquivo.FormatoJpeg, CorposDeArquivo.VersaoDeSanitizacao);
        Assert.Equal(LeituraDePedidoDeMiniatura.Ok, CorposDeArquivo.LerPedidoDeMiniatura(pedido, out var lido));
        Assert.Equal(("pasta:foto.jpg", "sig", 256), (lido.RowKey, lido.Assinatura, lido.LadoMax));

        var outroFormato = CorposDeArquivo.PedidoDeMiniatura("k", null, 64, 0, 0);
        // Format 0 with sanitising version 0 is read as ConversaoNecessaria. A maximum side of 0,
        // or a body missing its last byte, is Invalido.
        Assert.Equal(LeituraDePedidoDeMiniatura.ConversaoNecessaria, CorposDeArquivo.LerPedidoDeMiniatura(outroFormato, out _));
        Assert.Equal(LeituraDePedidoDeMiniatura.Invalido,
            CorposDeArquivo.LerPedidoDeMiniatura(CorposDeArquivo.PedidoDeMiniatura("k", null, 0, 0, 0), out _));
        Assert.Equal(LeituraDePedidoDeMiniatura.Invalido, CorposDeArquivo.LerPedidoDeMiniatura(pedido.AsSpan(0, pedido.Length - 1), out _));
    }

    [Fact]
    public void NomeDoFioNaoSaiDaPastaDeRecebidos()
    {
        var pasta = Path.Combine(Path.GetTempPath(), "recebidos-" + Guid.NewGuid().ToString("N"));
        // DoFio keeps only the last path component: "../../etc/passwd" becomes "passwd", ".."
        // alone falls back to "arquivo", and a Windows device name gets a leading underscore.
        Assert.Equal("passwd", NomeSeguroDeArquivo.DoFio("../../etc/passwd"));
        Assert.Equal("arquivo", NomeSeguroDeArquivo.DoFio(".."));
        Assert.Equal("_CON.txt", NomeSeguroDeArquivo.DoFio("CON.txt"));
        Assert.True(NomeSeguroDeArquivo.DentroDaPasta(pasta, Path.Combine(pasta, NomeSeguroDeArquivo.DoFio("a/../../b.txt"))));
        // A sibling folder whose name starts with the same text counts as outside, and so does a
        // path that climbs out with "..".
        Assert.False(NomeSeguroDeArquivo.DentroDaPasta(pasta, pasta + "-vizinha" + Path.DirectorySeparatorChar + "b.txt"));
        Assert.False(NomeSeguroDeArquivo.DentroDaPasta(pasta, Path.Combine(pasta, "..", "b.txt")));

        // Nome repetido ganha "(2)"; nenhum dos dois some.
        Assert.True(PastaDeRecebidos.Garantir(pasta));
        try
        {
            // The first reservation stays held, so the second request for the same name gets "
            // (2)" before the extension.
            var primeiro = PastaDeRecebidos.ReservarNomeFinal(pasta, "foto.jpg");
            var segundo = PastaDeRecebidos.ReservarNomeFinal(pasta, "foto.jpg");
            Assert.Equal(("foto.jpg", "foto (2).jpg"), (Path.GetFileName(primeiro), Path.GetFileName(segundo)));
        }
        finally
        {
            // Removes the folder and both reserved names even when an assertion fails.
            Directory.Delete(pasta, recursive: true);
        }
    }
}
