using System;
using System.Collections.Generic;
using System.Linq;
using LorsaNex.Catalogo;

namespace Valvotra.Core.Apresentacao
{
    // Um acerto que o aparelho devolveu ao vivo, só com o que a composição compara.
    internal sealed record AcertoAoVivo(string Titulo, string Caminho);

    // O que a composição aproveita do catálogo de um aparelho remoto.
    internal sealed record BuscaComposta(IReadOnlyList<AcertoDoCatalogo> DoCatalogo);

    // Junta o que o aparelho respondeu ao vivo com o que o catálogo guardado dele
    // já sabe. Enquanto o aparelho não respondeu (fora do ar, ainda buscando ou com
    // erro), o catálogo fala por ele inteiro; depois que respondeu, o catálogo só
    // completa: o acerto que já veio ao vivo (mesmo caminho) não aparece duas vezes.
    internal static class ComposicaoDaBusca
    {
        internal static BuscaComposta Compor(IReadOnlyList<AcertoAoVivo> vivos, IReadOnlyList<AcertoDoCatalogo> doCatalogo, bool respondeuAoVivo)
        {
            if (!respondeuAoVivo || vivos.Count == 0) return new BuscaComposta(doCatalogo);

            var jaAoVivo = new HashSet<string>(vivos.Select(v => Normalizar(v.Caminho)), StringComparer.OrdinalIgnoreCase);
            return new BuscaComposta(doCatalogo.Where(c => !jaAoVivo.Contains(Normalizar(c.CaminhoRelativo))).ToList());
        }

        private static string Normalizar(string? caminho) => (caminho ?? "").Replace('\\', '/').Trim('/');
    }
}
