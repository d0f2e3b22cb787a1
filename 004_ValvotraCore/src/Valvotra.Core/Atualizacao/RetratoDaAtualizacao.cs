namespace Valvotra.Core.Atualizacao;

/// <summary>
/// Retrato do estado da atualização: canal, situação, se o aviso deve ser mostrado,
/// até quando foi adiado, fase e progresso do download, erro, última consulta,
/// se o instalador está pronto e a geração do manifesto.
/// </summary>
public sealed record RetratoDaAtualizacao(
    string? Canal,
    SituacaoDaAtualizacao Situacao,
    bool MostrarAviso,
    DateTimeOffset? AdiadoAte,
    string? Fase,
    long Baixado,
    long Total,
    string? Erro,
    DateTimeOffset? UltimaConsulta,
    bool InstaladorPronto,
    long? Geracao);
