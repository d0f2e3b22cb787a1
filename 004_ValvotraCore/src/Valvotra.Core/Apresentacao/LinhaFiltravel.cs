namespace Valvotra.Core.Apresentacao;

/// <summary>
/// Uma linha de uma aba junto com o item que o filtro examina.
/// </summary>
internal readonly record struct LinhaFiltravel(object Linha, ItemDoFiltroDePastas Item);
