namespace Valvotra.Core.AssistenteDePastas;

/// <summary>
/// Qual tela o assistente está mostrando.
/// </summary>
internal enum TelaDoAssistente
{
    /// <summary>De onde buscar.</summary>
    Escolha,

    /// <summary>Confirmação da escolha.</summary>
    Confirmacao,
    /// <summary>
    /// Ordinals by position: Escolha 0, Confirmacao 1, Lista 2.
    /// </summary>
    Lista,
}
