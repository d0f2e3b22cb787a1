/*
 * Byte-backed cancel reasons, with zero kept for an unknown reason.
 */
namespace LorsaNex.Par;

internal enum MotivoDeCancelamento : byte
{
    Desconhecido = 0,
    PedidoDoUsuario = 1,
    Encerrando = 2,
}
