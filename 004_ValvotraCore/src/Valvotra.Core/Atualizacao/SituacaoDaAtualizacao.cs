using System;
using System.Collections.Generic;

namespace Valvotra.Core.Atualizacao;

/// <summary>O que uma consulta resolveu — e o motivo, em texto, que a janela mostra.</summary>
public sealed record SituacaoDaAtualizacao(
    TipoDaSituacao Tipo,
    int BuildInstalado,
    int? BuildDisponivel,
    string? VersaoDisponivel,
    IReadOnlyList<string> Notas,
    bool RemotoBloqueado,
    bool AplicativoBloqueado,
    string? Motivo,
    string? Mensagem,
    DateTimeOffset? ObrigatoriaDesde,
    bool PodeAdiar,
    bool PodeInstalar,
    string? PorQueNaoPodeInstalar,
    bool ManifestoVencido,
    string? Recurso = null)
{
    /// <summary>Em dia, sem nada para mostrar.</summary>
    public static SituacaoDaAtualizacao Nada(int instalado) =>
        new(TipoDaSituacao.EmDia, instalado, null, null, Array.Empty<string>(), false, false, null, null, null, false, false, null, false);
}
