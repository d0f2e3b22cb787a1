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
    Concluido,
    Pulado,
    Voltar,
}
