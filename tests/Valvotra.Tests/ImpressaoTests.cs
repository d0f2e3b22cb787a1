/*
 * Exercises remote printing against a substitute spooler under a temporary folder named in
 * VALVOTRA_SPOOLER. Each printer is a folder holding a "porta" file, and an accepted job writes
 * one image per printed page under trabalhos/<JobId>. Tests submit straight to the executor, send
 * a file from one ParTests.Ponta to another through the offer path, and check the agent's printer
 * configuration. The constructor sets the variable and Dispose restores it.
 */
using LorsaNex.Impressao;
using LorsaNex.Ipc;
using LorsaNex.Par;
using LorsaNex.Residente;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace Valvotra.Tests;

/// <summary>
/// O destino da impressão remota (001) sobre o spooler substituto: cada página impressa
/// vira uma imagem na pasta do trabalho.
/// </summary>
[Collection(nameof(Console))]
public sealed class ImpressaoTests : IDisposable
{
    private readonly string _raiz = Directory.CreateTempSubdirectory("valvotra-impressao-").FullName;
    /// <summary>
    /// Kept so Dispose can put back the earlier value, including null, which removes the variable.
    /// </summary>
    private readonly string? _spoolerAntes = Environment.GetEnvironmentVariable("VALVOTRA_SPOOLER");

    public ImpressaoTests() => Environment.SetEnvironmentVariable("VALVOTRA_SPOOLER", Path.Combine(_raiz, "spooler"));

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("VALVOTRA_SPOOLER", _spoolerAntes);
        Directory.Delete(_raiz, recursive: true);
    }

    /// <summary>
    /// The port text decides behaviour: "USB001" accepts jobs, while "FILE:" is rejected further
    /// down.
    /// </summary>
    private string Impressora(string nome, string porta)
    {
        var pasta = Directory.CreateDirectory(Path.Combine(_raiz, "spooler", nome)).FullName;
        File.WriteAllText(Path.Combine(pasta, "porta"), porta);
        return pasta;
    }

    /// <summary>
    /// Two 595×842 pages with different words at different heights, so their rendered images must
    /// differ.
    /// </summary>
    private string PdfDeDuasPaginas()
    {
        var pdf = new PdfDocumentBuilder();
        var fonte = pdf.AddStandard14Font(Standard14Font.HelveticaBold);
        pdf.AddPage(595, 842).AddText("PRIMEIRA", 48, new PdfPoint(60, 600), fonte);
        pdf.AddPage(595, 842).AddText("SEGUNDA", 48, new PdfPoint(60, 300), fonte);
        var caminho = Path.Combine(_raiz, "documento.pdf");
        File.WriteAllBytes(caminho, pdf.Build());
        return caminho;
    }

    [Fact]
    public void PdfDeDuasPaginasComDuasCopias_SaiEmQuatroPaginasNaFila()
    {
        var sala = Impressora("Sala", "USB001");

        // Two copies of a two-page PDF.
        var resultado = new ExecutorDeImpressaoDoWindows().Submeter(
            new TrabalhoParaOSpooler(Guid.NewGuid(), "Sala", PdfDeDuasPaginas(), 2, ImpressaoRemota.Formato.Pdf));

        Assert.True(resultado.Aceito, resultado.Motivo);
        var trabalho = Path.Combine(sala, "trabalhos", resultado.JobId.ToString());
        var paginas = Directory.GetFiles(trabalho).Select(Path.GetFileName).Order().ToList();
        // 2 pages × 2 copies = 4 files, numbered consecutively across the copies.
        Assert.Equal(["pagina-1.ppm", "pagina-2.ppm", "pagina-3.ppm", "pagina-4.ppm"], paginas);

        // As cópias repetem o documento na ordem; as duas páginas têm textos diferentes.
        var folhas = paginas.Select(p => File.ReadAllBytes(Path.Combine(trabalho, p!))).ToList();
        Assert.Equal(folhas[0], folhas[2]);
        Assert.Equal(folhas[1], folhas[3]);
        Assert.NotEqual(folhas[0], folhas[1]);
        // Past the first 20 bytes some byte is below 128, so the rendered page is not all white.
        Assert.Contains(folhas[0].Skip(20), b => b < 128);
    }

    [Fact]
    public async Task OArquivoDaOrigem_ChegaAoDestinoPelaOfertaEVaiAoSpooler()
    {
        var sala = Impressora("Sala", "USB001");
        var a = new ParTests.Ponta(Guid.NewGuid().ToString());
        var b = new ParTests.Ponta(Guid.NewGuid().ToString());
        // Pinning, endorsing and connecting are done in both directions, since each side checks
        // the other.
        a.Fixar(b); b.Fixar(a); a.Endossar(b); b.Endossar(a);
        a.Ligar(b); b.Ligar(a);

        // B imprime: o destino ligado ao receptor da ligação direta e às sessões, como no RelayDoAgente.
        var destino = new ImpressaoDoAgente(new RegistroDeImpressoes(Path.Combine(_raiz, "impressoes.json")),
            new ExecutorDeImpressaoDoWindows(), Path.Combine(_raiz, "em-curso"),
            caminhoDaPreferencia: Path.Combine(_raiz, "permitir-impressao-remota.json"));
        using var downloads = new DownloadsDoAgente(async (par, token) => await b.Orquestrador.DiscarAsync(par, token),
            () => b.Id, () => b.Selo, Path.Combine(_raiz, "recebidos"));
        // Allows every request and passes downloads.ReceptorDe, which is how the destination takes
        // in the file over the direct connection.
        destino.Ligar(_ => true, _ => null, downloads.ReceptorDe);
        var sessoesDeB = new SessoesDeImpressao(() => b.Id);
        sessoesDeB.AtenderCom(destino);
        // Connections and frames go to both downloads and print sessions, because both share the
        // same peer channel.
        b.Orquestrador.AoConectar = t => { downloads.AoConectar(t); sessoesDeB.AoConectar(t, b.Selo); };
        b.Orquestrador.AoChegarArquivo = (t, dados) => { downloads.AoChegarQuadro(t, dados); sessoesDeB.AoChegarQuadro(t, dados); };

        // A manda imprimir um arquivo que só ele tem: o produtor serve a oferta do enviador.
        var enviador = new EnviadorParaAparelhos();
        var sessoesDeA = new SessoesDeImpressao(() => a.Id);
        ArquivoNoPar? produtor = null;
        a.Orquestrador.AoConectar = t =>
        {
            // A new producer is made on each connection and given the sender's offers, so the file
            // that origem registers can be served to B.
            produtor = ArquivoNoPar.Criar(t, () => a.Id, a.Selo, () => "", null)!;
            produtor.Ofertas = enviador;
            sessoesDeA.AoConectar(t, a.Selo);
        };
        a.Orquestrador.AoChegarArquivo = (t, dados) => { produtor?.AoChegarQuadro(dados); sessoesDeA.AoChegarQuadro(t, dados); };
        // Origem sees b as its only peer and hands the file to enviador as an offer instead of
        // sending it inline.
        var origem = new ImpressaoDaOrigem(() => [b.Id], p => p, _ => true, sessoesDeA.Sessao, () => a.Id, enviador);
        origem.LigarDiscagem(async (par, token) => await a.Orquestrador.DiscarAsync(par, token));

        var pedido = origem.Imprimir(new AgentRequest("impressao-imprimir")
        { ImpressaoPar = b.Id, ImpressaoCaminho = PdfDeDuasPaginas(), ImpressaoImpressora = "Sala" });
        Assert.True(pedido.Ok, pedido.Error);
        var trabalho = pedido.Trabalho!;
        // Polls at most 300 × 100 ms = 30 s until the job reaches a terminal state.
        for (var i = 0; i < 300 && !trabalho.Terminal; i++)
        {
            await Task.Delay(100);
            trabalho = origem.Ler(Guid.Parse(trabalho.PrintId))!;
        }

        Assert.Equal("Entregue à fila de impressão.", trabalho.Texto);
        var paginas = Directory.GetFiles(Path.Combine(sala, "trabalhos", trabalho.JobId.ToString())).Select(Path.GetFileName).Order();
        // One copy this time, so only two pages.
        Assert.Equal(["pagina-1.ppm", "pagina-2.ppm"], paginas);
        // Um pedido sem o arquivo é recusado, sem trabalho.
        var semArquivo = origem.Imprimir(new AgentRequest("impressao-imprimir") { ImpressaoPar = b.Id, ImpressaoImpressora = "Sala" });
        // With no path the request fails at once with this message, and no job is started.
        Assert.Equal("O pedido não trouxe o arquivo.", semArquivo.Error);
        a.Orquestrador.Dispose();
        b.Orquestrador.Dispose();
    }

    [Fact]
    public void ImpressoraQueGravaEmArquivo_ERecusadaSemAbrirTrabalho()
    {
        var arquivo = Impressora("Para arquivo", "FILE:");

        var resultado = new ExecutorDeImpressaoDoWindows().Submeter(
            new TrabalhoParaOSpooler(Guid.NewGuid(), "Para arquivo", PdfDeDuasPaginas(), 1, ImpressaoRemota.Formato.Pdf));

        // Refused as a definite failure, not an uncertain one, and no trabalhos folder is created.
        Assert.False(resultado.Aceito);
        Assert.False(resultado.Incerto);
        Assert.Equal("esta impressora grava num arquivo e pede o caminho", resultado.Motivo);
        Assert.False(Directory.Exists(Path.Combine(arquivo, "trabalhos")));
        // The file printer is also left out of the printer list.
        Assert.DoesNotContain(new ExecutorDeImpressaoDoWindows().Impressoras(), p => p.Nome == "Para arquivo");
    }

    [Fact]
    public void Definir_DesmarcaAImpressora_EAConfiguracaoGuardaAEscolha()
    {
        Impressora("Sala", "USB001");
        Impressora("Para arquivo", "FILE:");
        var impressao = new ImpressaoDoAgente(
            new RegistroDeImpressoes(Path.Combine(_raiz, "impressoes.json")),
            new ExecutorDeImpressaoDoWindows(),
            Path.Combine(_raiz, "em-curso"),
            caminhoDaPreferencia: Path.Combine(_raiz, "permitir-impressao-remota.json"));

        // With no saved settings the origin is "PrimeiraVez": only the USB printer is preselected,
        // and the file printer is listed but cannot be chosen.
        var primeira = impressao.Configuracao();
        Assert.Equal("PrimeiraVez", primeira.Procedencia);
        Assert.Equal(["Sala"], primeira.Escolhidas);
        Assert.False(primeira.Todas.Single(p => p.Nome == "Para arquivo").PodeSerEscolhida);

        // Enables printing with an empty selection.
        Assert.NotNull(impressao.Definir(true, []));

        // A impressora desmarcada já foi vista: não volta marcada como nova.
        var depois = impressao.Configuracao();
        Assert.Equal("Salva", depois.Procedencia);
        Assert.True(depois.Ligada);
        Assert.Empty(depois.Escolhidas);
        // Printing is on but no printer is chosen, so the service does not announce the
        // capability.
        Assert.False(impressao.Servico.AnunciaCapacidade());
    }
}
