/*
 * Sends the first command-line word to its command and turns failures that no command handles into
 * exit codes. Main runs Executar inside a try whose catches write the exception message to
 * standard error and return the matching ExitCodes value. Exception types not caught there still
 * leave Main. Uso prints the help text and returns the usage-error code for empty or unrecognized
 * input.
 */
using LorsaNex.Commands;
using LorsaNex.Index;
using Microsoft.Data.Sqlite;

namespace LorsaNex;

/// <summary>
/// A linha de comando do LorsaNex: cada palavra leva ao seu comando, e cada falha
/// que nenhum comando trata vira o código de <see cref="ExitCodes"/> que lhe cabe.
/// </summary>
internal static class Program
{
    internal static int Main(string[] args)
    {
        try
        {
            return Executar(args);
        }
        catch (IndexUnavailableException ex)
        {
            Console.Error.WriteLine(ex.Message);
            // An index that is unavailable because the Agent is stopped gets AgentUnavailable; any
            // other reason counts as a database error.
            return ex.Reason == IndexUnavailableReason.AgentStopped
                ? ExitCodes.AgentUnavailable
                : ExitCodes.DatabaseError;
        }
        catch (SqliteException ex)
        {
            Console.Error.WriteLine(ex.Message);
            return ExitCodes.DatabaseError;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine(ex.Message);
            return ExitCodes.FolderError;
        }
        catch (PlatformNotSupportedException ex)
        {
            Console.Error.WriteLine($"Este comando não está disponível neste sistema: {ex.Message}");
            return ExitCodes.UsageError;
        }
    }

    internal static int Executar(string[] args)
    {
        if (args.Length == 0)
        {
            return Uso();
        }

        // Cases are tried in order, so the guarded "pastas remover" case must stay above the bare
        // "pastas" case. A "pastas remover" with fewer than three words falls through to it with
        // args unchanged.
        switch (args[0])
        {
            case "agente" when args.Length == 1:
                return AgentCommand.Run();
            case "indexar" when args.Length == 2:
                return IndexCommand.Run(Path.GetFullPath(args[1]));
            case "buscar" when args.Length >= 2:
                // Every word after "buscar" is joined with single spaces, so "buscar relatório
                // anual" searches for "relatório anual".
                return SearchCommand.Run(string.Join(' ', args[1..]));
            case "pastas" when args.Length >= 3 && args[1] == "remover":
                // Rebuilds the arguments with the folder made absolute, dropping any words after
                // it.
                return FoldersCommand.Run(["pastas", "remover", Path.GetFullPath(args[2])]);
            case "pastas":
                return FoldersCommand.Run(args);
            case "diagnostico" when args.Length == 1:
                return DiagnosticsCommand.Run();
            case "autostart":
                return AutostartCommand.Run(args);
            case "instalacao":
                return InstalacaoCommand.Run(args);
            default:
                // Wrong argument counts such as "agente x" also land here, because their guards
                // fail.
                return Uso($"Comando desconhecido: {string.Join(' ', args)}");
        }
    }

    private static int Uso(string? erro = null)
    {
        // With an error, the message and a blank line come before the help text.
        if (erro is not null)
        {
            Console.Error.WriteLine(erro);
            Console.Error.WriteLine();
        }

        Console.Error.WriteLine("Uso:");
        Console.Error.WriteLine("  LorsaNex agente                           Inicia o Agent (indexa, vigia e atende o Valvotra).");
        Console.Error.WriteLine("  LorsaNex indexar <pasta>                  Indexa uma pasta por meio do Agent.");
        Console.Error.WriteLine("  LorsaNex buscar <termo>                   Busca no índice, por nome e por conteúdo.");
        Console.Error.WriteLine("  LorsaNex pastas                           Lista as pastas indexadas.");
        Console.Error.WriteLine("  LorsaNex pastas remover <pasta>           Tira a pasta do índice.");
        Console.Error.WriteLine("  LorsaNex diagnostico                      Confere o SQLite, o FTS5 e o Agent.");
        Console.Error.WriteLine("  LorsaNex autostart ligar|desligar|estado  O início automático com o Windows.");
        Console.Error.WriteLine("  LorsaNex instalacao verificar [--destino <pasta>] | migrar");
        return ExitCodes.UsageError;
    }
}
