// Só no build net48 (a janela no Mono): membros do .NET 5+ que o .NET Framework 4.8 não tem e que o Polyfill não traz.
// Cada um faz o mesmo que o original, com o que o .NET Framework tem.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;

namespace System.Collections.Generic
{
    /// <summary>Compara por referência (o do .NET 5+).</summary>
    public sealed class ReferenceEqualityComparer : IEqualityComparer<object?>, System.Collections.IEqualityComparer
    {
        private ReferenceEqualityComparer() { }
        public static ReferenceEqualityComparer Instance { get; } = new();
        public new bool Equals(object? x, object? y) => ReferenceEquals(x, y);
        public int GetHashCode(object? obj) => obj is null ? 0 : HashDoObjeto(obj);

        // O RuntimeHelpers do mscorlib (o nome fica com o substituto de GetSubArray abaixo).
        private static readonly Func<object, int> HashDoObjeto = (Func<object, int>)Delegate.CreateDelegate(typeof(Func<object, int>),
            typeof(object).Assembly.GetType("System.Runtime.CompilerServices.RuntimeHelpers")!.GetMethod("GetHashCode", new[] { typeof(object) })!);
    }
}

internal static class ApisQueFaltamAoNet48
{
    extension(string)
    {
        /// <summary><c>string.Create(IFormatProvider, $"…")</c>: o texto formatado com o provedor dado.</summary>
        public static string Create(IFormatProvider? provider,
            [InterpolatedStringHandlerArgument(nameof(provider))] ref DefaultInterpolatedStringHandler handler) =>
            handler.ToStringAndClear();
    }

    extension(string texto)
    {
        public string Replace(string velho, string? novo, StringComparison comparacao)
        {
            if (velho.Length == 0) throw new ArgumentException("String cannot be of zero length.", nameof(velho));
            var saida = new System.Text.StringBuilder();
            int de = 0, achou;
            while ((achou = texto.IndexOf(velho, de, comparacao)) >= 0)
            {
                saida.Append(texto, de, achou - de).Append(novo);
                de = achou + velho.Length;
            }
            return de == 0 ? texto : saida.Append(texto, de, texto.Length - de).ToString();
        }
    }

    extension(Environment)
    {
        /// <summary>Milissegundos desde um instante fixo, sem dar a volta (o relógio monotônico do Stopwatch).</summary>
        public static long TickCount64 => (long)(Stopwatch.GetTimestamp() * (1000.0 / Stopwatch.Frequency));
    }

    extension(PipeOptions)
    {
        /// <summary>O valor do .NET Core (0x20000000); o Mono o honra nos pipes (socket Unix só do usuário).</summary>
        public static PipeOptions CurrentUserOnly => (PipeOptions)0x20000000;
    }

    extension<TChave, TValor>(ConcurrentDictionary<TChave, TValor> dicionario) where TChave : notnull
    {
        /// <summary>Tira o par só se a chave ainda tem aquele valor.</summary>
        public bool TryRemove(KeyValuePair<TChave, TValor> item) =>
            ((ICollection<KeyValuePair<TChave, TValor>>)dicionario).Remove(item);
    }

    extension<TChave, TValor>(ConditionalWeakTable<TChave, TValor> tabela) where TChave : class where TValor : class
    {
        public void AddOrUpdate(TChave chave, TValor valor)
        {
            lock (tabela)
            {
                tabela.Remove(chave);
                tabela.Add(chave, valor);
            }
        }
    }

    extension(ExceptionDispatchInfo)
    {
        public static void Throw(Exception excecao) => ExceptionDispatchInfo.Capture(excecao).Throw();
    }

    extension(Array)
    {
        public static void Fill<T>(T[] vetor, T valor)
        {
            for (var i = 0; i < vetor.Length; i++) vetor[i] = valor;
        }

        public static void Clear(Array vetor) => Array.Clear(vetor, 0, vetor.Length);
    }

    extension(Task tarefa)
    {
        public bool Wait(TimeSpan espera, CancellationToken cancelamento) =>
            tarefa.Wait((int)Math.Min(int.MaxValue, Math.Max(-1, (long)espera.TotalMilliseconds)), cancelamento);
    }

    extension(HMACSHA256)
    {
        public static byte[] HashData(byte[] chave, byte[] dados)
        {
            using var h = new HMACSHA256(chave);
            return h.ComputeHash(dados);
        }
    }

    extension<T>(List<T> lista)
    {
        /// <summary><c>List&lt;T&gt;.Slice</c> (.NET 8), que o compilador usa para <c>lista[a..b]</c>: a cópia do trecho.</summary>
        public List<T> Slice(int inicio, int tamanho) => lista.GetRange(inicio, tamanho);
    }

    extension(HttpRequestException excecao)
    {
        /// <summary>O .NET Framework não põe o status HTTP na exceção: sempre desconhecido.</summary>
        public System.Net.HttpStatusCode? StatusCode => null;
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>O que o compilador usa para <c>vetor[a..b]</c> num vetor (no .NET Framework não existe).</summary>
    internal static class RuntimeHelpers
    {
        public static T[] GetSubArray<T>(T[] array, Range range)
        {
            var (inicio, tamanho) = range.GetOffsetAndLength(array.Length);
            var saida = new T[tamanho];
            Array.Copy(array, inicio, saida, 0, tamanho);
            return saida;
        }

        // O compilador usa este para fixar strings (fixed); o valor é o do mscorlib.
        public static int OffsetToStringData { get; } = (int)typeof(object).Assembly
            .GetType("System.Runtime.CompilerServices.RuntimeHelpers")!.GetProperty("OffsetToStringData")!.GetValue(null)!;
    }
}
