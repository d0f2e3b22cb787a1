// Substituto, fora do Windows, de Windows.Data.Pdf: as páginas e seus tamanhos vêm do
// PdfPig; a página é desenhada pelo `pdftoppm` do Debian (poppler-utils) como PPM, que o
// substituto de Windows.Graphics.Imaging lê.
using System.Diagnostics;
using System.Globalization;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Windows.Data.Pdf;

/// <summary>
/// Only the destination size is carried here. The Windows class also has a source rectangle, a
/// background colour and an encoder choice, and this stub offers none of them.
/// </summary>
internal sealed class PdfPageRenderOptions
{
    public uint DestinationWidth { get; set; }

    public uint DestinationHeight { get; set; }
}

internal sealed class PdfDocument
{
    private readonly string _caminho;
    private readonly IReadOnlyList<Size> _tamanhos;

    private PdfDocument(string caminho, IReadOnlyList<Size> tamanhos, bool protegido)
    {
        _caminho = caminho;
        _tamanhos = tamanhos;
        IsPasswordProtected = protegido;
    }

    public uint PageCount => (uint)_tamanhos.Count;

    public bool IsPasswordProtected { get; }

    public static IAsyncOperation<PdfDocument> LoadFromFileAsync(StorageFile file) =>
        new Operacao<PdfDocument>(Task.Run(() =>
        {
            try
            {
                using var pdf = UglyToad.PdfPig.PdfDocument.Open(file.Path);
                // O tamanho em unidades de 1/96 de polegada, como o renderizador do Windows.
                var tamanhos = pdf.GetPages().Select(p => new Size(p.Width * 96 / 72, p.Height * 96 / 72)).ToList();
                return new PdfDocument(file.Path, tamanhos, protegido: false);
            }
            catch (UglyToad.PdfPig.Exceptions.PdfDocumentEncryptedException)
            {
                // An encrypted file gives a document with no pages and IsPasswordProtected set.
                // Windows instead fails the load when no password is given.
                return new PdfDocument(file.Path, [], protegido: true);
            }
        }));

    public PdfPage GetPage(uint pageIndex) => new(_caminho, pageIndex, _tamanhos[(int)pageIndex]);
}

internal sealed class PdfPage(string caminho, uint indice, Size tamanho) : IDisposable
{
    public Size Size { get; } = tamanho;

    public IAsyncAction RenderToStreamAsync(IRandomAccessStream outputStream, PdfPageRenderOptions options) =>
        new Acao(Task.Run(() =>
        {
            var pagina = (indice + 1).ToString(CultureInfo.InvariantCulture);
            var inicio = new ProcessStartInfo("pdftoppm",
                ["-f", pagina, "-l", pagina,
                 "-scale-to-x", options.DestinationWidth.ToString(CultureInfo.InvariantCulture),
                 "-scale-to-y", options.DestinationHeight.ToString(CultureInfo.InvariantCulture),
                 caminho])
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using var processo = Process.Start(inicio)!;
            processo.StandardOutput.BaseStream.CopyTo(outputStream.Fluxo);
            processo.StandardError.ReadToEnd();
            processo.WaitForExit();
            if (processo.ExitCode != 0)
            {
                throw new IOException($"pdftoppm não desenhou a página {pagina}.");
            }
        }));

    /// <summary>
    /// Releases nothing, because the page holds no resource between renders.
    /// </summary>
    public void Dispose()
    {
    }
}
