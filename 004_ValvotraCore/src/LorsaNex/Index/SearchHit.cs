/*
 * Carries one search hit: row key, title, relative and absolute paths, folder name, snippet and a
 * SearchMatch value.
 */
namespace LorsaNex.Index;

internal readonly record struct SearchHit(string RowKey, string Title, string RelativePath, string FolderName, string AbsolutePath, string Snippet, SearchMatch MatchedIn);
