/*
 * Byte tags for catalog frames: request, fragment and abort.
 */
namespace LorsaNex.Par;

internal enum TipoDeQuadroDeCatalogo : byte
{
    Pedido = 1,
    Fragmento = 2,
    Aborto = 3,
}
