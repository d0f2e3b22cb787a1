/*
 * Holds counters for remote thumbnail requests (requests, cache hits, transfers, bytes,
 * cancellations, retained, failures by reason) and renders them as one text line.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Valvotra.Core.Visual;

/// <summary>Espelho prudente das métricas do remoto usado por testes e endurecimento enviado.</summary>
internal sealed record MetricasDeMiniaturasRemotas(int Pedidos, int AcertosDeCache, int Transferencias,
    long BytesRecebidos, int Cancelamentos, IReadOnlyDictionary<string, int> FalhasPorMotivo, int Retidas = 0)
{
    /// <summary>
    /// Failures are ordered by key with ordinal comparison so the text is stable across runs; for
    /// example {"b":2,"a":1} becomes "a:1,b:2", and an empty dictionary prints "0".
    /// </summary>
    internal string LinhaDeDiario() => $"MINIATURAS REMOTAS — pedidos={Pedidos} cache={AcertosDeCache} retidas={Retidas} transferencias={Transferencias} " +
                                       $"bytes={BytesRecebidos} canceladas={Cancelamentos} falhas=" + (FalhasPorMotivo.Count == 0 ? "0" :
                                           string.Join(",", FalhasPorMotivo.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => $"{p.Key}:{p.Value}")));
}
