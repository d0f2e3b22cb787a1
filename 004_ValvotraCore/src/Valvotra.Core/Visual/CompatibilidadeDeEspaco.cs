namespace Valvotra.Core.Visual;

/// <summary>
/// Diz se um vetor ou um espaço pode ser combinado com o espaço do índice. Um índice sem
/// espaço gravado aceita qualquer um. Fora isso, os rótulos têm de ser iguais.
/// </summary>
public static class CompatibilidadeDeEspaco
{
    public static bool PodeCombinar(string? texto, string? imagemNoIndice)
        => imagemNoIndice is null || string.Equals(texto, imagemNoIndice, StringComparison.Ordinal);

    /// <summary>
    /// Se um vetor serve para o índice. Primeiro vêm as exclusões do vetor: dimensão, NaN ou
    /// infinito, e vetor nulo. Depois vem o espaço.
    /// </summary>
    public static bool VetorEhUsavel(ReadOnlySpan<float> v, string? espacoDoVetor, string? espacoDoIndice)
        => v.Length == EmbeddingVisual.Dimensoes
            && !EmbeddingVisual.TemNaNouInfinito(v)
            && !EmbeddingVisual.EhNulo(v)
            && PodeCombinar(espacoDoVetor, espacoDoIndice);
}
