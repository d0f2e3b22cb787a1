// Só no build net48 (a janela no Mono): mais membros do .NET 5+ que faltam ao .NET Framework 4.8 (assinatura ECDSA no
// formato IEEE P1363, o segredo bruto do ECDH entregue ao BouncyCastle, alvo de links simbólicos, escalares Unicode,
// WebSocket com vetores). Cada um faz o mesmo que o original.
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;

namespace System.Security.Cryptography
{
    public enum DSASignatureFormat
    {
        IeeeP1363FixedFieldConcatenation = 0,
        Rfc3279DerSequence = 1,
    }
}

namespace System.Text
{
    /// <summary>Um escalar Unicode (o <c>Rune</c> do .NET Core), só com o que o código usa.</summary>
    public readonly struct Rune
    {
        public Rune(int value) => Value = value;
        public int Value { get; }
        public override string ToString() => char.ConvertFromUtf32(Value);
    }
}

internal static class ApisQueFaltamAoNet48Parte2
{
    extension(ECDsa chave)
    {
        // O ECDsa do .NET Framework já assina e confere no formato IEEE P1363 (r ‖ s).
        public byte[] SignData(byte[] dados, HashAlgorithmName resumo, DSASignatureFormat formato) =>
            formato == DSASignatureFormat.IeeeP1363FixedFieldConcatenation
                ? chave.SignData(dados, resumo)
                : throw new NotSupportedException("Só o formato IEEE P1363 no .NET Framework.");

        public bool VerifyData(byte[] dados, byte[] assinatura, HashAlgorithmName resumo, DSASignatureFormat formato) =>
            formato == DSASignatureFormat.IeeeP1363FixedFieldConcatenation
                ? chave.VerifyData(dados, assinatura, resumo)
                : throw new NotSupportedException("Só o formato IEEE P1363 no .NET Framework.");
    }

    extension(ECDiffieHellman chave)
    {
        /// <summary>A coordenada X do ponto compartilhado (o segredo bruto), calculada pelo BouncyCastle.</summary>
        public byte[] DeriveRawSecretAgreement(ECDiffieHellmanPublicKey outra)
        {
            var minha = chave.ExportParameters(true);
            var dela = outra.ExportParameters();
            var curva = ECNamedCurveTable.GetByOid(new Org.BouncyCastle.Asn1.DerObjectIdentifier(minha.Curve.Oid.Value
                ?? throw new CryptographicException("Curva sem OID.")));
            var dominio = new ECDomainParameters(curva);
            var acordo = new ECDHBasicAgreement();
            acordo.Init(new ECPrivateKeyParameters(new BigInteger(1, minha.D), dominio));
            var ponto = curva.Curve.CreatePoint(new BigInteger(1, dela.Q.X), new BigInteger(1, dela.Q.Y));
            var segredo = acordo.CalculateAgreement(new ECPublicKeyParameters(ponto, dominio));
            return Org.BouncyCastle.Utilities.BigIntegers.AsUnsignedByteArray(acordo.GetFieldSize(), segredo);
        }
    }

    extension(CngProvider)
    {
        public static CngProvider MicrosoftPlatformCryptoProvider => new("Microsoft Platform Crypto Provider");
    }

    extension(string texto)
    {
        public IEnumerable<System.Text.Rune> EnumerateRunes()
        {
            for (var i = 0; i < texto.Length; i++)
            {
                if (char.IsSurrogatePair(texto, i)) { yield return new System.Text.Rune(char.ConvertToUtf32(texto, i)); i++; }
                else yield return new System.Text.Rune(char.IsSurrogate(texto[i]) ? 0xFFFD : texto[i]);
            }
        }
    }

    extension(FileSystemInfo info)
    {
        /// <summary>O alvo do link simbólico, como está gravado; nulo se não é link.</summary>
        public string? LinkTarget
        {
            get
            {
                if (!info.Exists || (info.Attributes & FileAttributes.ReparsePoint) == 0) return null;
                var buffer = new byte[4096];
                var n = readlink(info.FullName, buffer, buffer.Length);
                return n <= 0 ? null : System.Text.Encoding.UTF8.GetString(buffer, 0, n);
            }
        }

        public FileSystemInfo? ResolveLinkTarget(bool returnFinalTarget)
        {
            var alvo = info.LinkTarget;
            if (alvo is null) return null;
            var dir = Path.GetDirectoryName(info.FullName.TrimEnd(Path.DirectorySeparatorChar)) ?? "/";
            for (var voltas = 0; ; voltas++)
            {
                var cheio = Path.GetFullPath(Path.Combine(dir, alvo));
                FileSystemInfo proximo = info is DirectoryInfo ? new DirectoryInfo(cheio) : new FileInfo(cheio);
                if (!returnFinalTarget) return proximo;
                var seguinte = proximo.LinkTarget;
                if (seguinte is null) return proximo;
                if (voltas > 40) throw new IOException("Too many levels of symbolic links: " + info.FullName);
                dir = Path.GetDirectoryName(cheio) ?? "/";
                alvo = seguinte;
            }
        }
    }

    extension(WebSocket socket)
    {
        public Task<WebSocketReceiveResult> ReceiveAsync(byte[] buffer, CancellationToken token) =>
            socket.ReceiveAsync(new ArraySegment<byte>(buffer), token);

        public Task SendAsync(byte[] bytes, WebSocketMessageType tipo, bool fim, CancellationToken token) =>
            socket.SendAsync(new ArraySegment<byte>(bytes), tipo, fim, token);
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int readlink(string caminho, byte[] buffer, int tamanho);
}
