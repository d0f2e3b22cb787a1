namespace LorsaNex.Catalogo;

/// Quais ids de fixação ficam autorizados a quem chama: todos os que têm fixação, se o id da própria instância (eu) está entre eles; senão, nenhum. Sem estado.
internal static class PortaoDoCatalogo
{
    internal static HashSet<string> Autorizados(string? eu, IEnumerable<string> comFixacao)
    {
        var ids = new HashSet<string>(comFixacao.Select(IdCanonico), StringComparer.Ordinal);
        // Both sides are canonicalized, so padded or upper-case ids still match. A null or empty
        // caller id always yields the empty set.
        if (eu is { Length: > 0 } && ids.Contains(IdCanonico(eu)))
        {
            return ids;
        }

        return [];
    }

    /// Forma canônica do id: sem espaços nas pontas e em caixa baixa.
    private static string IdCanonico(string id) => id.Trim().ToLowerInvariant();
}
