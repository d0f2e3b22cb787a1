// Só no build net48 (a janela no Mono): a curva P-256 do .NET Core (ECDiffieHellman.Create, ECDsa.Create), que o Mono 6.8
// não tem (lança NotImplementedException). Gera, completa e acorda pelo BouncyCastle.Cryptography, que roda no Mono, nos
// mesmos formatos do original: D e as coordenadas com 32 bytes big-endian, segredo bruto = X do ponto compartilhado,
// assinatura ECDSA sobre SHA-256 em r ‖ s (IEEE P1363). O substituto do CNG (stubs/Cng) e a AssinaturaDoAparelho usam.
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;

namespace LorsaNex.E2EE;

internal static class CurvaP256
{
    private static readonly X9ECParameters Curva = ECNamedCurveTable.GetByName("P-256");
    internal static readonly ECDomainParameters Dominio = new(Curva);

    /// <summary>Um par novo, como <c>ECDiffieHellman.Create(nistP256).ExportParameters(true)</c>.</summary>
    internal static ECParameters Gerar()
    {
        var gerador = new ECKeyPairGenerator();
        gerador.Init(new ECKeyGenerationParameters(Dominio, new SecureRandom()));
        var privada = (ECPrivateKeyParameters)gerador.GenerateKeyPair().Private;
        return ComPublica(BigIntegers.AsUnsignedByteArray(32, privada.D));
    }

    /// <summary>A privada <paramref name="d"/> com a pública que sai dela.</summary>
    internal static ECParameters ComPublica(byte[] d)
    {
        var n = new BigInteger(1, d);
        if (d.Length != 32 || n.SignValue <= 0 || n.CompareTo(Dominio.N) >= 0)
            throw new CryptographicException("Privada fora da curva P-256.");
        var q = Dominio.G.Multiply(n).Normalize();
        return new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            D = d,
            Q = new ECPoint
            {
                X = q.AffineXCoord.GetEncoded(),
                Y = q.AffineYCoord.GetEncoded(),
            },
        };
    }

    /// <summary>O ponto público (X, Y de 32 bytes) validado na curva.</summary>
    internal static ECPublicKeyParameters Publica(ECPoint q)
    {
        if (q.X is not { Length: 32 } || q.Y is not { Length: 32 })
            throw new CryptographicException("Pública fora do formato P-256.");
        try
        {
            return new ECPublicKeyParameters(Curva.Curve.ValidatePoint(new BigInteger(1, q.X), new BigInteger(1, q.Y)), Dominio);
        }
        catch (ArgumentException e)
        {
            throw new CryptographicException("Pública fora da curva P-256.", e);
        }
    }

    /// <summary>O segredo bruto (<c>DeriveRawSecretAgreement</c>): a coordenada X do ponto compartilhado, 32 bytes.</summary>
    internal static byte[] Acordo(byte[] d, ECPoint publicaDele)
    {
        var acordo = new ECDHBasicAgreement();
        acordo.Init(new ECPrivateKeyParameters(new BigInteger(1, d), Dominio));
        return BigIntegers.AsUnsignedByteArray(acordo.GetFieldSize(), acordo.CalculateAgreement(Publica(publicaDele)));
    }
}

/// <summary>
/// O ECDsa P-256 do .NET Core pelo BouncyCastle: assina com a privada (quando há) e confere com a pública, r ‖ s de 64
/// bytes. <c>SignData</c>/<c>VerifyData</c> vêm da classe base, pelo <see cref="HashData(byte[], int, int, HashAlgorithmName)"/>.
/// </summary>
internal sealed class EcdsaP256 : ECDsa
{
    private ECParameters _parametros;

    internal EcdsaP256(ECParameters parametros)
    {
        ImportParameters(parametros);
        KeySizeValue = 256;
        LegalKeySizesValue = new[] { new KeySizes(256, 256, 0) };
    }

    public override void ImportParameters(ECParameters parameters)
    {
        var q = parameters.Q;
        if (q.X is null && parameters.D is not null) q = CurvaP256.ComPublica(parameters.D).Q;
        CurvaP256.Publica(q);
        _parametros = new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            D = (byte[]?)parameters.D?.Clone(),
            Q = new ECPoint { X = (byte[])q.X!.Clone(), Y = (byte[])q.Y!.Clone() },
        };
    }

    public override ECParameters ExportParameters(bool includePrivateParameters)
    {
        if (includePrivateParameters && _parametros.D is null) throw new CryptographicException("Chave sem privada.");
        return new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            D = includePrivateParameters ? (byte[])_parametros.D!.Clone() : null,
            Q = new ECPoint { X = (byte[])_parametros.Q.X!.Clone(), Y = (byte[])_parametros.Q.Y!.Clone() },
        };
    }

    public override byte[] SignHash(byte[] hash)
    {
        if (_parametros.D is null) throw new CryptographicException("Chave sem privada.");
        var assinador = new ECDsaSigner();
        assinador.Init(true, new ParametersWithRandom(
            new ECPrivateKeyParameters(new BigInteger(1, _parametros.D), CurvaP256.Dominio), new SecureRandom()));
        var rs = assinador.GenerateSignature(hash);
        var assinatura = new byte[64];
        BigIntegers.AsUnsignedByteArray(rs[0], assinatura, 0, 32);
        BigIntegers.AsUnsignedByteArray(rs[1], assinatura, 32, 32);
        return assinatura;
    }

    public override bool VerifyHash(byte[] hash, byte[] signature)
    {
        if (signature.Length != 64) return false;
        var conferidor = new ECDsaSigner();
        conferidor.Init(false, CurvaP256.Publica(_parametros.Q));
        return conferidor.VerifySignature(hash,
            new BigInteger(1, signature, 0, 32), new BigInteger(1, signature, 32, 32));
    }

    protected override byte[] HashData(byte[] data, int offset, int count, HashAlgorithmName hashAlgorithm)
    {
        using var resumo = Resumo(hashAlgorithm);
        return resumo.ComputeHash(data, offset, count);
    }

    protected override byte[] HashData(Stream data, HashAlgorithmName hashAlgorithm)
    {
        using var resumo = Resumo(hashAlgorithm);
        return resumo.ComputeHash(data);
    }

    private static HashAlgorithm Resumo(HashAlgorithmName nome) =>
        nome == HashAlgorithmName.SHA256 ? SHA256.Create()
        : nome == HashAlgorithmName.SHA384 ? SHA384.Create()
        : nome == HashAlgorithmName.SHA512 ? SHA512.Create()
        : throw new CryptographicException($"'{nome.Name}' is not a known hash algorithm.");

    protected override void Dispose(bool disposing)
    {
        if (_parametros.D is { } d) Array.Clear(d, 0, d.Length);
        base.Dispose(disposing);
    }
}
