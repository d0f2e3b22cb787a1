/*
 * Builds the migration for the current user and supplies its Windows registry side.
 * ParaEsteUsuario defaults the target to Program Files\Valvotra and takes the user's folders from
 * Environment. It picks the registry adapter by operating system. RegistroDoUsuarioNoWindows reads
 * and changes the HKCU Run key and the per-user uninstall key whose name is the per-user AppId
 * followed by "_is1".
 */
using System.Runtime.Versioning;

using Microsoft.Win32;

namespace LorsaNex.Instalacao;

internal static class MigracaoNoWindows
{
    internal static string PastaDaInstalacaoPorMaquina()
    {
        // SpecialFolder.ProgramFiles follows the bitness of the running process.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Valvotra");
    }

    internal static bool RodandoDaInstalacaoPorMaquina()
    {
        return CaminhoDoWindows.Iguais(AppContext.BaseDirectory, PastaDaInstalacaoPorMaquina());
    }

    internal static MigracaoDaInstalacao ParaEsteUsuario(string? pastaDaInstalacao = null)
    {
        return new MigracaoDaInstalacao(
            pastaDaInstalacao ?? PastaDaInstalacaoPorMaquina(),
            OperatingSystem.IsWindows() ? new RegistroDoUsuarioNoWindows() : new RegistroDoUsuarioEmArquivo(),
            new PastasDoUsuario(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Environment.GetFolderPath(Environment.SpecialFolder.Startup)));
    }
}

[SupportedOSPlatform("windows")]
internal sealed class RegistroDoUsuarioNoWindows : IRegistroDoUsuario
{
    private const string ChaveDeDesinstalacao =
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + MigracaoDaInstalacao.AppIdPorUsuario + "_is1";

    public IReadOnlyList<KeyValuePair<string, string>> ValoresDoRun()
    {
        using var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", false);
        if (run == null)
        {
            return [];
        }
        // Values that are not strings come back as "" and are dropped with empty strings, so
        // Planejar only ever sees non-empty string entries.
        return run.GetValueNames()
            .Select(n => new KeyValuePair<string, string>(n, run.GetValue(n) as string ?? ""))
            .Where(v => v.Value.Length > 0)
            .ToList();
    }

    public void GravarNoRun(string nome, string valor)
    {
        // CreateSubKey also creates the Run key if it is missing, and the value is always written
        // as REG_SZ.
        using var run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true)!;
        run.SetValue(nome, valor, RegistryValueKind.String);
    }

    public void ApagarDoRun(string nome)
    {
        using var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);
        // A missing Run key or value is ignored rather than raising an error.
        run?.DeleteValue(nome, false);
    }

    public IReadOnlyList<KeyValuePair<string, string>>? EntradaDeDesinstalacaoPorUsuario()
    {
        using var k = Registry.CurrentUser.OpenSubKey(ChaveDeDesinstalacao, false);
        if (k == null)
        {
            return null;
        }
        return k.GetValueNames()
            .Select(n => new KeyValuePair<string, string>(n, Convert.ToString(k.GetValue(n), System.Globalization.CultureInfo.InvariantCulture) ?? ""))
            .ToList();
    }

    public void ApagarEntradaDeDesinstalacaoPorUsuario()
    {
        // Removes the key with all its subkeys, and does nothing if the key is already gone.
        Registry.CurrentUser.DeleteSubKeyTree(ChaveDeDesinstalacao, false);
    }
}
