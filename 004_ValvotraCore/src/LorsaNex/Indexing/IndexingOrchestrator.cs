/*
 * Holds one indexing pass's counts, a one-shot handle another thread blocks on until the scan
 * completes or fails, and the interface snapshot with its idle default.
 */
using System.IO.Compression;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json;
using LorsaNex.Extraction;
using LorsaNex.Walking;

namespace LorsaNex.Indexing;

internal readonly record struct IndexingReport(int Found, int WithoutExtractor, int Unchanged, int Extracted, int MarkedWithoutText, int Unreadable, int CloudOnly, int Removed);

internal sealed class ScanRequest : IDisposable
{
    /// <summary>
    /// Starts unset; Complete or Fail sets it, releasing every Wait.
    /// </summary>
    private readonly ManualResetEventSlim _done = new(false);

    internal IndexingReport Report { get; private set; }

    internal Exception? Failure { get; private set; }

    internal WalkDiagnostics Walk { get; private set; } = new();

    internal void Complete(IndexingReport report, WalkDiagnostics walk)
    {
        // Results are assigned before the event is set, so a woken waiter reads them.
        Report = report;
        Walk = walk;
        _done.Set();
    }

    internal void Fail(Exception failure)
    {
        Failure = failure;
        _done.Set();
    }

    /// <summary>
    /// Returns false if the timeout passes before Complete or Fail.
    /// </summary>
    internal bool Wait(TimeSpan timeout) => _done.Wait(timeout);

    public void Dispose() => _done.Dispose();
}

/// <summary>
/// Estado reportado a la interfaz.
/// </summary>
internal sealed record IndexSnapshot(
    string? IndexingRoot,
    int Found,
    int Extracted,
    string LastRelativePath,
    DateTimeOffset? LastFinishedAt,
    int Adiados = 0)
{
    /// <summary>
    /// No root, zero counts and no finish time.
    /// </summary>
    internal static IndexSnapshot Idle { get; } = new(null, 0, 0, string.Empty, null, 0);
}
