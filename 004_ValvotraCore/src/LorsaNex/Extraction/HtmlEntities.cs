using System.Net;

namespace LorsaNex.Extraction;

/// <summary>As referências de caractere do HTML (<c>&amp;eacute;</c>, <c>&amp;#233;</c>).</summary>
internal static class HtmlEntities
{
    /// <summary>O texto da referência <c>&amp;nome;</c>, ou null quando ela não existe.</summary>
    internal static string? Resolve(string nome)
    {
        var referencia = "&" + nome + ";";
        var texto = WebUtility.HtmlDecode(referencia);
        return texto == referencia ? null : texto;
    }
}
