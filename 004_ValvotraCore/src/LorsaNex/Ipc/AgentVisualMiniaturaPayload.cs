namespace LorsaNex.Ipc;

/// <summary>Corpo do frame <c>visual.miniatura</c>: a prévia reduzida de um acerto, sob
/// demanda, codificada em base64 (o pipe não tem binário cru) e
/// reduzida ao lado exigido pela página.</summary>
internal sealed record AgentVisualMiniaturaPayload(
    /// <summary>Pasta guarda dona da imagem.</summary>
    string FolderId,
    /// <summary>Caminho relativo à raiz da pasta monitorada (imagem do índice).</summary>
    string CaminhoRelativo,
    /// <summary>Lado maior exigido pela página, em pixels lógicos.</summary>
    int Lado,
    /// <summary>Imagem da prévia, codificada em base64.</summary>
    string PngBase64);
