namespace Valvotra.Core.Apresentacao;

/// <summary>
/// O aparelho como aparece no seletor: o Id e o Nome.
/// </summary>
internal readonly record struct AparelhoDoFiltro(string Id, string Nome);
