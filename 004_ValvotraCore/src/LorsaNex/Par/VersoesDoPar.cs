/*
 * Version string identifying the peer readiness protocol, v2.
 */
namespace LorsaNex.Par;

internal static class VersoesDoPar
{
    internal const string Prontidao = "valvotra-par-prontidao-v2";
}
