namespace Valvotra.Autorizacao;

/// <summary>
/// Opt-ins da fase do livro, em uma só origem.
/// </summary>
public static class FlagDoLivro
{
    /// <summary>Permanente: os endossos chegam pela troca comum sem transporte paralelo.</summary>
    public const bool ConfiancaPorEndosso = true;

    /// <summary>
    /// Text form of ConfiancaPorEndosso; keep the two saying the same thing.
    /// </summary>
    public const string Proveniencia = "endosso=permanente";
}
