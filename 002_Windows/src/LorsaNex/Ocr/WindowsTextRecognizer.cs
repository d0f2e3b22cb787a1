using Windows.Graphics.Imaging;
using Windows.Media.Ocr;

namespace LorsaNex.Ocr;

/// <summary>
/// Reconhecimento de texto com o OCR nativo do Windows (Windows.Media.Ocr). Idioma:
/// português quando instalado, senão os idiomas do perfil do usuário.
/// </summary>
internal sealed class WindowsTextRecognizer
{
    private readonly bool _disponivel;

    internal WindowsTextRecognizer()
    {
        // This only reflects the engine on the constructing thread. Other threads try their own,
        // and Recognize returns null if theirs fails.
        _disponivel = Motor() != null;
    }

    internal bool IsAvailable => _disponivel;

    [ThreadStatic]
    private static OcrEngine? _motorDaThread;

    [ThreadStatic]
    private static bool _motorTentado;

    // Um motor por thread: cada thread cria (uma única vez) e usa o seu próprio OcrEngine.
    private static OcrEngine? Motor()
    {
        if (_motorTentado)
            return _motorDaThread;

        // The flag is set before creation, so a null engine is not retried on this thread.
        _motorTentado = true;
        _motorDaThread = OcrEngine.TryCreateFromLanguage(new Windows.Globalization.Language("pt-BR"))
            ?? OcrEngine.TryCreateFromUserProfileLanguages();
        return _motorDaThread;
    }

    // lado máximo de imagem que o OcrEngine aceita
    internal static uint MaxImageDimension => OcrEngine.MaxImageDimension;

    /// <summary>
    /// Reconhece o texto de uma bitmap já decodificada, com as linhas ordenadas de cima
    /// para baixo.
    /// </summary>
    internal string? Recognize(SoftwareBitmap bitmap)
    {
        if (Motor() is not { } motor)
            return null;

        var result = motor.RecognizeAsync(bitmap).AsTask().GetAwaiter().GetResult();
        var lines = result.Lines
            .Select(line => (Top: line.Words.Count > 0 ? line.Words.Min(word => word.BoundingRect.Top) : 0.0, Text: line.Text))
            .Where(line => !string.IsNullOrWhiteSpace(line.Text))
            .OrderBy(line => line.Top)
            .Select(line => line.Text);
        var text = string.Join('\n', lines);
        // Empty text becomes null, so callers have a single no-text case.
        return text.Length == 0 ? null : text;
    }
}
