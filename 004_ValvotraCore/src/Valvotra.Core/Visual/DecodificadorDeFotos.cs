using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Valvotra.Core.Visual;

/// <summary>
/// Lê as fotos com o ImageSharp (gerenciado, igual em qualquer plataforma) e entrega as três
/// coisas que o visual pede de uma foto: o tensor da torre de imagem, a miniatura PNG da
/// janela e a miniatura JPEG do outro aparelho.
/// <para>O tensor segue o pré-processamento do SigLIP 2 (o de <see cref="PreprocessoVisual"/>):
/// a orientação do EXIF aplicada (como o <c>load_image</c> da referência), RGB sem alfa,
/// 224×224 sem preservar a proporção, <c>x / 127,5 − 1</c>, NCHW.</para>
/// </summary>
internal sealed class DecodificadorDeFotos : IDecodificadorDeImagem, IMiniaturista, IMiniaturistaJpeg
{
    /// <summary>Os formatos que o ImageSharp 2 decodifica.</summary>
    public IReadOnlyCollection<string> ExtensoesSuportadas { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        ".jpg", ".jpeg", ".jpe", ".jfif", ".png", ".gif", ".bmp", ".webp", ".tif", ".tiff", ".tga",
    };

    /// <summary>
    /// O tensor <c>[1, 3, 224, 224]</c> da foto. Formato que não se decodifica dá
    /// <see cref="NotSupportedException"/>; conteúdo corrompido, <see cref="InvalidDataException"/>.
    /// </summary>
    public float[] TensorDe(string caminhoAbsoluto)
    {
        using var imagem = Abrir(caminhoAbsoluto);
        var rgb = new byte[imagem.Width * imagem.Height * 3];
        imagem.CopyPixelDataTo(rgb);
        return PreprocessoVisual.Tensor(PreprocessoVisual.RedimensionarRgb(rgb, imagem.Width, imagem.Height));
    }

    public byte[] MiniaturaPng(string caminhoAbsoluto, int lado)
    {
        using var imagem = Abrir(caminhoAbsoluto);
        Reduzir(imagem, lado);
        using var saida = new MemoryStream();
        imagem.SaveAsPng(saida);
        return saida.ToArray();
    }

    /// <summary>
    /// O JPEG da foto no lado pedido, com a qualidade de 0 a 1. Nulo quando o formato não se
    /// decodifica: a descida da <see cref="MiniaturaRemota"/> lê isso como formato não suportado.
    /// </summary>
    public MiniaturaJpeg GerarJpeg(string caminhoAbsoluto, int lado, double qualidade)
    {
        Image<Rgb24> imagem;
        try { imagem = Abrir(caminhoAbsoluto); }
        catch (NotSupportedException) { return null!; }
        using (imagem)
        {
            Reduzir(imagem, lado);
            using var saida = new MemoryStream();
            imagem.SaveAsJpeg(saida, new JpegEncoder
            {
                Quality = (int)Math.Round(Math.Min(1.0, Math.Max(0.01, qualidade)) * 100),
            });
            return new MiniaturaJpeg(saida.ToArray(), imagem.Width, imagem.Height);
        }
    }

    /// <summary>Decodifica em RGB 24 bits, já na orientação do EXIF, e sem metadados.</summary>
    private static Image<Rgb24> Abrir(string caminho)
    {
        Image<Rgb24> imagem;
        try { imagem = Image.Load<Rgb24>(caminho); }
        catch (UnknownImageFormatException e) { throw new NotSupportedException(e.Message, e); }
        catch (ImageFormatException e) { throw new InvalidDataException(e.Message, e); }
        imagem.Mutate(x => x.AutoOrient());
        imagem.Metadata.ExifProfile = null;
        imagem.Metadata.IccProfile = null;
        imagem.Metadata.XmpProfile = null;
        return imagem;
    }

    /// <summary>Cabe no quadrado de <paramref name="lado"/>, com a proporção; nunca amplia.</summary>
    private static void Reduzir(Image<Rgb24> imagem, int lado)
    {
        if (lado < 1) throw new ArgumentOutOfRangeException(nameof(lado));
        if (imagem.Width <= lado && imagem.Height <= lado) return;
        imagem.Mutate(x => x.Resize(new ResizeOptions { Size = new Size(lado, lado), Mode = ResizeMode.Max }));
    }
}
