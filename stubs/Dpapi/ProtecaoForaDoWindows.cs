// Substituto da DPAPI do Windows (System.Security.Cryptography.ProtectedData, escopo do usuário)
// fora do Windows: AES-GCM com uma chave por usuário, num arquivo 0600 criado na primeira vez em
// LocalApplicationData/Valvotra. Só é chamado quando OperatingSystem.IsWindows() é falso.
// O mesmo arquivo serve ao Agent (net10.0) e à janela no Mono (net48, sem FileStreamOptions).
using System.Security.Cryptography;

namespace LorsaNex.Conta;

internal static class ProtecaoForaDoWindows
{
    private const int Nonce = 12;
    private const int Tag = 16;

    internal static byte[] Proteger(byte[] claro)
    {
        var saida = new byte[Nonce + Tag + claro.Length];
        RandomNumberGenerator.Fill(saida.AsSpan(0, Nonce));
        using var aes = new AesGcm(Chave(), Tag);
        aes.Encrypt(saida.AsSpan(0, Nonce), claro, saida.AsSpan(Nonce + Tag), saida.AsSpan(Nonce, Tag));
        return saida;
    }

    internal static byte[] Desproteger(byte[] protegido)
    {
        if (protegido.Length < Nonce + Tag)
            throw new CryptographicException("Dado protegido curto demais.");
        var claro = new byte[protegido.Length - Nonce - Tag];
        using var aes = new AesGcm(Chave(), Tag);
        aes.Decrypt(protegido.AsSpan(0, Nonce), protegido.AsSpan(Nonce + Tag), protegido.AsSpan(Nonce, Tag), claro);
        return claro;
    }

    private static byte[] Chave()
    {
        var caminho = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            "Valvotra", "protecao-do-usuario.chave");
        if (File.Exists(caminho))
            return File.ReadAllBytes(caminho);

        Directory.CreateDirectory(Path.GetDirectoryName(caminho)!);
        var chave = RandomNumberGenerator.GetBytes(32);
        try
        {
#if NETFRAMEWORK
            using var arquivo = new FileStream(caminho, FileMode.CreateNew, FileAccess.Write);
            // Só o dono lê, antes de a chave ser escrita.
            if (chmod(caminho, 0x180) != 0)
                throw new IOException("Não deu para restringir a chave ao usuário: errno " + System.Runtime.InteropServices.Marshal.GetLastWin32Error());
#else
            using var arquivo = new FileStream(caminho, new FileStreamOptions
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.Write,
                UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
            });
#endif
            arquivo.Write(chave, 0, chave.Length);
            return chave;
        }
        catch (IOException) when (File.Exists(caminho) && new FileInfo(caminho).Length == 32)
        {
            // Outro processo criou a chave primeiro: vale a dele.
            return File.ReadAllBytes(caminho);
        }
    }
#if NETFRAMEWORK

    [System.Runtime.InteropServices.DllImport("libc", SetLastError = true)]
    private static extern int chmod(string caminho, uint modo);
#endif
}
