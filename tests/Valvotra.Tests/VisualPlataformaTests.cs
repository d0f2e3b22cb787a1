/*
 * Exercises the visual search service for this platform against real libraries: `ImageSharp` for
 * photos, `ONNX Runtime` for the encoders, `BouncyCastle` for signing a manifest, and the
 * in-process server as the model host. The constructor points `XDG_DATA_HOME` at a per-instance
 * temporary root, and `Dispose` restores it along with `VALVOTRA_SERVIDOR` and deletes the root.
 * Index, preference and model paths derived from those variables therefore land in the temporary
 * root. The `Console` collection keeps these tests from running in parallel with others in that
 * collection, since they change process-wide environment variables. The models are tiny ONNX
 * protobufs assembled by hand, yet they keep the encoders' input and output names and shapes.
 */
using System.Text;
using System.Text.Json;
using LorsaNex;
using Microsoft.AspNetCore.Builder;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Metadata.Profiles.Exif;
using SixLabors.ImageSharp.PixelFormats;
using Valvotra.Core.Torre;
using Valvotra.Core.Visual;

namespace Valvotra.Tests;

/// <summary>
/// A busca visual composta para esta plataforma: o serviço do <see cref="PlatformVisual"/> sem
/// modelos instalados, o manifesto de uma chave estranha servido pelo servidor local, as fotos
/// lidas pelo ImageSharp e as torres no ONNX Runtime (sobre modelos ONNX mínimos montados aqui:
/// os do SigLIP 2 não são baixáveis nesta máquina).
/// </summary>
[Collection(nameof(Console))]
public sealed class VisualPlataformaTests : IDisposable
{
    /// <summary>
    /// Field initialisers run before the constructor body, so the folder exists before
    /// `XDG_DATA_HOME` is pointed inside it.
    /// </summary>
    private readonly string _raiz = Directory.CreateTempSubdirectory("valvotra-visual-plataforma-").FullName;
    /// <summary>
    /// Captured before the constructor changes them, so `Dispose` can restore the values from
    /// before the test.
    /// </summary>
    private readonly string? _xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string? _servidor = Environment.GetEnvironmentVariable("VALVOTRA_SERVIDOR");

    public VisualPlataformaTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_raiz, "dados"));

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _xdg);
        Environment.SetEnvironmentVariable("VALVOTRA_SERVIDOR", _servidor);
        Directory.Delete(_raiz, recursive: true);
    }

    [Fact]
    public async Task SemModelos_OServicoDizQueFaltamEABuscaNaoCai()
    {
        // One folder "p1" rooted at the temporary directory. `ParaEstaPlataforma` returns a
        // nullable value, hence the assertion.
        using var visual = PlatformVisual.ParaEstaPlataforma(() => [new PastaVisual("p1", _raiz)]);
        Assert.NotNull(visual);
        Assert.True(visual.Habilitado);
        Assert.True(visual.MiniaturasRemotasSuportadas);
        // The feature preference is switched on before the state is read.
        new PreferenciaVisual { Ativado = true }.Gravar();

        var retrato = visual.Retrato();
        Assert.False(retrato.ModelosProntos);
        Assert.False(retrato.PodeBuscar);
        Assert.Equal("os modelos ainda não estão completos neste computador", retrato.Motivo);
        // Searching with no models returns no hits and an `Indisponivel` reason instead of
        // throwing.
        var (_, busca) = await visual.BuscarAsync("um gato na praia", ["p1"]);
        Assert.Empty(busca.Acertos);
        Assert.NotNull(busca.Indisponivel);
    }

    [Fact]
    public void DepoisDeReiniciar_OEstadoContaAsFotosDoIndiceEApagarOApaga()
    {
        // O índice que a execução anterior deixou, com três fotos.
        using (var anterior = new IndiceVisualStore(IndiceVisualStore.CaminhoPadrao()))
            foreach (var nome in new[] { "a.jpg", "b.jpg", "c.jpg" })
                anterior.GravarVetor(new CandidatoVisual("/x/" + nome, "p1", nome, DateTime.UtcNow, 10),
                    new float[EmbeddingVisual.Dimensoes], EmbeddingVisual.EspacoDoModeloCongelado);
        // A new service instance reads the index file a previous store left at the default path.
        // `Indexadas` counts its three all-zero vectors, tagged with the frozen model's embedding
        // space.
        using var visual = PlatformVisual.ParaEstaPlataforma(() => [new PastaVisual("p1", _raiz)])!;
        new PreferenciaVisual { Ativado = true }.Gravar();

        Assert.Equal(3, visual.Retrato().Indexadas);
        // `ApagarIndice` returns true and removes the file itself, not just its entries.
        Assert.True(visual.ApagarIndice());
        Assert.Equal(0, visual.Retrato().Indexadas);
        Assert.False(File.Exists(IndiceVisualStore.CaminhoPadrao()));
    }

    [Fact]
    public async Task ManifestoDeOutraChave_ERecusadoENadaEInstalado()
    {
        // O servidor local serve o manifesto no lugar do host dos modelos.
        var arquivos = Directory.CreateDirectory(Path.Combine(_raiz, "arquivos", "visual", "windows")).FullName;
        // With `--arquivos`, the server serves files from that folder; the manifest is placed
        // under `visual/windows`.
        await using var app = Valvotra.Servidor.Programa.Construir(
            ["--urls", "http://127.0.0.1:0", "--dados", Path.Combine(_raiz, "servidor"), "--arquivos", Path.Combine(_raiz, "arquivos")]);
        await app.StartAsync();
        // Points the service's server address at this local server; `Dispose` restores the old
        // value.
        Environment.SetEnvironmentVariable("VALVOTRA_SERVIDOR", app.Urls.First());
        using var visual = PlatformVisual.ParaEstaPlataforma(() => [])!;

        // Uma chave que ninguém conhece, com o key_id do app e com um key_id dela.
        var gerador = new Ed25519KeyPairGenerator();
        // A fresh random key on each run.
        gerador.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
        var estranha = (Ed25519PrivateKeyParameters)gerador.GenerateKeyPair().Private;
        // First case: the app's own `key_id` on a manifest signed by another key gives "assinatura
        // não confere". Second case: an unknown `key_id` gives "chave desconhecida" plus that id.
        foreach (var (keyId, motivo) in new[] { ("dev-stage3-2026-09", "assinatura não confere"), ("chave-de-fora", "chave desconhecida: chave-de-fora") })
        {
            // Overwritten on each pass, so each `AtivarAsync` fetches the current envelope.
            File.WriteAllBytes(Path.Combine(arquivos, "manifesto.json"), Envelope(keyId, estranha));
            await visual.AtivarAsync();
            var retrato = visual.Retrato();
            Assert.Equal("erro-recuperavel", retrato.Estado);
            Assert.Equal("os modelos oferecidos pelo servidor não foram aceitos: " + motivo, retrato.Motivo);
        }
        // No generation folder matching "g*" was created under the model root, so nothing was
        // installed.
        Assert.Empty(Directory.GetDirectories(GerenciadorDeModelosVisuais.RaizPadrao(), "g*"));
        await app.StopAsync();
    }

    private static byte[] Envelope(string keyId, Ed25519PrivateKeyParameters chave)
    {
        // The manifest lists one tokenizer artifact with a placeholder hash and size.
        var manifesto = JsonSerializer.SerializeToUtf8Bytes(new
        {
            manifest_schema_version = 1, model_set_id = RegistroDeModelosVisuais.ConjuntoDeModelos,
            model_version = "1", embedding_space_id = RegistroDeModelosVisuais.EspacoDeEmbedding,
            platform = "windows", generation = 1,
            artifacts = new[]
            {
                new
                {
                    artifact_id = "tokenizer", directory_name = "tokenizer",
                    files = new[] { new { relative_path = "tokenizer.model", url = AmbienteDeModelos.Base + "/tokenizer.model", sha256 = new string('a', 64), size_bytes = 4 } },
                },
            },
        });
        // `Init(true, …)` puts the signer in signing mode. The signature covers the exact
        // serialized bytes, which travel base64-encoded in the envelope so the verifier sees the
        // same bytes.
        var assinante = new Ed25519Signer();
        assinante.Init(true, chave);
        assinante.BlockUpdate(manifesto, 0, manifesto.Length);
        return JsonSerializer.SerializeToUtf8Bytes(new EnvelopeAssinado
        {
            EnvelopeVersion = 1, KeyId = keyId, Algorithm = "ed25519",
            ManifestB64 = Convert.ToBase64String(manifesto), SignatureB64 = Convert.ToBase64String(assinante.GenerateSignature()),
        });
    }

    [Fact]
    public void Fotos_TensorDaTorreEMiniaturasNaOrientacaoDoExif()
    {
        var decodificador = new DecodificadorDeFotos();
        var png = Path.Combine(_raiz, "cor.png");
        // A 300×200 image filled with one colour (255, 0, 51).
        using (var imagem = new Image<Rgb24>(300, 200, new Rgb24(255, 0, 51))) imagem.SaveAsPng(png);

        // NCHW, 224×224, x / 127,5 − 1 por canal.
        var tensor = decodificador.TensorDe(png);
        // `n` is one channel plane, in channel-major order. Red 255 gives 255/127.5−1 = 1 across
        // the first plane. Green 0 gives −1 across the second plane. Blue 51 gives 51/127.5−1 =
        // −0.6 in the third plane.
        const int n = 224 * 224;
        Assert.Equal(3 * n, tensor.Length);
        Assert.All(new[] { 0, n - 1 }, i => Assert.Equal(1f, tensor[i]));
        Assert.All(new[] { n, 2 * n - 1 }, i => Assert.Equal(-1f, tensor[i]));
        Assert.Equal(51 / 127.5f - 1f, tensor[2 * n + 123], 5);

        // A 96 thumbnail scales the longer side: 300→96 and 200·96/300 = 64. At 512, larger than
        // the photo, the size stays 300×200, so images are not enlarged.
        using (var miniatura = Image.Load<Rgb24>(decodificador.MiniaturaPng(png, 96)))
            Assert.Equal((96, 64), (miniatura.Width, miniatura.Height));
        using (var pequena = Image.Load<Rgb24>(decodificador.MiniaturaPng(png, 512)))
            Assert.Equal((300, 200), (pequena.Width, pequena.Height));

        // A foto deitada pelo EXIF sai em pé, e o JPEG do outro aparelho sai sem metadados.
        var jpeg = Path.Combine(_raiz, "deitada.jpg");
        // A 400×100 image saved with EXIF orientation 6, which means it must be turned 90° to
        // stand upright.
        using (var imagem = new Image<Rgb24>(400, 100, new Rgb24(10, 200, 30)))
        {
            imagem.Metadata.ExifProfile = new ExifProfile();
            imagem.Metadata.ExifProfile.SetValue(ExifTag.Orientation, (ushort)6);
            imagem.SaveAsJpeg(jpeg);
        }
        using var visual = PlatformVisual.ParaEstaPlataforma(() => [])!;
        // Upright the image is 100×400; scaling its longer side to 256 gives 64×256. The JPEG read
        // back has no EXIF profile.
        var (remota, falha) = visual.GerarMiniaturaRemota(jpeg, 256, CancellationToken.None);
        Assert.Equal(FalhaDaMiniaturaRemota.Nenhuma, falha);
        Assert.Equal((64, 256), (remota!.Largura, remota.Altura));
        using (var lida = Image.Load<Rgb24>(remota.Jpeg))
        {
            Assert.Equal((64, 256), (lida.Width, lida.Height));
            Assert.Null(lida.Metadata.ExifProfile);
        }

        // O que não é imagem: sem suporte para o indexador, formato não suportado para o par.
        var texto = Path.Combine(_raiz, "nota.jpg");
        // A text file named `.jpg`. `TensorDe` throws `NotSupportedException`, while the remote
        // thumbnail returns `FormatoNaoSuportado` instead of throwing.
        File.WriteAllText(texto, "não sou uma foto");
        Assert.Throws<NotSupportedException>(() => decodificador.TensorDe(texto));
        Assert.Equal(FalhaDaMiniaturaRemota.FormatoNaoSuportado, visual.GerarMiniaturaRemota(texto, 256, CancellationToken.None).Falha);
    }

    [Fact]
    public async Task Torres_RodamNoOnnxRuntimeUmaDeCadaVez()
    {
        // Torres mínimas com as entradas e saídas da exportação do SigLIP 2: a de imagem tira a
        // média de cada 196 valores do tensor; a de texto devolve os ids nas 64 primeiras posições.
        var imagem = Directory.CreateDirectory(Path.Combine(_raiz, "image_encoder")).FullName;
        var texto = Directory.CreateDirectory(Path.Combine(_raiz, "text_encoder")).FullName;
        File.WriteAllBytes(Path.Combine(imagem, RegistroDeModelosVisuais.ArquivoImagem), OnnxMinimo.Imagem());
        File.WriteAllBytes(Path.Combine(texto, RegistroDeModelosVisuais.ArquivoTexto), OnnxMinimo.Texto());
        // Maps the artifact folder names to the two folders; any other name has no installed path.
        var fabrica = new FabricaDeTorresOnnx(a => a switch { "image_encoder" => imagem, "text_encoder" => texto, _ => null });
        using var coordenador = new CoordenadorDeTorres(fabrica, TimeSpan.Zero);

        // The first channel plane is 0.5, the second stays 0 and the third is −0.25.
        var tensor = new float[3 * 224 * 224];
        Array.Fill(tensor, 0.5f, 0, 224 * 224);
        Array.Fill(tensor, -0.25f, 2 * 224 * 224, 224 * 224);
        // The image model reshapes 3·224·224 = 150528 values into 768 rows of 196 and averages
        // each row. One plane of 50176 values is 256 rows, so rows 0–255 give 0.5, rows 256–511
        // give 0 and rows 512–767 give −0.25.
        var vetorDaImagem = await coordenador.UsarAsync(TipoDeTorre.Imagem, t => t.Inferir(tensor));
        Assert.Equal(768, vetorDaImagem.Length);
        Assert.Equal((0.5f, 0f, -0.25f), (vetorDaImagem[0], vetorDaImagem[300], vetorDaImagem[767]));

        // The ids are 0, 3, …, 189. The text model casts them to float and multiplies by a 64×768
        // matrix with ones on its diagonal, so output i equals id i for i < 64 and is 0 beyond:
        // [1] = 3, [63] = 189, [64] = 0.
        var ids = Enumerable.Range(0, 64).Select(i => (long)(i * 3)).ToArray();
        var vetorDoTexto = await coordenador.UsarAsync(TipoDeTorre.Texto, t => t.InferirIds(ids));
        Assert.Equal(768, vetorDoTexto.Length);
        Assert.Equal((3f, 189f, 0f), (vetorDoTexto[1], vetorDoTexto[63], vetorDoTexto[64]));

        // At most one session was ever alive, so the image session was released before the text
        // one loaded. `LiberarAsync` brings the count to zero.
        Assert.Equal((1, 1), (fabrica.SessoesVivas, fabrica.MaximoDeSessoesVivas));
        await coordenador.LiberarAsync();
        Assert.Equal(0, fabrica.SessoesVivas);

        // Sem o artefato instalado, a torre não nasce e nenhuma sessão fica viva.
        var semModelo = new FabricaDeTorresOnnx(_ => null);
        // With no artifact path, `Carregar` throws `InvalidOperationException`, and no session is
        // counted.
        Assert.Throws<InvalidOperationException>(() => semModelo.Carregar(TipoDeTorre.Imagem));
        Assert.Equal(0, semModelo.SessoesVivas);
    }

    /// <summary>Um ModelProto do ONNX escrito à mão (opset 13), em protobuf.</summary>
    private static class OnnxMinimo
    {
        /// <summary>
        /// Reshape uses an int64 (type 7) initializer [1, 768, 196]. `ReduceMean` over axis 2
        /// without keepdims then yields [1, 768] as `pooler_output` from a float (type 1) input [1,
        /// 3, 224, 224].
        /// </summary>
        public static byte[] Imagem() => Modelo(
            [
                No("Reshape", ["pixel_values", "forma"], "planos"),
                No("ReduceMean", ["planos"], "pooler_output", Atributo("axes", [2]), Atributo("keepdims", 0)),
            ],
            [Tensor("forma", 7, [3], Bytes(1L, 768L, 196L))],
            Valor("pixel_values", 1, 1, 3, 224, 224), Valor("pooler_output", 1, 1, 768));

        public static byte[] Texto()
        {
            // Row i has a 1 in column i, making the first 64 outputs copies of the ids.
            var pesos = new float[64 * 768];
            for (int i = 0; i < 64; i++) pesos[i * 768 + i] = 1f;
            return Modelo(
                [
                    No("Cast", ["input_ids"], "ids", Atributo("to", 1)),
                    No("MatMul", ["ids", "pesos"], "text_embeds"),
                ],
                [Tensor("pesos", 1, [64, 768], pesos.SelectMany(BitConverter.GetBytes).ToArray())],
                Valor("input_ids", 7, 1, 64), Valor("text_embeds", 1, 1, 768));
        }

        /// <summary>
        /// ONNX field numbers. In `GraphProto`: node 1, name 2, initializer 5, input 11, output 12.
        /// In `ModelProto`: ir_version 1 (set to 8), opset_import 8 (empty domain, version 13) and
        /// graph 7.
        /// </summary>
        private static byte[] Modelo(byte[][] nos, byte[][] iniciais, byte[] entrada, byte[] saida)
        {
            var grafo = Concat([.. nos.Select(n => Campo(1, n)), Texto(2, "torre"), .. iniciais.Select(t => Campo(5, t)), Campo(11, entrada), Campo(12, saida)]);
            return Concat([Inteiro(1, 8), Campo(8, Concat([Texto(1, ""), Inteiro(2, 13)])), Campo(7, grafo)]);
        }

        /// <summary>
        /// `NodeProto` fields: input 1, output 2, op_type 4, attribute 5.
        /// </summary>
        private static byte[] No(string op, string[] entradas, string saida, params byte[][] atributos)
            => Concat([.. entradas.Select(e => Texto(1, e)), Texto(2, saida), Texto(4, op), .. atributos.Select(a => Campo(5, a))]);

        /// <summary>
        /// `AttributeProto`: name 1, i 3, ints 8, and type 20, where 2 means INT and 7 means INTS.
        /// </summary>
        private static byte[] Atributo(string nome, long valor) => Concat([Texto(1, nome), Inteiro(3, valor), Inteiro(20, 2)]);
        private static byte[] Atributo(string nome, long[] valores) => Concat([Texto(1, nome), .. valores.Select(v => Inteiro(8, v)), Inteiro(20, 7)]);

        /// <summary>
        /// `TensorProto`: dims 1, data_type 2, name 8, raw_data 9.
        /// </summary>
        private static byte[] Tensor(string nome, int tipo, long[] dims, byte[] dados)
            => Concat([.. dims.Select(d => Inteiro(1, d)), Inteiro(2, tipo), Texto(8, nome), Campo(9, dados)]);

        /// <summary>
        /// `ValueInfoProto` name 1 and type 2. Inside it, `TypeProto` tensor_type 1 holds elem_type
        /// 1 and shape 2, whose dim entries each hold dim_value 1.
        /// </summary>
        private static byte[] Valor(string nome, int tipo, params long[] dims)
        {
            var forma = Concat(dims.Select(d => Campo(1, Inteiro(1, d))).ToArray());
            return Concat([Texto(1, nome), Campo(2, Campo(1, Concat([Inteiro(1, tipo), Campo(2, forma)])))]);
        }

        private static byte[] Bytes(params long[] v) => v.SelectMany(BitConverter.GetBytes).ToArray();
        private static byte[] Texto(int campo, string s) => Campo(campo, Encoding.UTF8.GetBytes(s));
        /// <summary>
        /// The key is field &lt;&lt; 3 with wire type 2 (length-delimited), followed by the length;
        /// for example, field 7 gives the key byte 0x3A.
        /// </summary>
        private static byte[] Campo(int campo, byte[] dados) => Concat([Varint((ulong)(campo << 3 | 2)), Varint((ulong)dados.Length), dados]);
        /// <summary>
        /// Wire type 0: the key, then the value as a varint.
        /// </summary>
        private static byte[] Inteiro(int campo, long v) => Concat([Varint((ulong)(campo << 3)), Varint((ulong)v)]);
        private static byte[] Concat(byte[][] partes) => partes.SelectMany(p => p).ToArray();

        /// <summary>
        /// Emits 7 bits at a time, lowest first, setting the high bit on every byte but the last.
        /// For example, 300 becomes 0xAC 0x02. Because of the `do` loop, zero still yields one 0x00
        /// byte.
        /// </summary>
        private static byte[] Varint(ulong v)
        {
            var b = new List<byte>();
            do { var x = (byte)(v & 0x7F); v >>= 7; b.Add(v != 0 ? (byte)(x | 0x80) : x); } while (v != 0);
            return [.. b];
        }
    }
}
