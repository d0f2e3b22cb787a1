namespace Valvotra.Core.Visual;

/// <summary>
/// Os fatos pelos quais o pintador decide se pergunta ao serviço visual.
/// </summary>
/// <param name="EscopoIncluiEsteComputador">O escopo inclui este computador?</param>
/// <param name="AparelhosRemotosNoEscopo">Quantos aparelhos remotos o escopo cobre — a conta, nunca os aparelhos.</param>
/// <param name="VisualPodeBuscar">O modelo visual pode buscar neste computador (ativado e com modelos completos)?</param>
public readonly record struct ContextoDaBusca(
    bool EscopoIncluiEsteComputador,
    int AparelhosRemotosNoEscopo,
    bool VisualPodeBuscar);
