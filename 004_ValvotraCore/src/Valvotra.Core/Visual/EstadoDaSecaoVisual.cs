namespace Valvotra.Core.Visual;

/// <summary>
/// O que a seção visual da busca protegida pode mostrar. Os valores seguem
/// a ordem em que os estados foram acordados e não devem ser reordenados.
/// </summary>
public enum EstadoDaSecaoVisual
{
    /// <summary>Nada a mostrar; o resultado textual segue aparecendo.</summary>
    Oculta,

    /// <summary>Ainda sem candidatos visuais.</summary>
    Carregando,

    /// <summary>Candidatos visuais reais.</summary>
    ComResultados,

    /// <summary>Texto curto, com ação clara.</summary>
    ComAviso,
    /// <summary>
    /// Declared last, so the numeric values of the states above it keep their positions.
    /// </summary>
    AguardandoPreparo,
}
