// Substituto, fora do Windows, do spooler e do GDI (winspool.drv / gdi32.dll) que o executor
// de impressão de 001 chama. Não é a API do Windows: só os membros chamados, sobre pastas.
//
// O spooler é uma pasta (variável VALVOTRA_SPOOLER; sem ela, <LocalApplicationData>/Valvotra/spooler).
// Cada subpasta é uma impressora; o arquivo `porta` dela diz a porta (FILE:, nul:, USB001…), e o
// arquivo `padrao` na raiz do spooler, o nome da impressora padrão do usuário. O "driver" aceita
// uma cópia por trabalho. Cada página impressa vira uma imagem PPM em
// <impressora>/trabalhos/<número do trabalho>/pagina-N.ppm; um trabalho abortado some da fila.
using System.Runtime.InteropServices;
using System.Text;

namespace LorsaNex.Impressao;

internal static partial class Gdi
{
    // O DEVMODEW sem dados do driver: 220 bytes; dmSize em 68, dmSpecVersion em 64.
    private const int TamanhoDoDevMode = 220;
    private const int DmCopies = 256;
    private const int PrinterAttributeLocal = 0x40;

    // O dispositivo: folha A4 a 150 dpi, com margem não imprimível de 25 pixels.
    private const int Dpi = 150;
    private const int FolhaLargura = 1240;
    private const int FolhaAltura = 1754;
    private const int Margem = 25;

    private static readonly object Trava = new();
    private static readonly Dictionary<IntPtr, object> Abertos = new();
    private static long _proximo = 0x1000;

    private sealed class Contexto(string pasta)
    {
        internal string Pasta { get; } = pasta;
        internal int ModoDeEsticar { get; set; } = 1;
        internal string? PastaDoTrabalho { get; set; }
        internal int Paginas { get; set; }
        internal byte[]? Folha { get; set; }
    }

    private static string Raiz =>
        Environment.GetEnvironmentVariable("VALVOTRA_SPOOLER") is { Length: > 0 } pasta
            ? pasta
            : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Valvotra", "spooler");

    private static string? PastaDa(string? impressora)
    {
        if (string.IsNullOrEmpty(impressora) || impressora.IndexOfAny(['/', '\\']) >= 0 || impressora is "." or "..")
        {
            return null;
        }

        var pasta = Path.Combine(Raiz, impressora);
        return Directory.Exists(pasta) ? pasta : null;
    }

    private static string Porta(string pasta)
    {
        var arquivo = Path.Combine(pasta, "porta");
        return File.Exists(arquivo) ? File.ReadAllText(arquivo).Trim() : "";
    }

    private static IntPtr Abrir(object objeto)
    {
        lock (Trava)
        {
            var handle = (IntPtr)(++_proximo);
            Abertos[handle] = objeto;
            return handle;
        }
    }

    private static T? Aberto<T>(IntPtr handle) where T : class
    {
        lock (Trava)
        {
            return Abertos.TryGetValue(handle, out var objeto) ? objeto as T : null;
        }
    }

    private static bool Fechar(IntPtr handle)
    {
        lock (Trava)
        {
            return Abertos.Remove(handle);
        }
    }

    /// <summary>
    /// Nível 2: as estruturas no começo do buffer, os textos depois delas. Buffer curto devolve
    /// <c>false</c> com o tamanho que falta em <paramref name="needed"/>.
    /// </summary>
    internal static bool EnumPrinters(uint flags, string? name, uint level, IntPtr buf, uint cb, out uint needed, out uint returned)
    {
        returned = 0;
        needed = 0;
        if (level != 2)
        {
            return false;
        }

        var impressoras = Directory.Exists(Raiz)
            ? Directory.GetDirectories(Raiz).Order(StringComparer.Ordinal)
                .Select(p => (Nome: Path.GetFileName(p), Porta: Porta(p))).ToList()
            : [];

        var tamanho = Marshal.SizeOf<PrinterInfo2>();
        var textos = impressoras.Sum(p => (p.Nome.Length + 1 + p.Porta.Length + 1 + "Valvotra".Length + 1) * 2);
        needed = (uint)(impressoras.Count * tamanho + textos);
        if (buf == IntPtr.Zero || cb < needed)
        {
            return impressoras.Count == 0;
        }

        var texto = buf + impressoras.Count * tamanho;
        IntPtr Escrever(string s)
        {
            var inicio = texto;
            var bytes = Encoding.Unicode.GetBytes(s + "\0");
            Marshal.Copy(bytes, 0, texto, bytes.Length);
            texto += bytes.Length;
            return inicio;
        }

        for (var i = 0; i < impressoras.Count; i++)
        {
            var info = new PrinterInfo2
            {
                PPrinterName = Escrever(impressoras[i].Nome),
                PPortName = Escrever(impressoras[i].Porta),
                PDriverName = Escrever("Valvotra"),
                Attributes = PrinterAttributeLocal,
            };
            Marshal.StructureToPtr(info, buf + i * tamanho, false);
        }

        returned = (uint)impressoras.Count;
        return true;
    }

    /// <summary>O nome escrito em <c>padrao</c> na raiz do spooler, se a impressora existe.</summary>
    internal static string? PadraoDoUsuario()
    {
        var arquivo = Path.Combine(Raiz, "padrao");
        if (!File.Exists(arquivo))
        {
            return null;
        }

        var nome = File.ReadAllText(arquivo).Trim();
        return PastaDa(nome) is null ? null : nome;
    }

    internal static bool OpenPrinter(string printerName, out IntPtr printer, IntPtr defaults)
    {
        var pasta = PastaDa(printerName);
        printer = pasta is null ? IntPtr.Zero : Abrir(pasta);
        return pasta is not null;
    }

    internal static bool ClosePrinter(IntPtr printer) => Fechar(printer);

    /// <summary>
    /// Modo 0: o tamanho do DEVMODE. Com DM_OUT_BUFFER (2) escreve o DEVMODE da impressora; com
    /// DM_IN_BUFFER (8), parte do que veio. O driver só aceita uma cópia por trabalho.
    /// </summary>
    internal static int DocumentProperties(IntPtr hWnd, IntPtr hPrinter, string device, IntPtr outDm, IntPtr inDm, uint mode)
    {
        if (Aberto<string>(hPrinter) is null)
        {
            return -1;
        }

        if (mode == 0)
        {
            return TamanhoDoDevMode;
        }

        var devMode = new byte[TamanhoDoDevMode];
        if ((mode & 8) != 0 && inDm != IntPtr.Zero)
        {
            Marshal.Copy(inDm, devMode, 0, TamanhoDoDevMode);
        }
        else
        {
            var nome = Encoding.Unicode.GetBytes(device.Length > 31 ? device[..31] : device);
            Array.Copy(nome, devMode, nome.Length);
            BitConverter.TryWriteBytes(devMode.AsSpan(64), (ushort)0x0401);
            BitConverter.TryWriteBytes(devMode.AsSpan(68), (ushort)TamanhoDoDevMode);
            BitConverter.TryWriteBytes(devMode.AsSpan(DevModeOffsetDmFields), DmCopies);
            BitConverter.TryWriteBytes(devMode.AsSpan(DevModeOffsetDmCopies), (short)1);
        }

        // Mais de uma cópia não cabe neste driver: fica uma.
        if (BitConverter.ToInt16(devMode, DevModeOffsetDmCopies) != 1)
        {
            BitConverter.TryWriteBytes(devMode.AsSpan(DevModeOffsetDmCopies), (short)1);
        }

        if ((mode & 2) != 0 && outDm != IntPtr.Zero)
        {
            Marshal.Copy(devMode, 0, outDm, TamanhoDoDevMode);
        }

        // IDOK.
        return 1;
    }

    /// <summary>DC_COPIES (18): uma. O resto este driver não informa (-1).</summary>
    internal static int DeviceCapabilities(string device, string? port, ushort cap, IntPtr output, IntPtr devMode)
    {
        if (PastaDa(device) is null)
        {
            return -1;
        }

        return cap == 18 ? 1 : -1;
    }

    internal static IntPtr CreateDC(string driver, string device, string? output, IntPtr devMode)
    {
        var pasta = driver == "WINSPOOL" ? PastaDa(device) : null;
        return pasta is null ? IntPtr.Zero : Abrir(new Contexto(pasta));
    }

    internal static bool DeleteDC(IntPtr hdc) => Fechar(hdc);

    /// <summary>HORZRES, VERTRES, LOGPIXELSX/Y, PHYSICALWIDTH/HEIGHT, PHYSICALOFFSETX/Y.</summary>
    internal static int GetDeviceCaps(IntPtr hdc, int index)
    {
        if (Aberto<Contexto>(hdc) is null)
        {
            return 0;
        }

        return index switch
        {
            8 => FolhaLargura - (2 * Margem),
            10 => FolhaAltura - (2 * Margem),
            88 or 90 => Dpi,
            110 => FolhaLargura,
            111 => FolhaAltura,
            112 or 113 => Margem,
            _ => 0,
        };
    }

    internal static int SetStretchBltMode(IntPtr hdc, int mode)
    {
        var dc = Aberto<Contexto>(hdc);
        if (dc is null)
        {
            return 0;
        }

        var antes = dc.ModoDeEsticar;
        dc.ModoDeEsticar = mode;
        return antes;
    }

    /// <summary>Abre o trabalho seguinte da fila da impressora e devolve o número dele.</summary>
    internal static int StartDoc(IntPtr hdc, ref DocInfo docInfo)
    {
        var dc = Aberto<Contexto>(hdc);
        if (dc is null || dc.PastaDoTrabalho is not null)
        {
            return -1;
        }

        lock (Trava)
        {
            var trabalhos = Path.Combine(dc.Pasta, "trabalhos");
            Directory.CreateDirectory(trabalhos);
            var ultimo = Directory.GetDirectories(trabalhos)
                .Select(p => int.TryParse(Path.GetFileName(p), out var n) ? n : 0)
                .DefaultIfEmpty(0)
                .Max();
            var jobId = ultimo + 1;
            dc.PastaDoTrabalho = Directory.CreateDirectory(Path.Combine(trabalhos, jobId.ToString(System.Globalization.CultureInfo.InvariantCulture))).FullName;
            dc.Paginas = 0;
            return jobId;
        }
    }

    /// <summary>Uma folha em branco (RGB) do tamanho da área imprimível.</summary>
    internal static int StartPage(IntPtr hdc)
    {
        var dc = Aberto<Contexto>(hdc);
        if (dc?.PastaDoTrabalho is null || dc.Folha is not null)
        {
            return -1;
        }

        var folha = new byte[(FolhaLargura - (2 * Margem)) * (FolhaAltura - (2 * Margem)) * 3];
        Array.Fill(folha, (byte)255);
        dc.Folha = folha;
        return 1;
    }

    /// <summary>Grava a folha como <c>pagina-N.ppm</c> na pasta do trabalho.</summary>
    internal static int EndPage(IntPtr hdc)
    {
        var dc = Aberto<Contexto>(hdc);
        if (dc?.PastaDoTrabalho is null || dc.Folha is null)
        {
            return -1;
        }

        dc.Paginas++;
        var caminho = Path.Combine(dc.PastaDoTrabalho, $"pagina-{dc.Paginas}.ppm");
        using (var arquivo = File.Create(caminho))
        {
            arquivo.Write(Encoding.ASCII.GetBytes($"P6\n{FolhaLargura - (2 * Margem)} {FolhaAltura - (2 * Margem)}\n255\n"));
            arquivo.Write(dc.Folha);
        }

        dc.Folha = null;
        return 1;
    }

    internal static int EndDoc(IntPtr hdc)
    {
        var dc = Aberto<Contexto>(hdc);
        if (dc?.PastaDoTrabalho is null || dc.Folha is not null)
        {
            return -1;
        }

        dc.PastaDoTrabalho = null;
        return 1;
    }

    /// <summary>Cancela o trabalho aberto: ele sai da fila com as páginas que tinha.</summary>
    internal static int AbortDoc(IntPtr hdc)
    {
        var dc = Aberto<Contexto>(hdc);
        if (dc?.PastaDoTrabalho is null)
        {
            return -1;
        }

        Directory.Delete(dc.PastaDoTrabalho, recursive: true);
        dc.PastaDoTrabalho = null;
        dc.Folha = null;
        return 1;
    }

    /// <summary>
    /// Desenha um DIB BI_RGB de 32 bits (BGRA) esticado no retângulo de destino, pelo pixel mais
    /// próximo, recortado na folha. Devolve as linhas da origem.
    /// </summary>
    internal static int StretchDIBits(
        IntPtr hdc,
        int xDest, int yDest, int destWidth, int destHeight,
        int xSrc, int ySrc, int srcWidth, int srcHeight,
        byte[] bits,
        ref BitmapInfoHeader bitsInfo,
        uint usage,
        uint rop)
    {
        var dc = Aberto<Contexto>(hdc);
        var largura = bitsInfo.BiWidth;
        var altura = Math.Abs(bitsInfo.BiHeight);
        if (dc?.Folha is null || bitsInfo.BiBitCount != 32 || bitsInfo.BiCompression != 0
            || destWidth <= 0 || destHeight <= 0 || srcWidth <= 0 || srcHeight <= 0
            || bits.Length < (long)largura * altura * 4)
        {
            return 0;
        }

        var folhaLargura = FolhaLargura - (2 * Margem);
        var folhaAltura = FolhaAltura - (2 * Margem);
        var deCimaPraBaixo = bitsInfo.BiHeight < 0;
        var folha = dc.Folha;

        for (var y = Math.Max(0, yDest); y < Math.Min(folhaAltura, yDest + destHeight); y++)
        {
            // A linha da origem na memória; num DIB de baixo para cima a primeira é a de baixo
            // e ySrc conta de baixo.
            var j = (int)((long)(y - yDest) * srcHeight / destHeight);
            var linha = deCimaPraBaixo ? ySrc + j : ySrc + srcHeight - 1 - j;
            if (linha < 0 || linha >= altura)
            {
                continue;
            }

            for (var x = Math.Max(0, xDest); x < Math.Min(folhaLargura, xDest + destWidth); x++)
            {
                var sx = xSrc + (int)((long)(x - xDest) * srcWidth / destWidth);
                if (sx < 0 || sx >= largura)
                {
                    continue;
                }

                var de = ((linha * largura) + sx) * 4;
                var para = ((y * folhaLargura) + x) * 3;
                folha[para] = bits[de + 2];
                folha[para + 1] = bits[de + 1];
                folha[para + 2] = bits[de];
            }
        }

        return srcHeight;
    }
}
