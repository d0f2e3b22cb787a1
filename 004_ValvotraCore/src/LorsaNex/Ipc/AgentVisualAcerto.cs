namespace LorsaNex.Ipc;

/// <summary>Um acerto do corpo do frame <c>visual.buscar-imagem</c>: nunca imagem nem
/// miniatura, só onde está e quão parecido é.</summary>
internal sealed record AgentVisualAcerto(
    /// <summary>Pasta (Folder.Id) do acerto — a identidade estável da busca.</summary>
    string FolderId,
    /// <summary>Caminho relativo à raiz da pasta monitorada — nunca o caminho completo
    /// local do titular (isolamento do tenant por desenho).</summary>
    string CaminhoRelativo,
    // Similaridade do acerto com a imagem buscada.
    double Similaridade);

/// <summary>Corpo do frame <c>visual.buscar-imagem</c>: acertos por similaridade decrescente
/// e os totais computados sobre as entradas CANDIDATAS dos selecionados — quem não é
/// candidato ignorou a comparação, exatamente como a detecção remota ignora o que não
/// entende.</summary>
internal sealed record AgentVisualBuscaPayload(
    long Geracao,
    IReadOnlyList<AgentVisualAcerto> Acertos,
    int TotalComparado,
    /// <summary>Duração da comparação no agente, em milissegundos — só para a telemetria
    /// legada que o painel já exibe.</summary>
    long DuracaoMs,
    /// <summary>Por que a comparação não aconteceu inteira (ex.: travada pela CPU);
    /// <c>null</c> quando rodou a fatia cheia. Os acertos e o totalComparado já refletem o
    /// parcial — a página junta o retorno com o aviso, nunca o descarta como erro.</summary>
    string? Indisponivel = null,
    /// <summary>Marcador opaco de continuação (fatia parcial): a página seguinte que o
    /// painel pede no mesmo token da operação, sem refazer nada. <c>null</c> quando o
    /// varrimento acabou.</summary>
    string? Cursor = null,
    /// <summary>Há mais candidatos além desta página.</summary>
    bool HaMais = false);
