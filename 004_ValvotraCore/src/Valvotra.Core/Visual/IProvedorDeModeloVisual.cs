namespace Valvotra.Core.Visual;

/// <summary>
/// O que o provedor sabe fazer com o envelope.
/// </summary>
public interface IProvedorDeModeloVisual
{
    /// <summary>
    /// Os bytes do envelope aceito.
    /// </summary>
    Task<byte[]> BytesDoEnvelopeAsync(CancellationToken ct);

    /// <summary>
    /// Baixa o arquivo do artefato para <c>destino</c>, informando o progresso.
    /// </summary>
    Task BaixarParaAsync(ArquivoDoArtefato arquivo, string destino, Action<double> progresso, CancellationToken ct);
}
