namespace Valvotra.Core.AssistenteDePastas;

/// <summary>
/// O que um toque no aviso deve FAZER — a regra diz, e cada tela traduz.
/// </summary>
internal enum AcaoDoAvisoDasPastas
{
    /// <summary>
    /// Nenhuma is zero, so a default-initialized action means no action.
    /// </summary>
    Nenhuma,

    /// <summary>Escolher a pasta de novo, mantendo o lugar.</summary>
    EscolherDeNovo,

    /// <summary>Abrir Configurações › Pastas.</summary>
    VerEmPastas,
    AutorizarOuEscolherDeNovo,
}
