// Só no build net48 (a janela no Mono): substitui o gerador de [GeneratedRegex] do .NET 7+, que não existe para o
// .NET Framework. O atributo guarda o padrão; cada método parcial abaixo lê o atributo do seu próprio método e
// constrói a Regex uma vez (compilada só pelo padrão e pelas opções escritos no arquivo original).
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.RegularExpressions;

namespace System.Text.RegularExpressions
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
    internal sealed class GeneratedRegexAttribute : Attribute
    {
        public GeneratedRegexAttribute(string pattern) : this(pattern, RegexOptions.None) { }
        public GeneratedRegexAttribute(string pattern, RegexOptions options) { Pattern = pattern; Options = options; }
        public GeneratedRegexAttribute(string pattern, RegexOptions options, int matchTimeoutMilliseconds) : this(pattern, options) { }
        public GeneratedRegexAttribute(string pattern, RegexOptions options, string cultureName) : this(pattern, options) { }
        public string Pattern { get; }
        public RegexOptions Options { get; }
    }
}

namespace Valvotra.Core
{
    internal static class ExpressoesGeradas
    {
        private static readonly ConcurrentDictionary<(Type, string), Regex> Prontas = new();

        internal static Regex De(Type tipo, string metodo) => Prontas.GetOrAdd((tipo, metodo), chave =>
        {
            var m = chave.Item1.GetMethod(chave.Item2, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!;
            var a = m.GetCustomAttribute<GeneratedRegexAttribute>()!;
            return new Regex(a.Pattern, a.Options);
        });
    }
}

namespace Valvotra.Autorizacao
{
    public static partial class PortaDeIngestaoDoLivro
    {
        private static partial Regex AssinaturaCanonica() => Valvotra.Core.ExpressoesGeradas.De(typeof(PortaDeIngestaoDoLivro), nameof(AssinaturaCanonica));
    }

    public static partial class CriadoEmDoServidor
    {
        private static partial Regex Iso() => Valvotra.Core.ExpressoesGeradas.De(typeof(CriadoEmDoServidor), nameof(Iso));
    }
}

namespace LorsaNex.Relay
{
    internal static partial class FalhaDoCanal
    {
        private static partial Regex Jwt() => Valvotra.Core.ExpressoesGeradas.De(typeof(FalhaDoCanal), nameof(Jwt));
        private static partial Regex ParametroSecreto() => Valvotra.Core.ExpressoesGeradas.De(typeof(FalhaDoCanal), nameof(ParametroSecreto));
        private static partial Regex Portador() => Valvotra.Core.ExpressoesGeradas.De(typeof(FalhaDoCanal), nameof(Portador));
        private static partial Regex CampoSecreto() => Valvotra.Core.ExpressoesGeradas.De(typeof(FalhaDoCanal), nameof(CampoSecreto));
    }

    internal sealed partial class RegistroDeFalhasDoCanal
    {
        private static partial Regex Numeros() => Valvotra.Core.ExpressoesGeradas.De(typeof(RegistroDeFalhasDoCanal), nameof(Numeros));
    }
}
