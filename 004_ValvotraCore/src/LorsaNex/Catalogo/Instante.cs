using System;

namespace LorsaNex.Catalogo;

/// <summary>
/// Instantes no catálogo viajam como milissegundos Unix (long).
///
/// Texto de data pode sair diferente em cada lado para o mesmo instante, e o
/// selo de autenticidade cobre os bytes — texto divergente é assinatura que
/// não bate. Número não tem essa divergência: é o mesmo inteiro dos dois
/// lados.
///
/// 0 significa "sem instante".
/// </summary>
internal static class Instante
{
    internal static long EmMilissegundos(DateTimeOffset quando)
        => quando.ToUnixTimeMilliseconds();

    /// <summary>
    /// Zero always reads as "no instant", so an instant exactly at the Unix epoch does not survive
    /// the round trip.
    /// </summary>
    internal static DateTimeOffset? De(long milissegundos)
        => milissegundos == 0 ? null : DateTimeOffset.FromUnixTimeMilliseconds(milissegundos);
}
