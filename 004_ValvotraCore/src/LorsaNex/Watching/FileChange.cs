namespace LorsaNex.Watching;

/// <summary>
/// A mudança bruta de um caminho, antes de qualquer decisão. Caminho é o completo
/// (raiz + caminho relativo). Sai do fio do sistema de arquivos (RootWatcher).
/// </summary>
internal readonly record struct FileChange(string Path, FileChangeKind Kind);

/// <summary>
/// O que o sistema de arquivos diz ter acontecido. Não é verdade absoluta — é pista pobre que só o scanner confirma.
/// </summary>
internal enum FileChangeKind
{
    FileCreated,
    FileTouched,
    PathRemoved,
    /// <summary>
    /// Drain releases this kind before all others, and Note uses it to drop pending paths
    /// underneath.
    /// </summary>
    DirectoryTouched,
}
