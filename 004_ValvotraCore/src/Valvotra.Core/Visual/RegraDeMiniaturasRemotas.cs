/*
 * Holds the version string of the remote thumbnail rule as one constant.
 */
namespace Valvotra.Core.Visual;

internal static class RegraDeMiniaturasRemotas
{
    internal const string Versao = "valvotra-miniaturas-pesquisador-v2";
}
