// Só no build net48 (a janela no Mono): IReadOnlySet<T> do .NET 5+, que o .NET Framework não tem. O HashSet<T> daqui
// é o do System.Core com a interface a mais; os arquivos do núcleo compilados para net48 criam este no lugar daquele
// (o tipo do próprio código tem precedência), e ToHashSet() devolve este também.
extern alias SystemCore;

using System.Runtime.Serialization;

namespace System.Collections.Generic
{
    public interface IReadOnlySet<T> : IReadOnlyCollection<T>
    {
        bool Contains(T item);
        bool IsProperSubsetOf(IEnumerable<T> other);
        bool IsProperSupersetOf(IEnumerable<T> other);
        bool IsSubsetOf(IEnumerable<T> other);
        bool IsSupersetOf(IEnumerable<T> other);
        bool Overlaps(IEnumerable<T> other);
        bool SetEquals(IEnumerable<T> other);
    }

    [Serializable]
    public class HashSet<T> : SystemCore::System.Collections.Generic.HashSet<T>, IReadOnlySet<T>
    {
        public HashSet() { }
        public HashSet(IEqualityComparer<T>? comparer) : base(comparer) { }
        public HashSet(IEnumerable<T> collection) : base(collection) { }
        public HashSet(IEnumerable<T> collection, IEqualityComparer<T>? comparer) : base(collection, comparer) { }
        public HashSet(int capacity) : base(capacity) { }
        public HashSet(int capacity, IEqualityComparer<T>? comparer) : base(capacity, comparer) { }
        protected HashSet(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}

// Em arquivos com "using System.Linq" dentro do namespace, o Enumerable.ToHashSet viria antes deste; a cópia no
// namespace do arquivo vem antes dele.
namespace Valvotra.Autorizacao
{
    internal static class ConjuntosDoNet48
    {
        public static System.Collections.Generic.HashSet<T> ToHashSet<T>(this IEnumerable<T> origem) => new(origem);
    }
}

internal static class ConjuntosDoNet48
{
    public static System.Collections.Generic.HashSet<T> ToHashSet<T>(this IEnumerable<T> origem) => new(origem);

    public static System.Collections.Generic.HashSet<T> ToHashSet<T>(this IEnumerable<T> origem, IEqualityComparer<T>? comparador) =>
        new(origem, comparador);
}
