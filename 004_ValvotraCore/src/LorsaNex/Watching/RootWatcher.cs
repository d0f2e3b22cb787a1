using LorsaNex.Walking;

namespace LorsaNex.Watching;

/// <summary>
/// A ponte entre o sistema de arquivos de verdade e o mapa de mudanças. Todo
/// evento passa pela política: se a política nega, o evento não existe.
/// Quando o sistema estoura, o transbordo é sinalizado.
/// </summary>
/// <remarks>
/// <para>
/// O IncludeSubdirectories vale para a árvore inteira: um diretório criado
/// depois do arranque também é observado.
/// </para>
/// <para>
/// O buffer de 64KB é o teto que o Windows aceita. O que acontece acima dele é o
/// evento de erro (o OnError), e o watcher sinaliza o transbordo.
/// </para>
/// </remarks>
internal sealed class RootWatcher : IDisposable
{
    private const int BufferSize = 65536;

    private readonly FileSystemWatcher _watcher;
    private readonly PathPolicy _policy;
    private readonly string _rootPath;
    private readonly Action<FileChange> _onChange;
    private readonly Action _onOverflow;

    internal RootWatcher(
        string rootPath, PathPolicy policy,
        Action<FileChange> onChange,
        Action onOverflow)
    {
        _policy = policy;
        _rootPath = rootPath;
        _onChange = onChange;
        _onOverflow = onOverflow;
        // FileSystemWatcher throws here if rootPath is not an existing directory.
        _watcher = new FileSystemWatcher(rootPath)
        {
            IncludeSubdirectories = true,
            InternalBufferSize = BufferSize,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName
                         | NotifyFilters.Size | NotifyFilters.LastWrite,
        };
        // These handlers run on thread-pool threads, not on the thread that called Start.
        _watcher.Created += OnCreated;
        _watcher.Changed += OnChanged;
        _watcher.Deleted += OnDeleted;
        _watcher.Renamed += OnRenamed;
        _watcher.Error += OnError;
    }

    internal void Start() => _watcher.EnableRaisingEvents = true;

    public void Dispose()
    {
        _watcher.EnableRaisingEvents = false;
        _watcher.Created -= OnCreated;
        _watcher.Changed -= OnChanged;
        _watcher.Deleted -= OnDeleted;
        _watcher.Renamed -= OnRenamed;
        _watcher.Error -= OnError;
        _watcher.Dispose();
    }

    /// <summary>
    /// Directory.Exists reads the disk when the handler runs. A directory that is already gone by
    /// then is reported as FileCreated.
    /// </summary>
    private void OnCreated(object sender, FileSystemEventArgs e)
        => Publish(e.FullPath, Directory.Exists(e.FullPath)
            ? FileChangeKind.DirectoryTouched : FileChangeKind.FileCreated);

    private void OnChanged(object sender, FileSystemEventArgs e)
    {
        // Um diretório que existe não é mudança de arquivo: não cai no mapa — a criação
        // de diretório já chega por Created.
        if (Directory.Exists(e.FullPath))
            return;
        Publish(e.FullPath, FileChangeKind.FileTouched);
    }
    private void OnDeleted(object sender, FileSystemEventArgs e) => Publish(e.FullPath, FileChangeKind.PathRemoved);
    private void OnRenamed(object sender, RenamedEventArgs e)
    {
        // A rename becomes a removal plus an arrival, so the coalescer drops whatever was pending
        // under the old name.
        Publish(e.OldFullPath, FileChangeKind.PathRemoved);
        Publish(e.FullPath, Directory.Exists(e.FullPath)
            ? FileChangeKind.DirectoryTouched : FileChangeKind.FileCreated);
    }

    /// <summary>
    /// Every watcher error, not only a buffer overflow, reaches the caller as the overflow signal.
    /// </summary>
    private void OnError(object sender, ErrorEventArgs e) => _onOverflow();

    private void Publish(string fullPath, FileChangeKind kind)
    {
        var dir = kind == FileChangeKind.DirectoryTouched;
        // A removed path can no longer be checked on disk, so it passes if the policy accepts it
        // as either a directory or a file.
        if (kind == FileChangeKind.PathRemoved
            ? _policy.AllowsPath(fullPath, isDirectory: true)
              || _policy.AllowsPath(fullPath, isDirectory: false)
            : _policy.Protecao(_rootPath, fullPath, dir, false) is null)
            _onChange(new FileChange(fullPath, kind));
    }
}
