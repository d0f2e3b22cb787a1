namespace Valvotra.Core.Visual;

/// <summary>
/// Em que ponto a inferência está, quando o aparelho avisa.
/// </summary>
public enum FaseDaInferencia
{
    /// <summary>
    /// Desconhecida is the zero value, so an unset phase is unknown, not waiting.
    /// </summary>
    Desconhecida,
    /// <summary>A execução ainda não respondeu (pré-aquecimento).</summary>
    EsperandoOModelo,
    /// <summary>A execução respondeu; a consulta trabalha agora.</summary>
    Calculando,
}
