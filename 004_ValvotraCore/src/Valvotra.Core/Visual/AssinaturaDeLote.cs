using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Valvotra.Core.Visual;

/// <summary>
/// A identidade visível de um lote de resultados, ou de uma página.
///
/// A assinatura muda quando a ordem (ou a composição) dos ids muda, o que
/// permite comparar lotes entre linhas de log.
/// </summary>
public static class AssinaturaDeLote
{
    /// <summary>
    /// A assinatura dos ids na ordem em que chegaram: 16 dígitos
    /// hexadecimais minúsculos do SHA-256 dos ids unidos por quebra de linha.
    /// </summary>
    /// <remarks>
    /// A mesma ordem produz a mesma assinatura em todo o programa. Ids vazios
    /// ou brancos contam na assinatura.
    /// </remarks>
    public static string De(IEnumerable<string> ids)
    {
        ArgumentNullException.ThrowIfNull(ids);
        var bytes = Encoding.UTF8.GetBytes(string.Join("\n", ids));
        return Convert.ToHexStringLower(SHA256.HashData(bytes))[..16];
    }

    /// <summary>
    /// O id dono de uma chave de resultado: nas chaves que começam com "v:", o
    /// resto depois do prefixo; nas demais, a parte depois do primeiro "::".
    /// Chave nula vira vazia.
    /// </summary>
    public static string Id(string chave)
    {
        if (chave is null) return "";
        if (chave.StartsWith("v:", StringComparison.Ordinal)) return chave[2..];
        // Sem "::" a chave inteira é o id.
        var sep = chave.IndexOf("::", StringComparison.Ordinal);
        return sep >= 0 ? chave[(sep + 2)..] : chave;
    }

    /// <summary>
    /// A linha de log de um lote. A assinatura usa os ids nus
    /// (<see cref="Id"/> em cada chave), para a mesma assinatura sair com
    /// formatos de chave diferentes.
    /// </summary>
    public static string Linha(string origem, int pagina, IReadOnlyCollection<string> chaves)
    {
        ArgumentNullException.ThrowIfNull(chaves);
        return string.Create(CultureInfo.InvariantCulture,
            $"lote {origem} · pagina={pagina} · n={chaves.Count} · assinatura={De(chaves.Select(Id))}");
    }
}
