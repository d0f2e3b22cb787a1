namespace Valvotra.App.Visual;

// Resultado de uma busca por similaridade visual. `CaminhoAbsoluto` localiza o arquivo;
// `CaminhoRelativo` é identidade/exibição.
internal sealed record ResultadoVisual(
    string RowKey,
    string FolderId,
    string CaminhoRelativo,
    string Titulo,
    double Similaridade,
    string CaminhoAbsoluto);
