namespace Valvotra.Core.Visual;

/// <summary>
/// A preferência que bloqueia miniaturas remotas — a do Inteligência Visual: guarda se alguma miniatura pode sair.
/// <para/>
/// O aviso sai nos dois sentidos: na primeira aplicação e a cada mudança do valor.
/// </summary>
internal sealed class PreferenciaDeMiniaturasNaJanela
{
    internal const string TextoDoAviso = "Miniaturas remotas estão desativadas nas Configurações → Inteligência Visual.";

    private bool _lida;

    /// <summary>O valor firmado; vale de fato quando <c>_lida</c>, e antes disso é o que se aplicará.</summary>
    internal bool Ligada { get; private set; }

    /// <summary>Definir firma e, na primeira vez ou quando muda, devolve o novo estado; nas demais, <c>null</c>.</summary>
    internal string? Aplicar(bool ligada)
    {
        if (_lida && ligada == Ligada)
        {
            return null;
        }

        _lida = true; Ligada = ligada;
        return ligada ? "ligada" : "desligada";
    }

    internal static bool ReservaQuadro(bool podeTerPrevia, bool ligada, bool destinoAtende, bool jaGuardada = false)
        => podeTerPrevia && ligada && (destinoAtende || jaGuardada);

    /// <summary>
    /// Pede a miniatura da resposta que <b>nasce</b> da vitória.
    /// </summary>
    internal static bool PedePrevia(bool podeTerPrevia, bool ligada, bool destinoAtende) =>
        podeTerPrevia && ligada && destinoAtende;

    /// <summary>
    /// Decide se um lote avisa: só com a preferência desligada e quando alguma miniatura que podia ter prévia foi
    /// usada; a varredura termina na primeira que confere.
    /// </summary>
    internal static bool DeveAvisar(bool ligada, IEnumerable<(bool PodeTerPrevia, bool Usou)> resultados)
    {
        ArgumentNullException.ThrowIfNull(resultados);
        return !ligada && resultados.Any(r => r is { PodeTerPrevia: true, Usou: true });
    }
}
