namespace Valvotra.Core.Visual;

/// <summary>
/// Produz a miniatura PNG de uma foto.
/// </summary>
public interface IMiniaturista
{
    /// <summary>
    /// lado must mean the same here as in IMiniaturistaJpeg.GerarJpeg.
    /// </summary>
    byte[] MiniaturaPng(string caminhoAbsoluto, int lado);
}
