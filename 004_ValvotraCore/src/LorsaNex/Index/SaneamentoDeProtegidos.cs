/*
 * Walks every indexed row of every folder, rebuilds its absolute path and asks the path policy
 * whether it is protected. Rows of each folder are read in pages of Pagina, each page starting
 * after the last row key of the previous one. Protected rows are counted by reason and, only when
 * remover is true, deleted through the store and logged. The totals come back as a Resultado.
 */
using LorsaNex.Walking;

namespace LorsaNex.Index;

/// <summary>
/// Os caminhos que a política protege e que, ainda assim, estão no índice
/// (modelo-de-dados.md §3.1): linhas de antes de a política barrá-los.
///
/// Só conta quando <c>remover</c> é falso (o diagnóstico); quem remove é
/// <c>pastas limpar-protegidos</c>.
/// </summary>
internal static class SaneamentoDeProtegidos
{
    private const int Pagina = 500;

    internal sealed record Resultado(int Pastas, int Linhas, int Protegidos, int Removidos, IReadOnlyDictionary<MotivoDeProtecao, int> PorMotivo)
    {
        internal string EmNumeros()
        {
            // Reasons are listed in enum order, for example "3 de 120 linha(s) em 2 pasta(s) (A:
            // 2, B: 1); 0 removida(s)". The parenthesis is omitted when nothing is protected.
            var motivos = PorMotivo.Count == 0
                ? ""
                : " (" + string.Join(", ", PorMotivo.OrderBy(p => p.Key).Select(p => $"{p.Key}: {p.Value}")) + ")";
            return $"{Protegidos} de {Linhas} linha(s) em {Pastas} pasta(s){motivos}; {Removidos} removida(s)";
        }
    }

    internal static Resultado Executar(
        SearchIndexStore store, PathPolicy politica, Action<string>? diario, bool remover, CancellationToken ct)
    {
        var porMotivo = new Dictionary<MotivoDeProtecao, int>();
        int pastas = 0, linhas = 0, protegidos = 0, removidos = 0;
        foreach (var pasta in store.Folders())
        {
            pastas++;
            string? depoisDe = null;
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                var pagina = store.LinhasDaPasta(pasta.Id, depoisDe, Pagina);
                if (pagina.Count == 0)
                {
                    break;
                }

                foreach (var (rowKey, relativo, _) in pagina)
                {
                    linhas++;
                    var caminho = SearchIndexStore.ToAbsolutePath(pasta.AbsolutePath, relativo);
                    // Every indexed row is checked as a file, and a null reason means the path is
                    // allowed, so the row is skipped.
                    if (politica.Protecao(pasta.AbsolutePath, caminho, isDirectory: false) is not { } motivo)
                    {
                        continue;
                    }

                    protegidos++;
                    porMotivo[motivo] = porMotivo.GetValueOrDefault(motivo) + 1;
                    // Removed rows are counted only when the store reports a deletion, so
                    // Removidos can be lower than Protegidos even when removing.
                    if (remover && store.RemoveFile(pasta.Id, relativo))
                    {
                        removidos++;
                        diario?.Invoke($"protegido removido do índice ({motivo}): {caminho}");
                    }
                }

                // The next page is requested from the last row key of this one. An empty page ends
                // the folder.
                depoisDe = pagina[^1].RowKey;
            }
        }

        return new Resultado(pastas, linhas, protegidos, removidos, porMotivo);
    }
}
