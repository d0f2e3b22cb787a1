/*
 * Byte tags for search frames: request, result and cancel.
 */
namespace LorsaNex.Par;

internal enum TipoDeQuadroDeBusca : byte
{
    Pedido = 1,
    Resultado = 2,
    Cancela = 3,
}
