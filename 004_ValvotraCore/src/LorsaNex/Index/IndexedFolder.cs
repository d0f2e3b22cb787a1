/*
 * Holds one indexed folder: id, display name, absolute path, date added, file count and origin,
 * defaulting to "windows".
 */
namespace LorsaNex.Index;

internal readonly record struct IndexedFolder(string Id, string DisplayName, string AbsolutePath, DateTimeOffset DateAdded, long FileCount, string Origin = "windows");
