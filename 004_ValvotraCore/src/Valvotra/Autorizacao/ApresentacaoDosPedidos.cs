namespace Valvotra.Autorizacao;

using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Prazo de exibição dos pedidos não resolvíveis, contado desde quando cada um foi visto, e poda
/// da lista de dispensados pelo que ainda está na caixa.
/// </summary>
public static class ApresentacaoDosPedidos
{
    /// <summary>24 horas.</summary>
    public const long PrazoSegundos = 86_400;

    /// <summary>
    /// Prazo aplicado aos pedidos dados: quem ainda não tem <c>desde</c> passa a contar de
    /// <paramref name="agoraSegundos"/>; ficam visíveis os que aguardam há menos de
    /// <see cref="PrazoSegundos"/>. Pura: recebe os dados, devolve o prazo.
    /// </summary>
    public static NoPrazo Calcular(
        IReadOnlyList<string> ids,
        IReadOnlySet<string> naCaixa,
        IReadOnlyDictionary<string, long> desde,
        long agoraSegundos)
    {
        // The caller's dictionary is copied and left untouched. Entries for ids missing from this
        // call are kept in the returned memory.
        var memoria = desde.ToDictionary(kv => kv.Key, kv => kv.Value);
        // TryAdd keeps the first time a request was seen, so a request shown again does not
        // restart its window.
        foreach (var id in ids) memoria.TryAdd(id, agoraSegundos);
        // The comparison is strict. With desde 1,000 and now 87,400, the elapsed 86,400 is not
        // below the limit, so the request is hidden.
        var visiveis = ids
            .Where(id => agoraSegundos - memoria[id] < PrazoSegundos)
            .ToHashSet();
        return new NoPrazo(visiveis, memoria);
    }

    /// <summary>
    /// Os dispensados que ainda estão na caixa; a lista de dispensados encolhe para o que ainda
    /// importa.
    /// </summary>
    public static HashSet<string> Podar(
        IEnumerable<string> dispensados,
        IReadOnlySet<string> naCaixa)
        => dispensados.Where(naCaixa.Contains).ToHashSet();

    /// <param name="Visiveis">Os pedidos ainda dentro do prazo.</param>
    /// <param name="Desde">Para cada pedido conhecido, o instante, em segundos, desde quando ele
    /// é contado.</param>
    public sealed record NoPrazo(IReadOnlySet<string> Visiveis, IReadOnlyDictionary<string, long> Desde);
}
