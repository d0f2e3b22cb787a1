namespace LorsaNex.Catalogo;

/// <summary>O que aconteceu com um item do catálogo (no banco: <c>add</c>, <c>update</c>, <c>delete</c>).</summary>
internal enum OperacaoDoCatalogo
{
    Adicionado,
    Alterado,
    Removido,
}

/// <summary>O que aconteceu com o texto de um item (no banco, o inteiro da coluna <c>corpo</c>).</summary>
internal enum EstadoDoCorpo
{
    NaoMudou,
    Substituido,
    Removido,
}

/// <summary>Como terminou a aplicação de uma resposta de deltas.</summary>
internal enum DesfechoDaAplicacao
{
    Aplicado,
    NadaAFazer,
    FaltamVersoes,
    ResyncNecessario,
}

/// <summary>
/// A dobra do título para a busca no catálogo: sem acento e sem caixa, a mesma
/// equivalência que o FTS5 faz no texto (<c>remove_diacritics</c>).
/// </summary>
internal static class DobraDeBusca
{
    internal static string Dobrar(string texto)
    {
        var decomposto = texto.Normalize(System.Text.NormalizationForm.FormD);
        var saida = new System.Text.StringBuilder(decomposto.Length);
        foreach (var c in decomposto)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
            {
                saida.Append(char.ToLowerInvariant(c));
            }
        }

        return saida.ToString().Normalize(System.Text.NormalizationForm.FormC);
    }
}
