// Substituto do armazenamento de chaves do Windows (CNG: CngKey no provedor de software, nomeada,
// por usuário, criada com ExportPolicy.None) fora do Windows. Cada chave P-256 mora num arquivo 0600
// em LocalApplicationData/Valvotra/chaves, protegido pelo substituto da DPAPI (stubs/Dpapi).
// Como no CNG, a privada nunca é entregue por estas chaves: quem as usa só acorda e assina.
// Só é chamado quando OperatingSystem.IsWindows() é falso. No net48 (a janela no Mono, sem curvas elípticas na BCL), a
// curva P-256 é a do BouncyCastle (stubs/net48/CurvaP256.cs): mesmo arquivo, mesma pública, mesmo segredo bruto.
using System.Security.Cryptography;
using System.Text;
using LorsaNex.Conta;

namespace LorsaNex.E2EE;

internal static class ChavesForaDoWindows
{
    /// <summary>O rótulo de <see cref="IChavePrivadaDoAparelho.OndeMora"/> das chaves deste armazenamento.</summary>
    internal const string OndeMora = "arquivo-protegido";

    /// <summary>Abre a chave de nome <paramref name="nome"/> ou, sem ela, cria e grava uma nova.</summary>
    internal static ECParameters? AbrirOuCriar(string nome)
    {
        if (Abrir(nome) is { } existente) return existente;
        var caminho = Caminho(nome);
#if NETFRAMEWORK
        var parametros = CurvaP256.Gerar();
#else
        using var nova = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var parametros = nova.ExportParameters(true);
#endif
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(caminho)!);
#if NETFRAMEWORK
            // No net48 da janela não há FileStreamOptions: o dono só, pelo chmod, antes de escrever.
            using (var arquivo = new FileStream(caminho, FileMode.CreateNew, FileAccess.Write))
            {
                if (chmod(caminho, 0x180) != 0)
                    throw new IOException("não deu para restringir a chave ao dono: " + caminho);
#else
            using (var arquivo = new FileStream(caminho, new FileStreamOptions
                   {
                       Mode = FileMode.CreateNew,
                       Access = FileAccess.Write,
                       UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
                   }))
            {
#endif
                arquivo.Write(ProtecaoForaDoWindows.Proteger(parametros.D!));
            }
            return parametros;
        }
        catch (IOException) when (File.Exists(caminho))
        {
            // Outro processo criou a chave primeiro: vale a dele.
            return Abrir(nome);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Abre a chave que já existe; nula quando não há ou quando não se deixa ler.</summary>
#if NETFRAMEWORK
    [System.Runtime.InteropServices.DllImport("libc", SetLastError = true)]
    private static extern int chmod(string caminho, uint modo);
#endif

    internal static ECParameters? Abrir(string nome)
    {
        var caminho = Caminho(nome);
        if (!File.Exists(caminho)) return null;
        try
        {
            var d = ProtecaoForaDoWindows.Desproteger(File.ReadAllBytes(caminho));
            // A pública sai da privada, como o CNG a guarda junto.
#if NETFRAMEWORK
            return CurvaP256.ComPublica(d);
#else
            using var ecdh = ECDiffieHellman.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, D = d });
            return ecdh.ExportParameters(true);
#endif
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException)
        {
            return null;
        }
    }

    // O nome da chave vira nome de arquivo: o que não for letra, dígito, '-' ou '_' sai em hex.
    private static string Caminho(string nome)
    {
        var arquivo = new StringBuilder();
        foreach (var c in nome)
        {
            if (char.IsAsciiLetterOrDigit(c) || c is '-' or '_') arquivo.Append(c);
            else arquivo.Append('%').Append(((int)c).ToString("x4"));
        }
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            "Valvotra", "chaves", arquivo + ".chave");
    }
}

/// <summary>A chave de acordo de um aparelho, guardada por <see cref="ChavesForaDoWindows"/>.</summary>
internal sealed class ChaveEmArquivo : IChavePrivadaDoAparelho
{
#if NETFRAMEWORK
    // Sem ECDiffieHellman no Mono: a privada fica aqui e o acordo sai do BouncyCastle.
    private readonly ECParameters _parametros;

    private ChaveEmArquivo(ECParameters parametros) => _parametros = parametros;

    public byte[] Publica => Ponto.Fechar(_parametros.Q);

    public byte[] Acordo(byte[] publicaDele)
    {
        var (x, y) = Ponto.Abrir(publicaDele);
        return CurvaP256.Acordo(_parametros.D!, new ECPoint { X = x, Y = y });
    }

    public void Dispose() => CryptographicOperations.ZeroMemory(_parametros.D);
#else
    private readonly ECDiffieHellman _ecdh;

    private ChaveEmArquivo(ECParameters parametros)
    {
        _ecdh = ECDiffieHellman.Create(parametros);
        CryptographicOperations.ZeroMemory(parametros.D);
    }
#endif

    internal static ChaveEmArquivo? AbrirOuCriar(string nome) =>
        ChavesForaDoWindows.AbrirOuCriar(nome) is { } p ? new ChaveEmArquivo(p) : null;

    internal static ChaveEmArquivo? Abrir(string nome) =>
        ChavesForaDoWindows.Abrir(nome) is { } p ? new ChaveEmArquivo(p) : null;

#if !NETFRAMEWORK
    public byte[] Publica => Ponto.Fechar(_ecdh.ExportParameters(false).Q);
#endif

    // Como a do CNG criada sem exportação: a privada não sai.
    public byte[]? PrivadaExportavel => null;

    public string OndeMora => ChavesForaDoWindows.OndeMora;
#if !NETFRAMEWORK

    public byte[] Acordo(byte[] publicaDele)
    {
        using var dele = Ponto.ImportarPublica(publicaDele);
        return _ecdh.DeriveRawSecretAgreement(dele.PublicKey);
    }

    public void Dispose() => _ecdh.Dispose();
#endif

}
