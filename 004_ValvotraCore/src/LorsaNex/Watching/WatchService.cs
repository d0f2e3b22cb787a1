/*
 * Keeps one file-system watcher per folder id and routes each watcher's change and overflow
 * callbacks into that folder's coalescer. A background pump wakes every 250 ms and hands the index
 * worker either the drained changes or, after an overflow, a full-scan request. One lock guards
 * the root table. Pump gathers its work under that lock and calls the worker outside it. Start
 * must be called before the pump runs; Dispose stops the thread and then disposes every watcher.
 */
using LorsaNex.Indexing;
using LorsaNex.Walking;

namespace LorsaNex.Watching;

internal sealed class WatchService : IDisposable
{
    private static readonly TimeSpan PumpInterval = TimeSpan.FromMilliseconds(250);

    private readonly IndexWorker _worker;
    private readonly PathPolicy _policy;
    private readonly Thread _pump;
    private readonly Dictionary<string, WatchedRoot> _roots = new();
    private readonly Lock _gate = new();
    private readonly CancellationTokenSource _stopping = new();

    internal WatchService(IndexWorker worker, PathPolicy? policy = null)
    {
        _worker = worker;
        _policy = policy ?? PathPolicy.Default;
        _pump = new Thread(PumpLoop)
        {
            IsBackground = true,
            Name = "valvotra-vigilancia",
            Priority = ThreadPriority.BelowNormal
        };
    }

    internal int WatchedCount
    {
        get { using (_gate.EnterScope()) return _roots.Count; }
    }

    internal void Start() => _pump.Start();

    internal bool Watch(string folderId, string rootPath)
    {
        using var scope = _gate.EnterScope();
        // A folder id that is already watched counts as success, and the first root path is kept;
        // the new path is ignored.
        if (_roots.ContainsKey(folderId)) return true;

        RootWatcher watcher;
        try
        {
            watcher = new RootWatcher(
                rootPath,
                _policy,
                change => Note(folderId, change, DateTime.UtcNow),
                () => NoteOverflow(folderId));
            watcher.Start();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }

        _roots[folderId] = new WatchedRoot(folderId, rootPath, watcher, new ChangeCoalescer());
        return true;
    }

    internal void Unwatch(string folderId)
    {
        using var scope = _gate.EnterScope();
        if (_roots.Remove(folderId, out var root)) root.Watcher.Dispose();
    }

    internal IReadOnlyList<string> WatchedRoots()
    {
        using var scope = _gate.EnterScope();
        return [.. _roots.Values.Select(root => root.RootPath)];
    }

    /// <summary>
    /// Changes for an id that is not in the table, such as one already unwatched, are dropped.
    /// </summary>
    internal void Note(string folderId, FileChange change, DateTime now)
    {
        using var scope = _gate.EnterScope();
        if (_roots.TryGetValue(folderId, out var root)) root.Changes.Note(change, now);
    }

    internal void Pump(DateTime now)
    {
        List<(WatchedRoot Root, IReadOnlyList<FileChange> Changes, bool ForceFullScan)> ready = [];
        using (_gate.EnterScope())
        {
            foreach (var root in _roots.Values)
            {
                // After an overflow, pending changes are cleared and an empty list goes out with
                // the full-scan flag, because the whole root is rescanned.
                bool overflow = root.Changes.TakeOverflow();
                if (overflow) root.Changes.Clear();
                ready.Add((root, overflow ? [] : root.Changes.Drain(now), overflow));
            }
        }

        // Runs outside the lock, so watcher callbacks can keep noting changes while the worker is
        // called.
        foreach (var (root, changes, forceFullScan) in ready)
        {
            if (forceFullScan) _worker.EnqueueFullScan(root.FolderId, root.RootPath);
            else _worker.EnqueueChanges(root.FolderId, root.RootPath, changes);
        }
    }

    public void Dispose()
    {
        _stopping.Cancel();
        // Waits at most five seconds; if the thread is still running, the watchers are disposed
        // anyway.
        if (_pump.IsAlive) _pump.Join(TimeSpan.FromSeconds(5));
        using (_gate.EnterScope())
        {
            foreach (var root in _roots.Values) root.Watcher.Dispose();
            _roots.Clear();
        }
        _stopping.Dispose();
    }

    private void NoteOverflow(string folderId)
    {
        using var scope = _gate.EnterScope();
        if (_roots.TryGetValue(folderId, out var root)) root.Changes.NoteOverflow();
    }

    private void PumpLoop()
    {
        while (!_stopping.IsCancellationRequested)
        {
            // Waiting on the cancellation handle lets Dispose wake the loop at once instead of
            // after the full interval.
            _ = _stopping.Token.WaitHandle.WaitOne(PumpInterval);
            if (_stopping.IsCancellationRequested) return;
            Pump(DateTime.UtcNow);
        }
    }

    private sealed record WatchedRoot(string FolderId, string RootPath, RootWatcher Watcher, ChangeCoalescer Changes);
}
