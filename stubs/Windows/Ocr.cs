// Substituto, fora do Windows, de Windows.Media.Ocr: o motor entrega a imagem ao
// `tesseract` do Debian (pacotes tesseract-ocr e tesseract-ocr-por) e monta as linhas e
// palavras da saída TSV dele. O idioma pt-BR usa os dados "por".
using System.Diagnostics;
using System.Globalization;
using Windows.Foundation;
using Windows.Globalization;
using Windows.Graphics.Imaging;

namespace Windows.Media.Ocr;

internal sealed class OcrWord(string text, Rect boundingRect)
{
    public string Text { get; } = text;

    public Rect BoundingRect { get; } = boundingRect;
}

internal sealed class OcrLine(IReadOnlyList<OcrWord> words)
{
    public IReadOnlyList<OcrWord> Words { get; } = words;

    public string Text => string.Join(' ', Words.Select(w => w.Text));
}

internal sealed class OcrResult(IReadOnlyList<OcrLine> lines)
{
    public IReadOnlyList<OcrLine> Lines { get; } = lines;
}

internal sealed class OcrEngine
{
    private readonly string _idioma;

    private OcrEngine(string idioma) => _idioma = idioma;

    /// <summary>O lado máximo de imagem que o motor aceita.</summary>
    public static uint MaxImageDimension => 10000;

    /// <summary>
    /// Any tag not starting with pt falls back to the English data here, whereas Windows returns
    /// null for a language it has no recognizer for.
    /// </summary>
    public static OcrEngine? TryCreateFromLanguage(Language language)
    {
        var idioma = language.LanguageTag.StartsWith("pt", StringComparison.OrdinalIgnoreCase) ? "por" : "eng";
        return Idiomas().Contains(idioma) ? new OcrEngine(idioma) : null;
    }

    /// <summary>
    /// Takes the first installed tesseract language other than osd in set order, not the user's
    /// profile languages as Windows does.
    /// </summary>
    public static OcrEngine? TryCreateFromUserProfileLanguages() =>
        Idiomas().FirstOrDefault(i => i != "osd") is { } idioma ? new OcrEngine(idioma) : null;

    public IAsyncOperation<OcrResult> RecognizeAsync(SoftwareBitmap bitmap) =>
        new Operacao<OcrResult>(Task.Run(() => Reconhecer(bitmap)));

    private OcrResult Reconhecer(SoftwareBitmap bitmap)
    {
        var arquivo = Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(arquivo, bitmap.Dados);
            var linhas = new SortedDictionary<(int, int, int), List<OcrWord>>();
            foreach (var linha in Rodar(arquivo, "stdout", "-l", _idioma, "tsv").Skip(1))
            {
                var c = linha.Split('\t');
                if (c.Length < 12 || c[0] != "5" || string.IsNullOrWhiteSpace(c[11]))
                {
                    continue;
                }

                int N(int i) => int.Parse(c[i], CultureInfo.InvariantCulture);
                var chave = (N(2), N(3), N(4));
                if (!linhas.TryGetValue(chave, out var palavras))
                {
                    linhas[chave] = palavras = [];
                }

                palavras.Add(new OcrWord(c[11], new Rect(N(6), N(7), N(8), N(9))));
            }

            return new OcrResult([.. linhas.Values.Select(p => new OcrLine(p))]);
        }
        finally
        {
            File.Delete(arquivo);
        }
    }

    private static HashSet<string> Idiomas()
    {
        try
        {
            return [.. Rodar("--list-langs").Skip(1).Select(l => l.Trim())];
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // Sem tesseract instalado não há motor.
            return [];
        }
    }

    private static List<string> Rodar(params string[] argumentos)
    {
        var inicio = new ProcessStartInfo("tesseract", argumentos)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using var processo = Process.Start(inicio)!;
        var linhas = new List<string>();
        while (processo.StandardOutput.ReadLine() is { } linha)
        {
            linhas.Add(linha);
        }

        processo.StandardError.ReadToEnd();
        processo.WaitForExit();
        return linhas;
    }
}
