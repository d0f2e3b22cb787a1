namespace Valvotra.Core.Apresentacao;

/// <summary>
/// Peso relativo do texto na tela. Não é cor: cada plataforma traduz
/// estes sentidos para o que o tema dela sabe expressar.
/// </summary>
public enum TomDoTexto
{
    /// <summary>
    /// Forte is ordinal zero, so an unset TomDoTexto reads as Forte.
    /// </summary>
    Forte,
    Suave,
    Apagado,
    Normal,
    Principal,
    Secundario,
}
