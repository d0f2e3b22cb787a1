using System.Globalization;
using System.Reflection;

namespace LorsaNex;

/// <summary>
/// A marca de cada entrega do agente — que versão ele é, qual número de build, e a
/// digital que o acompanha.
///
/// Os três valores vêm dos metadados da montagem (<c>ValvotraVersao</c>,
/// <c>ValvotraBuild</c>, <c>ValvotraDigital</c>). Sem o número, o agente se chama
/// <b>versão + build de teste</b>.
/// </summary>
internal sealed record MarcaDaEntrega(string Versao, int Build, string Digital)
{
    /// <summary>
    /// Filled on the first read of Minha and then reused; a first read from two threads may call De
    /// twice, both times on the same entry assembly.
    /// </summary>
    private static MarcaDaEntrega? _minha;

    /// <summary>A do agente que esta roda (a montagem de entrada).</summary>
    internal static MarcaDaEntrega Minha => _minha ??= De(Assembly.GetEntryAssembly());

    /// <summary>
    /// Lê a marca dos metadados da montagem: a <b>versão</b>, o <b>número do
    /// build</b> e a digital. Sem versão nos metadados, vale a versão da montagem.
    /// </summary>
    internal static MarcaDaEntrega De(Assembly? assembly)
    {
        // These defaults stay for whatever the metadata leaves out. A null assembly gives "?", 0
        // and "sem-digital", so it counts as a test build.
        var versao = "?";
        var build = 0;
        var digital = "sem-digital";

        if (assembly is not null)
        {
            foreach (var meta in assembly.GetCustomAttributes<AssemblyMetadataAttribute>())
                switch (meta.Key)
                {
                    // A blank value is skipped, so versao stays "?" and the assembly version takes
                    // over below. If a key repeats, the last usable value wins.
                    case "ValvotraVersao" when !string.IsNullOrWhiteSpace(meta.Value):
                        versao = meta.Value!;
                        break;
                    // A value that is not an invariant integer leaves build at 0, which EhTeste
                    // reads as a test build. Negative numbers count as test too.
                    case "ValvotraBuild" when int.TryParse(meta.Value,
                        NumberStyles.Integer, CultureInfo.InvariantCulture, out var numero):
                        build = numero;
                        break;
                    case "ValvotraDigital" when !string.IsNullOrWhiteSpace(meta.Value):
                        digital = meta.Value!;
                        break;
                }

            // Sem versão nos metadados, vale a da montagem (dois campos).
            if (versao == "?")
                versao = assembly.GetName().Version?.ToString(2) ?? "?";
        }

        var fileVersion = assembly?.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version ?? "?";
        var informacional = assembly?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "";
        return new(versao, build, digital)
        {
            FileVersion = fileVersion,
            Commit = CommitDe(informacional),
        };
    }

    /// <summary>
    /// O hash do commit, extraído da versão informacional da montagem: depois do
    /// <c>+</c> precisam vir ao menos três segmentos separados por ponto, e o hash é o
    /// último deles, com pelo menos 7 dígitos hex. Fora disso: "?".
    /// </summary>
    internal static string CommitDe(string informacional)
    {
        // Only the first '+' splits; any later '+' stays inside the suffix.
        var marca = informacional.IndexOf('+', StringComparison.Ordinal);
        if (marca < 0)
            return "?";

        // For example, "1.2.0+ci.481.3f2a9c1d" splits into ci, 481 and 3f2a9c1d, and returns
        // "3f2a9c1d". "1.2.0+3f2a9c1d" has only one segment, so it returns "?".
        var sufixo = informacional[(marca + 1)..].Split('.');
        var hash = sufixo.Length >= 3 ? sufixo[^1] : "";
        if (hash.Length < 7 || !hash.All(Uri.IsHexDigit))
            return "?";
        return hash;
    }

    /// <summary>A versão de arquivo da montagem.</summary>
    internal string FileVersion { get; init; } = "?";

    /// <summary>O commit do próprio binário, extraído da versão informacional.</summary>
    internal string Commit { get; init; } = "?";

    /// <summary>Sem o número do CI, o agente se chama <c>versão + build de teste</c>.</summary>
    internal bool EhTeste => Build <= 0;

    /// <summary>A marca inteira, para o diagnóstico.</summary>
    internal string LinhaDePartida => string.Create(CultureInfo.InvariantCulture,
        $"Valvotra {Versao} · Build {Build}{(EhTeste ? " (build de teste, sem número)" : "")} · " +
        $"commit {Commit} · FileVersion {FileVersion} · ValvotraBuild={Build} · digital {Digital}");

    /// <summary>
    /// O nome, sem o resto da marca — é o que se mostra quando a pergunta não é de
    /// diagnóstico.
    /// </summary>
    internal string Linha => EhTeste
        ? string.Create(CultureInfo.InvariantCulture, $"Valvotra {Versao} · build de teste")
        : string.Create(CultureInfo.InvariantCulture, $"Valvotra {Versao} · Build {Build}");

    /// <summary>Só o número — para o diagnóstico e para o lado que compara as duas pontas.</summary>
    internal string BuildTexto => EhTeste ? "teste" : Build.ToString(CultureInfo.InvariantCulture);
}
