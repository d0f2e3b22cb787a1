namespace Valvotra.Core.Apresentacao;

/// <summary>
/// Como a UI deve pintar (ou silenciar). A apresentação não fala de
/// cor — diz o SENTIDO e cada plataforma traduz.
/// </summary>
public enum TomDoEstado
{
    /// <summary>
    /// Atencao is the zero value, so an unset tone paints as attention, not neutral.
    /// </summary>
    Atencao,
    Sucesso,
    Perigo,
    Neutro,
}
