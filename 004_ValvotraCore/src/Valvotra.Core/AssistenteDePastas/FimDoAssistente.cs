namespace Valvotra.Core.AssistenteDePastas;

/// <summary>
/// Como o assistente terminou.
/// </summary>
internal enum FimDoAssistente
{
    /// <summary>O usuário começou.</summary>
    Comecou,

    /// <summary>O usuário pulou o assistente.</summary>
    Pulou,

    /// <summary>O formulário fechou por outra razão (Alt+F4 etc.).</summary>
    Interrompido,
    // Os nomes com que a regra da marca lê os mesmos fins.
    Concluido = Comecou,
    /// <summary>
    /// Aliases share the values of Comecou and Pulou, so one switch cannot list both names.
    /// </summary>
    Pulado = Pulou,
    Voltar,
}
