namespace LorsaNex.Ipc;

/// <summary>Corpo do frame <c>miniatura.remota</c>: continua a transferência iniciada em
/// <c>miniatura.pedir</c>. A principal pode ser profunda no assíncrono; <c>miniatura.dados</c>
/// volta encerrado para a mesma execução IPC.</summary>
/// <param name="TransferId">Identidade opaca da transferência gerada pela principal.</param>
/// <param name="Estado">Uma das constantes <c>miniatura.estado</c>.</param>
/// <param name="JpegBase64">Imagem já reduzida quando a cota da principal aprova; nunca o original.</param>
/// <param name="Largura">Largura final da imagem auditada.</param>
/// <param name="Altura">Altura final da imagem auditada.</param>
/// <param name="Assinatura">Metadado de autorização preservado pela principal.</param>
/// <param name="Motivo">Motivo seguro da recusa/falha/cancelamento.</param>
internal sealed record AgentMiniaturaRemotaPayload(
    string TransferId,
    string Estado,
    string? JpegBase64 = null,
    int Largura = 0,
    int Altura = 0,
    string? Assinatura = null,
    string? Motivo = null)
{
    /// <summary>
    /// These are the values for Estado. The record never checks Estado, so any other string passes
    /// through unchanged.
    /// </summary>
    internal const string Recebida = "recebida";
    /// <summary>
    /// Recusada, Falhou and Cancelada are the outcomes Motivo explains. When no image is sent,
    /// Largura and Altura stay at their default of 0.
    /// </summary>
    internal const string Recusada = "recusada";
    internal const string Falhou = "falhou";
    internal const string Cancelada = "cancelada";
}
