using Microsoft.Win32;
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
    /// <summary>Chave do Run no HKCU (Decisão E).</summary>
    internal const string RegistryKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

    internal const string ValueName = "Valvotra";

    internal static string LauncherExecutablePath() =>
        Path.Combine(AppContext.BaseDirectory, "Valvotra.exe");

    internal static string CommandLineFor(string launcherExecutablePath) =>
        InicioAutomatico.LinhaDeComando(launcherExecutablePath);

    internal static int Run(string[] args)
    {
        if (args.Length < 2) return Usage();

        switch (args[1])
        {
            case "ligar": return Enable();
            case "desligar": return Disable();
            case "estado": return Status();
            default: return Usage($"Subcomando desconhecido de `autostart`: {args[1]}");
        }
    }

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
        var comando = CommandLineFor(LauncherExecutablePath());

        using var chave = Registry.CurrentUser.CreateSubKey(RegistryKeyPath, writable: true);
        if (chave is null)
        {
            Console.Error.WriteLine(
                "Não consegui abrir HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Run.");
            return ExitCodes.FolderError;
        }

        var anterior = chave.GetValue(ValueName) as string;
        chave.SetValue(ValueName, comando, RegistryValueKind.String);

        Console.WriteLine("Valvotra — início automático LIGADO");
        Console.WriteLine();
        Console.WriteLine(@"  Chave    HKCU\Software\Microsoft\Windows\CurrentVersion\Run");
        Console.WriteLine($"  Valor    {ValueName}");
        Console.WriteLine($"  Comando  {comando}");
        Console.WriteLine();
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
        using var chave = Registry.CurrentUser.OpenSubKey(RegistryKeyPath, writable: true);
        if (chave?.GetValue(ValueName) is null)
        {
            // Desligar o que já está desligado é sucesso, uma vez que o efeito é o
            // desejado.
            Console.WriteLine("Valvotra — o início automático já estava desligado.");
            return ExitCodes.Success;
        }

        chave.DeleteValue(ValueName, throwOnMissingValue: false);
        Console.WriteLine("Valvotra — início automático DESLIGADO");
        Console.WriteLine();
        Console.WriteLine("  Vale a partir do próximo logon. O Valvotra que está em execução agora continua.");
        return ExitCodes.Success;
    }

    private static int Status()
    {
        using var chave = Registry.CurrentUser.OpenSubKey(RegistryKeyPath, writable: false);
        var registrado = chave?.GetValue(ValueName) as string;
        var esperado = CommandLineFor(LauncherExecutablePath());

        Console.WriteLine("Valvotra — início automático");
        Console.WriteLine();
        Console.WriteLine(@"  Chave     HKCU\Software\Microsoft\Windows\CurrentVersion\Run");
        Console.WriteLine($"  Estado    {(registrado is null ? "desligado" : "ligado")}");

        if (registrado is not null)
        {
            Console.WriteLine($"  Comando   {registrado}");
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
