// Substituto, fora do Windows, dos tipos do Windows Runtime (Windows.Foundation) que
// 001 e 002 usam: operações assíncronas (com AsTask e await), Size e Rect.
// Não é a API do Windows: só os membros chamados, sobre Task.
using System.Runtime.CompilerServices;

namespace Windows.Foundation
{
    internal interface IAsyncOperation<T>
    {
        Task<T> Tarefa { get; }
    }

    internal interface IAsyncAction
    {
        Task Tarefa { get; }
    }

    internal sealed class Operacao<T>(Task<T> tarefa) : IAsyncOperation<T>
    {
        public Task<T> Tarefa { get; } = tarefa;
    }

    internal sealed class Acao(Task tarefa) : IAsyncAction
    {
        public Task Tarefa { get; } = tarefa;
    }

    internal readonly record struct Size(double Width, double Height);

    internal readonly record struct Rect(double X, double Y, double Width, double Height)
    {
        public double Top => Y;
    }
}

namespace System
{
    internal static class WindowsRuntimeSystemExtensions
    {
        public static Task<T> AsTask<T>(this global::Windows.Foundation.IAsyncOperation<T> operacao) => operacao.Tarefa;

        public static Task AsTask(this global::Windows.Foundation.IAsyncAction acao) => acao.Tarefa;

        public static TaskAwaiter<T> GetAwaiter<T>(this global::Windows.Foundation.IAsyncOperation<T> operacao) => operacao.Tarefa.GetAwaiter();

        public static TaskAwaiter GetAwaiter(this global::Windows.Foundation.IAsyncAction acao) => acao.Tarefa.GetAwaiter();
    }
}

namespace Windows.Globalization
{
    internal sealed class Language(string languageTag)
    {
        public string LanguageTag { get; } = languageTag;
    }
}
