/*
 * Runs IndexWorker, alone or fed by WatchService, over a temporary SQLite index. The tests check
 * that a full scan finds PDF, DOCX and text by content, that watched edits and deletions reach
 * search, and that a cancelled folder rejects scans until resumed. Scans report through
 * ScanRequest, whose Wait blocks until the worker finishes or times out. Searches take store.Gate.
 * Test files are built here with PdfPig and as a hand-made minimal DOCX zip.
 */
using System.IO.Compression;
using LorsaNex.Index;
using LorsaNex.Indexing;
using LorsaNex.Watching;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace Valvotra.Tests;

/// <summary>
/// A fila de indexação e o vigia como o Agent os compõe (<c>IndexWorker</c> +
/// <c>WatchService</c>), sobre um índice numa pasta do teste.
/// </summary>
[Collection(nameof(Console))]
public sealed class IndexacaoTests : IDisposable
{
    private readonly string _raiz = Directory.CreateTempSubdirectory("valvotra-idx-").FullName;

    /// <summary>
    /// The tests' using declarations dispose store and worker before the class is disposed, so
    /// their files are released before the folder is removed.
    /// </summary>
    public void Dispose() => Directory.Delete(_raiz, recursive: true);

    [Fact]
    public void VarreduraCompleta_AchaPdfDocxETextoPeloConteudo()
    {
        var pasta = Directory.CreateDirectory(Path.Combine(_raiz, "docs")).FullName;
        EscreverPdf(Path.Combine(pasta, "a.pdf"), "orcamento trimestral");
        EscreverDocx(Path.Combine(pasta, "b.docx"), "ata da assembleia");
        File.WriteAllText(Path.Combine(pasta, "c.txt"), "lista de compras da cozinha");

        using var store = new SearchIndexStore(Path.Combine(_raiz, "index.sqlite"));
        using var worker = new IndexWorker(store, null, null, null, _ => { }, descobrirImagens: true);
        worker.Start();
        using var scan = new ScanRequest();
        // EnsureFolder gives the folder id that the scan is recorded under.
        worker.EnqueueFullScan(store.EnsureFolder(pasta), pasta, scan);

        Assert.True(scan.Wait(TimeSpan.FromSeconds(30)));
        Assert.Null(scan.Failure);
        Assert.Equal(3, scan.Report.Found);
        // Found and Extracted are both 3, so text came out of each of the three formats.
        Assert.Equal(3, scan.Report.Extracted);
        // Queries hold store.Gate, just as the Buscar helper does.
        lock (store.Gate)
        {
            Assert.Equal("a.pdf", Assert.Single(store.Search("trimestral")).Title);
            Assert.Equal("b.docx", Assert.Single(store.Search("assembleia")).Title);
            Assert.Equal("c.txt", Assert.Single(store.Search("cozinha")).Title);
        }
    }

    [Fact]
    public void Vigia_AcompanhaArquivoNovoAlteradoEApagado()
    {
        var pasta = Directory.CreateDirectory(Path.Combine(_raiz, "vigiada")).FullName;
        using var store = new SearchIndexStore(Path.Combine(_raiz, "index.sqlite"));
        using var worker = new IndexWorker(store, null, null, null, _ => { }, descobrirImagens: true);
        using var vigia = new WatchService(worker);
        worker.Start();
        vigia.Start();
        var id = store.EnsureFolder(pasta);
        // The watcher starts only after the worker, since its changes are handed to the worker.
        Assert.True(vigia.Watch(id, pasta));

        var novo = Path.Combine(pasta, "novo.txt");
        File.WriteAllText(novo, "girassol amarelo");
        // Polls because watcher events reach the index asynchronously.
        Esperar(() => Buscar(store, "girassol") == 1);

        File.WriteAllText(novo, "margarida branca");
        // After the rewrite the old word must be gone, so an update replaces the indexed text
        // rather than adding to it.
        Esperar(() => Buscar(store, "margarida") == 1 && Buscar(store, "girassol") == 0);

        File.Delete(novo);
        // After deletion neither the file-name word nor the content word is found.
        Esperar(() => Buscar(store, "novo") == 0 && Buscar(store, "margarida") == 0);
    }

    [Fact]
    public void PastaCancelada_RecusaVarreduraAteSerRetomada()
    {
        var pasta = Directory.CreateDirectory(Path.Combine(_raiz, "fora")).FullName;
        File.WriteAllText(Path.Combine(pasta, "x.txt"), "texto");
        using var store = new SearchIndexStore(Path.Combine(_raiz, "index.sqlite"));
        using var worker = new IndexWorker(store, null, null, null, _ => { }, descobrirImagens: true);
        worker.Start();
        var id = store.EnsureFolder(pasta);

        // Cancelled before enqueueing: the request finishes within 5 s with
        // OperationCanceledException as its Failure instead of hanging.
        worker.CancelFolder(id);
        using var recusada = new ScanRequest();
        worker.EnqueueFullScan(id, pasta, recusada);
        Assert.True(recusada.Wait(TimeSpan.FromSeconds(5)));
        Assert.IsType<OperationCanceledException>(recusada.Failure);

        // Resuming the same id lets the next scan through, finding the single x.txt.
        worker.ResumeFolder(id);
        using var aceita = new ScanRequest();
        worker.EnqueueFullScan(id, pasta, aceita);
        Assert.True(aceita.Wait(TimeSpan.FromSeconds(30)));
        Assert.Equal(1, aceita.Report.Found);
    }

    private static int Buscar(SearchIndexStore store, string termo)
    {
        lock (store.Gate) return store.Search(termo).Count;
    }

    /// <summary>
    /// Polls every 100 ms and fails after 20 s.
    /// </summary>
    private static void Esperar(Func<bool> condicao)
    {
        var ate = DateTime.UtcNow.AddSeconds(20);
        while (!condicao())
        {
            Assert.True(DateTime.UtcNow < ate, "o vigia não levou a mudança ao índice");
            Thread.Sleep(100);
        }
    }

    private static void EscreverPdf(string caminho, string texto)
    {
        var builder = new PdfDocumentBuilder();
        var fonte = builder.AddStandard14Font(Standard14Font.Helvetica);
        // A4 page, 12-point text at (50, 700) in PDF points.
        builder.AddPage(UglyToad.PdfPig.Content.PageSize.A4).AddText(texto, 12, new UglyToad.PdfPig.Core.PdfPoint(50, 700), fonte);
        File.WriteAllBytes(caminho, builder.Build());
    }

    /// <summary>
    /// A minimal DOCX holds just a content-types part and word/document.xml with one paragraph of
    /// text.
    /// </summary>
    private static void EscreverDocx(string caminho, string texto)
    {
        using var zip = ZipFile.Open(caminho, ZipArchiveMode.Create);
        // The inner block closes this entry before the next is created, because a ZipArchive in
        // Create mode allows only one entry stream open at a time.
        using (var tipos = new StreamWriter(zip.CreateEntry("[Content_Types].xml").Open()))
        {
            tipos.Write("<?xml version=\"1.0\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>");
        }

        using var documento = new StreamWriter(zip.CreateEntry("word/document.xml").Open());
        documento.Write($"<?xml version=\"1.0\"?><w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body><w:p><w:r><w:t>{texto}</w:t></w:r></w:p></w:body></w:document>");
    }
}
