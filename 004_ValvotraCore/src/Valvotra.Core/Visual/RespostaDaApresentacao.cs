namespace Valvotra.Core.Visual;

/// <summary>
/// Como a pessoa respondeu à apresentação do Visual.
/// </summary>
public enum RespostaDaApresentacao
{
    /// <summary>
    /// Being zero, this is the default value; Pendente shares it and the two compare equal.
    /// </summary>
    NaoRespondido,
    Aceitou,
    Recusou,
    Adiou,
    /// <summary>Ainda sem resposta: o mesmo que <see cref="NaoRespondido"/>.</summary>
    Pendente = NaoRespondido,
}
