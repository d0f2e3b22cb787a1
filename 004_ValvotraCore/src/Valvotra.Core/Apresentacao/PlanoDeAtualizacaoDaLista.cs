using System;
using System.Collections.Generic;

namespace Valvotra.Core.Apresentacao;

/// <summary>O mínimo de mexidas numa lista que passa de um estado ao outro.</summary>
public static class PlanoDeAtualizacaoDaLista
{
    /// <summary>O que fazer num item.</summary>
    public enum Tipo { Trocar, Inserir, Remover }

    /// <summary>Uma mexida concreta, na posição dada.</summary>
    public readonly record struct Passo(Tipo Tipo, int Indice);

    /// <summary>Calcula as mexidas que levam da lista antiga à nova.</summary>
    /// <param name="antigas">A lista como está na tela.</param>
    /// <param name="novas">A lista como deve ficar.</param>
    public static IReadOnlyList<Passo> Calcular(IReadOnlyList<object> antigas,
                                                IReadOnlyList<object> novas)
    {
        int n = antigas.Count, m = novas.Count;

        int prefixo = 0;
        while (prefixo < n && prefixo < m && Equals(antigas[prefixo], novas[prefixo])) prefixo++;

        int sufixo = 0;
        // Both bounds keep the suffix out of what the prefix already took, so the middle counts
        // below never go negative. E.g. [A,B] to [A,B,B] gives prefix 2 and suffix 0.
        while (sufixo < n - prefixo && sufixo < m - prefixo &&
               Equals(antigas[n - 1 - sufixo], novas[m - 1 - sufixo])) sufixo++;

        int numAntigos = n - prefixo - sufixo;   // o que fica no meio, da antiga
        int numNovos   = m - prefixo - sufixo;   // o que fica no meio, da nova

        var passos = new List<Passo>();

        // No trecho do meio, o que dá para fazer é trocar — sem desmontar a lista.
        int comuns = Math.Min(numAntigos, numNovos);
        // Middle items are compared position by position, with no search for moved items. E.g.
        // [A,X,C] to [A,Y,C] gives one Trocar at 1.
        for (int j = 0; j < comuns; j++)
        {
            if (!Equals(antigas[prefixo + j], novas[prefixo + j]))
                passos.Add(new Passo(Tipo.Trocar, prefixo + j));
        }

        // O que sobrou de um lado é inserido ou removido depois do trecho comum.
        for (int j = comuns; j < numNovos; j++)
            passos.Add(new Passo(Tipo.Inserir, prefixo + j));

        // Every removal uses the same index because each one shifts the later items left. E.g.
        // [A,B,C,D] to [A,D] gives two Remover at 1.
        for (int j = comuns; j < numAntigos; j++)
            passos.Add(new Passo(Tipo.Remover, prefixo + comuns));

        return passos;
    }

    /// <summary>Os pares de itens, antigo e novo, que continuam iguais.</summary>
    public static IReadOnlyList<(object? Antigo, object? Novo)> Mantidas(IReadOnlyList<object> antigas,
                                                                         IReadOnlyList<object> novas)
    {
        int n = antigas.Count, m = novas.Count;
        int prefixo = 0;
        while (prefixo < n && prefixo < m && Equals(antigas[prefixo], novas[prefixo])) prefixo++;
        int sufixo = 0;
        while (sufixo < n - prefixo && sufixo < m - prefixo &&
               Equals(antigas[n - 1 - sufixo], novas[m - 1 - sufixo])) sufixo++;
        int comuns = Math.Min(n - prefixo - sufixo, m - prefixo - sufixo);

        // Dos aparelhos que continuam na lista, quais mantiveram o item: o do
        // prefixo e o do sufixo não se mexem; o do meio só se não for trocado.
        var saida = new List<(object? Antigo, object? Novo)>(prefixo + sufixo + comuns);
        for (int j = 0; j < prefixo; j++) saida.Add((antigas[j], novas[j]));
        for (int j = prefixo; j < prefixo + comuns; j++)
            if (Equals(antigas[j], novas[j])) saida.Add((antigas[j], novas[j]));
        // Suffix pairs are added from the last item backwards, so the output is the prefix in
        // order, then the middle, then the suffix reversed.
        for (int j = 1; j <= sufixo; j++) saida.Add((antigas[n - j], novas[m - j]));
        return saida;
    }

    /// <summary>Aplica o plano. A tela passa os três gestos — trocar, inserir e remover.</summary>
    /// <param name="passos">O plano calculado.</param>
    /// <param name="novas">A lista nova, de onde vêm os itens.</param>
    /// <param name="trocar">(indice, novo item).</param>
    /// <param name="inserir">(indice, novo item).</param>
    /// <param name="remover">(indice).</param>
    public static void Aplicar(IReadOnlyList<Passo> passos,
                               IReadOnlyList<object> novas,
                               Action<int, object?> trocar,
                               Action<int, object?> inserir,
                               Action<int> remover)
    {
        foreach (var passo in passos)
        {
            switch (passo.Tipo)
            {
                // Trocar and Inserir indices are positions in the new list, so the item is read
                // from novas. Remover gets no item.
                case Tipo.Trocar:  trocar(passo.Indice, novas[passo.Indice]); break;
                case Tipo.Inserir: inserir(passo.Indice, novas[passo.Indice]); break;
                default:           remover(passo.Indice); break;
            }
        }
    }
}
