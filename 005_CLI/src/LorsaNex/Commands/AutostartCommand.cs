/*
 * Handles the `autostart` subcommands by reading, writing and deleting one value in the per-user
 * Run key, through an IRegistroDoUsuario chosen by platform. Run dispatches on args[1] to Enable,
 * Disable or Status, and each of these builds its own registry object. Enable and Status compare
 * the stored command with the one built for the executable in this program's folder, and both the
 * value name and the command are compared ignoring case. Reports go to stdout, usage errors go to
 * stderr, and the result is an exit code from ExitCodes.
 */
using LorsaNex.Instalacao;

namespace LorsaNex.Commands;

/// <summary>
/// O início automático do Valvotra com a sessão do Windows.
///
/// É uma entrada de HKCU\Software\Microsoft\Windows\CurrentVersion\Run, a mesma
/// coisa que o instalador grava quando o usuário marca "Abrir o Valvotra quando eu
/// fizer logon". Criar a tarefa do Agendador aqui exigiria privilégio de
/// administrador, e o Agent roda como o usuário — HKCU é a chave que é dele.
/// </summary>
internal static class AutostartCommand
{
    /// <summary>Chave do Run no HKCU.</summary>
    internal const string RegistryKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// Name of the value under the Run key. Valor matches it ignoring case, so a value stored with
    /// different casing is still found.
    /// </summary>
    internal const string ValueName = "Valvotra";

    /// <summary>
    /// Built from AppContext.BaseDirectory, so the path always points into this program's own
    /// folder. Nothing here checks that the file exists.
    /// </summary>
    internal static string LauncherExecutablePath() =>
        Path.Combine(AppContext.BaseDirectory, "Valvotra.exe");

    /// <summary>
    /// The exact format of the command line comes from InicioAutomatico. Enable writes this string
    /// and Status compares against it, so both use the same expected command.
    /// </summary>
    internal static string CommandLineFor(string launcherExecutablePath) =>
        InicioAutomatico.LinhaDeComando(launcherExecutablePath);

    /// <summary>O Run do HKCU; fora do Windows, o substituto em arquivo.</summary>
    private static IRegistroDoUsuario Registro() =>
        OperatingSystem.IsWindows() ? new RegistroDoUsuarioNoWindows() : new RegistroDoUsuarioEmArquivo();

    /// <summary>
    /// Scans every Run value for the one whose name equals ValueName, ignoring case. Callers read a
    /// null result as autostart being off.
    /// </summary>
    private static string? Valor(IRegistroDoUsuario registro) =>
        registro.ValoresDoRun().FirstOrDefault(v => string.Equals(v.Key, ValueName, StringComparison.OrdinalIgnoreCase)).Value;

    internal static int Run(string[] args)
    {
        // args[0] is the command word itself, so a bare `autostart` with no subcommand prints the
        // usage text and returns UsageError.
        if (args.Length < 2) return Usage();

        // Subcommands are matched exactly and case-sensitively, so "Ligar" falls to the default
        // branch and gets the usage text with an error line.
        switch (args[1])
        {
            case "ligar": return Enable();
            case "desligar": return Disable();
            case "estado": return Status();
            default: return Usage($"Subcomando desconhecido de `autostart`: {args[1]}");
        }
    }

    /// <summary>
    /// When an error is given, it is printed first, followed by a blank line. The method always
    /// returns UsageError, and callers pass that value straight through as their exit code.
    /// </summary>
    private static int Usage(string? erro = null)
    {
        if (erro is not null)
        {
            Console.Error.WriteLine(erro);
            Console.Error.WriteLine();
        }

        Console.Error.WriteLine("Uso:");
        Console.Error.WriteLine("  LorsaNex autostart ligar     Passa a iniciar o Valvotra com o Windows.");
        Console.Error.WriteLine("  LorsaNex autostart desligar  Deixa de iniciar com o Windows.");
        Console.Error.WriteLine("  LorsaNex autostart estado    Diz se está ligado e com qual caminho.");
        return ExitCodes.UsageError;
    }

    private static int Enable()
    {
        // The command is built once, so the string written to the registry is the same one echoed
        // in the report.
        var comando = CommandLineFor(LauncherExecutablePath());

        var registro = Registro();
        string? anterior;
        try
        {
            // The old value is read before the write, so the report can tell a first registration
            // from a rewrite. If this read throws, the write is skipped.
            anterior = Valor(registro);
            registro.GravarNoRun(ValueName, comando);
        }
        catch (Exception erro) when (erro is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            Console.Error.WriteLine(
                "Não consegui abrir HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Run.");
            // Only I/O, access and security exceptions become FolderError. Any other exception
            // leaves the method.
            return ExitCodes.FolderError;
        }

        Console.WriteLine("Valvotra — início automático LIGADO");
        Console.WriteLine();
        Console.WriteLine(@"  Chave    HKCU\Software\Microsoft\Windows\CurrentVersion\Run");
        Console.WriteLine($"  Valor    {ValueName}");
        Console.WriteLine($"  Comando  {comando}");
        Console.WriteLine();
        // There are three outcomes: no previous value means a new entry; a value equal to the new
        // one ignoring case means nothing changed; anything else prints the old command as
        // corrected.
        Console.WriteLine(anterior is null
            ? "  Passa a valer no próximo logon."
            : string.Equals(anterior, comando, StringComparison.OrdinalIgnoreCase)
                ? "  Já estava ligado com este mesmo caminho — nada mudou."
                : $"  O caminho anterior era outro e foi corrigido: {anterior}");
        Console.WriteLine("  Nenhum privilégio de administrador foi usado.");
        return ExitCodes.Success;
    }

    private static int Disable()
    {
        var registro = Registro();
        // Turning off an entry that is already absent still returns Success, and no delete is
        // attempted.
        if (Valor(registro) is null)
        {
            // Desligar o que já está desligado é sucesso, uma vez que o efeito é o
            // desejado.
            Console.WriteLine("Valvotra — o início automático já estava desligado.");
            return ExitCodes.Success;
        }

        registro.ApagarDoRun(ValueName);
        Console.WriteLine("Valvotra — início automático DESLIGADO");
        Console.WriteLine();
        Console.WriteLine("  Vale a partir do próximo logon. O Valvotra que está em execução agora continua.");
        return ExitCodes.Success;
    }

    private static int Status()
    {
        // Status only reads and always returns Success, whether autostart is off, matches, or
        // points somewhere else.
        var registrado = Valor(Registro());
        var esperado = CommandLineFor(LauncherExecutablePath());

        Console.WriteLine("Valvotra — início automático");
        Console.WriteLine();
        Console.WriteLine(@"  Chave     HKCU\Software\Microsoft\Windows\CurrentVersion\Run");
        Console.WriteLine($"  Estado    {(registrado is null ? "desligado" : "ligado")}");

        if (registrado is not null)
        {
            Console.WriteLine($"  Comando   {registrado}");
            // The warning and the hint to run `ligar` appear only when a value exists and differs
            // from the expected command. A stale path does not change the exit code.
            if (!string.Equals(registrado, esperado, StringComparison.OrdinalIgnoreCase))
            {
                Console.WriteLine();
                Console.WriteLine("  ATENÇÃO: aponta para outro caminho que não este executável.");
                Console.WriteLine($"  Este seria:  {esperado}");
                Console.WriteLine("  Rode `LorsaNex autostart ligar` para corrigir.");
            }
        }

        return ExitCodes.Success;
    }
}
