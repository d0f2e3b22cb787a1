namespace Valvotra.Core.AssistenteDePastas;

/// <summary>
/// Como o container da linha pinta o próprio fundo.
/// </summary>
internal enum FundoDaLinha
{
    /// <summary>
    /// Nenhum is the zero value, so a fresh row paints no background.
    /// </summary>
    Nenhum,
    Realce,
    Pressionada,
}
