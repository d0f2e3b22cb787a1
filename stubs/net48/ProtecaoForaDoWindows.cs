// Só no build net48 (a janela no Mono): o mesmo substituto da DPAPI de stubs/Dpapi/ProtecaoForaDoWindows.cs (AES-GCM com
// a chave do usuário em LocalApplicationData/Valvotra/protecao-do-usuario.chave, 0600), escrito com o que o .NET
// Framework tem: a janela e o agente (net10.0) leem e gravam o mesmo arquivo, no mesmo formato (nonce ‖ tag ‖ cifrado).
using System.Runtime.InteropServices;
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
            using var arquivo = new FileStream(caminho, FileMode.CreateNew, FileAccess.Write);
            // Só o dono lê, antes de a chave ser escrita (o FileStreamOptions.UnixCreateMode do original).
            if (chmod(caminho, 0x180) != 0)
                throw new IOException("Não deu para restringir a chave ao usuário: errno " + Marshal.GetLastWin32Error());
            arquivo.Write(chave, 0, chave.Length);
            return chave;
        }
        catch (IOException) when (File.Exists(caminho) && new FileInfo(caminho).Length == 32)
        {
            // Outro processo criou a chave primeiro: vale a dele.
            return File.ReadAllBytes(caminho);
        }
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int chmod(string caminho, uint modo);
}
