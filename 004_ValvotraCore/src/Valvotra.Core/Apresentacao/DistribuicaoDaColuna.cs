namespace Valvotra.Core.Apresentacao;

/// <summary>
/// Como dividir uma coluna de dois painéis, o dos locais e o dos aparelhos,
/// pela altura disponível.
///
/// Quando tudo cabe, os locais ficam com a altura dos seus cartões e os
/// aparelhos com o resto. Quando não cabe, os aparelhos guardam o seu mínimo
/// e os locais cedem até a altura de um cartão. Quando nem o mínimo dos dois
/// cabe, a coluna passa a rolar.
/// </summary>
public readonly record struct DistribuicaoDaColuna(
    int AlturaDeLocais,
    int AlturaDeAparelhos,
    bool ColunaRola)
{
    /// <summary>
    /// Reparte as duas caixas. A dos locais, quando cabe, ganha a altura de
    /// todos os cartões, até <paramref name="tetoDeLocais"/> deles; a dos
    /// aparelhos guarda pelo menos a altura de
    /// <paramref name="minimoDeAparelhos"/> cartões, ou de menos quando os
    /// aparelhos não são tantos, e sempre a de um cartão.
    /// </summary>
    public static DistribuicaoDaColuna De(int disponivel, int locais, int aparelhos,
        int cartaoLocal, int cartaoAparelho, int rotulo, int botoesDoBloco,
        int minimoDeAparelhos = 3, int tetoDeLocais = 4)
    {
        var naTela = Math.Clamp(locais, 1, Math.Max(1, tetoDeLocais));
        var alturaDesejadaDosLocais = rotulo + (naTela * cartaoLocal);
        var alturaDosAparelhos = aparelhos == 0
            ? 1
            : Math.Max(Math.Min(aparelhos, minimoDeAparelhos), 1);
        var alturaDosAparelhosNaTela = rotulo + botoesDoBloco + (alturaDosAparelhos * cartaoAparelho);

        if (disponivel >= alturaDesejadaDosLocais + alturaDosAparelhosNaTela)
        {
            // Tudo cabe: os locais na altura dos seus cartões, os aparelhos com o resto.
            return new DistribuicaoDaColuna(alturaDesejadaDosLocais, disponivel - alturaDesejadaDosLocais, ColunaRola: false);
        }

        var alturaMinimaDosLocais = rotulo + cartaoLocal;
        var locaisNaTela = Math.Max(alturaMinimaDosLocais, disponivel - alturaDosAparelhosNaTela);

        if (disponivel - locaisNaTela >= alturaDosAparelhosNaTela)
        {
            // Os aparelhos guardam o mínimo e os locais ficam com o resto.
            return new DistribuicaoDaColuna(locaisNaTela, disponivel - locaisNaTela, ColunaRola: false);
        }

        // Nem o mínimo dos dois cabe: a coluna rola, cada painel no seu mínimo.
        return new DistribuicaoDaColuna(alturaMinimaDosLocais, alturaDosAparelhosNaTela, ColunaRola: true);
    }
}
