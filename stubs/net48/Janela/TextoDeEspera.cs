// Substituto de TextBox.PlaceholderText (.NET Core 3+ do WinForms): o .NET Framework 4.8 e o Mono não o têm.
// Só no build net48 da janela (003). No Windows, o mesmo que o original faz por baixo: EM_SETCUEBANNER no controle de
// edição (também quando a alça é recriada). O TextBox do Mono não desenha texto de espera: lá o texto fica só guardado.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace System.Windows.Forms;

internal static class TextoDeEspera
{
    private const int EM_SETCUEBANNER = 0x1501;
    private static readonly ConditionalWeakTable<TextBox, string> Textos = new();

    extension(TextBox caixa)
    {
        public string PlaceholderText
        {
            get => Textos.TryGetValue(caixa, out var texto) ? texto : string.Empty;
            set
            {
                var novo = !Textos.TryGetValue(caixa, out _);
                Textos.Remove(caixa);
                Textos.Add(caixa, value ?? string.Empty);
                if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
                if (novo) caixa.HandleCreated += (_, _) => Aplicar(caixa);
                if (caixa.IsHandleCreated) Aplicar(caixa);
            }
        }
    }

    private static void Aplicar(TextBox caixa) =>
        SendMessage(caixa.Handle, EM_SETCUEBANNER, IntPtr.Zero, caixa.PlaceholderText);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr janela, int mensagem, IntPtr wParam, string lParam);
}
