using System.Globalization;
using System.Text.RegularExpressions;
using System.Linq;

namespace Valvotra.Autorizacao;

/// <summary>
/// <c>criado_em</c> do servidor em microssegundos inteiros desde o Epoch (UTC).
/// <para>
/// <b>Precisao.</b> Guardar em <c>long</c> tira a drift de ponto flutuante
/// que Unix-segundos em <c>double</c> acumularia.
/// </para>
/// <para>
/// Tambem e o texto do filtro na QUERY STRING: um <c>+00:00</c> sem escape chega como espaco.
/// <see cref="NaUrl"/> escapa o <c>+</c> (<c>%2B</c>).
/// </para>
/// </summary>
public static partial class CriadoEmDoServidor
{
    [GeneratedRegex(@"^(\d{4})-(\d{2})-(\d{2})[T ](\d{2}):(\d{2}):(\d{2})(?:\.(\d{1,9}))?(Z|[+-]\d{2}(?::?\d{2})?)\z", RegexOptions.CultureInvariant)]
    private static partial Regex Iso();

    /// <summary>
    /// <c>"2026-10-12T21:59:00.095417+00:00"</c> -> microssegundos inteiros. Tambem <c>Z</c>
    /// e qualquer fuso. Algarismo alem do microssegundo so e aceito se for zero.
    /// </summary>
    public static long ParaMicrossegundos(string texto)
    {
        var m = Iso().Match(texto);
        // Only invoked after the Success check below; NumberStyles.None rejects signs and spaces.
        int N(int n) => int.Parse(m.Groups[n].Value, NumberStyles.None, CultureInfo.InvariantCulture);
        if (!m.Success) throw new FormatException("criado_em ilegivel");
        DateTime segundos;
        try
        {
            segundos = new DateTime(
                N(1), N(2), N(3), N(4), N(5), N(6), DateTimeKind.Utc);
        }
        catch (ArgumentOutOfRangeException) { throw new FormatException("criado_em fora do calendario"); }
        string fracao = m.Groups[7].Success ? m.Groups[7].Value : "";
        if (fracao.Length > 6)
        {
            // Extra digits must be zeros so no precision is silently dropped: ".0954170" passes,
            // ".0954171" throws.
            if (fracao[6..].Any(c => c != '0')) throw new FormatException("criado_em alem do microssegundo");
            fracao = fracao[..6];
        }
        // Short fractions are right-padded: ".5" is 500000 microseconds, ".095417" is 95417.
        long us = fracao.Length == 0 ? 0 : long.Parse(fracao.PadRight(6, '0'), NumberStyles.None, CultureInfo.InvariantCulture);
        long offset = 0;
        string f = m.Groups[8].Value;
        if (f != "Z")
        {
            int sinal = f[0] == '-' ? -1 : 1;
            string d = f[1..].Replace(":", "", StringComparison.Ordinal);
            int h = int.Parse(d[..2], NumberStyles.None, CultureInfo.InvariantCulture);
            int mi = d.Length > 2 ? int.Parse(d[2..], NumberStyles.None, CultureInfo.InvariantCulture) : 0;
            if (mi > 59) throw new FormatException("fuso invalido");
            offset = sinal * (h * 3600L + mi * 60L);
        }
        // A Utc DateTime gives a zero offset here, so subtracting the zone yields UTC:
        // "10:00+02:00" becomes 08:00 UTC.
        long unix = new DateTimeOffset(segundos).ToUnixTimeSeconds() - offset;
        // Checked so an out-of-range value throws OverflowException instead of wrapping.
        return checked(unix * 1_000_000L + us);
    }

    public static string Formatar(long microssegundos)
    {
        // Example: -1 gives 0 and -1 from DivRem, corrected to -1 s and 999999, i.e.
        // 1969-12-31T23:59:59.999999+00:00.
        long segundos = Math.DivRem(microssegundos, 1_000_000, out long us);
        // DivRem trunca rumo a zero: para ANTES do Epoch estaria um segundo errado.
        if (us < 0) { segundos--; us += 1_000_000; }
        return DateTimeOffset.FromUnixTimeSeconds(segundos).UtcDateTime
            .ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture)
            + "." + us.ToString("D6", CultureInfo.InvariantCulture) + "+00:00";
    }

    /// <summary>O carimbo pronto para a query string.</summary>
    public static string NaUrl(long microssegundos) => Formatar(microssegundos).Replace("+", "%2B", StringComparison.Ordinal);
}
