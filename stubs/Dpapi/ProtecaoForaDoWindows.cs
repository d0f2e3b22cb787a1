// Substituto da DPAPI do Windows (System.Security.Cryptography.ProtectedData, escopo do usuário)
// fora do Windows: AES-GCM com uma chave por usuário, num arquivo 0600 criado na primeira vez em
// LocalApplicationData/Valvotra. Só é chamado quando OperatingSystem.IsWindows() é falso.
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
            using var arquivo = new FileStream(caminho, new FileStreamOptions
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.Write,
                UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
            });
            arquivo.Write(chave);
            return chave;
        }
        catch (IOException) when (File.Exists(caminho))
        {
            // Outro processo criou a chave primeiro: vale a dele.
            return File.ReadAllBytes(caminho);
        }
    }
}
