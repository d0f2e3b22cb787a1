using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using LorsaNex.Walking;
using Valvotra.Core.AssistenteDePastas;

namespace Valvotra.App;

/// <summary>
/// Os locais conhecidos do usuário no Windows: são as pastas que o Valvotra oferece de cara no Assistente.
///
/// Cada um acha o caminho pelo Windows, diz se a pasta existe e se fica bloqueada: a que não pode ser
/// oferecida (pela <c>PathPolicy.Default</c>) entra cinza e intocável.
/// </summary>
internal static class LocaisDoWindows
{
    /// <summary>Identificador da pasta conhecida de Downloads: <c>UserProfile\Downloads</c> é um palpite e erra quando o usuário move a pasta.</summary>
    static readonly Guid PastaDeDownloads = new Guid("374DE290-123F-4565-9164-39C4925E467B");

    [DllImport("shell32.dll")]
    static extern int SHGetKnownFolderPath(ref Guid pasta, uint opcoes, IntPtr token, out IntPtr caminho);

    /// <summary>As quatro pastas conhecidas na ordem em que a janela as oferece.</summary>
    internal static IReadOnlyList<LocalConhecido> Ler()
    {
        return new[]
        {
            Local(PastaConhecida.Documentos, Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)),
            Local(PastaConhecida.Downloads, Downloads()),
            Local(PastaConhecida.Imagens, Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)),
            Local(PastaConhecida.AreaDeTrabalho, Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)),
        };
    }

    /// <summary>Se algo pode virar a raiz de uma busca, sem olhar proteção.</summary>
    internal static bool PodeSerPasta(string caminho) => PathPolicy.Default.PodeSerRaiz(caminho);

    /// <summary>
    /// Se pode ser oferecida como raiz: pode ser pasta e não cai em proteção nenhuma da <see cref="PathPolicy"/>.
    /// </summary>
    internal static bool PodeSerOferecida(string caminho)
    {
        // Both checks must pass. Protecao returning anything non-null is enough to block the
        // folder.
        return PathPolicy.Default.PodeSerRaiz(caminho) && PathPolicy.Default.Protecao(null, caminho, isDirectory: true) == null;
    }

    static LocalConhecido Local(PastaConhecida qual, string? caminho)
    {
        // A blank path yields an entry that neither exists nor is blocked, because both flags are
        // false.
        if (string.IsNullOrWhiteSpace(caminho))
        {
            return new LocalConhecido(qual, null, false, false);
        }
        bool existe;
        try
        {
            existe = Directory.Exists(caminho);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
        {
            existe = false;
        }
        // Blocked is computed from the path even when the folder does not exist.
        return new LocalConhecido(qual, caminho, existe, !PodeSerOferecida(caminho));
    }

    static string? Downloads()
    {
        try
        {
            var pasta = PastaDeDownloads;
            // Success needs both HRESULT 0 and a non-null pointer. The shell allocates the string,
            // so it is freed with CoTaskMem even when the copy throws.
            if (SHGetKnownFolderPath(ref pasta, 0, IntPtr.Zero, out var caminho) == 0 && caminho != IntPtr.Zero)
            {
                try { return Marshal.PtrToStringUni(caminho); } finally { Marshal.FreeCoTaskMem(caminho); }
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
        {
            // Windows sem a API das pastas conhecidas: cai no palpite do perfil.
        }
        var perfil = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // An empty profile gives null, which Local turns into an entry with no path.
        return perfil.Length == 0 ? null : Path.Combine(perfil, "Downloads");
    }
}
