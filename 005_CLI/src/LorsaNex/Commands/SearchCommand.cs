/*
 * Opens the index read-only, runs the query and prints each hit with its title, folder and path.
 * Content matches also get a snippet flattened to one line, and a closing line counts the hits by
 * name and by content. A missing index is treated as zero hits with a setup hint. Any other
 * IndexUnavailableException reason propagates. Every path except a blank query returns Success.
 */
using LorsaNex.Relay;
using LorsaNex.Index;

namespace LorsaNex.Commands;

/// <summary>
/// Pesquisa o índice na linha de comando.
///
/// O mesmo modelo que o Valvotra consome em C#: nome e conteúdo na mesma busca. Serve
/// para provar na máquina real que a busca acha texto dentro dos PDFs e arquivos
/// indexados.
/// </summary>
internal static class SearchCommand
{
    internal static int Run(string query)
    {
        return Run(query, null);
    }

    internal static int Run(string query, string? databasePath)
    {
        // Empty or whitespace-only queries are rejected before the database is opened.
        if (string.IsNullOrWhiteSpace(query))
        {
            Console.Error.WriteLine("Uso: LorsaNex buscar <termo>");
            return ExitCodes.UsageError;
        }

        IReadOnlyList<SearchHit> hits;
        var semIndice = false;
        try
        {
            using var store = SearchIndexStore.OpenForReading(databasePath);
            hits = store.Search(query);
        }
        catch (IndexUnavailableException ex) when (ex.Reason == IndexUnavailableReason.Missing)
        {
            // Only the Missing reason is caught. The flag lets the empty-result message tell "no
            // index yet" apart from "no match".
            hits = [];
            semIndice = true;
        }

        Console.WriteLine($"Valvotra — busca por \"{query}\"");
        Console.WriteLine();

        if (hits.Count == 0)
        {
            Console.WriteLine("  Nenhum resultado.");
            Console.WriteLine();
            if (semIndice)
            {
                Console.WriteLine("  O índice ainda não existe neste computador.");
                Console.WriteLine("  Inicie o Agent com `LorsaNex agente` e rode: LorsaNex indexar <pasta>");
                return ExitCodes.Success;
            }

            Console.WriteLine("  O termo não está em nenhum nome de arquivo nem no texto indexado.");
            Console.WriteLine("  Se a pasta é nova, rode: LorsaNex indexar <pasta>");
            return ExitCodes.Success;
        }

        foreach (var hit in hits)
        {
            Console.WriteLine($"  {hit.Title}");
            Console.WriteLine($"    {hit.FolderName} · {hit.AbsolutePath}");

            // A snippet is printed only for content matches whose snippet text is not empty.
            if (hit.MatchedIn == SearchMatch.Content && hit.Snippet.Length > 0)
            {
                Console.WriteLine($"    …{Flatten(hit.Snippet)}…");
            }

            Console.WriteLine();
        }

        var byName = hits.Count(hit => hit.MatchedIn == SearchMatch.Name);
        // Any hit not matched by name counts as content. For example, 5 hits with 2 by name print
        // "2 por nome, 3 por conteúdo".
        var byContent = hits.Count - byName;
        Console.WriteLine($"  {hits.Count} resultado(s): {byName} por nome, {byContent} por conteúdo.");
        return ExitCodes.Success;
    }

    /// <summary>
    /// Replaces CR and LF with spaces so that a snippet stays on one output line. For example,
    /// "a\r\nb" becomes "a  b" with two spaces, and outer whitespace is trimmed.
    /// </summary>
    private static string Flatten(string snippet) =>
        snippet.Replace('\r', ' ').Replace('\n', ' ').Trim();
}
