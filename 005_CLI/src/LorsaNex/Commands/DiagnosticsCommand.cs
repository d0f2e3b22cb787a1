using LorsaNex.Ipc;
using LorsaNex.Index;
using LorsaNex.Indexing;

namespace LorsaNex.Commands;

/// <summary>
/// Confere o ambiente do índice sem modificar nada.
///
/// Mostra o SQLite em execução, se o FTS5 está compilado nele e se o tokenizador de
/// fato ignora acento. A pergunta não é "o banco abre" — abre em qualquer SQLite —
/// e sim se as buscas do índice vão achar o que deveriam achar.
/// </summary>
internal static class DiagnosticsCommand
{
    internal static int Run()
    {
        return Run(null, null);
    }

    /// <param name="databasePath">
    /// O índice a inspecionar. Quando null, é usado o índice deste computador.
    /// </param>
    /// <param name="endpoint">O canal para consultar o Agent; quando null, é usado o deste computador.</param>
    internal static int Run(string? databasePath, AgentEndpoint? endpoint)
    {
        var path = databasePath ?? SearchIndexStore.DefaultDatabasePath();
        // Captured before any store is opened, so the "Índice" line reflects only whether the file
        // was already there.
        var existed = File.Exists(path);
        var endpoint1 = endpoint ?? AgentEndpoint.ForCurrentUser();
        // A null state is shown as "parado" and does not by itself fail the diagnosis.
        var agent = new AgentClient(endpoint1).TryState();

        // The probe runs on an in-memory database, so it tests the SQLite library that was loaded
        // and never creates or touches the index file.
        using var store = new SearchIndexStore(":memory:");
        var fts = store.ProbeFts5();

        Console.WriteLine("Valvotra — diagnóstico do agente");
        Console.WriteLine();
        Console.WriteLine($"  Banco             {path}");
        Console.WriteLine($"  Índice            {(existed ? "existe" : "ainda não criado")}");
        Console.WriteLine($"  SQLite            {store.SqliteVersion}");
        Console.WriteLine($"  FTS5              {(fts.IsAvailable ? "disponível" : "AUSENTE")}");
        Console.WriteLine($"  Acento no FTS5    {(fts.IgnoresDiacritics ? "\"instalacao\" encontra \"Instalação\"" : "NÃO ignora acento")}");
        Console.WriteLine($"  Agent             {DescribeAgent(agent)}");
        Console.WriteLine($"  Canal             {endpoint1.PipeName}");

        // Skipped when there is no file, so a missing index shows as "ainda não criado" rather
        // than as unreadable.
        if (existed)
        {
            DescribeDatabase(path);
        }

        Console.WriteLine();

        // FTS5 is checked first because without it the diacritics result has no meaning. Both
        // checks return DatabaseError, but each writes its own message.
        if (!fts.IsAvailable)
        {
            Console.Error.WriteLine(
                "FTS5 não está disponível neste SQLite: a busca por conteúdo não pode funcionar.");
            return ExitCodes.DatabaseError;
        }

        if (!fts.IgnoresDiacritics)
        {
            Console.Error.WriteLine(
                "O tokenizador não está ignorando acento: buscar sem acento não encontraria texto acentuado.");
            return ExitCodes.DatabaseError;
        }

        // A stopped Agent is not a failure. The environment is still ready and the exit code is
        // Success.
        Console.WriteLine(agent is null
            ? "Ambiente pronto. O Agent não está em execução — inicie com `LorsaNex agente` para indexar."
            : "Ambiente pronto e Agent no ar.");
        return ExitCodes.Success;
    }

    /// <summary>
    /// O que o Agent deste computador está fazendo agora, em uma linha.
    /// </summary>
    private static string DescribeAgent(AgentStatePayload? agent)
    {
        if (agent is null) return "parado";

        var acima = $"em execução desde {agent.StartedAt:yyyy-MM-dd HH:mm} (versão {agent.Version})";
        var vigiando = $", vigiando {agent.WatchedRoots} pasta(s)";
        // With no root being indexed, a queue longer than zero is shown as waiting work. For
        // example, QueueLength 3 gives ", 3 na fila". A queue of 0 gives ", ocioso".
        var faz = agent.IndexingRoot is null
            ? agent.QueueLength > 0 ? $", {agent.QueueLength} na fila" : ", ocioso"
            : $", indexando {agent.IndexingRoot} ({agent.Found} encontrados)";

        return acima + vigiando + faz;
    }

    private static void DescribeDatabase(string path)
    {
        try
        {
            // An IndexUnavailableException here is caught below and printed as ILEGÍVEL, and the
            // exit code does not change.
            using var store = SearchIndexStore.OpenForReading(path);
            Console.WriteLine($"  Versão de schema  {store.SchemaVersionInDatabase}");
            Console.WriteLine();
            Console.WriteLine("  Tabelas no banco:");
            foreach (var name in store.TableNames())
            {
                Console.WriteLine($"    {name}");
            }

            // Salvaguarda (modelo-de-dados.md §3.1): conta os caminhos que a política
            // barra e que, ainda assim, estão no índice. Só leitura: quem remove é
            // `pastas limpar-protegidos`.
            try
            {
                // Nested try: if the count fails, only the exception type name is printed. The
                // schema version and table list already written stay on screen.
                var protegidos = SaneamentoDeProtegidos.Executar(
                    store, Walking.PathPolicy.Default, null, false, CancellationToken.None);
                Console.WriteLine();
                Console.WriteLine("  Caminhos protegidos no índice (contagem; nada foi alterado):");
                Console.WriteLine($"    {protegidos.EmNumeros()}");
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException
                or Microsoft.Data.Sqlite.SqliteException or InvalidOperationException)
            {
                Console.WriteLine($"  Caminhos protegidos  não deu para contar ({e.GetType().Name})");
            }
        }
        catch (IndexUnavailableException ex)
        {
            Console.WriteLine($"  Índice            ILEGÍVEL — {ex.Message}");
        }
    }
}
