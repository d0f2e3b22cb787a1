/*
 * Reads text from PDF files by rendering each page to an in-memory image and running OCR on it.
 * Each page is decoded through OcrImages.Decode and recognized, and the page texts are joined with
 * newlines. Pages stop being added once the text reaches the character cap, and the final result
 * is trimmed and capped. A page that fails to render or recognize is skipped; file access errors
 * give Unreadable, and other document failures give NoText.
 */
using LorsaNex.Extraction;
using Windows.Data.Pdf;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;

namespace LorsaNex.Ocr;

/// <summary>
/// OCR nativo de PDFs escaneados: renderiza cada página com o renderizador nativo do
/// Windows (PdfDocument) e reconhece cada página com OcrEngine.
/// </summary>
internal sealed class WindowsPdfOcrExtractor : ITextExtractor
{
    // escala de renderização das páginas, limitada depois ao teto do OcrEngine
    private const double RenderScale = 2.0;

    private readonly WindowsTextRecognizer _recognizer;
    private readonly int _maxCharacters;

    internal WindowsPdfOcrExtractor(WindowsTextRecognizer recognizer, int maxCharacters = 1_000_000)
    {
        _recognizer = recognizer;
        _maxCharacters = maxCharacters;
    }

    public bool CanExtract(string path)
    {
        if (!_recognizer.IsAvailable)
            return false;

        var extension = Path.GetExtension(path);
        return extension.Length > 1 && extension[1..].Equals("pdf", StringComparison.OrdinalIgnoreCase);
    }

    public TextExtraction ExtractText(string path)
    {
        try
        {
            var file = StorageFile.GetFileFromPathAsync(path).AsTask().GetAwaiter().GetResult();
            var document = PdfDocument.LoadFromFileAsync(file).AsTask().GetAwaiter().GetResult();
            DiagnosticoDeExtracao.RegistrarPdfNoOcr((int)document.PageCount);
            var text = new System.Text.StringBuilder();
            // The length check ends the loop early once the cap is reached. Because the last page
            // can overshoot, the Cap call after the loop trims the overflow.
            for (uint index = 0; index < document.PageCount && text.Length < _maxCharacters; index++)
            {
                var page = ReadPage(document, index);
                if (!string.IsNullOrEmpty(page))
                {
                    // The separator goes only between non-empty pages, so skipped pages leave no
                    // blank lines.
                    if (text.Length > 0)
                        text.Append('\n');

                    text.Append(page);
                }
            }

            // Trimming happens before the cap, so leading or trailing whitespace is not counted
            // against the limit.
            var capped = OcrImages.Cap(text.ToString().Trim(), _maxCharacters);
            return capped.Length == 0 ? TextExtraction.NoText : TextExtraction.FromText(capped);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return TextExtraction.Unreadable;
        }
        catch (Exception) // protegidos ou corrompidos que o renderizador recuse: sem texto
        {
            return TextExtraction.NoText;
        }
    }

    private string? ReadPage(PdfDocument document, uint index)
    {
        try
        {
            using var page = document.GetPage(index);
            using var imageStream = new InMemoryRandomAccessStream();
            var maxDimension = WindowsTextRecognizer.MaxImageDimension;
            var width = page.Size.Width * RenderScale;
            var height = page.Size.Height * RenderScale;
            // Math.Min with 1.0 means the factor only shrinks a page. For example, a 612×792 page
            // becomes 1224×1584; if the ceiling were 1000, the factor is min(0.817, 0.631) =
            // 0.631, giving about 772×1000.
            var factor = Math.Min(1.0, Math.Min(maxDimension / width, maxDimension / height));
            var options = new PdfPageRenderOptions
            {
                DestinationWidth = (uint)Math.Max(1, width * factor),
                DestinationHeight = (uint)Math.Max(1, height * factor),
            };
            page.RenderToStreamAsync(imageStream, options).AsTask().GetAwaiter().GetResult();
            // Rendering leaves the stream position at the end, so it is rewound first; otherwise
            // the decoder would find no data to read.
            imageStream.Seek(0);
            var decoder = BitmapDecoder.CreateAsync(imageStream).AsTask().GetAwaiter().GetResult();

            // The page is already within the ceiling, so Decode only converts it to the Bgra8
            // format.
            using var bitmap = OcrImages.Decode(decoder);
            return _recognizer.Recognize(bitmap);
        }
        catch (Exception) // uma página ruim não derruba o resto do documento
        {
            // A null result makes the caller skip this page, and the remaining pages are still
            // read.
            return null;
        }
    }
}
