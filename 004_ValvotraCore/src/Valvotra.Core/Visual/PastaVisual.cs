/*
 * Holds a folder identifier paired with its absolute path.
 */
namespace Valvotra.Core.Visual;


/// <summary>
/// Record equality compares both strings by value.
/// </summary>
public sealed record PastaVisual(string FolderId, string CaminhoAbsoluto)
{
}
