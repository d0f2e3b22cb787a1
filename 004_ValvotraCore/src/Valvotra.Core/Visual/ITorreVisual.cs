namespace Valvotra.Core.Visual;

/// <summary>
/// Uma torre de modelo visual carregada.
/// </summary>
public interface ITorreVisual : IDisposable
{
    TipoDeTorre Tipo { get; }

    /// <summary>
    /// Two inputs, floats or long ids; Tipo tells which tower answers.
    /// </summary>
    float[] Inferir(ReadOnlySpan<float> entrada);

    float[] InferirIds(ReadOnlySpan<long> ids);
}
