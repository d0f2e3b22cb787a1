namespace Valvotra.Core.AssistenteDePastas;

/// <summary>
/// Estado de uma pasta, classificado fora do WinForms para que as duas
/// telas classifiquem pela mesma régua.
/// </summary>
internal enum EstadoDaPasta
{
    /// <summary>
    /// Ok is zero, so an unset EstadoDaPasta reads as Ok.
    /// </summary>
    Ok,
    SemPermissao,
    NaoEncontrada,
    Indisponivel,
    Escondida,
    Inacessivel,
    RemovivelDesconectado,
}
