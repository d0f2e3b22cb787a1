namespace Valvotra.Core.Visual;

/// <summary>
/// Decodifica uma imagem num tensor pronto para a torre.
/// </summary>
public interface IDecodificadorDeImagem
{
    /// <summary>
    /// Extensões que a fábrica pode decodificar. A lista mora na fábrica
    /// porque é ela quem sabe o que decodifica.
    /// </summary>
    IReadOnlyCollection<string> ExtensoesSuportadas { get; }

    /// <summary>
    /// Pass only paths whose extension is in ExtensoesSuportadas; the array feeds the tower.
    /// </summary>
    float[] TensorDe(string caminhoAbsoluto);
}
