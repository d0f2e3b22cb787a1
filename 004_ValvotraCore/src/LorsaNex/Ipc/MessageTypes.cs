namespace LorsaNex.Ipc;

internal sealed record WalkPayload(
    int UnreadableFolders,
    int UnreadableFiles,
    int SkippedLinks,
    int DepthLimitReached,

    // Entries left out of the listing by policy, counted apart from the four above.
    // Defaults to zero.
    int SkippedByPolicy = 0);
