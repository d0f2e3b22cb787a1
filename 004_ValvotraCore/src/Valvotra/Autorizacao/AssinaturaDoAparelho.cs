using System.Numerics;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace Valvotra.Autorizacao;

/// <summary>
/// A chave de assinatura ECDSA desta conta neste aparelho. Ela vive no
/// armazenador de chaves do Windows sob o nome daquela conta; fora do Windows
/// mora no substituto dele (stubs/Cng), sob o mesmo nome.
///
/// A chave e' criada sem exportacao (`ExportPolicy.None`): a privada nunca
/// sai do armazenador, e uma chave cuja privada se deixa exportar e' recusada.
/// </summary>
public sealed class AssinaturaDoAparelho : IDisposable
{
    private readonly CngKey? _chave;
    private readonly ECDsa _ecdsa;

    [SupportedOSPlatform("windows")]
    private AssinaturaDoAparelho(CngKey chave)
    {
        _chave = chave;
        _ecdsa = new ECDsaCng(chave);
    }

    private AssinaturaDoAparelho(ECParameters parametros)
    {
#if NETFRAMEWORK
        // O Mono nao tem ECDsa.Create: o P-256 do BouncyCastle (stubs/net48/CurvaP256.cs).
        _ecdsa = new LorsaNex.E2EE.EcdsaP256(parametros);
#else
        _ecdsa = ECDsa.Create(parametros);
#endif
        CryptographicOperations.ZeroMemory(parametros.D);
    }

    /// <summary>
    /// O nome da chave no armazenador: a conta vai no nome, e logo cada conta tem
    /// a sua chave propria.
    /// </summary>
    public static string NomeDaChave(string userId) => "valvotra-assinatura-" + userId;

    /// <summary>
    /// Abre a chave da conta ou a cria; nulo se a chave nao serve.
    /// </summary>
    public static AssinaturaDoAparelho? AbrirOuCriar(string userId)
    {
        if (!OperatingSystem.IsWindows())
            return LorsaNex.E2EE.ChavesForaDoWindows.AbrirOuCriar(NomeDaChave(userId)) is { } p ? new(p) : null;
        return NoWindows(userId);
    }

    /// <summary>
    /// Abre so' a chave que a conta ja' tem neste aparelho; nao cria uma chave
    /// de assinatura nova.
    /// </summary>
    public static AssinaturaDoAparelho? AbrirExistente(string userId)
    {
        if (!OperatingSystem.IsWindows())
            return LorsaNex.E2EE.ChavesForaDoWindows.Abrir(NomeDaChave(userId)) is { } p ? new(p) : null;
        return ExistenteNoWindows(userId);
    }

    [SupportedOSPlatform("windows")]
    private static AssinaturaDoAparelho? ExistenteNoWindows(string userId)
    {
        try
        {
            var nome = NomeDaChave(userId);
            if (!CngKey.Exists(nome, CngProvider.MicrosoftSoftwareKeyStorageProvider)) return null;
            var chave = CngKey.Open(nome, CngProvider.MicrosoftSoftwareKeyStorageProvider);
            // A mesma recusa da abertura: privada exportavel nao serve para
            // guardar a assinatura desta conta neste aparelho.
            if (PodeExportar(chave))
            {
                chave.Dispose();
                return null;
            }
            return new AssinaturaDoAparelho(chave);
        }
        catch (CryptographicException) { return null; }
        catch (PlatformNotSupportedException) { return null; }
    }

    // Por que Software, e nao Platform: com Platform a chave ficaria cifrada
    // pelo TPM do aparelho. Se o aparelho formatar, ou o TPM for trocado, a
    // chave some em silencio, e a conta some deste computador. Com Software ela
    // fica cifrada pelo DPAPI da conta.
    [SupportedOSPlatform("windows")]
    private static AssinaturaDoAparelho? NoWindows(string userId)
    {
        try
        {
            var nome = NomeDaChave(userId);
            CngKey chave;
            if (CngKey.Exists(nome, CngProvider.MicrosoftSoftwareKeyStorageProvider))
                chave = CngKey.Open(nome, CngProvider.MicrosoftSoftwareKeyStorageProvider);
            else
            {
                var p = new CngKeyCreationParameters
                {
                    Provider = CngProvider.MicrosoftSoftwareKeyStorageProvider,
                    KeyCreationOptions = CngKeyCreationOptions.None,
                    // Com ExportPolicy.None nem o dono da maquina consegue pedir
                    // a privada.
                    ExportPolicy = CngExportPolicies.None,
                    KeyUsage = CngKeyUsages.Signing,
                };
                chave = CngKey.Create(CngAlgorithm.ECDsaP256, nome, p);
            }

            // Uma chave que ja' existia com export liberado nao serve: e'
            // recusada, sem ser reescrita.
            if (PodeExportar(chave))
            {
                chave.Dispose();
                return null;
            }
            return new AssinaturaDoAparelho(chave);
        }
        catch (CryptographicException) { return null; }
        catch (PlatformNotSupportedException) { return null; }
    }

    // Assinar nao precisa exportar: o ECDsaCng opera dentro do armazenador.
    // Se a privada sai com export liberado, a chave nao serve; ela NAO e'
    // reescrita, porque a reescrita trocaria a publica que este aparelho ja'
    // anunciou.
    [SupportedOSPlatform("windows")]
    private static bool PodeExportar(CngKey chave)
    {
        try
        {
            chave.Export(CngKeyBlobFormat.EccPrivateBlob);
            return true;
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// Os 65 bytes do ponto em SEC1: 0x04 || X || Y.
    /// </summary>
    public byte[] PublicaX963()
    {
        var p = _ecdsa.ExportParameters(false);
        var q = p.Q;
        var bytes = new byte[1 + q.X!.Length + q.Y!.Length];
        bytes[0] = 0x04;
        q.X.CopyTo(bytes, 1);
        q.Y.CopyTo(bytes, 1 + q.X.Length);
        return bytes;
    }

    public string PublicaB64() =>
        Convert.ToBase64String(PublicaX963());

    /// <summary>
    /// Assina o texto. `IeeeP1363FixedFieldConcatenation` e' r||s zero-prefixado
    /// ate' 32+32 bytes, fixo em qualquer assinatura.
    /// </summary>
    public string Assinar(string texto) =>
        Convert.ToBase64String(_ecdsa.SignData(
            Encoding.UTF8.GetBytes(texto),
            HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation));

    /// <summary>
    /// O par de assinatura para o livro, sobre esta chave.
    /// </summary>
    public ParDeAssinatura ParaOLivro() => new(_ecdsa);

    public void Dispose() { _ecdsa.Dispose(); _chave?.Dispose(); }
}

/// <summary>
/// O material de um aparelho que ja tem conta: o id, a epoca, a publica de
/// acordo e o par da assinatura.
/// </summary>
public sealed class IdentidadeDaConta
{
    public string ValvotraId { get; }
    public uint Epoca { get; }
    public string PkAcordo { get; }
    public ParDeAssinatura ParDeAssinatura { get; }

    public IdentidadeDaConta(string valvotraId, uint epoca,
        string pkAcordoB64, ParDeAssinatura parDeAssinatura)
    {
        ValvotraId = valvotraId;
        Epoca = epoca;
        PkAcordo = pkAcordoB64;
        ParDeAssinatura = parDeAssinatura;
    }

    /// <summary>
    /// A publica de acordo desta conta.
    /// </summary>
    public string PkAcordoB64() => PkAcordo;

    /// <summary>
    /// A publica de assinatura desta conta, em base64.
    /// </summary>
    public string PkAssinaturaB64() => ParDeAssinatura.PublicaB64();

    /// <summary>
    /// Confere se as publicas do cartao desta identidade sao validas.
    /// </summary>
    public bool MaterialCoerente() => Cartao().PublicasValidas();

    /// <summary>
    /// A identidade publica, pronta para o arquivo de perfil; a privada daqui
    /// nao vai a lugar nenhum.
    /// </summary>
    public CartaoDoAparelho Cartao() => new(ValvotraId, Epoca, PkAcordoB64(), PkAssinaturaB64());
}

/// <summary>
/// A identidade publica desta conta neste aparelho. So' carta publica: nenhuma
/// privada passa por este tipo.
/// </summary>
public sealed record CartaoDoAparelho(
    string ValvotraId, uint Epoca, string PkAcordo, string PkAssinatura)
{
    /// <summary>As duas publicas sao validas.</summary>
    public bool PublicasValidas() =>
        ValidaAut.PublicaEhValida(PkAcordo) && ValidaAut.PublicaEhValida(PkAssinatura);
}
