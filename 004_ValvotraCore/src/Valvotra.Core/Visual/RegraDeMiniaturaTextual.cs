using System;
using System.Linq;

namespace Valvotra.Core.Visual;

/// <summary>
/// Regras para pedir a miniatura de uma imagem que entrou no resultado só pelo texto, e não pela
/// busca <c>visual</c>. O pedido nomeia a imagem por <c>raiz::caminho</c>, e o serviço a resolve
/// pela configuração atual.
/// </summary>
public static class RegraDeMiniaturaTextual
{
    /// <summary><c>true</c> quando o nome ou caminho termina numa das extensões de imagem conhecidas.</summary>
    public static bool EhImagem(string nomeOuCaminho)
        => !string.IsNullOrWhiteSpace(nomeOuCaminho)
            && Extensoes.Contains(System.IO.Path.GetExtension(nomeOuCaminho.Trim()));

    /// <summary>
    /// O pedido de uma imagem que veio só pelo texto, ou <c>null</c> quando ele não cabe.
    /// Exige o rowKey na forma <c>raiz::caminho</c>, com o segundo pedaço IGUAL ao caminho pedido
    /// em minúsculas; um caminho com <c>..</c>, com pedaço vazio ou absoluto nunca passa.
    /// </summary>
    public static PedidoDeMiniaturaTextual Local(string rowKey, string caminhoRelativo)
    {
        if (string.IsNullOrEmpty(rowKey) || string.IsNullOrWhiteSpace(caminhoRelativo))
            return null;
        if (!EhImagem(caminhoRelativo))
            return null;
        // Only the first "::" splits, and corte <= 0 rejects an empty root.
        int corte = rowKey.IndexOf("::", StringComparison.Ordinal);
        if (corte <= 0)
            return null;
        string raiz = rowKey[..corte];
        // Splitting on both separators also checks backslash paths. An empty segment catches a
        // leading, trailing or doubled separator.
        if (System.IO.Path.IsPathRooted(caminhoRelativo)
            || caminhoRelativo.Split('/', '\\').Any(p => p == ".." || p.Length == 0))
            return null;
        // The rowKey must match exactly. Example: "fotos::a/b.png" for path "A/B.png". The request
        // keeps the original casing.
        if (!string.Equals(rowKey, raiz + "::" + caminhoRelativo.ToLowerInvariant(), StringComparison.Ordinal))
            return null;
        return new PedidoDeMiniaturaTextual(rowKey, raiz, caminhoRelativo);
    }

    /// <summary>
    /// <c>true</c> quando o resultado não veio da busca visual, tem chave, e o caminho ou o título
    /// nomeia uma imagem.
    /// </summary>
    public static bool RemotaTextual(string achadoEm, string chave, string titulo, string caminho)
        => achadoEm != "visual"
            && !string.IsNullOrEmpty(chave)
            && (EhImagem(caminho) || EhImagem(titulo));

    private static readonly System.Collections.Generic.HashSet<string> Extensoes =
        new(System.StringComparer.OrdinalIgnoreCase)
        { ".png", ".jpg", ".jpeg", ".heic", ".gif", ".bmp", ".webp" };
}
