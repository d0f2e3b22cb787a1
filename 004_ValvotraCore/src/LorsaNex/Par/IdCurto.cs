using System.Globalization;

namespace LorsaNex.Par;

/// <summary>
/// Identificadores em diagnostico saem sempre CURTOS: oito hexadecimais minusculos ou <see cref="Nenhum"/>
/// quando o id e nulo ou malformado.
/// </summary>
internal static class IdCurto
{
    internal const string Nenhum = "00000000";

    /// <summary>`00000000` para nulo ou malformado; caso contrario os oito hexadecimais minusculos.</summary>
    internal static string De(string? id) =>
        id is not null && Guid.TryParse(id, out var g) ? De(g) : Nenhum;

    /// <summary>
    /// These are the first 8 of the 32 hex digits of format N, so any accepted Guid spelling
    /// shortens to the same value.
    /// </summary>
    internal static string De(Guid id) =>
        id.ToString("N", CultureInfo.InvariantCulture)[..8];
}
