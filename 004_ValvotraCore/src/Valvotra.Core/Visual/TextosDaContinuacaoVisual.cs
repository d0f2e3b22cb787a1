namespace Valvotra.Core.Visual;

/// <summary>
/// As frases do botão de continuar um pedido visual.
/// </summary>
public static class TextosDaContinuacaoVisual
{
    public const string CarregarMais = "Carregar mais";
    /// <summary>
    /// Uses the single ellipsis character, not three dots; match it exactly when comparing.
    /// </summary>
    public const string Carregando = "Carregando…";
    public const string Falhou = "Não foi possível carregar mais fotos.";
    public const string SemMais = "Não há mais resultados.";
}
