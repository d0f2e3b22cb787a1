namespace LorsaNex.Par;

/// <summary>Os cabeçalhos que assinam um pedido HTTP deste aparelho; <see cref="Aplicar"/> os põe no pedido.</summary>
internal sealed record CabecalhosDoPedido(IReadOnlyDictionary<string, string> Valores)
{
    internal void Aplicar(HttpRequestMessage pedido)
    {
        foreach (var (nome, valor) in Valores)
        {
            pedido.Headers.Remove(nome);
            pedido.Headers.TryAddWithoutValidation(nome, valor);
        }
    }
}
