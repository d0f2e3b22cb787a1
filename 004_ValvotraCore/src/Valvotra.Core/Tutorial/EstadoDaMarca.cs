namespace Valvotra.Core.Tutorial;

/// <summary>
/// O que fazer com a marca do tutorial.
/// </summary>
internal enum EstadoDaMarca
{
    Ausente,
    Pendente,
    Existente,
    Visto,
    /// <summary>
    /// RegraDoTutorial never yields Concluido, and Texto throws for it.
    /// </summary>
    Concluido,
}
