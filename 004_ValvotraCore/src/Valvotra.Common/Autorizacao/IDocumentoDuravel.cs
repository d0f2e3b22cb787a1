namespace Valvotra.Autorizacao;

/// <summary>
/// Invariantes comuns dos documentos autoritativos do módulo P3 (ordem
/// canónica, hash sobre os bytes persistidos sem a linha <c>doc-hash:</c>).
/// </summary>
public interface IDocumentoDuravel<S> where S : class, IDocumentoDuravel<S>
{
    static abstract S Ler(string texto);
    static abstract S DocumentoVazio();
    static abstract IReadOnlySet<string> VerbosConhecidos { get; }

    string Texto();

    /// <summary>
    /// Confere que o estado guardado reúne com a decisão a aplicar.
    /// </summary>
    void ConfereCoerencia(string requestId, string decisao);
}
