// Substituto, fora do Windows, de Process.Start(new ProcessStartInfo(arquivo ou endereço) { UseShellExecute = true }): o Mono 6.x
// no Linux tenta executar o próprio arquivo e, quando não consegue, desiste sem chegar ao xdg-open (mono/mono#17204:
// "Access denied" num documento). Lá o arquivo vai direto ao xdg-open; sem ele, é como o Windows sem programa
// associado ao tipo (1155). No Windows, o mesmo de sempre.
using System.ComponentModel;
using System.Diagnostics;

namespace Valvotra.App;

internal static class AberturaPeloSistema
{
    private const int SemProgramaAssociado = 1155;

    internal static Process? Abrir(string caminho)
    {
        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            return Process.Start(new ProcessStartInfo(caminho) { UseShellExecute = true });

        // Entre aspas simples o argumento vai inteiro; a aspa simples do próprio caminho sai e volta escapada.
        var argumento = "'" + caminho.Replace("'", "'\\''") + "'";
        try
        {
            // Returns the xdg-open process, not that of the program opening the file.
            return Process.Start(new ProcessStartInfo("xdg-open", argumento) { UseShellExecute = false });
        }
        catch (Win32Exception erro) when (erro.NativeErrorCode == 2)
        {
            throw new Win32Exception(SemProgramaAssociado);
        }
    }
}
