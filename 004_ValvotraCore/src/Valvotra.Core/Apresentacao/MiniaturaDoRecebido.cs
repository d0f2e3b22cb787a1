namespace Valvotra.Core.Apresentacao;

/// <summary>
/// A miniatura de um arquivo recebido: só é decodificado o que tem extensão conhecida e cabe no
/// limite de tamanho; qualquer falha de leitura ou decodificação devolve null.
/// </summary>
internal static class MiniaturaDoRecebido {
    /// <summary>Acima deste tamanho o arquivo não é decodificado.</summary>
    internal const long LimiteBytes = 40_000_000;

    /// <summary>As extensões que são decodificadas para miniatura.</summary>
    private static readonly HashSet<string> Decodificaveis = new(StringComparer.OrdinalIgnoreCase) {
        ".jpg", ".jpeg", ".png", ".bmp", ".gif",
    };

    /// <summary>As extensões que contam como arquivo de imagem.</summary>
    private static readonly HashSet<string> Imagens = new(StringComparer.OrdinalIgnoreCase) {
        ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".heic", ".heif", ".webp", ".tif", ".tiff",
    };

    /// <summary>Se o nome tem extensão de imagem.</summary>
    internal static bool EhImagem(string nome) => Imagens.Contains(Path.GetExtension(nome));

    /// <summary>Se o nome tem uma extensão que é decodificada para miniatura.</summary>
    internal static bool Decodificavel(string nome) => Decodificaveis.Contains(Path.GetExtension(nome));

    /// <summary>
    /// A miniatura do arquivo: só o que é decodificável pelo nome, existe, não está vazio e cabe no
    /// limite chega ao decodificador.
    /// </summary>
    internal static T? Gerar<T>(string caminho, Func<System.IO.Stream, T> decodificar) where T : class
    {
        try {
            // The extension is checked before touching the disk. Names like .heic count as images
            // in EhImagem but never get a thumbnail.
            if (!Decodificavel(caminho)) {
                return null;
            }

            var fi = new FileInfo(caminho);
            // Exactly 40,000,000 bytes still passes; 40,000,001 does not.
            if (!fi.Exists || fi.Length == 0 || fi.Length > LimiteBytes) {
                return null;
            }

            // Sharing Write and Delete leaves another writer free to keep filling or remove the
            // file. Its length may then differ from the one checked above.
            using var s = new FileStream(
                caminho, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            // The stream is disposed when Gerar returns, so the decoder must finish reading inside
            // this call. Its listed exceptions also become null; any other propagates.
            return decodificar(s);
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or OutOfMemoryException or InvalidOperationException or NotSupportedException or System.Runtime.InteropServices.ExternalException) {
            // Arquivo que não pode ser lido ou decodificado fica sem miniatura.
            return null;
        }
    }
}
