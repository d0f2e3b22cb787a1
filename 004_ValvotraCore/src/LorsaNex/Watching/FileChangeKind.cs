/*
 * Kinds of file-system change reported: created, touched, removed, directory touched.
 */
namespace LorsaNex.Watching;

internal enum FileChangeKind
{
    FileCreated,
    FileTouched,
    PathRemoved,
    DirectoryTouched,
}
