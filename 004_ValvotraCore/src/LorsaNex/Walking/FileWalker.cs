namespace LorsaNex.Walking;

internal sealed class WalkDiagnostics
{
    internal int UnreadableFolders { get; private set; }
    internal int UnreadableFiles { get; private set; }
    internal int SkippedLinks { get; private set; }
    internal int DepthLimitReached { get; private set; }
    internal int SkippedByPolicy { get; private set; }

    internal void NoteUnreadableFolder() => UnreadableFolders++;
    internal void NoteUnreadableFile() => UnreadableFiles++;
    internal void NoteSkippedLink() => SkippedLinks++;
    internal void NoteDepthLimitReached() => DepthLimitReached++;
    internal void NoteSkippedByPolicy() => SkippedByPolicy++;
}

internal sealed class FileWalker
{
    private const int DefaultMaxDepth = 64;

    private readonly int _maxDepth;
    private readonly PathPolicy _policy;

    internal FileWalker(int maxDepth = DefaultMaxDepth, PathPolicy? policy = null)
    {
        _maxDepth = maxDepth;
        _policy = policy ?? PathPolicy.Default;
    }

    internal IEnumerable<DiscoveredFile> Walk(string folderPath, WalkDiagnostics? diagnostics = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folderPath);
        if (File.Exists(folderPath))
        {
            throw new IOException($"'{folderPath}' é um arquivo, não uma pasta.");
        }

        var root = new DirectoryInfo(folderPath);
        if (!root.Exists)
        {
            throw new DirectoryNotFoundException($"Pasta não encontrada: {folderPath}");
        }

        return WalkCore(root, diagnostics ?? new WalkDiagnostics());
    }

    private IEnumerable<DiscoveredFile> WalkCore(DirectoryInfo root, WalkDiagnostics diagnostics)
    {
        string rootPath = root.FullName;
        var pending = new Stack<(DirectoryInfo Directory, int Depth)>();
        pending.Push((root, 0));

        while (pending.Count > 0)
        {
            var (directory, depth) = pending.Pop();
            var entries = ReadEntries(directory, diagnostics);
            if (entries is null)
            {
                continue;
            }

            entries.Sort((left, right) => string.CompareOrdinal(left.Name, right.Name));
            var subdirectories = new List<DirectoryInfo>();

            foreach (var entry in entries)
            {
                var attributes = entry.Attributes;
                if ((attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0)
                {
                    continue;
                }

                if (entry is DirectoryInfo subdirectory)
                {
                    if (IsLink(subdirectory, attributes))
                    {
                        diagnostics.NoteSkippedLink();
                        continue;
                    }
                    if (!_policy.AllowsDirectory(subdirectory.FullName))
                    {
                        diagnostics.NoteSkippedByPolicy();
                        continue;
                    }
                    if (_policy.Protecao(rootPath, subdirectory.FullName, isDirectory: true) is not null)
                    {
                        diagnostics.NoteSkippedByPolicy();
                        continue;
                    }
                    if (depth + 1 > _maxDepth)
                    {
                        diagnostics.NoteDepthLimitReached();
                        continue;
                    }

                    subdirectories.Add(subdirectory);
                    continue;
                }

                if (entry is not FileInfo file)
                {
                    continue;
                }

                if (!_policy.AllowsFileName(file.Name))
                {
                    diagnostics.NoteSkippedByPolicy();
                    continue;
                }

                var described = TryDescribe(file, attributes, rootPath, diagnostics);
                if (described is not null)
                {
                    yield return described.Value;
                }
            }

            for (int index = subdirectories.Count - 1; index >= 0; index--)
            {
                pending.Push((subdirectories[index], depth + 1));
            }
        }
    }

    private static List<FileSystemInfo>? ReadEntries(DirectoryInfo directory, WalkDiagnostics diagnostics)
    {
        try
        {
            return [.. directory.EnumerateFileSystemInfos()];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            diagnostics.NoteUnreadableFolder();
            return null;
        }
    }

    private static bool IsLink(DirectoryInfo directory, FileAttributes attributes)
    {
        if ((attributes & FileAttributes.ReparsePoint) == 0)
        {
            return false;
        }

        try
        {
            return directory.LinkTarget is not null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return true;
        }
    }

    private static DiscoveredFile? TryDescribe(
        FileInfo file, FileAttributes attributes, string rootPath, WalkDiagnostics diagnostics)
    {
        try
        {
            string relativePath = Path.GetRelativePath(rootPath, file.FullName);
            if (Path.DirectorySeparatorChar != '/')
            {
                relativePath = relativePath.Replace(Path.DirectorySeparatorChar, '/');
            }

            return new DiscoveredFile(
                AbsolutePath: file.FullName,
                RelativePath: relativePath,
                Title: file.Name,
                Signature: FileSignature.For(file),
                IsCloudOnly: CloudFileProbe.IsCloudOnly(attributes),
                Tamanho: file.Length,
                ModificadoEm: new DateTimeOffset(file.LastWriteTimeUtc, TimeSpan.Zero).ToUnixTimeMilliseconds());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            diagnostics.NoteUnreadableFile();
            return null;
        }
    }
}
