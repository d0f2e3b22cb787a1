namespace Valvotra.Core.Apresentacao;

/// <summary>
/// Por que a porta de uma busca protegida não abriu. Cada tela fala a seu
/// modo, mas as duas falam do MESMO motivo.
/// </summary>
public enum MotivoDaPorta
{
    /// <summary>
    /// Aberta is the zero value, so an unset motive reads as open; keep it first.
    /// </summary>
    Aberta,
    /// <summary>Ainda não há conta.</summary>
    SemConta,
    SemIdentificadores,
    LivroNaoAbriu,
    SemChaveDeAssinatura,
    MaterialIncompleto,
}
