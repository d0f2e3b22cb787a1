/*
 * Reports a file as cloud-only when its attributes carry the offline flag or either of the two
 * recall flags.
 */
namespace LorsaNex.Walking;

internal static class CloudFileProbe
{
    private const FileAttributes RecallOnOpen = (FileAttributes)0x00040000;
    private const FileAttributes RecallOnDataAccess = (FileAttributes)0x00400000;

    internal static bool IsCloudOnly(FileAttributes attributes) =>
        (attributes & (FileAttributes.Offline | RecallOnOpen | RecallOnDataAccess)) != 0;
}
