using System.Runtime.InteropServices;

namespace LorsaNex.Impressao;

/// <summary>
/// As chamadas do spooler (winspool.drv) e do GDI (gdi32.dll) que o executor usa, na forma
/// Unicode. Compilado só no Windows; fora dele, <c>stubs/Impressao/Gdi.cs</c> tem os mesmos membros.
/// </summary>
internal static partial class Gdi
{
    /// <summary>
    /// Every string-taking entry point is the W (Unicode) form, with CharSet.Unicode set to match.
    /// </summary>
    [DllImport("winspool.drv", EntryPoint = "EnumPrintersW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool EnumPrinters(uint flags, string? name, uint level, IntPtr buf, uint cb, out uint needed, out uint returned);

    [DllImport("winspool.drv", EntryPoint = "GetDefaultPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetDefaultPrinter(char[]? buffer, ref int tamanho);

    /// <summary>A impressora padrão do usuário, ou <c>null</c> se não há.</summary>
    internal static string? PadraoDoUsuario()
    {
        // Primeiro o tamanho (em caracteres, com o nulo), depois o nome.
        var tamanho = 0;
        // The first call, made with no buffer, fails and only reports the size needed, in
        // characters including the terminating null.
        GetDefaultPrinter(null, ref tamanho);
        if (tamanho <= 0)
        {
            return null;
        }

        var buffer = new char[tamanho];
        if (!GetDefaultPrinter(buffer, ref tamanho))
        {
            return null;
        }

        // On success tamanho still counts the null. Dropping one character and trimming any
        // leftover nulls leaves just the name.
        var nome = new string(buffer, 0, Math.Max(0, tamanho - 1)).TrimEnd('\0');
        return nome.Length == 0 ? null : nome;
    }

    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool OpenPrinter(string printerName, out IntPtr printer, IntPtr defaults);

    [DllImport("winspool.drv", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool ClosePrinter(IntPtr printer);

    /// <summary>
    /// With mode 0 this returns the DEVMODE size in bytes. With other modes a negative value means
    /// failure.
    /// </summary>
    [DllImport("winspool.drv", EntryPoint = "DocumentPropertiesW", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern int DocumentProperties(IntPtr hWnd, IntPtr hPrinter, string device, IntPtr outDm, IntPtr inDm, uint mode);

    [DllImport("winspool.drv", EntryPoint = "DeviceCapabilitiesW", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern int DeviceCapabilities(string device, string? port, ushort cap, IntPtr output, IntPtr devMode);

    [DllImport("gdi32.dll", EntryPoint = "CreateDCW", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern IntPtr CreateDC(string driver, string device, string? output, IntPtr devMode);

    [DllImport("gdi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool DeleteDC(IntPtr hdc);

    [DllImport("gdi32.dll")]
    internal static extern int GetDeviceCaps(IntPtr hdc, int index);

    [DllImport("gdi32.dll")]
    internal static extern int SetStretchBltMode(IntPtr hdc, int mode);

    [DllImport("gdi32.dll", EntryPoint = "StartDocW", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern int StartDoc(IntPtr hdc, ref DocInfo docInfo);

    [DllImport("gdi32.dll", SetLastError = true)]
    internal static extern int StartPage(IntPtr hdc);

    [DllImport("gdi32.dll", SetLastError = true)]
    internal static extern int EndPage(IntPtr hdc);

    [DllImport("gdi32.dll", SetLastError = true)]
    internal static extern int EndDoc(IntPtr hdc);

    [DllImport("gdi32.dll", SetLastError = true)]
    internal static extern int AbortDoc(IntPtr hdc);

    /// <summary>
    /// bits must hold srcWidth × srcHeight × 4 bytes for the 32-bit top-down DIB that the header
    /// describes.
    /// </summary>
    [DllImport("gdi32.dll", SetLastError = true)]
    internal static extern int StretchDIBits(
        IntPtr hdc,
        int xDest, int yDest, int destWidth, int destHeight,
        int xSrc, int ySrc, int srcWidth, int srcHeight,
        byte[] bits,
        ref BitmapInfoHeader bitsInfo,
        uint usage,
        uint rop);
}
