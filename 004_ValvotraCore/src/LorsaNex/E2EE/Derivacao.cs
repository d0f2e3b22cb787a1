using System.Security.Cryptography;
using System.Text;

namespace LorsaNex.E2EE;

/// <summary>
/// As chaves do contrato <c>valvotra-e2ee-v2</c>.
///
/// Do segredo ECDH entre dois aparelhos sai, por HKDF-SHA256, um par de chaves AES-256:
/// K1 sela do aparelho de id menor (ordem ordinal) para o de id maior, K2 no sentido
/// contrário. Os dois lados chegam às mesmas K1/K2 porque o contexto vai sempre na mesma
/// ordem, seja quem for que derive.
///
/// <c>HKDF(ikm, 64, sal = "valvotra-e2ee-v2", info)</c>, K1 = bytes 0..32, K2 = bytes 32..64,
/// com <c>info = "valvotra-e2ee-v2|{rotulo}|{id}|{época}|{chave b64}|{id}|{época}|{chave b64}"</c>
/// (menor primeiro). Par: <c>ikm = ECDH</c>, rótulo <c>par</c>. Sessão: <c>ikm = ECDH efêmero || ECDH pareado</c>,
/// rótulo <c>sessao|{sid}</c>.
/// </summary>
public static class Derivacao
{
    public const string Dominio = "valvotra-e2ee-v2";
    private const int BytesDaChave = 32;

    /// <summary>As duas chaves do par vistas daqui: com qual se sela para lá e com qual se abre o que vem de lá.</summary>
    public sealed record ChavesDoPar(byte[] ParaSelar, byte[] ParaAbrir);

    /// <summary>As chaves longas do par, do segredo ECDH entre as chaves de acordo.</summary>
    public static ChavesDoPar Chaves(byte[] segredo, MaterialPublico eu, MaterialPublico dele)
        => Dividir(segredo, "par", eu, dele);

    /// <summary>
    /// As chaves de uma sessão: o segredo efêmero entra junto com o pareado, e o sid amarra
    /// as chaves à sessão.
    /// </summary>
    public static ChavesDoPar ChavesDeSessao(
        byte[] efemero, byte[] pareado, MaterialPublico eu, MaterialPublico dele, string sid)
    {
        var ikm = new byte[efemero.Length + pareado.Length];
        efemero.CopyTo(ikm, 0);
        pareado.CopyTo(ikm, efemero.Length);
        try
        {
            return Dividir(ikm, "sessao|" + sid, eu, dele);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(ikm);
        }
    }

    private static ChavesDoPar Dividir(byte[] ikm, string rotulo, MaterialPublico eu, MaterialPublico dele)
    {
        var euPrimeiro = string.CompareOrdinal(eu.Id, dele.Id) < 0;
        var (menor, maior) = euPrimeiro ? (eu, dele) : (dele, eu);
        var info = Encoding.UTF8.GetBytes(
            $"{Dominio}|{rotulo}|{Contexto(menor)}|{Contexto(maior)}");

        var saida = HKDF.DeriveKey(HashAlgorithmName.SHA256, ikm, 2 * BytesDaChave,
            Encoding.UTF8.GetBytes(Dominio), info);
        try
        {
            var k1 = saida[..BytesDaChave];
            var k2 = saida[BytesDaChave..];
            return euPrimeiro ? new ChavesDoPar(k1, k2) : new ChavesDoPar(k2, k1);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(saida);
        }
    }

    internal static string Contexto(MaterialPublico m)
        => $"{m.Id}|{m.Epoca}|{Convert.ToBase64String(m.Chave)}";
}
