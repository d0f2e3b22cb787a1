namespace Valvotra.Core.Visual;

/// <summary>
/// Gêmeo do IMiniaturista: a mesma foto em JPEG.
/// </summary>
public interface IMiniaturistaJpeg
{
    /// <summary>
    /// Keep lado consistent with MiniaturaPng so both formats give matching sizes.
    /// </summary>
    MiniaturaJpeg GerarJpeg(string caminhoAbsoluto, int lado, double qualidade);
}
