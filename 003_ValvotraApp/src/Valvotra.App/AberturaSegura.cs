namespace Valvotra.App;

/// <summary>
/// Antes de abrir um arquivo pelo caminho do índice: o armazenamento onde ele fica (a raiz do caminho: a unidade, o
/// compartilhamento, o disco externo) está ligado e o arquivo está lá. Um caminho malformado ou sem permissão conta
/// como indisponível.
/// </summary>
internal static class AberturaSegura
{
    internal static bool EstaAcessivel(string caminho)
    {
        try
        {
            var completo = Path.GetFullPath(caminho);
            var raiz = Path.GetPathRoot(completo);
            return !string.IsNullOrEmpty(raiz) && Directory.Exists(raiz) && File.Exists(completo);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or IOException
                                      or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return false;
        }
    }
}
