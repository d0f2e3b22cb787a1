/*
 * Turns a JSON request body into a normalized explore request, or into an "invalido" result when a
 * rule fails. Pedido parses the body and checks fields in a fixed order: section, type, order,
 * limit, folder, then action and key. Helpers read single properties and turn wrong kinds into
 * null or a default. Each result also carries text forms of section, type, order and limit, and
 * fields not yet checked show "-".
 */
using System.Globalization;
using System.Text.Json;

namespace LorsaNex.Explorar;

internal sealed record PedidoNormalizado(
    string Secao,
    string? Tipo,
    string Ordem,
    int Limite,
    string? Raiz = null,
    string? Pasta = null,
    long? Desde = null,
    long? Ate = null,
    string? Cursor = null,
    string? Acao = null,
    string? Chave = null);

/// <summary>
/// The NoVetor strings are the text forms of the checked fields: "-" for an absent type, and the
/// limit as invariant-culture digits.
/// </summary>
internal sealed record NormalizacaoDoPedido(
    string Status,
    PedidoNormalizado? Pedido,
    string SecaoNoVetor,
    string TipoNoVetor,
    string OrdemNoVetor,
    string LimiteNoVetor);

internal static class NormalizacaoDoExplorar
{
    /// <summary>
    /// Returns null to reject, "" for an empty folder, and otherwise the input unchanged. For
    /// example, "fotos/2020" passes, "a//b" splits into "a", "", "b" and is rejected, and "C:/x" is
    /// rejected by the colon test.
    /// </summary>
    internal static string? Pasta(string pasta)
    {
        if (pasta.Length > 1024 ||
            pasta.Contains('\\', StringComparison.Ordinal) ||
            pasta.Any(c => c < ' '))
        {
            return null;
        }
        // The empty case must come before the indexing below, since pasta[0] would throw on an
        // empty string.
        if (pasta.Length == 0)
        {
            return "";
        }
        if (pasta[0] == '/' || pasta[^1] == '/')
        {
            return null;
        }
        var segmentos = pasta.Split('/');
        if (segmentos.Any(s => s is "" or "." or ".."))
        {
            return null;
        }
        if (segmentos[0].Contains(':', StringComparison.Ordinal))
        {
            return null;
        }
        return pasta;
    }

    /// <summary>
    /// The invalid result carries more fields the further the checks got, so a failure at the
    /// folder still reports section, type, order and limit.
    /// </summary>
    internal static NormalizacaoDoPedido Pedido(ReadOnlySpan<byte> json)
    {
        JsonDocument documento;
        try
        {
            documento = JsonDocument.Parse(json.ToArray());
        }
        catch (JsonException)
        {
            return Invalido();
        }

        using (documento)
        {
            var raiz = documento.RootElement;
            if (raiz.ValueKind != JsonValueKind.Object)
            {
                return Invalido();
            }

            var secao = Texto(raiz, "secao");
            if (secao is null || !ContratoDoExplorar.Secoes.Contains(secao, StringComparer.Ordinal))
            {
                return Invalido();
            }

            // A JSON null type counts as absent, while a non-string value reaches Conhecida as
            // null.
            string? tipo = null;
            if (raiz.TryGetProperty("tipo", out var propriedadeDoTipo) &&
                propriedadeDoTipo.ValueKind != JsonValueKind.Null)
            {
                tipo = propriedadeDoTipo.ValueKind == JsonValueKind.String
                    ? propriedadeDoTipo.GetString()
                    : null;
                if (!FamiliaExplorar.Conhecida(tipo))
                {
                    return Invalido(secao);
                }
            }
            if (secao == "tipo" && tipo is null)
            {
                return Invalido(secao);
            }

            // A missing or unknown order falls back to "recentes" instead of rejecting the
            // request.
            var ordemCanonica = Texto(raiz, "ordem");
            var ordem = ordemCanonica is not null && ContratoDoExplorar.Ordens.Contains(ordemCanonica, StringComparer.Ordinal)
                ? ordemCanonica
                : "recentes";
            var limite = Limite(raiz);

            string? pasta = null;
            // A folder that is present but not a string, including JSON null, or that Pasta
            // rejects, makes the request invalid; an absent folder stays null.
            if (raiz.TryGetProperty("pasta", out var propriedadeDaPasta))
            {
                pasta = propriedadeDaPasta.ValueKind == JsonValueKind.String
                    ? NormalizacaoDoExplorar.Pasta(propriedadeDaPasta.GetString()!)
                    : null;
                if (pasta is null)
                {
                    return Invalido(secao, tipo ?? "-", ordem, limite.ToString(CultureInfo.InvariantCulture));
                }
            }

            var limiteNoVetor = limite.ToString(CultureInfo.InvariantCulture);
            var acao = Texto(raiz, "acao");
            var chave = Texto(raiz, "chave");
            // A non-null action must be "favoritar" or "desfavoritar" with a non-empty key; a
            // non-string action reads as null and fails this test.
            if (raiz.TryGetProperty("acao", out var propriedadeDaAcao) &&
                propriedadeDaAcao.ValueKind != JsonValueKind.Null &&
                (acao is not ("favoritar" or "desfavoritar") || string.IsNullOrEmpty(chave)))
            {
                return Invalido(secao, tipo ?? "-", ordem, limiteNoVetor);
            }

            // The key is kept only when an action exists.
            var pedido = new PedidoNormalizado(
                secao,
                tipo,
                ordem,
                limite,
                Texto(raiz, "raiz"),
                pasta,
                Inteiro(raiz, "desde"),
                Inteiro(raiz, "ate"),
                Texto(raiz, "cursor"),
                acao,
                acao is null ? null : chave);

            return new NormalizacaoDoPedido("ok", pedido, secao, tipo ?? "-", ordem, limiteNoVetor);
        }
    }

    /// <summary>
    /// A missing or non-numeric limit, including a numeric string, gives 50. For example, 250
    /// clamps to 100, 0 and false become 1, 1.5 and 1e2 give 50 because of their '.' or 'e', and a
    /// value too large for long saturates to long.MaxValue and clamps to 100.
    /// </summary>
    private static int Limite(JsonElement raiz)
    {
        if (!raiz.TryGetProperty("limite", out var candidato))
        {
            return 50;
        }
        // Booleano e a unica excecao ao rebaixamento: true e 1, false e 0. Decimais,
        // notacao cientifica, NaN e textos invalidos caem no padrao sem passar por
        // double.
        long numero;
        switch (candidato.ValueKind)
        {
            case JsonValueKind.True:
                numero = 1;
                break;
            case JsonValueKind.False:
                numero = 0;
                break;
            case JsonValueKind.Number:
                var bruto = candidato.GetRawText();
                if (bruto.Length == 0 || !bruto.All(c => char.IsAsciiDigit(c) || c == '-'))
                {
                    return 50;
                }
                numero = candidato.TryGetInt64(out var inteiro)
                    ? inteiro
                    : (bruto.StartsWith('-') ? long.MinValue : long.MaxValue);
                break;
            default:
                return 50;
        }
        // Clamping to 1..100 also keeps the cast to int in range.
        return (int)Math.Clamp(numero, 1L, 100L);
    }

    private static string? Texto(JsonElement raiz, string nome) =>
        raiz.TryGetProperty(nome, out var candidato) && candidato.ValueKind == JsonValueKind.String
            ? candidato.GetString()
            : null;

    /// <summary>
    /// A number that is not a whole long value becomes null instead of making the request invalid.
    /// </summary>
    private static long? Inteiro(JsonElement raiz, string nome) =>
        raiz.TryGetProperty(nome, out var candidato) &&
        candidato.ValueKind == JsonValueKind.Number &&
        candidato.TryGetInt64(out var numero)
            ? numero
            : null;

    internal static NormalizacaoDoPedido Invalido(
        string secao = "-",
        string tipo = "-",
        string ordem = "-",
        string limite = "-") =>
        new("invalido", null, secao, tipo, ordem, limite);
}
