/*
 * Asks the Agent to index a folder and prints what it reports. ShowProgress is passed to
 * AgentClient.Index as the progress callback, and it redraws a single console line by starting
 * each write with a carriage return. Once Index returns a content report and a walk summary, that
 * progress line is blanked and a fixed summary is printed, followed by walk problems only when
 * there are any. The method returns Success once Index has returned.
 */
using LorsaNex.Indexing;
using LorsaNex.Index;
using LorsaNex.Ipc;

namespace LorsaNex.Commands;

/// <summary>
/// Indexa uma pasta pela linha de comando, por meio do Agent.
///
/// É a prova fim a fim da camada de indexação: pasta em, índice pesquisável.
/// </summary>
internal static class IndexCommand
{
    internal static int Run(string folderPath)
    {
        return Run(folderPath, null);
    }

    internal static int Run(string folderPath, AgentEndpoint? endpoint)
    {
        // Index returns two results: the content counts and the walk statistics. ShowProgress
        // receives the progress payloads while the work runs.
        var (report, walk) = new AgentClient(endpoint)
            .Index(folderPath, ShowProgress);

        // Fills the progress line with spaces between two carriage returns, so the header starts
        // at column zero on a clean line.
        Console.Write("\r" + new string(' ', 77) + '\r');
        Console.WriteLine("Valvotra — indexação");
        Console.WriteLine();
        Console.WriteLine($"  Pasta        {folderPath}");
        Console.WriteLine($"  Encontrados  {report.Found}");
        Console.WriteLine();
        Console.WriteLine("  Conteúdo:");
        Console.WriteLine($"    {report.Extracted,7}  extraídos");
        Console.WriteLine($"    {report.MarkedWithoutText,7}  marcados sem texto");
        Console.WriteLine($"    {report.Unchanged,7}  inalterados");
        Console.WriteLine($"    {report.Unreadable,7}  ilegíveis (serão tentados de novo)");
        Console.WriteLine($"    {report.CloudOnly,7}  só na nuvem (nada foi baixado)");
        Console.WriteLine($"    {report.WithoutExtractor,7}  sem extractor (ficam na busca por nome)");
        Console.WriteLine();
        Console.WriteLine($"  Removidos do índice  {report.Removed}");

        // The block is printed only when one of these four counters is nonzero. SkippedByPolicy is
        // listed inside it but does not trigger it on its own.
        if (walk.UnreadableFolders > 0 || walk.UnreadableFiles > 0
            || walk.SkippedLinks > 0 || walk.DepthLimitReached > 0)
        {
            Console.WriteLine();
            Console.WriteLine("  A varredura não pôde entrar em tudo:");
            WriteIfAny("pastas sem permissão", walk.UnreadableFolders);
            WriteIfAny("arquivos ilegíveis na listagem", walk.UnreadableFiles);
            WriteIfAny("atalhos e junções ignorados", walk.SkippedLinks);
            WriteIfAny("pastas fundas demais", walk.DepthLimitReached);
            WriteIfAny("recusados pela política (Windows, node_modules, temporários)",
                walk.SkippedByPolicy);
        }

        return ExitCodes.Success;
    }

    private static void ShowProgress(AgentProgressPayload progress)
    {
        var arquivo = progress.LastRelativePath;
        // Long paths keep their last 39 characters after an ellipsis, for 40 in total. For
        // example, a 55-character path shows "…" plus its final 39 characters.
        if (arquivo.Length > 40)
        {
            arquivo = "…" + arquivo[^39..];
        }

        // The path is left-aligned and padded to 40 characters, so a shorter name overwrites what
        // a longer one left behind.
        Console.Write($"\r  {progress.Found,9} encontrados · {progress.Extracted,7} extraídos · {arquivo,-40}");
    }

    /// <summary>
    /// Zero counts are omitted, so only the categories that occurred are shown, right-aligned to
    /// width 7.
    /// </summary>
    private static void WriteIfAny(string label, int count)
    {
        if (count > 0)
        {
            Console.WriteLine($"    {count,7}  {label}");
        }
    }
}
