using Valvotra.Core.Visual;

namespace Valvotra.Tests;

/// <summary>
/// O índice visual e o indexador sobre um banco numa pasta do teste, com uma torre e um
/// decodificador de mentira: o vetor de cada foto aponta para um eixo.
/// </summary>
[Collection(nameof(Console))]
public sealed class VisualTests : IDisposable
{
    private readonly string _raiz = Directory.CreateTempSubdirectory("valvotra-visual-").FullName;

    public void Dispose() => Directory.Delete(_raiz, recursive: true);

    [Fact]
    public async Task Indexador_PulaOQueNaoMudou_MarcaSemSuporte_ERemoveOrfasSoComPassagemConfiavel()
    {
        using var indice = new IndiceVisualStore(Path.Combine(_raiz, "visual.sqlite"));
        using var coordenador = new CoordenadorDeTorres(new FabricaDeMentira(), TimeSpan.Zero);
        var indexador = new IndexadorVisual(indice, coordenador, new DecodificadorDeMentira());
        var data = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        CandidatoVisual Foto(string nome, long tamanho = 10) => new("/x/" + nome, "p1", nome, data, tamanho);

        var primeira = await indexador.IndexarPastaAsync("p1",
            [Foto("praia.jpg"), Foto("gato.jpg"), Foto("raw.heic")], null, CancellationToken.None, true);
        Assert.Equal((3, 2, 0, 1), (primeira.Vistos, primeira.Indexados, primeira.Pulados, primeira.NaoSuportados));
        Assert.Equal(EmbeddingVisual.EspacoDoModeloCongelado, indice.EspacoDoIndice());
        Assert.Equal(EstadoVisual.NaoSuportado, indice.Linha(IndiceVisualStore.RowKey("p1", "raw.heic"))!.Estado);

        // Passagem incompleta: a foto que não apareceu continua no índice.
        var incompleta = await indexador.IndexarPastaAsync("p1",
            [Foto("praia.jpg")], null, CancellationToken.None, false);
        Assert.Equal((1, 0, 1, 0), (incompleta.Vistos, incompleta.Indexados, incompleta.Pulados, incompleta.Removidos));
        Assert.Equal(2, indice.ContarIndexadas());

        // Passagem confiável: a foto alterada é regravada e as ausentes saem.
        var marca = indice.MarcaDeConteudo();
        var segunda = await indexador.IndexarPastaAsync("p1",
            [Foto("praia.jpg", tamanho: 11)], null, CancellationToken.None, true);
        Assert.Equal((1, 1, 0, 2), (segunda.Vistos, segunda.Indexados, segunda.Pulados, segunda.Removidos));
        Assert.NotEqual(marca, indice.MarcaDeConteudo());
        Assert.Null(indice.Linha(IndiceVisualStore.RowKey("p1", "gato.jpg")));
        Assert.Equal(1, indice.ContarIndexadas());
    }

    [Fact]
    public async Task Ordenar_PorSimilaridade_SoNasPastasPedidas_EPastaForaDaListaSai()
    {
        using var indice = new IndiceVisualStore(Path.Combine(_raiz, "visual.sqlite"));
        using var coordenador = new CoordenadorDeTorres(new FabricaDeMentira(), TimeSpan.Zero);
        var indexador = new IndexadorVisual(indice, coordenador, new DecodificadorDeMentira());
        var data = DateTime.UtcNow;
        await indexador.IndexarPastaAsync("p1",
            [new("/a/praia.jpg", "p1", "praia.jpg", data, 1), new("/a/praia-2.jpg", "p1", "praia-2.jpg", data, 1)],
            null, CancellationToken.None, true);
        await indexador.IndexarPastaAsync("p2",
            [new("/b/praia.jpg", "p2", "praia.jpg", data, 1)], null, CancellationToken.None, true);

        var consulta = DecodificadorDeMentira.Vetor("praia.jpg");
        var (todos, comparados) = ServicoDeBuscaVisual.Ordenar(indice, consulta, null, CancellationToken.None);
        Assert.Equal(3, comparados);
        // Mesma similaridade: o RowKey desempata.
        Assert.Equal(["p1::praia.jpg", "p2::praia.jpg"], todos.Select(a => a.RowKey));

        var (soP2, _) = ServicoDeBuscaVisual.Ordenar(indice, consulta, ["p2"], CancellationToken.None);
        Assert.Equal(["p2::praia.jpg"], soP2.Select(a => a.RowKey));

        Assert.Equal(2, indice.RemoverPastasForaDaLista(["p2"]));
        Assert.Equal(1, indice.ContarIndexadas());
        Assert.Equal(1, indice.RemoverPastasForaDaLista([]));
    }

    private sealed class DecodificadorDeMentira : IDecodificadorDeImagem
    {
        public IReadOnlyCollection<string> ExtensoesSuportadas { get; } = [".jpg", ".heic"];

        // Um eixo por nome: nomes iguais dão cosseno 1, diferentes dão 0.
        public static float[] Vetor(string nome)
        {
            var v = new float[EmbeddingVisual.Dimensoes];
            v[nome.Aggregate(17, (h, c) => (h * 31 + c) % EmbeddingVisual.Dimensoes)] = 1;
            return v;
        }

        public float[] TensorDe(string caminhoAbsoluto)
            => caminhoAbsoluto.EndsWith(".heic", StringComparison.Ordinal)
                ? throw new NotSupportedException("heic")
                : Vetor(Path.GetFileName(caminhoAbsoluto));
    }

    private sealed class FabricaDeMentira : IFabricaDeTorres
    {
        public int SessoesVivas { get; private set; }
        public int MaximoDeSessoesVivas { get; private set; }

        public ITorreVisual Carregar(TipoDeTorre tipo)
        {
            MaximoDeSessoesVivas = Math.Max(MaximoDeSessoesVivas, ++SessoesVivas);
            return new Torre(tipo, this);
        }

        private sealed class Torre(TipoDeTorre tipo, FabricaDeMentira fabrica) : ITorreVisual
        {
            public TipoDeTorre Tipo => tipo;
            public float[] Inferir(ReadOnlySpan<float> entrada) => entrada.ToArray();
            public float[] InferirIds(ReadOnlySpan<long> ids) => throw new NotSupportedException();
            public void Dispose() => fabrica.SessoesVivas--;
        }
    }
}
