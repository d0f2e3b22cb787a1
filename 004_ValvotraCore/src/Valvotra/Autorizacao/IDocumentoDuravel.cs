namespace Valvotra.Autorizacao;

/// <summary>
/// Invariantes comuns dos documentos autoritativos do módulo P3 (ordem
/// canónica, hash sobre os bytes persistidos sem a linha <c>doc-hash:</c>).
/// </summary>
public interface IDocumentoDuravel<S> where S : class, IDocumentoDuravel<S>
{
#if !NETFRAMEWORK
    static abstract S Ler(string texto);
    static abstract S DocumentoVazio();
    static abstract IReadOnlySet<string> VerbosConhecidos { get; }
#endif

    string Texto();

    /// <summary>
    /// Confere que o estado guardado reúne com a decisão a aplicar.
    /// </summary>
    void ConfereCoerencia(string requestId, string decisao);
}

#if NETFRAMEWORK
/// <summary>
/// net48 (a janela no Mono) não tem membros estáticos abstratos em interfaces: os mesmos membros estáticos
/// públicos de <typeparamref name="S"/>, achados uma vez por tipo.
/// </summary>
internal static class DocumentoDuravel<S> where S : class, IDocumentoDuravel<S>
{
    internal static readonly Func<string, S> Ler =
        (Func<string, S>)Delegate.CreateDelegate(typeof(Func<string, S>), typeof(S).GetMethod("Ler", new[] { typeof(string) })!);

    internal static readonly Func<S> DocumentoVazio =
        (Func<S>)Delegate.CreateDelegate(typeof(Func<S>), typeof(S).GetMethod("DocumentoVazio", Type.EmptyTypes)!);
}
#endif
