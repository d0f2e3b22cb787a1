namespace Valvotra.Autorizacao;

/// <summary>
/// Apresentação válida já resolvida por pedido — o resultado que
/// <see cref="ApresentacaoDoPedido.Validar"/> produz depois de conferir o canônico, o cabeçalho,
/// a normalização e a assinatura do cartão.
/// </summary>
public sealed record ApresentacaoValida(string RequestId, string ValvotraId, string Plataforma, string Nome);

/// <summary>
/// Pedido recolhido com a coluna de apresentação bruta, como chegou, para ser validada por
/// <see cref="ApresentacaoDoPedido.ValidasPorPedido"/>.
/// </summary>
public sealed record PedidoRecolhido(SolicitacaoDeEntrada Pedido, string Apresentacao);
