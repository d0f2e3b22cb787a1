namespace Valvotra.Core.Apresentacao;

/// <summary>
/// Quanto apoio visual a decisão pede: <see cref="Primario"/> o mais forte,
/// <see cref="Superficie"/> uma superfície discreta, <see cref="Fantasma"/>
/// nada além da linha de estado.
/// </summary>
public enum PesoVisual
{
    /// <summary>
    /// Primario is the zero value and heads the order, strongest to weakest; keep it so.
    /// </summary>
    Primario,
    Superficie,
    Fantasma,
}
