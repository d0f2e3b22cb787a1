using System.Security.Cryptography;
using System.Text;

namespace LorsaNex.E2EE;

/// <summary>
/// Os dígitos que as duas telas mostram para o usuário comparar: seis, tirados só do material
/// público dos dois aparelhos, na ordem do contrato (id menor primeiro). Os dois lados veem o
/// mesmo número; uma chave trocada no caminho muda o número.
/// </summary>
public static class Sas
{
    /// <summary>
    /// <c>HKDF(info do par, 4, sal = "valvotra-e2ee-v2|sas")</c> lido big-endian, módulo 10⁶,
    /// em seis dígitos.
    /// </summary>
    public static string Digitos(MaterialPublico a, MaterialPublico b)
    {
        var (menor, maior) = string.CompareOrdinal(a.Id, b.Id) < 0 ? (a, b) : (b, a);
        var contexto = Encoding.UTF8.GetBytes(
            $"{Derivacao.Dominio}|sas|{Derivacao.Contexto(menor)}|{Derivacao.Contexto(maior)}");
        var prk = HKDF.DeriveKey(HashAlgorithmName.SHA256, contexto, 4,
            Encoding.UTF8.GetBytes(Derivacao.Dominio + "|sas"));
        ulong janela = 0;
        foreach (var x in prk) janela = (janela << 8) | x;
        return (janela % 1_000_000).ToString("D6");
    }
}
