/*
 * Checks that a word existing only as pixels reaches the content index. The word is rendered into
 * a PNG, and a second file is a PDF whose only page is that PNG. Both files are scanned by an
 * IndexWorker with image discovery turned on and the platform extractors, and a content search for
 * the word must return both titles. PngComTexto makes the image by writing a text PDF with PdfPig
 * and rasterising it with the external pdftoppm tool, which must therefore be on the PATH.
 */
using System.Diagnostics;
using LorsaNex;
using LorsaNex.Index;
using LorsaNex.Indexing;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace Valvotra.Tests;

/// <summary>
/// O OCR (002) na extração do Agent: a palavra que só está na imagem, e no PDF
/// escaneado sem camada de texto, chega ao índice.
/// </summary>
[Collection(nameof(Console))]
public sealed class OcrTests : IDisposable
{
    private readonly string _raiz = Directory.CreateTempSubdirectory("valvotra-ocr-").FullName;

    public void Dispose() => Directory.Delete(_raiz, recursive: true);

    [Fact]
    public void ImagemEPdfEscaneado_EntramNoIndicePeloTextoDaImagem()
    {
        var pasta = Directory.CreateDirectory(Path.Combine(_raiz, "scans")).FullName;
        var png = Path.Combine(pasta, "foto.png");
        File.WriteAllBytes(png, PngComTexto("ORQUIDEA"));
        var escaneado = new PdfDocumentBuilder();
        // The page is A4 in points (595 by 842) and the PNG fills all of it, so the PDF carries no
        // text layer.
        escaneado.AddPage(595, 842).AddPng(File.ReadAllBytes(png), new PdfRectangle(0, 0, 595, 842));
        File.WriteAllBytes(Path.Combine(pasta, "digitalizado.pdf"), escaneado.Build());

        using var store = new SearchIndexStore(Path.Combine(_raiz, "index.sqlite"));
        using var worker = new IndexWorker(store, null, PlatformExtractors.ForThisPlatform(), null, _ => { }, descobrirImagens: true);
        worker.Start();
        using var scan = new ScanRequest();
        worker.EnqueueFullScan(store.EnsureFolder(pasta), pasta, scan);

        // OCR can be slow, so the wait allows two minutes. If it runs out, the assertion fails
        // instead of the test hanging.
        Assert.True(scan.Wait(TimeSpan.FromSeconds(120)));
        Assert.Null(scan.Failure);
        lock (store.Gate)
        {
            // The image holds "ORQUIDEA" in upper case, and the lower-case term must still find
            // it.
            var achados = store.SearchByContent("orquidea").Select(h => h.Title).Order().ToList();
            Assert.Equal(["digitalizado.pdf", "foto.png"], achados);
        }
    }

    private byte[] PngComTexto(string texto)
    {
        var pdf = new PdfDocumentBuilder();
        var fonte = pdf.AddStandard14Font(Standard14Font.HelveticaBold);
        pdf.AddPage(595, 842).AddText(texto, 48, new PdfPoint(60, 600), fonte);
        var origem = Path.Combine(_raiz, "origem.pdf");
        File.WriteAllBytes(origem, pdf.Build());
        // -singlefile writes exactly origem.png, with no page-number suffix, which is the name
        // read back below. -r 100 sets 100 dpi.
        using var processo = Process.Start("pdftoppm", ["-png", "-r", "100", "-singlefile", origem, Path.Combine(_raiz, "origem")])!;
        processo.WaitForExit();
        return File.ReadAllBytes(Path.Combine(_raiz, "origem.png"));
    }
}
