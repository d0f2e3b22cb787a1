using System.Globalization;
using LorsaNex.Ipc;
using LorsaNex.Index;

namespace LorsaNex.Commands;

/// <summary>
/// Lista as pastas indexadas na instalação.
///
/// O índice existe para acelerar a busca no Valvotra: uma pasta nele significa que
/// os arquivos dela já têm nome, e os suportados já têm conteúdo pesquisável. Vem
/// antes da interface gráfica porque é a forma de conferir o que de fato foi feito.
/// </summary>
internal static class FoldersCommand
{
    internal static int Run(string[] args) => Run(args, databasePath: null);

    internal static int Run(string[] args, string? databasePath, AgentEndpoint? endpoint = null)
    {
        // args[0] is the command word itself, so it must always be present. A length of 1 means no
        // subcommand was given.
        if (args.Length == 1)
        {
            return List(databasePath, endpoint);
        }

        // A aridade faz parte do contrato: `pastas remover` exige a pasta, e um
        // subcomando desconhecido recebe o uso em vez de ser ignorado fingindo
        // a listagem.
        if (args[1] == "remover")
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("Uso: LorsaNex pastas remover <pasta>");
                return ExitCodes.UsageError;
            }

            return Remove(args[2], endpoint);
        }

        Console.Error.WriteLine($"Subcomando desconhecido de `pastas`: {args[1]}");
        Console.Error.WriteLine();
        Console.Error.WriteLine("Uso:");
        Console.Error.WriteLine("  LorsaNex pastas                  Lista as pastas indexadas.");
        Console.Error.WriteLine("  LorsaNex pastas remover <pasta>  Tira a pasta do índice.");
        return ExitCodes.UsageError;
    }

    private static int List(string? databasePath) => List(databasePath, null);

    private static int List(string? databasePath, AgentEndpoint? endpoint)
    {
        IReadOnlyList<IndexedFolder> folders;
        try
        {
            // Only the Missing reason is caught below, so an absent index lists as empty. Any
            // other unavailable reason propagates to the caller.
            using var store = SearchIndexStore.OpenForReading(databasePath);
            folders = store.Folders();
        }
        catch (IndexUnavailableException ex) when (ex.Reason == IndexUnavailableReason.Missing)
        {
            folders = [];
        }

        Console.WriteLine("Valvotra — pastas indexadas");
        Console.WriteLine();

        if (folders.Count == 0)
        {
            Console.WriteLine("  Nenhuma pasta indexada ainda.");
            Console.WriteLine();
            Console.WriteLine("  Para começar:  LorsaNex indexar <pasta>");
            return ExitCodes.Success;
        }

        foreach (var folder in folders)
        {
            Console.WriteLine($"  {folder.DisplayName}");
            Console.WriteLine($"    {folder.AbsolutePath}");
            Console.WriteLine($"    {folder.FileCount} arquivo(s) · adicionada em " +
                folder.DateAdded.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            Console.WriteLine();
        }

        Console.WriteLine($"  {folders.Count} pasta(s) no índice.");

        // Depois do banco, de propósito: listar as pastas não deve acordar o Agent.
        var agent = new AgentClient(endpoint).TryState();
        Console.WriteLine(agent is null
            ? "  Agent parado: mudanças nas pastas não estão sendo acompanhadas."
            : $"  Agent vigiando {agent.WatchedRoots} pasta(s)." +
              (agent.IndexingRoot is null ? string.Empty : $" Indexando agora: {agent.IndexingRoot}"));
        return ExitCodes.Success;
    }

    /// <summary>
    /// Tira uma pasta do índice sem apagar nenhum arquivo do disco.
    ///
    /// Só o Agent escreve no banco, então este comando conversa com ele.
    /// </summary>
    private static int Remove(string folderPath, AgentEndpoint? endpoint)
    {
        // A null result means the Agent did not find the folder in the index. A number is how many
        // files left the index, and it may be 0.
        var removed = new AgentClient(endpoint).RemoveFolder(folderPath);
        if (removed is not int removed1)
        {
            Console.Error.WriteLine($"Esta pasta não está no índice: {folderPath}");
            Console.Error.WriteLine("Veja as pastas indexadas com: LorsaNex pastas");
            // This returns FolderError rather than UsageError because the arguments were
            // well-formed.
            return ExitCodes.FolderError;
        }

        Console.WriteLine("Valvotra — pasta removida do índice");
        Console.WriteLine();
        Console.WriteLine($"  Pasta      {folderPath}");
        Console.WriteLine($"  Arquivos   {removed1} removido(s) do índice");
        Console.WriteLine();
        Console.WriteLine("  Nenhum arquivo foi apagado do disco — só o índice mudou.");
        return ExitCodes.Success;
    }
}
