namespace Valvotra.Core.Visual;

/// <summary>
/// Como a pessoa respondeu à apresentação do Visual.
/// </summary>
public enum RespostaDaApresentacao
{
    NaoRespondido,
    Aceitou,
    Recusou,
    Adiou,
}
