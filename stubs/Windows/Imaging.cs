// Substituto, fora do Windows, de Windows.Graphics.Imaging: o decodificador lê as
// dimensões do próprio arquivo (PNG, JPEG, PPM) e guarda os bytes; os pixels BGRA,
// quando pedidos, vêm do PPM ou do `anytopnm` (netpbm) do Debian. Sem redução de escala
// nem orientação EXIF.
using System.Diagnostics;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Graphics.Imaging;

internal enum BitmapPixelFormat { Bgra8 }

internal enum BitmapAlphaMode { Premultiplied, Straight }

internal enum ExifOrientationMode { IgnoreExifOrientation, RespectExifOrientation }

internal enum ColorManagementMode { DoNotColorManage, ColorManageToSRgb }

internal enum BitmapInterpolationMode { Fant }

internal sealed class BitmapTransform
{
    public uint ScaledWidth { get; set; }

    public uint ScaledHeight { get; set; }

    public BitmapInterpolationMode InterpolationMode { get; set; }
}

/// <summary>A imagem ainda codificada, como o motor de OCR a recebe.</summary>
internal sealed class SoftwareBitmap(byte[] dados, uint largura, uint altura) : IDisposable
{
    internal byte[] Dados { get; } = dados;

    public int PixelWidth => (int)largura;

    public int PixelHeight => (int)altura;

    /// <summary>
    /// Does nothing here, whereas the Windows SoftwareBitmap releases its pixel buffer on Dispose.
    /// </summary>
    public void Dispose()
    {
    }
}

internal sealed class PixelDataProvider(byte[] pixels)
{
    public byte[] DetachPixelData() => pixels;
}

internal sealed class BitmapDecoder
{
    private readonly byte[] _dados;

    private BitmapDecoder(byte[] dados)
    {
        _dados = dados;
        (PixelWidth, PixelHeight) = Dimensoes(dados)
            ?? throw new ArgumentException("Formato de imagem não reconhecido.");
    }

    public uint PixelWidth { get; }

    public uint PixelHeight { get; }

    public uint OrientedPixelWidth => PixelWidth;

    public uint OrientedPixelHeight => PixelHeight;

    public static IAsyncOperation<BitmapDecoder> CreateAsync(IRandomAccessStream stream) =>
        new Operacao<BitmapDecoder>(Task.Run(() =>
        {
            using var copia = new MemoryStream();
            stream.Fluxo.CopyTo(copia);
            return new BitmapDecoder(copia.ToArray());
        }));

    public IAsyncOperation<SoftwareBitmap> GetSoftwareBitmapAsync(
        BitmapPixelFormat pixelFormat, BitmapAlphaMode alphaMode, BitmapTransform transform,
        ExifOrientationMode exifOrientationMode, ColorManagementMode colorManagementMode) =>
        new Operacao<SoftwareBitmap>(Task.FromResult(new SoftwareBitmap(_dados, PixelWidth, PixelHeight)));

    /// <summary>
    /// The pixelFormat, alphaMode and transform arguments are ignored here, and every alpha byte is
    /// written as 255.
    /// </summary>
    public IAsyncOperation<PixelDataProvider> GetPixelDataAsync(
        BitmapPixelFormat pixelFormat, BitmapAlphaMode alphaMode, BitmapTransform transform,
        ExifOrientationMode exifOrientationMode, ColorManagementMode colorManagementMode) =>
        new Operacao<PixelDataProvider>(Task.Run(() =>
            new PixelDataProvider(BgraDoPpm(EhPpm(_dados) ? _dados : ParaPnm(_dados)))));

    private static bool EhPpm(byte[] d) => d.Length > 2 && d[0] == 'P' && d[1] == '6';

    /// <summary>
    /// Only PNG, JPEG and binary PPM are recognized here; BMP, GIF or TIFF, which the Windows
    /// decoder reads, end in ArgumentException.
    /// </summary>
    private static (uint, uint)? Dimensoes(byte[] d)
    {
        if (d.Length > 24 && d[0] == 0x89 && d[1] == 'P' && d[2] == 'N' && d[3] == 'G')
        {
            return (Grande(d, 16), Grande(d, 20));
        }

        if (d.Length > 4 && d[0] == 0xFF && d[1] == 0xD8)
        {
            for (var i = 2; i + 9 < d.Length;)
            {
                if (d[i] != 0xFF) { i++; continue; }
                var marca = d[i + 1];
                var tamanho = (d[i + 2] << 8) | d[i + 3];
                if (marca is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
                {
                    return ((uint)((d[i + 7] << 8) | d[i + 8]), (uint)((d[i + 5] << 8) | d[i + 6]));
                }

                i += 2 + tamanho;
            }

            return null;
        }

        if (EhPpm(d))
        {
            var (campos, _) = CabecalhoPnm(d);
            return ((uint)campos[0], (uint)campos[1]);
        }

        return null;
    }

    private static uint Grande(byte[] d, int i) => (uint)((d[i] << 24) | (d[i + 1] << 16) | (d[i + 2] << 8) | d[i + 3]);

    private static (int[] Campos, int Inicio) CabecalhoPnm(byte[] d)
    {
        var campos = new int[3];
        var i = 2;
        for (var n = 0; n < 3; n++)
        {
            while (char.IsWhiteSpace((char)d[i]) || d[i] == '#')
            {
                if (d[i] == '#') { while (d[i] != '\n') i++; }
                i++;
            }

            while (char.IsDigit((char)d[i])) campos[n] = campos[n] * 10 + (d[i++] - '0');
        }

        return (campos, i + 1);
    }

    private static byte[] BgraDoPpm(byte[] d)
    {
        var (campos, inicio) = CabecalhoPnm(d);
        var pixels = new byte[campos[0] * campos[1] * 4];
        for (int p = 0, s = inicio; p < pixels.Length; p += 4, s += 3)
        {
            pixels[p] = d[s + 2];
            pixels[p + 1] = d[s + 1];
            pixels[p + 2] = d[s];
            pixels[p + 3] = 255;
        }

        return pixels;
    }

    private static byte[] ParaPnm(byte[] dados)
    {
        var arquivo = Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(arquivo, dados);
            var inicio = new ProcessStartInfo("sh", ["-c", "anytopnm \"$0\" | ppmtoppm", arquivo])
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using var processo = Process.Start(inicio) ?? throw new IOException("anytopnm não pôde ser iniciado.");
            using var saida = new MemoryStream();
            processo.StandardOutput.BaseStream.CopyTo(saida);
            processo.WaitForExit();
            var pnm = saida.ToArray();
            return EhPpm(pnm) ? pnm : throw new IOException("a imagem não pôde ser decodificada (netpbm).");
        }
        finally
        {
            File.Delete(arquivo);
        }
    }
}
