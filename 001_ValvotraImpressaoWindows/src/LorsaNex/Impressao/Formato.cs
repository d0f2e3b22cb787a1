using LorsaNex.Par;

namespace LorsaNex.Impressao;

/// <summary>O formato do trabalho, o mesmo byte de <c>ImpressaoRemota.Formato</c>.</summary>
internal static class Formato
{
    /// <summary>
    /// Same byte as ImpressaoRemota.Formato.Pdf, so the comparisons match.
    /// </summary>
    internal const byte Pdf = ImpressaoRemota.Formato.Pdf;
}
