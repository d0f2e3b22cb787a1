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

        /// <summary>O primeiro escalar do texto; um substituto solitário vira U+FFFD (como no .NET Core).</summary>
        public static System.Buffers.OperationStatus DecodeFromUtf16(ReadOnlySpan<char> origem, out Rune escalar, out int lidos)
        {
            if (origem.IsEmpty) { escalar = new Rune(0xFFFD); lidos = 0; return System.Buffers.OperationStatus.NeedMoreData; }
            if (origem.Length > 1 && char.IsSurrogatePair(origem[0], origem[1]))
            {
                escalar = new Rune(char.ConvertToUtf32(origem[0], origem[1])); lidos = 2; return System.Buffers.OperationStatus.Done;
            }
            if (char.IsSurrogate(origem[0])) { escalar = new Rune(0xFFFD); lidos = 1; return System.Buffers.OperationStatus.InvalidData; }
            escalar = new Rune(origem[0]); lidos = 1; return System.Buffers.OperationStatus.Done;
        }

        public static System.Globalization.UnicodeCategory GetUnicodeCategory(Rune escalar) =>
            System.Globalization.CharUnicodeInfo.GetUnicodeCategory(escalar.ToString(), 0);

        public static Rune ToLowerInvariant(Rune escalar) => new(char.ConvertToUtf32(escalar.ToString().ToLowerInvariant(), 0));
    }

    /// <summary>O <c>SpanAction&lt;char, ReadOnlySpan&lt;char&gt;&gt;</c> do .NET 9+ (estado ref struct).</summary>
    public delegate void AcaoSobreOTexto(Span<char> destino, ReadOnlySpan<char> estado);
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

    extension(string)
    {
        /// <summary><c>string.Create</c> com um trecho de texto como estado.</summary>
        public static string Create(int tamanho, ReadOnlySpan<char> estado, System.Text.AcaoSobreOTexto acao)
        {
            var destino = new char[tamanho];
            acao(destino, estado);
            return new string(destino);
        }
    }

    extension(Guid)
    {
        /// <summary><c>new Guid(bytes, bigEndian: true)</c> do .NET 8+: os três primeiros campos na ordem de rede.</summary>
        public static Guid DeBytesBigEndian(ReadOnlySpan<byte> bytes)
        {
            var b = bytes.Slice(0, 16).ToArray();
            Array.Reverse(b, 0, 4); Array.Reverse(b, 4, 2); Array.Reverse(b, 6, 2);
            return new Guid(b);
        }
    }

    extension(Guid guid)
    {
        /// <summary><c>TryWriteBytes(destino, bigEndian, out escritos)</c> do .NET 8+.</summary>
        public bool TryWriteBytes(Span<byte> destino, bool bigEndian, out int escritos)
        {
            escritos = 0;
            if (destino.Length < 16) return false;
            var b = guid.ToByteArray();
            if (bigEndian) { Array.Reverse(b, 0, 4); Array.Reverse(b, 4, 2); Array.Reverse(b, 6, 2); }
            b.AsSpan().CopyTo(destino);
            escritos = 16;
            return true;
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
