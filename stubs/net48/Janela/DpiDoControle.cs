// Substituto, no Mono, de Control.DeviceDpi: o membro existe nos assemblies de referência do
// .NET Framework 4.8, mas não no System.Windows.Forms do Mono (MissingMethodException ao chamar).
// Onde ele falta, vale o DPI da superfície de desenho do controle; antes de o controle ter
// janela, o da tela: CreateGraphics criaria a janela sem pai, e o Mono não a põe depois no pai.
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace Valvotra.App.Controls;

internal static class DpiDoControle
{
    internal static int De(Control controle)
    {
        try
        {
            return DoWindows(controle);
        }
        catch (MissingMethodException)
        {
            using var desenho = controle.IsHandleCreated
                ? controle.CreateGraphics()
                : System.Drawing.Graphics.FromHwnd(IntPtr.Zero);
            return (int)Math.Round(desenho.DpiX);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int DoWindows(Control controle) => controle.DeviceDpi;
}
