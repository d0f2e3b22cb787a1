using System.Security.Cryptography;
using System.Text.Json;

namespace LorsaNex.Conta;

/// <summary>
/// A sessão da conta gravada num arquivo protegido pela DPAPI do usuário: outro usuário ou outra
/// máquina não a leem. Escrita num temporário + troca atômica. Fora do Windows a proteção é o
/// substituto de <c>stubs/Dpapi</c>.
/// </summary>
internal sealed class ArmazenamentoDPAPI : IArmazenamentoDeSessao
{
    internal ArmazenamentoDPAPI(string? caminho = null) => Caminho = caminho ?? CaminhoPadrao();

    internal string Caminho { get; }

    internal static string CaminhoPadrao() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valvotra", "sessao.bin");

    internal static byte[] Proteger(byte[] claro) => OperatingSystem.IsWindows()
        ? ProtectedData.Protect(claro, null, DataProtectionScope.CurrentUser)
        : ProtecaoForaDoWindows.Proteger(claro);

    internal static byte[] Desproteger(byte[] protegido) => OperatingSystem.IsWindows()
        ? ProtectedData.Unprotect(protegido, null, DataProtectionScope.CurrentUser)
        : ProtecaoForaDoWindows.Desproteger(protegido);

    /// <summary>O arquivo temporário de uma gravação, único a cada chamada.</summary>
    internal static string CaminhoTemporario(string caminho) => $"{caminho}.{Guid.NewGuid():N}.novo";

    /// <inheritdoc />
    public SessaoValvotra? Ler()
    {
        try
        {
            return LerOuFalhar();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or CryptographicException or FormatException)
        {
            // Arquivo ilegível (corrompido, outra máquina/usuário): sem sessão.
            return null;
        }
    }

    /// <summary>Uma palavra sobre o arquivo, para o diário: presente, ausente, ou por que não se lê. Nunca o conteúdo.</summary>
    internal string DiagnosticarLeitura()
    {
        try
        {
            if (!File.Exists(Caminho)) return "ausente";
            return LerOuFalhar() is null ? "vazio" : "legivel";
        }
        catch (Exception ex)
        {
            return "ilegivel (" + ex.GetType().Name + ")";
        }
    }

    private SessaoValvotra? LerOuFalhar()
    {
        if (!File.Exists(Caminho))
            return null;

        var sessao = JsonSerializer.Deserialize(Desproteger(File.ReadAllBytes(Caminho)), ContaJson.Default.SessaoValvotra);
        return string.IsNullOrEmpty(sessao?.UserId) || string.IsNullOrEmpty(sessao.RefreshToken) ? null : sessao;
    }

    /// <inheritdoc />
    public void Gravar(SessaoValvotra sessao) =>
        GravarProtegido(Caminho, JsonSerializer.SerializeToUtf8Bytes(sessao, ContaJson.Default.SessaoValvotra));

    /// <summary>
    /// Protege e grava num temporário com troca atômica: uma falha no meio do caminho não deixa
    /// o arquivo gravado pela metade.
    /// </summary>
    internal static void GravarProtegido(string caminho, byte[] claro)
    {
        var pasta = Path.GetDirectoryName(caminho);
        if (!string.IsNullOrEmpty(pasta))
            Directory.CreateDirectory(pasta);

        var protegido = Proteger(claro);

        var temporario = CaminhoTemporario(caminho);
        try
        {
            File.WriteAllBytes(temporario, protegido);
            File.Move(temporario, caminho, overwrite: true);
        }
        catch
        {
            try { File.Delete(temporario); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            throw;
        }
    }

    /// <inheritdoc />
    public void Apagar()
    {
        try
        {
            File.Delete(Caminho);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // arquivo em uso ou sem permissão — ignorado.
        }
    }
}
