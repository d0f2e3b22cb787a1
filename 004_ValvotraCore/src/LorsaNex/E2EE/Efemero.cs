using System.Security.Cryptography;

namespace LorsaNex.E2EE;

/// <summary>
/// A chave P-256 de uma sessão só. Serve a um acordo e é destruída nele: é o que dá PFS.
/// </summary>
public sealed class Efemero : IDisposable
{
#if NETFRAMEWORK
    // O Mono nao tem ECDiffieHellman.Create: a privada fica aqui e o acordo sai do BouncyCastle (stubs/net48/CurvaP256.cs).
    private byte[]? _d;

    public Efemero()
    {
        var parametros = CurvaP256.Gerar();
        _d = parametros.D;
        Publica = Ponto.Fechar(parametros.Q);
    }

    /// <summary>Um efêmero já gerado: o número privado cru e a pública x963 dele.</summary>
    public Efemero(byte[] d, byte[] publicaX963)
    {
        Ponto.Abrir(publicaX963);
        var parametros = CurvaP256.ComPublica(d);
        _d = parametros.D;
        Publica = Ponto.Fechar(parametros.Q);
    }

    /// <summary>Ponto público, x963 de 65 bytes.</summary>
    public byte[] Publica { get; }

    /// <summary>Ainda não acordou nem foi destruído.</summary>
    public bool Vivo => Volatile.Read(ref _d) is not null;

    /// <summary>O segredo com a efêmera de lá; a privada daqui morre em seguida, dê certo ou não.</summary>
    public byte[] AcordoEDestruir(byte[] publicaDele)
    {
        var d = Interlocked.Exchange(ref _d, null)
            ?? throw new ErroDoCofre("Efêmero já usado ou destruído.");
        try
        {
            var (x, y) = Ponto.Abrir(publicaDele);
            return CurvaP256.Acordo(d, new ECPoint { X = x, Y = y });
        }
        finally
        {
            CryptographicOperations.ZeroMemory(d);
        }
    }

    public void Destruir()
    {
        if (Interlocked.Exchange(ref _d, null) is { } d) CryptographicOperations.ZeroMemory(d);
    }
#else
    private ECDiffieHellman? _ecdh;

    public Efemero()
    {
        _ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        Publica = Ponto.Fechar(_ecdh.ExportParameters(false).Q);
    }

    /// <summary>Um efêmero já gerado: o número privado cru e a pública x963 dele.</summary>
    public Efemero(byte[] d, byte[] publicaX963)
    {
        var (x, y) = Ponto.Abrir(publicaX963);
        _ecdh = ECDiffieHellman.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            D = d,
            Q = new ECPoint { X = x, Y = y }
        });
        Publica = Ponto.Fechar(_ecdh.ExportParameters(false).Q);
    }

    /// <summary>Ponto público, x963 de 65 bytes.</summary>
    public byte[] Publica { get; }

    /// <summary>Ainda não acordou nem foi destruído.</summary>
    public bool Vivo => Volatile.Read(ref _ecdh) is not null;

    /// <summary>O segredo com a efêmera de lá; a privada daqui morre em seguida, dê certo ou não.</summary>
    public byte[] AcordoEDestruir(byte[] publicaDele)
    {
        var ecdh = Interlocked.Exchange(ref _ecdh, null)
            ?? throw new ErroDoCofre("Efêmero já usado ou destruído.");
        try
        {
            using var dele = Ponto.ImportarPublica(publicaDele);
            return ecdh.DeriveRawSecretAgreement(dele.PublicKey);
        }
        finally
        {
            ecdh.Dispose();
        }
    }

    public void Destruir() => Interlocked.Exchange(ref _ecdh, null)?.Dispose();
#endif

    public void Dispose() => Destruir();

    /// <summary>O formato x963 de 65 bytes (0x04 || X || Y).</summary>
    public static bool PublicaPareceValida(byte[] publica) => publica is { Length: 65 } && publica[0] == 0x04;
}
