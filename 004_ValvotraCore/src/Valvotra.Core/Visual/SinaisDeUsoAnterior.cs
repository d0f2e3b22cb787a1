namespace Valvotra.Core.Visual;

/// <summary>
/// Sinais, um por campo, de que a indexacao visual ja foi usada antes.
/// </summary>
/// <param name="PreferenciaJaExiste">Ja ha uma preferencia salva.</param>
/// <param name="JaAtivouAlgumaVez">A indexacao ja foi ativada alguma vez.</param>
/// <param name="RecusouNoCampoAntigo">Recusa registrada no campo antigo.</param>
/// <param name="ModelosInstalados">Os modelos estao instalados.</param>
/// <param name="TemFotoIndexada">Ha ao menos uma foto indexada.</param>
/// <param name="TemPastaRegistrada">Ha ao menos uma pasta registrada.</param>
public readonly record struct SinaisDeUsoAnterior(
    bool PreferenciaJaExiste,
    bool JaAtivouAlgumaVez,
    bool RecusouNoCampoAntigo,
    bool ModelosInstalados,
    bool TemFotoIndexada,
    bool TemPastaRegistrada)
{
    /// <summary>Nenhum sinal de uso anterior.</summary>
    public static SinaisDeUsoAnterior Nenhum { get; } = default;
}
