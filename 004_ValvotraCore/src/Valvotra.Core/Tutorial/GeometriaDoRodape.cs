/*
 * Derives the width left for the footer's status text from fixed footer reserves.
 */
namespace Valvotra.Core.Tutorial;

internal static class GeometriaDoRodape
{
    internal const int RecuoDoTextoDeEstado = 34;
    internal const int ReservaDaFraseDePrivacidade = 260;
    internal const int LarguraMinimaDoEstado = 40;

    /// <summary>
    /// Footer 500 with right reserve 100 gives 500-34-100-260 = 106; footer 350 gives -44, so the
    /// floor of 40 applies.
    /// </summary>
    internal static int LarguraDoEstado(int larguraDoRodape, int reservadoADireita) =>
        Math.Max(LarguraMinimaDoEstado, larguraDoRodape - RecuoDoTextoDeEstado - reservadoADireita - ReservaDaFraseDePrivacidade);
}
