namespace Valvotra.Core.Visual;

/// <summary>
/// Por que uma miniatura remota não pôde ser produzida.
/// </summary>
public enum FalhaDaMiniaturaRemota
{
    /// <summary>
    /// Nenhuma is the zero value and means no failure; check it first.
    /// </summary>
    Nenhuma,
    NaoDecodificavel,
    GrandeDemais,
    Invalida,
}
