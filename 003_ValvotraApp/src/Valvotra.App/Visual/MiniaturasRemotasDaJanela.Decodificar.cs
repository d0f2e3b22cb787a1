using System.Drawing;
using System.IO;

namespace Valvotra.App.Visual;

internal sealed partial class MiniaturasRemotasDaJanela
{
    /// <summary>
    /// O JPEG recebido como imagem da janela, ou nulo quando os bytes não formam uma imagem. A cópia em
    /// <see cref="Bitmap"/> solta o fluxo: a imagem fica no cache depois que ele fecha.
    /// </summary>
    private static Image? Decodificar(byte[] bytes)
    {
        // Image.FromStream throws ArgumentException for bytes that are not an image, including an
        // empty array. The caller gets null instead.
        try
        {
            using var fluxo = new MemoryStream(bytes);
            using var lida = Image.FromStream(fluxo);
            return new Bitmap(lida);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }
}
