namespace Valvotra.Core.Visual;

/// <summary>
/// Uma foto que a varredura achou na pasta e que o indexador ainda vai conferir.
/// Data e tamanho dizem se o vetor já gravado ainda vale.
/// </summary>
internal sealed record CandidatoVisual(
    string CaminhoAbsoluto,
    string FolderId,
    string CaminhoRelativo,
    DateTime ModificadoEmUtc,
    long Tamanho);
