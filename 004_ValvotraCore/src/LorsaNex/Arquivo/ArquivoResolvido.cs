namespace LorsaNex.Arquivo;

/// <summary>Um arquivo do índice pronto para ser servido a um par: o caminho, o tamanho e a data de gravação de agora.</summary>
internal sealed record ArquivoResolvido(
    string RowKey,
    string Titulo,
    string CaminhoAbsoluto,
    long Tamanho,
    DateTimeOffset ModificadoEm);
