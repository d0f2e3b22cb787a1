using LorsaNex.Extraction;
using LorsaNex.Ocr;

namespace LorsaNex;

/// <summary>
/// A extração de texto do Agent neste sistema: os extratores de sempre e, atrás do PDF,
/// o OCR (002) de imagens e de PDFs escaneados, declarado caro (fica para depois).
/// </summary>
internal static class PlatformExtractors
{
    internal static TextExtractionService ForThisPlatform()
    {
        var reconhecedor = new WindowsTextRecognizer();
        // Without a usable recognizer, the service is built with no optical recognition instead of
        // failing at startup.
        return reconhecedor.IsAvailable
            ? new TextExtractionService(opticalRecognition: [new WindowsPdfOcrExtractor(reconhecedor), new WindowsImageOcrExtractor(reconhecedor)])
            : new TextExtractionService();
    }
}
