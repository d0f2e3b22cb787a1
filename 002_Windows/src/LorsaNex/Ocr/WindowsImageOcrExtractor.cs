/*
 * Reads text from JPG, JPEG, PNG and HEIC image files with the Windows OCR recognizer. CanExtract
 * accepts a path only when the recognizer is available and the extension matches. ExtractText then
 * decodes the image through OcrImages.Load, passes the bitmap to the recognizer and caps the text
 * at the configured length. File access errors map to Unreadable, and any other failure maps to
 * NoText.
 */
using LorsaNex.Extraction;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;

namespace LorsaNex.Ocr;

/// <summary>
/// OCR nativo (Windows.Media.Ocr) de imagens em disco: lê o texto que aparece na imagem.
/// </summary>
internal sealed class WindowsImageOcrExtractor : ITextExtractor
{
    private static readonly HashSet<string> SupportedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        "jpg", "jpeg", "png", "heic",
    };

    private readonly WindowsTextRecognizer _recognizer;
    private readonly int _maxCharacters;

    internal WindowsImageOcrExtractor(WindowsTextRecognizer recognizer, int maxCharacters = 1_000_000)
    {
        _recognizer = recognizer;
        _maxCharacters = maxCharacters;
    }

    public bool CanExtract(string path)
    {
        if (!_recognizer.IsAvailable)
            return false;

        var extension = Path.GetExtension(path);
        // Path.GetExtension keeps the leading dot, so "scan.PNG" gives ".PNG" and "PNG" matches
        // case-insensitively; a path with no extension, or only a trailing dot, fails the length
        // check.
        return extension.Length > 1 && SupportedExtensions.Contains(extension[1..]);
    }

    public TextExtraction ExtractText(string path)
    {
        try
        {
            using var bitmap = OcrImages.Load(path);
            if (bitmap is null)
                return TextExtraction.NoText;

            var text = _recognizer.Recognize(bitmap);
            // A null or empty recognizer result, for example an image with no text, is reported as
            // NoText rather than as empty text.
            return string.IsNullOrEmpty(text) ? TextExtraction.NoText : TextExtraction.FromText(OcrImages.Cap(text, _maxCharacters));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return TextExtraction.Unreadable;
        }
        catch (Exception) // imagens que o codec do Windows não abre
        {
            return TextExtraction.NoText;
        }
    }
}

/// <summary>
/// Decodifica imagens dentro do teto de tamanho que Windows.Media.Ocr aceita: imagens maiores
/// são reduzidas proporcionalmente até o teto.
/// </summary>
internal static class OcrImages
{
    internal static SoftwareBitmap Load(string path)
    {
        // The WinRT calls are async, so each one blocks until it completes. The stream can be
        // disposed on return because Decode has already produced the finished bitmap.
        using var stream = FileRandomAccessStream.OpenAsync(path, FileAccessMode.Read).AsTask().GetAwaiter().GetResult();
        return Decode(BitmapDecoder.CreateAsync(stream).AsTask().GetAwaiter().GetResult());
    }

    internal static SoftwareBitmap Decode(BitmapDecoder decoder)
    {
        var transform = new BitmapTransform();
        var maxDimension = WindowsTextRecognizer.MaxImageDimension;
        var width = decoder.PixelWidth;
        var height = decoder.PixelHeight;
        if (width > maxDimension || height > maxDimension)
        {
            // preserva proporção
            var factor = Math.Min((double)maxDimension / width, (double)maxDimension / height);
            // If the ceiling were 4000, an 8000×3000 image gives factor min(0.5, 1.33) = 0.5, so
            // 4000×1500. Math.Max keeps very thin images from scaling down to a zero side.
            transform.ScaledWidth = (uint)Math.Max(1, width * factor);
            transform.ScaledHeight = (uint)Math.Max(1, height * factor);
            transform.InterpolationMode = BitmapInterpolationMode.Fant;
        }

        return decoder.GetSoftwareBitmapAsync(
            BitmapPixelFormat.Bgra8,
            BitmapAlphaMode.Premultiplied,
            transform,
            ExifOrientationMode.RespectExifOrientation,
            ColorManagementMode.DoNotColorManage).AsTask().GetAwaiter().GetResult();
    }

    /// <summary>Teto de caracteres nunca pode cortar o meio de um par substituto.</summary>
    internal static string Cap(string text, int maxCharacters)
    {
        if (text.Length <= maxCharacters)
            return text;

        var cut = maxCharacters;
        // If the last kept char is the first half of a surrogate pair, one char is dropped so the
        // pair is not split. With maxCharacters 5 and a high surrogate at index 4, the result is 4
        // chars.
        if (char.IsHighSurrogate(text[cut - 1]))
            cut--;

        return text[..cut];
    }
}
