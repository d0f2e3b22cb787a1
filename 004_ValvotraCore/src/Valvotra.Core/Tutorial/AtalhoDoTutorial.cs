namespace Valvotra.Core.Tutorial;

/// <summary>
/// O texto do botão discreto que abre o tutorial.
/// </summary>
internal static class AtalhoDoTutorial
{
    /// <summary>
    /// User-visible label carrying the product name; change it here, not at call sites.
    /// </summary>
    internal const string Texto = "Como usar o Valvotra";
}
