using System.Globalization;
using Valvotra.Autorizacao;

namespace LorsaNex.Par;

/// <summary>
/// A assinatura de um pedido HTTP deste aparelho com a chave de assinatura que a conta tem no
/// livro: quem, quando e a assinatura de ambos. Sem a chave neste aparelho, o pedido sai sem
/// cabeçalho (como sempre saiu).
/// </summary>
internal static class PedidoDoAparelho
{
    /// <summary>
    /// Assina o pedido de ICE de <paramref name="quem"/>. <paramref name="conta"/> é o <c>sub</c> da
    /// sessão, que dá nome à chave da conta neste aparelho.
    /// </summary>
    internal static CabecalhosDoPedido? AssinarComAChaveDoLivro(string conta, string quem)
    {
        using var chave = AssinaturaDoAparelho.AbrirExistente(conta);
        if (chave is null) return null;
        var quando = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
        return new CabecalhosDoPedido(new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["x-valvotra-quem"] = quem,
            ["x-valvotra-quando"] = quando,
            ["x-valvotra-assinatura"] = chave.Assinar(quem + "|" + quando),
        });
    }
}
