namespace Valvotra.Core.Visual;

/// <summary>
/// Uma foto achada pela busca visual. <c>RowKey</c> é a chave da linha no índice visual
/// (<see cref="IndiceVisualStore.RowKey"/>) e desempata a ordem.
/// </summary>
public sealed record AcertoVisual(
    string RowKey,
    string FolderId,
    string CaminhoRelativo,
    double Similaridade);
