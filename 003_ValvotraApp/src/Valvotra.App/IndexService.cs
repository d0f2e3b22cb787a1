using System.Diagnostics;
using LorsaNex.Index;
using LorsaNex.Indexing;
using LorsaNex.Instalacao;
using LorsaNex.Ipc;
using LorsaNex.Relay;

namespace Valvotra.App;

/// <summary>
/// A fachada da janela para o Agent (o processo <c>LorsaNex agente</c>): os pedidos vão pelo <see cref="AgentClient"/>,
/// a busca local lê o índice direto (<see cref="SearchIndexStore.OpenForReading"/>), e o Agent sobe destacado quando
/// não responde.
/// </summary>
/// <remarks>
/// O executável do Agent: a variável <c>VALVOTRA_LORSANEX</c> (caminho do executável, ou da <c>LorsaNex.dll</c>, que
/// roda com <c>dotnet</c>), senão <c>LorsaNex.exe</c> (Windows) ou <c>LorsaNex</c> ao lado da janela.
/// </remarks>
internal sealed class IndexService
{
    /// <summary>
    /// If this variable is set and not empty, it alone decides where the Agent is; the files beside
    /// the window are then never tried.
    /// </summary>
    internal const string VariavelDoAgente = "VALVOTRA_LORSANEX";

    private static readonly TimeSpan EsperaPeloAgente = TimeSpan.FromSeconds(10);

    private readonly AgentEndpoint? _endpoint;

    internal IndexService(string? databasePath, AgentEndpoint? endpoint)
    {
        DatabasePath = databasePath ?? SearchIndexStore.DefaultDatabasePath();
        _endpoint = endpoint;
    }

    internal string DatabasePath { get; }

    internal AgentClient Cliente() => new(_endpoint);

    internal IReadOnlyList<IndexedFolder> Folders()
    {
        try
        {
            using var indice = SearchIndexStore.OpenForReading(DatabasePath);
            return indice.Folders();
        }
        catch (IndexUnavailableException ex) when (ex.Reason == IndexUnavailableReason.Missing)
        {
            // Antes da primeira pasta não há índice: nenhuma pasta, como no `LorsaNex pastas`.
            return [];
        }
    }

    internal void AddFolder(string absolutePath) => Cliente().AddFolder(absolutePath);

    internal int? RemoveFolder(string absolutePath) => Cliente().RemoveFolder(absolutePath);

    internal (IndexingReport Report, WalkPayload Walk) Index(string absolutePath, Action<AgentProgressPayload>? progress = null) =>
        Cliente().Index(absolutePath, progress);

    internal SearchIndexStore.LoteDaBusca BuscarLote(string consulta, FiltroDeConteudo filtro, SearchIndexStore.CursorDaBusca? cursor,
        CancellationToken ct)
    {
        // This is not wrapped like Folders, so a missing index throws here to the caller.
        using var indice = SearchIndexStore.OpenForReading(DatabasePath);
        return indice.BuscarLote(consulta, filtro: filtro, cursor: cursor, ct: ct);
    }

    internal AgentStatePayload? AgentState() => Cliente().TryState();

    /// <summary>
    /// TryState blocks, so it goes to the thread pool and keeps the UI thread free.
    /// </summary>
    internal Task<AgentStatePayload?> AgentStateAsync() => Task.Run(AgentState);

    internal AgentDownloadPayload Baixar(string valvotraId, string titulo, string caminho, Action<AgentDownloadPayload> aoProgredir,
        string? identidade, string? assinatura, bool nuvem = false) =>
        Cliente().Baixar(valvotraId, titulo, caminho, aoProgredir, identidade, assinatura, nuvem);

    internal bool CancelarDownload(string transferId, string? origem = null) => Cliente().CancelarDownload(transferId, origem);

    /// <summary>Espera o Agent responder, até <see cref="EsperaPeloAgente"/>.</summary>
    internal bool WaitForAgent()
    {
        var relogio = Stopwatch.StartNew();
        // This blocks the calling thread. It polls every 250 ms for up to 10 s, about 40 tries,
        // and each TryState adds its own time.
        while (relogio.Elapsed < EsperaPeloAgente)
        {
            if (AgentState() is not null) return true;
            Thread.Sleep(250);
        }
        return false;
    }

    /// <summary>Sobe o Agent (se não responde) e espera por ele.</summary>
    internal bool TryStartAgent()
    {
        if (AgentState() is not null) return true;
        // Short-circuits: the wait only happens when the process actually started.
        return StartAgentDetached() && WaitForAgent();
    }

    /// <summary>Sobe <c>LorsaNex agente</c> destacado da janela: fechar a janela não o derruba.</summary>
    internal bool StartAgentDetached()
    {
        if (ExecutavelDoAgente() is not { } executavel) return false;
        var dll = executavel.EndsWith(".dll", StringComparison.OrdinalIgnoreCase);
        // For a dll, the quoted path goes first to dotnet, so spaces in it survive. "agente" is
        // the subcommand in both forms.
        var inicio = new ProcessStartInfo(dll ? "dotnet" : executavel, dll ? $"\"{executavel}\" agente" : "agente")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(executavel) ?? AppContext.BaseDirectory,
        };
        try
        {
            // Disposing the Process only releases the handle and does not end the child. That is
            // what keeps the Agent alive after the window closes.
            using var processo = Process.Start(inicio);
            return processo is not null;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }

    internal static string? ExecutavelDoAgente()
    {
        // A set variable that points at a missing file returns null with no fallback, so a wrong
        // path means no Agent is started at all.
        if (Environment.GetEnvironmentVariable(VariavelDoAgente) is { Length: > 0 } daVariavel)
            return File.Exists(daVariavel) ? Path.GetFullPath(daVariavel) : null;
        // The order is the rule: a native executable wins over the dll. Only the dll is launched
        // through dotnet.
        foreach (var nome in new[] { "LorsaNex.exe", "LorsaNex", "LorsaNex.dll" })
        {
            var caminho = Path.Combine(AppContext.BaseDirectory, nome);
            if (File.Exists(caminho)) return caminho;
        }
        return null;
    }

    /// <summary>O início automático: a linha do Run do usuário sobe só o Agent (<c>Valvotra.exe --iniciar-agente</c>).</summary>
    internal void EnsureAutostart()
    {
        IRegistroDoUsuario registro = OperatingSystem.IsWindows() ? new RegistroDoUsuarioNoWindows() : new RegistroDoUsuarioEmArquivo();
        var linha = InicioAutomatico.LinhaDeComando(Path.Combine(AppContext.BaseDirectory, "Valvotra.exe"));
        // This writes only when no "Valvotra" entry already holds exactly this line. A different
        // line, such as after the app moved, is overwritten, and running it again changes nothing.
        if (registro.ValoresDoRun().Any(v => v.Key == "Valvotra" && v.Value == linha)) return;
        registro.GravarNoRun("Valvotra", linha);
    }
}
