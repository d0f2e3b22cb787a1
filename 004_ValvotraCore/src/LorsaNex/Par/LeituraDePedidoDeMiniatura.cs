/*
 * Lists the five outcomes that reading a thumbnail request can report.
 */
namespace LorsaNex.Par;

internal enum LeituraDePedidoDeMiniatura
{
    Valido,
    Invalido,
    FormatoNaoSuportado,
    Ok,
    ConversaoNecessaria,
}
