namespace LorsaNex.Ipc;

/// <summary>
/// Estado da atualização automática em execução no serviço, enviado à interface.
/// </summary>
internal sealed record AgentAtualizacaoPayload(
    string Canal,
    string Tipo,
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
    bool MostrarAviso,
    DateTimeOffset? AdiadoAte,
    string Fase,
    long Baixado,
    long Total,
    string? Erro,
    DateTimeOffset? UltimaConsulta,
    bool InstaladorPronto,
    string? Instalador = null,
    string? Argumentos = null,
    string? Recusa = null,
    string? Recurso = null);
