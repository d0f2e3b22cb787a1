namespace Valvotra.Core.Visual;

/// <summary>
/// O pedido de busca visual que a camada viva manda ao agente.
/// </summary>
/// <param name="Geracao">Sela o pedido: resposta de outra geracao cai (<see cref="SecaoVisualDaBusca.Aceitar"/>).</param>
/// <param name="Consulta">O caminho do arquivo-exemplo.</param>
/// <remarks>
/// É um record para comparar o pedido que a resposta traz com o que esta aguardando — igualdade por valor.
/// </remarks>
public readonly record struct PedidoVisual(long Geracao, string Consulta);

/// <summary>
/// O proximo lote do pedido: o que veio de antes, e a pergunta do <c>apos</c>.
/// </summary>
/// <param name="Geracao">Sela o pedido: resposta de outra geracao cai (<see cref="SecaoVisualDaBusca.AceitarMais"/>).</param>
/// <param name="Consulta">O caminho do exemplo. Igual ao pedido inicial.</param>
/// <param name="Numero">Numero do pedido de continuacao. Entra na igualdade do record junto com
/// <see cref="Consulta"/>: sem ele um pedido antigo aceitaria o lote de outro pedido sobre o mesmo exemplo.</param>
/// <param name="Apos">A continuacao que o agente devolveu no lote anterior, enviada inteira.</param>
public readonly record struct PedidoVisualDeMais(long Geracao, string Consulta, long Numero, string Apos);
