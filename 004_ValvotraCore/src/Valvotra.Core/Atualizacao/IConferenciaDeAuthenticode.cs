namespace Valvotra.Core.Atualizacao;

/// <summary>
/// O testemunho criptográfico de que o instalador foi assinado com aquele
/// certificado. O consumidor decide o que fazer com cada veredito.
/// </summary>
public interface IConferenciaDeAuthenticode
{
    /// <summary>
    /// The verdict is evidence only; each caller must handle every outcome itself.
    /// </summary>
    ResultadoDoAuthenticode Conferir(string arquivo);
}
