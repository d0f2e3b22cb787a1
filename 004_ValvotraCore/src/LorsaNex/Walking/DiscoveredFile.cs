/*
 * Value record for one found file; the last two fields default to zero when omitted.
 */
namespace LorsaNex.Walking;

internal readonly record struct DiscoveredFile(
    string AbsolutePath,
    string RelativePath,
    string Title,
    string Signature,
    bool IsCloudOnly,
    long Tamanho = 0,
    long ModificadoEm = 0);
