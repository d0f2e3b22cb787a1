namespace Valvotra.Autorizacao;

/// <summary>
/// Uma linha do Livro como veio da nuvem: o id, o corpo, a assinatura e o instante em microssegundos.
/// </summary>
public sealed record LinhaDoLivro(string Id, string Corpo, string Assinatura, long CriadoEmUs = 0);

/// <summary>
/// O cursor de uma página: o par (criado_em_us, id) da última linha entregue.
/// </summary>
public readonly record struct CursorDoLivro(long CriadoEmUs, string Id)
{
    /// <summary>
    /// A row without an instant carries 0 and sorts before any positive one.
    /// </summary>
    public static CursorDoLivro De(LinhaDoLivro l) => new(l.CriadoEmUs, l.Id);

    /// <summary>Ordem do Livro com empate resolvido pelo id: (criado_em_us, id).</summary>
    public static int Comparar(CursorDoLivro a, CursorDoLivro b)
    {
        var c = a.CriadoEmUs.CompareTo(b.CriadoEmUs);
        // The ordinal id breaks ties, so the order is total and culture-independent.
        return c != 0 ? c : string.CompareOrdinal(a.Id, b.Id);
    }
}

public readonly record struct SituacaoDePublicacao(
    EstadoDePublicacao Estado,
    int Tentativas,
    long ProximoS);
