// Só no build net48 (a janela no Mono): IReadOnlySet<T> do .NET 5+, que o .NET Framework não tem e que o HashSet<T> dele
// não implementa. Aqui é uma vista somente-leitura sobre o conjunto, com conversão implícita a partir do HashSet<T>: os
// arquivos do núcleo compilam como estão (atribuir, devolver e passar um HashSet<T> onde se pede IReadOnlySet<T>).
namespace System.Collections.Generic;

public sealed class IReadOnlySet<T> : IReadOnlyCollection<T>
{
    private readonly ISet<T> _conjunto;

    private IReadOnlySet(ISet<T> conjunto) => _conjunto = conjunto;

    public static implicit operator IReadOnlySet<T>(HashSet<T> conjunto) => conjunto is null ? null! : new(conjunto);

    public static implicit operator IReadOnlySet<T>(SortedSet<T> conjunto) => conjunto is null ? null! : new(conjunto);

    public int Count => _conjunto.Count;
    public bool Contains(T item) => _conjunto.Contains(item);
    public bool IsProperSubsetOf(IEnumerable<T> other) => _conjunto.IsProperSubsetOf(other);
    public bool IsProperSupersetOf(IEnumerable<T> other) => _conjunto.IsProperSupersetOf(other);
    public bool IsSubsetOf(IEnumerable<T> other) => _conjunto.IsSubsetOf(other);
    public bool IsSupersetOf(IEnumerable<T> other) => _conjunto.IsSupersetOf(other);
    public bool Overlaps(IEnumerable<T> other) => _conjunto.Overlaps(other);
    public bool SetEquals(IEnumerable<T> other) => _conjunto.SetEquals(other);
    public IEnumerator<T> GetEnumerator() => _conjunto.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
