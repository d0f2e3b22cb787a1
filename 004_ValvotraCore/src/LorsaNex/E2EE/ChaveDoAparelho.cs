using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace LorsaNex.E2EE;

/// <summary>
/// A chave privada de um aparelho. Existe em duas formas:
/// <list type="bullet">
/// <item><description><see cref="ChaveDeSoftware"/>: a chave mora na memoria do agente.</description></item>
/// <item><description><see cref="ChaveCng"/>: a chave mora no Windows (CNG) e nunca sai em texto. Em maquinas com TPM, mora no hardware.</description></item>
/// </list>
/// A mesma logica de ECDH serve aos dois.
/// </summary>
public interface IChavePrivadaDoAparelho : IDisposable
{
    /// <summary>Ponto publico, no formato x963 de 65 bytes (0x04 || X || Y).</summary>
    byte[] Publica { get; }

    /// <summary>
    /// O numero privado cru, quando a chave e de software. <c>null</c> quando a chave esta
    /// amarrada ao Windows (CNG).
    /// </summary>
    byte[]? PrivadaExportavel { get; }

    /// <summary>Onde esta chave mora.</summary>
    string OndeMora { get; }

    /// <summary>Acorda: combina a privada daqui com a publica de la. O resultado e o segredo compartilhado.</summary>
    byte[] Acordo(byte[] publicaDele);
}

/// <summary>Chave que mora na memoria do agente.</summary>
public sealed class ChaveDeSoftware : IChavePrivadaDoAparelho
{
    private readonly ECDiffieHellman _ecdh;

    public ChaveDeSoftware()
    {
        // Each call makes a new random P-256 key. Nothing is persisted here.
        _ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
    }

    public ChaveDeSoftware(byte[] d, byte[] publicaX963)
    {
        // Abrir rejects anything that is not 65 bytes starting with 0x04, throwing ErroDoCofre.
        var (x, y) = Ponto.Abrir(publicaX963);
        _ecdh = ECDiffieHellman.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            D = d,
            Q = new ECPoint { X = x, Y = y }
        });
    }

    public byte[] Publica => Ponto.Fechar(_ecdh.ExportParameters(false).Q);

    public byte[] PrivadaExportavel => _ecdh.ExportParameters(true).D!;

    public string OndeMora => "software";

    public byte[] Acordo(byte[] publicaDele)
    {
        using var dele = Ponto.ImportarPublica(publicaDele);
        // This is the raw ECDH result, the 32-byte shared X coordinate, with no hashing. Key
        // derivation happens on the caller's side.
        return _ecdh.DeriveRawSecretAgreement(dele.PublicKey);
    }

    public void Dispose() => _ecdh.Dispose();
}

/// <summary>
/// Chave que mora dentro do Windows. A primeira alternativa tenta o provedor de plataforma (TPM);
/// a segunda e o armazenamento de chaves de software do proprio Windows. <see cref="OndeMora"/>
/// diz qual foi usado.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class ChaveCng : IChavePrivadaDoAparelho
{
    private readonly System.Security.Cryptography.CngKey _chave;
    private readonly ECDiffieHellman _ecdh;

    public string OndeMora { get; }

    private ChaveCng(CngKey chave, string ondeMora)
    {
        _chave = chave;
        _ecdh = new ECDiffieHellmanCng(chave);
        OndeMora = ondeMora;
    }

    /// <summary>
    /// So e util no Windows: CNG e API do sistema.
    /// </summary>
    public static bool Suportado => OperatingSystem.IsWindows();

    /// <summary>
    /// Abre a chave do aparelho ou a cria. <paramref name="exigirTpm"/> impede a volta para o
    /// provedor de software do Windows.
    /// </summary>
    /// <returns><c>null</c> quando nem o TPM nem o armazenamento de chaves respondem.</returns>
    public static ChaveCng? AbrirOuCriar(string nome, bool exigirTpm = false)
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }
        // Without exigirTpm, an existing key in either provider is reused first. A key already in
        // the software KSP stays in use even if the TPM could now hold one. With exigirTpm this
        // step is skipped, so a software key is never returned.
        if (!exigirTpm)
        {
            var existente = Abrir(nome);
            if (existente != null)
            {
                return existente;
            }
        }
        // Providers are tried TPM first, then the software KSP. A provider that throws is skipped,
        // and if every one fails the result is null.
        foreach (var (provedor, rotulo) in Provedores(exigirTpm))
        {
            try
            {
                // An existing key with this name is opened rather than created, because creating
                // one under a name already in use fails.
                if (CngKey.Exists(nome, provedor))
                {
                    return new ChaveCng(CngKey.Open(nome, provedor), rotulo);
                }
                var parametros = new CngKeyCreationParameters
                {
                    Provider = provedor,
                    // Sem politica de exportacao: a privada nao sai do Windows.
                    KeyCreationOptions = CngKeyCreationOptions.None,
                    ExportPolicy = CngExportPolicies.None,
                    KeyUsage = CngKeyUsages.KeyAgreement
                };
                return new ChaveCng(CngKey.Create(CngAlgorithm.ECDiffieHellmanP256, nome, parametros), rotulo);
            }
            catch (CryptographicException)
            {
                // O provedor nao esta habilitado ou nao responde: tenta o proximo.
            }
            catch (PlatformNotSupportedException)
            {
                // CNG indisponivel no runtime atual: tenta o proximo.
            }
        }
        return null;
    }

    /// <summary>Abre a chave que ja existe, sem criar outra.</summary>
    public static ChaveCng? Abrir(string nome)
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }
        // Errors from each provider are swallowed, so an unreachable provider looks the same as an
        // absent key.
        foreach (var (provedor, rotulo) in Provedores(exigirTpm: false))
        {
            try
            {
                if (CngKey.Exists(nome, provedor))
                {
                    return new ChaveCng(CngKey.Open(nome, provedor), rotulo);
                }
            }
            catch (CryptographicException)
            {
            }
            catch (PlatformNotSupportedException)
            {
            }
        }
        return null;
    }

    private static IEnumerable<(CngProvider provedor, string ondeMora)> Provedores(bool exigirTpm)
    {
        yield return (CngProvider.MicrosoftPlatformCryptoProvider, "cng-tpm");
        if (!exigirTpm)
        {
            yield return (CngProvider.MicrosoftSoftwareKeyStorageProvider, "cng-software-ksp");
        }
    }

    /// <summary>Apaga a chave do CNG, quando ela existe.</summary>
    public static void Apagar(string nome)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }
        foreach (var (provedor, _) in Provedores(exigirTpm: false))
        {
            try
            {
                // Both providers are checked, so a key with this name is removed from each one
                // that has it.
                if (CngKey.Exists(nome, provedor))
                {
                    CngKey.Open(nome, provedor).Delete();
                }
            }
            catch (CryptographicException)
            {
            }
        }
    }

    public byte[] Publica => Ponto.Fechar(_ecdh.ExportParameters(false).Q);

    // CNG nunca entrega a privada: ela nao sai do Windows.
    public byte[]? PrivadaExportavel => null;

    public byte[] Acordo(byte[] publicaDele)
    {
        using var dele = Ponto.ImportarPublica(publicaDele);
        return _ecdh.DeriveRawSecretAgreement(dele.PublicKey);
    }

    /// <summary>
    /// This returns true when exporting the private part throws. That is the expected result for a
    /// key created with ExportPolicy None.
    /// </summary>
    public bool TentarExportarFalha()
    {
        try
        {
            _ = _ecdh.ExportParameters(includePrivateParameters: true);
            return false;
        }
        catch (CryptographicException)
        {
            return true;
        }
    }

    public void Dispose()
    {
        _ecdh.Dispose();
        _chave.Dispose();
    }
}

/// <summary>
/// Formato x963 cru de 65 bytes da chave pública P-256.
/// </summary>
internal static class Ponto
{
    public static byte[] Fechar(ECPoint q)
    {
        // P-256 tem 32 bytes por coordenada; as exportadas pelo .NET podem vir sem
        // zeros à esquerda, então o ponto é preenchido para a largura fixa.
        var ponto = new byte[65];
        ponto[0] = 0x04;
        // Short coordinates are right-aligned with leading zeros. Example: a 31-byte X is copied
        // at offset 2, leaving ponto[1] = 0. A coordinate longer than 32 bytes gives a negative
        // offset and throws.
        q.X.CopyTo(ponto.AsSpan(1 + (32 - q.X!.Length)));
        q.Y.CopyTo(ponto.AsSpan(33 + (32 - q.Y!.Length)));
        return ponto;
    }

    public static (byte[] x, byte[] y) Abrir(byte[] x963)
    {
        // Compressed points (prefix 0x02/0x03) and any other length are refused.
        if (x963.Length != 65 || x963[0] != 0x04)
            throw new ErroDoCofre("Chave pública fora do formato x963 de 65 bytes.");
        return (x963[1..33], x963[33..65]);
    }

    public static ECDiffieHellman ImportarPublica(byte[] x963)
    {
        var (x, y) = Abrir(x963);
        // The key has only Q and no D, so it can serve only as the other side's public key in an
        // agreement.
        return ECDiffieHellman.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = x, Y = y }
        });
    }
}
