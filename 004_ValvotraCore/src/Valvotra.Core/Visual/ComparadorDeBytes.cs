using System.Diagnostics.CodeAnalysis;

namespace Valvotra.Core.Visual;

/// <summary>Compara arrays de bytes pelo conteúdo, para usá-los como chave de dicionário.</summary>
internal sealed class ComparadorDeBytes : IEqualityComparer<byte[]>
{
    internal static readonly ComparadorDeBytes Instancia = new();

    public bool Equals(byte[]? a, byte[]? b)
    {
        if (a is null) return b is null;
        return b is not null && a.AsSpan().SequenceEqual(b);
    }

    // FNV-1a de 32 bits.
    public int GetHashCode([DisallowNull] byte[] o)
    {
        // FNV-1a offset basis and prime. Equal contents give equal hashes, as Equals requires; an
        // empty array hashes to the basis.
        uint h = 2166136261u;
        foreach (var x in o)
            h = (h ^ x) * 16777619u;
        return (int)h;
    }
}
