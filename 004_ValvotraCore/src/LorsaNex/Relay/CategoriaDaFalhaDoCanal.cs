/*
 * Broad categories of channel failure: token, network, silence, protocol.
 */
namespace LorsaNex.Relay;

internal enum CategoriaDaFalhaDoCanal
{
    Token,
    Rede,
    Silencio,
    Protocolo,
}
