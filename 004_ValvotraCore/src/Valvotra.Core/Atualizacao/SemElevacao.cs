using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Valvotra.Core.Atualizacao;

/// <summary>
/// O app aberto elevado (pelo instalador, por "Executar como administrador") fala com outro perfil de pipe e de
/// pastas que o usuário comum: a janela tenta voltar ao usuário comum da sessão. Só no Windows com o UAC dividindo
/// o token; fora dele não há o que fazer.
/// </summary>
internal static class SemElevacao
{
    private const uint TokenQuery = 0x0008;
    /// <summary>
    /// The TOKEN_INFORMATION_CLASS value for the elevation type. The answer is an int-sized enum,
    /// hence out int and sizeof(int).
    /// </summary>
    private const int TokenElevationType = 18;
    /// <summary>
    /// Full (2) is the elevated half of a split token. Default (1) has no split and Limited (3) is
    /// not elevated, so both give false.
    /// </summary>
    private const int TokenElevationTypeFull = 2;

    /// <summary>Elevado com o token dividido pelo UAC — existe um usuário comum para onde voltar.</summary>
    internal static bool ElevadoComTokenDividido()
    {
        if (!OperatingSystem.IsWindows()) return false;
        // Without query access to the token, the process is treated as not elevated.
        if (!OpenProcessToken(GetCurrentProcess(), TokenQuery, out var token)) return false;
        try
        {
            return GetTokenInformation(token, TokenElevationType, out var tipo, sizeof(int), out _)
                   && tipo == TokenElevationTypeFull;
        }
        finally
        {
            CloseHandle(token);
        }
    }

    /// <summary>
    /// Reabre este executável como o usuário comum (pelo Explorer, que roda sem elevação). <c>true</c> se a nova
    /// instância foi pedida — então esta fecha. Com <paramref name="jaReaberta"/>, ou com argumentos (o Explorer
    /// não os leva), não reabre; <paramref name="motivo"/> diz o que aconteceu.
    /// </summary>
    internal static bool Reabrir(string[] args, bool jaReaberta, out string motivo)
    {
        if (!ElevadoComTokenDividido()) { motivo = "não está elevada"; return false; }
        // Prevents a loop when the reopened instance still comes up elevated.
        if (jaReaberta) { motivo = "já reaberta uma vez; segue elevada"; return false; }
        if (args.Length > 0) { motivo = "aberta com argumentos; segue elevada"; return false; }
        var exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe)) { motivo = "caminho do executável desconhecido"; return false; }
        try
        {
            var explorer = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
            // Explorer opens the path at its own unelevated level. UseShellExecute false starts
            // explorer.exe itself.
            using var p = Process.Start(new ProcessStartInfo(explorer) { ArgumentList = { exe }, UseShellExecute = false });
            motivo = "reaberta como o usuário comum";
            // Disposing p only releases the handle; the new process keeps running.
            return p is not null;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            motivo = "não foi possível reabrir (" + e.GetType().Name + ")";
            return false;
        }
    }

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr processo, uint acesso, out IntPtr token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(IntPtr token, int classe, out int valor, int tamanho, out int devolvido);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);
}
