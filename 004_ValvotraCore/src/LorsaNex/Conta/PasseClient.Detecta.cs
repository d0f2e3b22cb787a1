using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorsaNex.Conta;

/// <summary>Contexto de serialização JSON do <see cref="PasseOffline"/>, gerado na compilação.</summary>
[JsonSerializable(typeof(PasseOffline))]
internal sealed partial class PasseJson : JsonSerializerContext;

/// <summary>
/// Armazenamento do passe offline: o JSON passa por DPAPI e o blob é gravado num arquivo
/// dedicado <see cref="ArmazenamentoDPAPI.CaminhoPadrao">ao lado do segredo protegido</see>,
/// com escrita temporária + troca atômica.
/// </summary>
internal sealed class ArmazenamentoDoPasseDPAPI : IArmazenamentoDoPasse
{
    // Arquivo dedicado, no mesmo diretório do segredo protegido.
    private readonly string _caminho;

    internal ArmazenamentoDoPasseDPAPI(string? caminho = null)
    {
        // By default the file sits in the directory of CaminhoPadrao. When that path has no
        // directory part, the current directory "." is used.
        _caminho = caminho ?? Path.Combine(
            Path.GetDirectoryName(ArmazenamentoDPAPI.CaminhoPadrao()) ?? ".", "passe-offline.bin");
    }

    /// <inheritdoc />
    public PasseOffline? Ler()
    {
        // A missing file and any listed read, decrypt or parse failure all return null. Callers
        // cannot tell "no pass" from "unreadable pass".
        try
        {
            if (!File.Exists(_caminho))
                return null;

            byte[] bytes = ArmazenamentoDPAPI.Desproteger(File.ReadAllBytes(_caminho));
            return JsonSerializer.Deserialize(System.Text.Encoding.UTF8.GetString(bytes), PasseJson.Default.PasseOffline);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or System.Security.Cryptography.CryptographicException or FormatException)
        {
            // Arquivo ilegível (corrompido, outra máquina/usuário): sem passe.
            return null;
        }
    }

    /// <inheritdoc />
    public void Gravar(PasseOffline passe) =>
        ArmazenamentoDPAPI.GravarProtegido(_caminho, System.Text.Encoding.UTF8.GetBytes(
            JsonSerializer.Serialize(passe, PasseJson.Default.PasseOffline)));

    /// <inheritdoc />
    public void Apagar()
    {
        try
        {
            // Deleting a file that does not exist does not throw. A missing directory raises an
            // IOException subtype, which is caught.
            File.Delete(_caminho);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // arquivo em uso ou sem permissão — ignorado.
        }
    }
}
