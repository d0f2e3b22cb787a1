namespace Valvotra.Core.Visual;

/// <summary>
/// Only Livre skips consent; Desconhecida must be handled like Limitada, never like Livre.
/// </summary>
public enum CustoDaRede
{
    /// <summary>Comprovado não-medido: pode trazer tudo.</summary>
    Livre,
    /// <summary>Medido ou pressão de dados: precisa de consentimento na carga.</summary>
    Limitada,
    /// <summary>Não foi possível avaliar: pedir consentimento.</summary>
    Desconhecida,
}
