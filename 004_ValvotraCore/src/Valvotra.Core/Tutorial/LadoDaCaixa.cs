namespace Valvotra.Core.Tutorial;

/// <summary>
/// Em que lado os textos do passo ficam.
/// </summary>
internal enum LadoDaCaixa
{
    /// <summary>
    /// Abaixo is the zero value; Centro has to be set explicitly.
    /// </summary>
    Abaixo,
    Acima,
    Direita,
    Esquerda,
    Centro,
}
