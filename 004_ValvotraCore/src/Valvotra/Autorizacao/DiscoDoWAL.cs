using System.Runtime.InteropServices;

namespace Valvotra.Autorizacao;

/// <summary>
/// O disco de verdade do WAL: flush do arquivo até o meio físico, troca
/// atômica por rename e sincronização do diretório (fsync no Unix; no Windows
/// o NTFS registra a troca de nome no próprio journal).
/// </summary>
public sealed class DiscoDoWAL : IAoDisco
{
    public static IAoDisco Atual { get; } = new DiscoDoWAL();

    public bool Arquivo(FileStream fs)
    {
        try { fs.Flush(flushToDisk: true); return true; }
        catch (IOException) { return false; }
    }

    /// <summary>Sincroniza o diretório dado, ou o de um arquivo dado.</summary>
    public bool Diretorio(string caminho)
    {
        var dir = Directory.Exists(caminho) ? caminho : Path.GetDirectoryName(Path.GetFullPath(caminho));
        if (string.IsNullOrEmpty(dir)) return false;
        if (OperatingSystem.IsWindows()) return Directory.Exists(dir);
        var fd = open(dir, 0 /* O_RDONLY */);
        if (fd < 0) return false;
        try { return fsync(fd) == 0; }
        finally { close(fd); }
    }

    public (bool destaque, bool entrada) SubstituirDuravel(string temporario, string destino, Action? antesDoSync = null)
    {
        try { File.Move(temporario, destino, overwrite: true); }
        catch (IOException) { return (false, false); }
        catch (UnauthorizedAccessException) { return (false, false); }
        antesDoSync?.Invoke();
        return (true, Diretorio(destino));
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int open([MarshalAs(UnmanagedType.LPUTF8Str)] string caminho, int flags);

    [DllImport("libc", SetLastError = true)]
    private static extern int fsync(int fd);

    [DllImport("libc")]
    private static extern int close(int fd);
}
