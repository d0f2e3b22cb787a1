using System.Diagnostics;
using LorsaNex;
using LorsaNex.Ipc;

namespace Valvotra.Tests;

/// <summary>
/// O Agent como o usuário o roda (<c>LorsaNex agente</c>, outro processo) e a linha de
/// comando falando com ele pelo canal, com os dados numa pasta só do teste.
/// </summary>
[Collection(nameof(Console))]
public sealed class AgenteTests : IDisposable
{
    /// <summary>
    /// Each test gets its own temporary folder, deleted in Dispose once every agent has exited.
    /// </summary>
    private readonly string _raiz = Directory.CreateTempSubdirectory("valvotra-agente-").FullName;
    /// <summary>
    /// A variable that was unset is kept as null, so restoring it in Dispose removes it again.
    /// </summary>
    private readonly Dictionary<string, string?> _antes = [];
    private readonly List<Process> _agentes = [];
    private readonly System.Text.StringBuilder _saidaDosAgentes = new();

    public AgenteTests()
    {
        // O TMPDIR fica: o .NET guarda, na primeira vez, onde ficam os canais deste processo.
        foreach (var (nome, pasta) in new[] { ("HOME", "home"), ("XDG_DATA_HOME", "dados") })
        {
            _antes[nome] = Environment.GetEnvironmentVariable(nome);
            // The agent process inherits this environment, so it and the in-process command line
            // both keep their data under _raiz.
            Environment.SetEnvironmentVariable(nome, Directory.CreateDirectory(Path.Combine(_raiz, pasta)).FullName);
        }
    }

    public void Dispose()
    {
        foreach (var agente in _agentes)
        {
            // The agent runs under the dotnet host, so the whole tree is killed; waiting for exit
            // lets the folder be deleted below.
            if (!agente.HasExited) agente.Kill(entireProcessTree: true);
            agente.WaitForExit();
            agente.Dispose();
        }

        foreach (var (nome, valor) in _antes) Environment.SetEnvironmentVariable(nome, valor);
        Directory.Delete(_raiz, recursive: true);
    }

    [Fact]
    public void Agente_IndexaVigiaRemoveERecusaOSegundo()
    {
        var pasta = Directory.CreateDirectory(Path.Combine(_raiz, "docs")).FullName;
        File.WriteAllText(Path.Combine(pasta, "ata.txt"), "reunião da assembleia");
        var agente = Iniciar();
        // The commands below go to the running agent, so its channel must answer first.
        Esperar(() => new AgentClient(null).TryState() is not null, "o Agent não abriu o canal");

        Assert.Equal(ExitCodes.Success, Rodar("indexar", pasta).Codigo);
        Assert.Contains("ata.txt", Rodar("buscar", "assembleia").Saida);

        File.WriteAllText(Path.Combine(pasta, "nova.txt"), "girassol amarelo");
        // The watcher works in the background, so the search is polled until the new file shows
        // up.
        Esperar(() => Rodar("buscar", "girassol").Saida.Contains("nova.txt"), "o vigia não levou o arquivo novo ao índice");

        var segundo = Iniciar();
        // The second agent must exit by itself within 30 s; the first keeps running, as checked at
        // the end.
        Assert.True(segundo.WaitForExit(30_000));
        Assert.Equal(ExitCodes.AgentAlreadyRunning, segundo.ExitCode);

        var remover = Rodar("pastas", "remover", pasta);
        Assert.Equal(ExitCodes.Success, remover.Codigo);
        Assert.Contains("Nenhuma pasta indexada ainda.", Rodar("pastas").Saida);

        // A varredura que falha não deixa o Agent "indexando" a pasta que não existe.
        Assert.Equal(ExitCodes.FolderError, Rodar("indexar", Path.Combine(_raiz, "nao-existe")).Codigo);
        Assert.DoesNotContain("Indexando agora", Rodar("pastas").Saida);
        Assert.False(agente.HasExited);
    }

    private Process Iniciar()
    {
        var inicio = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "LorsaNex.dll"), "agente"])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        var processo = Process.Start(inicio)!;
        // Events arrive on other threads, hence the lock; the text goes into failure messages from
        // Esperar.
        processo.OutputDataReceived += (_, e) => { lock (_saidaDosAgentes) _saidaDosAgentes.AppendLine(e.Data); };
        processo.ErrorDataReceived += (_, e) => { lock (_saidaDosAgentes) _saidaDosAgentes.AppendLine(e.Data); };
        processo.BeginOutputReadLine();
        processo.BeginErrorReadLine();
        _agentes.Add(processo);
        return processo;
    }

    private static (int Codigo, string Saida) Rodar(params string[] args)
    {
        // Standard output and error go into one string, and the console is put back even if Main
        // throws.
        var saida = new StringWriter();
        var (antesSaida, antesErro) = (Console.Out, Console.Error);
        Console.SetOut(saida);
        Console.SetError(saida);
        try
        {
            return (Program.Main(args), saida.ToString());
        }
        finally
        {
            Console.SetOut(antesSaida);
            Console.SetError(antesErro);
        }
    }

    private void Esperar(Func<bool> condicao, string falha)
    {
        // Gives up after 90 s, checking every 200 ms, and the message carries what the agents
        // printed.
        var ate = DateTime.UtcNow.AddSeconds(90);
        while (!condicao())
        {
            Assert.True(DateTime.UtcNow < ate, falha + Environment.NewLine + _saidaDosAgentes);
            Thread.Sleep(200);
        }
    }
}
