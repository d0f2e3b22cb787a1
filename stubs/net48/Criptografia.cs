// Só no build net48 (a janela no Mono): AesGcm e HKDF do .NET Core, que o .NET Framework não tem (e o AesGcm do Mono
// 6.8 lança PlatformNotSupportedException). Os dois entregam o trabalho ao BouncyCastle.Cryptography, que roda no Mono.
// Mesmo formato do original: AES-GCM com nonce de 12 bytes e tag separada; HKDF da RFC 5869.
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace System.Security.Cryptography;

public sealed class AesGcm : IDisposable
{
    private readonly byte[] _chave;

    public AesGcm(byte[] key, int tagSizeInBytes)
    {
        if (key.Length is not (16 or 24 or 32)) throw new CryptographicException("Specified key is not a valid size for this algorithm.");
        _chave = (byte[])key.Clone();
        // The tag size is kept without the range check .NET makes in this constructor, which
        // throws ArgumentException outside 12 to 16 bytes. A bad size is only met later, at
        // Encrypt or Decrypt.
        TagSizeInBytes = tagSizeInBytes;
    }

    public AesGcm(ReadOnlySpan<byte> key, int tagSizeInBytes) : this(key.ToArray(), tagSizeInBytes) { }

    public int? TagSizeInBytes { get; }

    public void Encrypt(byte[] nonce, byte[] plaintext, byte[] ciphertext, byte[] tag, byte[]? associatedData = null) =>
        Encrypt(nonce.AsSpan(), plaintext, ciphertext, tag, associatedData);

    public void Encrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> plaintext, Span<byte> ciphertext, Span<byte> tag,
        ReadOnlySpan<byte> associatedData = default)
    {
        if (ciphertext.Length != plaintext.Length) throw new ArgumentException("Plaintext and ciphertext must have the same length.");
        var gcm = Novo(true, nonce, tag.Length, associatedData);
        var saida = new byte[gcm.GetOutputSize(plaintext.Length)];
        var n = gcm.ProcessBytes(plaintext.ToArray(), 0, plaintext.Length, saida, 0);
        gcm.DoFinal(saida, n);
        saida.AsSpan(0, plaintext.Length).CopyTo(ciphertext);
        saida.AsSpan(plaintext.Length, tag.Length).CopyTo(tag);
    }

    public void Decrypt(byte[] nonce, byte[] ciphertext, byte[] tag, byte[] plaintext, byte[]? associatedData = null) =>
        Decrypt(nonce.AsSpan(), ciphertext, tag, plaintext, associatedData);

    public void Decrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> tag, Span<byte> plaintext,
        ReadOnlySpan<byte> associatedData = default)
    {
        if (ciphertext.Length != plaintext.Length) throw new ArgumentException("Plaintext and ciphertext must have the same length.");
        var gcm = Novo(false, nonce, tag.Length, associatedData);
        var entrada = new byte[ciphertext.Length + tag.Length];
        ciphertext.CopyTo(entrada);
        tag.CopyTo(entrada.AsSpan(ciphertext.Length));
        var saida = new byte[gcm.GetOutputSize(entrada.Length)];
        try
        {
            var n = gcm.ProcessBytes(entrada, 0, entrada.Length, saida, 0);
            gcm.DoFinal(saida, n);
        }
        catch (Org.BouncyCastle.Crypto.InvalidCipherTextException)
        {
            plaintext.Clear();
            throw new AuthenticationTagMismatchException();
        }
        saida.AsSpan(0, ciphertext.Length).CopyTo(plaintext);
    }

    private GcmBlockCipher Novo(bool cifrar, ReadOnlySpan<byte> nonce, int tag, ReadOnlySpan<byte> aad)
    {
        if (TagSizeInBytes is int esperado && tag != esperado) throw new ArgumentException("The specified tag is not a valid size for this algorithm.");
        var gcm = new GcmBlockCipher(new AesEngine());
        // The nonce goes to BouncyCastle at whatever length it has. .NET accepts only 12 bytes and
        // throws ArgumentException for any other length.
        gcm.Init(cifrar, new AeadParameters(new KeyParameter(_chave), tag * 8, nonce.ToArray(), aad.ToArray()));
        return gcm;
    }

    public void Dispose() => Array.Clear(_chave, 0, _chave.Length);
}

/// <summary>A tag do AES-GCM não confere (o tipo do .NET Core; deriva de CryptographicException como lá).</summary>
public class AuthenticationTagMismatchException : CryptographicException
{
    public AuthenticationTagMismatchException() : base("The computed authentication tag did not match the input authentication tag.") { }
}

public static class HKDF
{
    public static byte[] DeriveKey(HashAlgorithmName hashAlgorithmName, byte[] ikm, int outputLength, byte[]? salt = null, byte[]? info = null)
    {
        var saida = new byte[outputLength];
        DeriveKey(hashAlgorithmName, ikm, saida, salt ?? Array.Empty<byte>(), info ?? Array.Empty<byte>());
        return saida;
    }

    public static void DeriveKey(HashAlgorithmName hashAlgorithmName, ReadOnlySpan<byte> ikm, Span<byte> output,
        ReadOnlySpan<byte> salt, ReadOnlySpan<byte> info)
    {
        var hkdf = new HkdfBytesGenerator(Resumo(hashAlgorithmName));
        hkdf.Init(new HkdfParameters(ikm.ToArray(), salt.ToArray(), info.ToArray()));
        var saida = new byte[output.Length];
        hkdf.GenerateBytes(saida, 0, saida.Length);
        saida.CopyTo(output);
    }

    public static byte[] Extract(HashAlgorithmName hashAlgorithmName, byte[] ikm, byte[]? salt = null)
    {
        var resumo = Resumo(hashAlgorithmName);
        var hmac = new Org.BouncyCastle.Crypto.Macs.HMac(resumo);
        var s = salt is { Length: > 0 } ? salt : new byte[resumo.GetDigestSize()];
        hmac.Init(new KeyParameter(s));
        hmac.BlockUpdate(ikm, 0, ikm.Length);
        var prk = new byte[hmac.GetMacSize()];
        hmac.DoFinal(prk, 0);
        return prk;
    }

    public static byte[] Expand(HashAlgorithmName hashAlgorithmName, byte[] prk, int outputLength, byte[]? info = null)
    {
        var hkdf = new HkdfBytesGenerator(Resumo(hashAlgorithmName));
        // The prk length is not checked here. .NET throws ArgumentException when the prk is
        // shorter than the hash output.
        hkdf.Init(HkdfParameters.SkipExtractParameters(prk, info ?? Array.Empty<byte>()));
        var saida = new byte[outputLength];
        hkdf.GenerateBytes(saida, 0, outputLength);
        return saida;
    }

    /// <summary>
    /// MD5, which the HKDF of .NET also accepts, is refused here.
    /// </summary>
    private static Org.BouncyCastle.Crypto.IDigest Resumo(HashAlgorithmName nome) =>
        nome == HashAlgorithmName.SHA256 ? new Sha256Digest()
        : nome == HashAlgorithmName.SHA384 ? new Sha384Digest()
        : nome == HashAlgorithmName.SHA512 ? new Sha512Digest()
        : nome == HashAlgorithmName.SHA1 ? new Sha1Digest()
        : throw new CryptographicException($"'{nome.Name}' is not a known hash algorithm.");
}
