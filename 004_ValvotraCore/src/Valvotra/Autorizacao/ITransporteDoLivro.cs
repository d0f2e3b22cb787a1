namespace Valvotra.Autorizacao;

/// <summary>
/// Leitura do livro dependente do transporte (certificação incremental e
/// reconstrução completa) e a publicação.
/// </summary>
public interface ITransporteDoLivro
{
    /// <summary>
    /// Paged reads: limite caps each call, and the cursor marks where the next page continues.
    /// </summary>
    Task<IReadOnlyList<LinhaDoLivro>> IncrementaisAsync(long desdeUs, CursorDoLivro? apos, int limite, CancellationToken t);
    Task<IReadOnlyList<string>> IdsAsync(string? aposId, int limite, CancellationToken t);
    Task<IReadOnlyList<LinhaDoLivro>> PorIdsAsync(IReadOnlyList<string> ids, CancellationToken t);
    Task<IReadOnlyList<LinhaDoLivro>> CompletaAsync(CursorDoLivro? apos, int limite, CancellationToken t);
    Task<int> PublicarAsync(LinhaDoLivro meu, CancellationToken t);
}
