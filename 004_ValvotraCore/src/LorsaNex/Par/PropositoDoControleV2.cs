/*
 * Byte-valued purposes of a v2 control message, numbered from one.
 */
namespace LorsaNex.Par;

internal enum PropositoDoControleV2 : byte
{
    Prontidao = 1,
    ProvaDeVida = 2,
}
