/*
 * Turns a folder id and a relative path into an absolute file path. It returns null when the
 * folder is not among the authorized ones, the path cannot be resolved, the target lands outside
 * the folder root, or the path policy objects.
 */
namespace Valvotra.Core.Visual;

// Resolve o caminho de um arquivo dentro de uma pasta autorizada, passando
// pela política dos caminhos.
public static class CaminhoAutorizado
{
    public static string? Resolver(
        IReadOnlyList<PastaVisual> autorizadas, string folderId, string caminhoRelativo)
    {
        ArgumentNullException.ThrowIfNull(autorizadas);
        if (string.IsNullOrEmpty(folderId) || string.IsNullOrEmpty(caminhoRelativo)
            || Path.IsPathRooted(caminhoRelativo))
        {
            return null;
        }

        PastaVisual? pasta = null;
        // The first folder whose id matches ordinally wins, and any later duplicates are ignored.
        foreach (var candidata in autorizadas)
        {
            if (string.Equals(candidata.FolderId, folderId, StringComparison.Ordinal))
            {
                pasta = candidata;
                break;
            }
        }

        if (pasta is null)
        {
            return null;
        }

        string raiz, alvo, limite;
        try
        {
            raiz = Path.GetFullPath(pasta.CaminhoAbsoluto);
            alvo = Path.GetFullPath(Path.Combine(raiz,
                caminhoRelativo.Replace('/', Path.DirectorySeparatorChar)));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException
            or PathTooLongException or IOException)
        {
            return null;
        }

        // The trailing separator keeps a sibling such as C:\fotos2 from passing as inside
        // C:\fotos. A target equal to the root itself also fails this test.
        limite = raiz.EndsWith(Path.DirectorySeparatorChar)
            ? raiz
            : $"{raiz}{Path.DirectorySeparatorChar}";
        if (!alvo.StartsWith(limite, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Only a null answer from the policy check lets the target through.
        return LorsaNex.Walking.PathPolicy.Default.Protecao(raiz, alvo, isDirectory: false, consultarDisco: true) is null
            ? alvo
            : null;
    }
}
