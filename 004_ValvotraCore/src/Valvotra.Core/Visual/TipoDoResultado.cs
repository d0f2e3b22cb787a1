namespace Valvotra.Core.Visual;

/// <summary>
/// O veredito da aplicação de um envelope sobre o que já estava instalado.
/// </summary>
public enum TipoDoResultado
{
    /// <summary>Nada foi tocado.</summary>
    JaEstavaEmDia,
    Atualizado,
    /// <summary>
    /// Refusals name their cause separately: a downgrade versus insufficient space.
    /// </summary>
    RecusadoPorDowngrade,
    RecusadoPorEspaco,
}
