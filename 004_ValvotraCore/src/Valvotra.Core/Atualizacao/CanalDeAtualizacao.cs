namespace Valvotra.Core.Atualizacao;

/// <summary>
/// O canal de atualização desta instalação e o endereço do manifesto de versões dele. O instalador deixa o canal
/// em <see cref="NomeDoArquivo"/> na pasta da instalação; sem o arquivo (ou com um nome que não serve), o canal é o
/// <see cref="Padrao"/>. A janela, o Agent e a linha de comando leem o mesmo arquivo.
/// </summary>
internal static class CanalDeAtualizacao
{
    internal const string Padrao = "estavel";
    internal const string NomeDoArquivo = "canal.txt";

    /// <summary>O host do manifesto de versões; é também o único host dos instaladores
    /// (<see cref="LeitorDoManifestoDeVersoes.HostsDoInstalador"/>).</summary>
    internal const string Host = "updates.example";

    /// <summary>O canal gravado na pasta da instalação.</summary>
    internal static string Ler(string pastaDaInstalacao)
    {
        try
        {
            var caminho = Path.Combine(pastaDaInstalacao, NomeDoArquivo);
            if (!File.Exists(caminho)) return Padrao;
            // Only the first line counts, trimmed and lowercased, so " Beta " becomes "beta". An
            // empty file gives "", which fails NomeValido.
            var canal = File.ReadLines(caminho).FirstOrDefault()?.Trim().ToLowerInvariant() ?? "";
            return NomeValido(canal) ? canal : Padrao;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return Padrao;
        }
    }

    /// <summary>O manifesto de versões do canal.</summary>
    internal static Uri Url(string canal) => new($"https://{Host}/{Caminho(canal)}");

    /// <summary>
    /// O manifesto do canal num servidor de laboratório (<c>VALVOTRA_ATUALIZACAO_LAB</c>, o endereço base), ou
    /// <c>null</c> sem ele. O manifesto de lá passa pelas mesmas conferências (HTTPS, assinatura, validade, sha256).
    /// </summary>
    internal static Uri? Laboratorio(string canal, string? servidor)
    {
        if (string.IsNullOrWhiteSpace(servidor)
            || !Uri.TryCreate(servidor.Trim().TrimEnd('/') + "/", UriKind.Absolute, out var baseDoLab)
            || (baseDoLab.Scheme != Uri.UriSchemeHttps && baseDoLab.Scheme != Uri.UriSchemeHttp))
            return null;
        return new Uri(baseDoLab, Caminho(canal));
    }

    private static string Caminho(string canal) => $"valvotra/windows/{canal}/versoes.json";

    /// <summary>
    /// The name becomes a URL path segment, so only 1 to 32 characters of a-z, 0-9 and '-' pass.
    /// </summary>
    private static bool NomeValido(string canal) =>
        canal.Length is > 0 and <= 32 && canal.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-');
}
