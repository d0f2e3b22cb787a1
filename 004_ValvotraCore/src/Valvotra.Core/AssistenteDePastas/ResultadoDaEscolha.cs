namespace Valvotra.Core.AssistenteDePastas;

/// <summary>
/// Resultado da tentativa de adicionar uma pasta na tela de escolha.
/// </summary>
internal enum ResultadoDaEscolha
{
    Adicionada,
    Cancelada,
    Repetida,
    Protegida,
    /// <summary>
    /// Same value as Adicionada, so comparisons and switches treat them as one.
    /// </summary>
    Pronto = Adicionada,
}
