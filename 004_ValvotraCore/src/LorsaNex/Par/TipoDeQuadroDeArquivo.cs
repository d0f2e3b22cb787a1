/*
 * Byte tags for file-channel frames, numbered one through thirteen without gaps, covering
 * requests, chunks, offers and print control.
 */
namespace LorsaNex.Par;

internal enum TipoDeQuadroDeArquivo : byte
{
    Pedido = 1,
    Inicio = 2,
    Chunk = 3,
    Fim = 4,
    Erro = 5,
    Cancela = 6,
    PedidoAutorizado = 7,
    PedidoDeMiniatura = 8,
    Oferta = 9,
    RespostaDaOferta = 10,
    ConfirmacaoDeGravacao = 11,
    ControleDeImpressao = 12,
    OfertaDeImpressao = 13,
}
