using System.Security.Cryptography;
using System.Text;

namespace Valvotra.Autorizacao;

/// <summary>
/// O par de assinatura do livro: ECDSA P-256 sobre SHA-256, assinatura
/// r||s (IEEE P1363) em base64, pública em SEC1 não comprimida (65 bytes).
/// </summary>
public sealed class ParDeAssinatura
{
    private readonly ECDsa _ecdsa;

    public ParDeAssinatura(ECDsa ecdsa) { _ecdsa = ecdsa; }

    public string Assinar(string texto) =>
        Convert.ToBase64String(_ecdsa.SignData(Encoding.UTF8.GetBytes(texto), HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation));

    public string PublicaB64()
    {
        var q = _ecdsa.ExportParameters(false).Q;
        var bytes = new byte[1 + q.X!.Length + q.Y!.Length];
        bytes[0] = 0x04;
        q.X.CopyTo(bytes, 1);
        q.Y.CopyTo(bytes, 1 + q.X.Length);
        return Convert.ToBase64String(bytes);
    }
}

/// <summary>A conferência das assinaturas do livro; qualquer forma inválida é "não confere".</summary>
public static class AssinaturaP3
{
    public static bool Confere(string texto, string assinaturaB64, string pkB64)
    {
        if (!ValidaAut.Ponto(pkB64, out var ponto)) return false;
        try
        {
            var assinatura = Convert.FromBase64String(assinaturaB64);
#if NETFRAMEWORK
            // O Mono nao tem ECDsa.Create: o P-256 do BouncyCastle (stubs/net48/CurvaP256.cs).
            using var ecdsa = new LorsaNex.E2EE.EcdsaP256(ponto);
#else
            using var ecdsa = ECDsa.Create(ponto);
#endif
            return ecdsa.VerifyData(Encoding.UTF8.GetBytes(texto), assinatura, HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (FormatException) { return false; }
        catch (CryptographicException) { return false; }
    }

    /// <summary>A digital de uma pública: SHA-256 dos bytes, em hex minúsculo.</summary>
    public static string Fingerprint(string pkB64)
    {
        try { return Convert.ToHexStringLower(SHA256.HashData(Convert.FromBase64String(pkB64))); }
        catch (FormatException) { return ""; }
    }
}

/// <summary>Validação das públicas que chegam ao livro.</summary>
public static class ValidaAut
{
    /// <summary>Base64 de um ponto P-256 SEC1 não comprimido que está na curva.</summary>
    public static bool PublicaEhValida(string pkB64) => Ponto(pkB64, out _);

    internal static bool Ponto(string pkB64, out ECParameters ponto)
    {
        ponto = default;
        if (string.IsNullOrEmpty(pkB64)) return false;
        byte[] b;
        try { b = Convert.FromBase64String(pkB64); }
        catch (FormatException) { return false; }
        if (b.Length != 65 || b[0] != 0x04) return false;
        ponto = new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = b.AsSpan(1, 32).ToArray(), Y = b.AsSpan(33, 32).ToArray() },
        };
        try
        {
#if NETFRAMEWORK
            using var e = new LorsaNex.E2EE.EcdsaP256(ponto);
#else
            using var e = ECDsa.Create();
            e.ImportParameters(ponto);
#endif
            return true;
        }
        catch (CryptographicException) { return false; }
    }
}
