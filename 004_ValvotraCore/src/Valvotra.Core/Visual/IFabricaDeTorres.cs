namespace Valvotra.Core.Visual;

/// <summary>
/// Caminho único de nascimento de torre.
/// </summary>
public interface IFabricaDeTorres
{
    /// <summary>
    /// The returned tower is IDisposable; dispose it when finished with it.
    /// </summary>
    ITorreVisual Carregar(TipoDeTorre tipo);

    int SessoesVivas { get; }
    int MaximoDeSessoesVivas { get; }
}
