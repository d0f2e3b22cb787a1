using System;
using System.Collections.Generic;
using System.Linq;

namespace Valvotra.Core.Visual;

/// <summary>
/// O que a busca guarda das miniaturas de um aparelho precisa seguir a resposta dele às escolhas
/// da tela, e não ficar contando com cada uma delas ter pedido a limpeza do jeito certo.
/// </summary>
internal static class RegraDeLimpezaDasMiniaturas
{
    /// <summary>Os aparelhos que deixaram de oferecer as miniaturas dessa busca.</summary>
    /// <remarks>Só conta quem respondeu que não as oferece; quem ainda não respondeu fica.</remarks>
    internal static IReadOnlyList<string> DesligaramMiniaturas(
        IEnumerable<string> conhecidos,
        IReadOnlyDictionary<string, bool> suportadas)
    {
        var desligaram = new List<string>();
        // Only an explicit false counts. Devices missing from suportadas are kept.
        desligaram.AddRange(conhecidos.Where(id => suportadas.TryGetValue(id, out var s) && !s));
        return desligaram.AsReadOnly();
    }

    /// <summary>Os aparelhos dessa busca que já não estão mais na sua lista de aparelhos.</summary>
    /// <remarks>A lista do agent é a autoridade: o que não aparece lá deixa de ser guardado para a
    /// busca. Compara o nome do aparelho com o Guid da conta no formato com hífens e minúsculas, sem
    /// ignorar maiúsculas.</remarks>
    internal static IReadOnlyList<string> ForaDaConta(
        IEnumerable<string> conhecidos,
        IEnumerable<Guid> daConta)
    {
        // Guid.ToString() gives lowercase with hyphens. An id in another case or format counts as
        // outside the account.
        var naConta = new HashSet<string>(daConta.Select(g => g.ToString()), StringComparer.Ordinal);
        var esquecidos = new List<string>();
        esquecidos.AddRange(conhecidos.Where(id => !naConta.Contains(id)));
        return esquecidos.AsReadOnly();
    }
}
