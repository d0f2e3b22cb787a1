namespace LorsaNex.Explorar;

/// <summary>
/// Um resultado do lote: chave, título, ok e o texto de apresentação.
/// </summary>
internal sealed record ResultadoDoItemNoLote(string Chave, string Titulo, bool Ok, string Texto);
