/*
 * Joins last-write UTC ticks and byte length with a pipe, so ticks 100 and length 5 give "100|5".
 */
namespace LorsaNex.Walking;

internal static class FileSignature
{
    internal const int VersaoDoExtrator = 1;

    internal static string For(DateTime lastWriteTimeUtc, long length) =>
        $"{lastWriteTimeUtc.Ticks}|{length}";

    internal static string For(FileInfo file) =>
        For(file.LastWriteTimeUtc, file.Length);
}
