using System;

namespace Valvotra.Core.Apresentacao
{
    // A identidade da raiz de um resultado LOCAL. O agente devolve dois caminhos
    // por resultado: o absoluto, que é da máquina, e o relativo à raiz. A raiz do
    // resultado é o que separa os dois: os componentes do absoluto antes dos do fim
    // que casam o relativo. Sem casamento, não há identidade.
    internal static class IdentidadeDaRaizLocal
    {
        internal static string? DoCaminhoDaPasta(string caminhoDaPasta)
        {
            string normal = FiltroDePastas.Normal(caminhoDaPasta);
            return normal.Length > 0 ? normal.ToLowerInvariant() : null;
        }

        internal static string? DoResultado(string caminhoAbsoluto, string caminhoRelativo)
        {
            string[] absoluto = FiltroDePastas.Componentes(caminhoAbsoluto);
            string[] relativo = FiltroDePastas.Componentes(caminhoRelativo);
            if (relativo.Length == 0 || absoluto.Length <= relativo.Length)
                return null;

            int raiz = absoluto.Length - relativo.Length;
            for (int i = 0; i < relativo.Length; i++) {
                if (!string.Equals(absoluto[raiz + i], relativo[i], StringComparison.OrdinalIgnoreCase))
                    return null;
            }
            return string.Join('/', absoluto[..raiz]).ToLowerInvariant();
        }
    }
}
