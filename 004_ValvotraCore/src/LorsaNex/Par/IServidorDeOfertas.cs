/*
 * Resolves an offered file per peer and transfer, then takes progress and finish callbacks by
 * rowKey.
 */
using LorsaNex.Arquivo;

namespace LorsaNex.Par;

internal interface IServidorDeOfertas
{
    ArquivoResolvido Resolver(string par, string rowKey, Guid transferId);
    void AoProgredir(string rowKey, long enviados);
    void AoTerminar(string rowKey);
}
