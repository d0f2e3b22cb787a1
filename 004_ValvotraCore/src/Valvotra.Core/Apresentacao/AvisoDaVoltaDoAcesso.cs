namespace Valvotra.Core.Apresentacao;


/// <summary>
/// O troco de um plano que volta: decide quando a frase de prontidão se escreve.
/// </summary>
/// <remarks>
/// <para>
/// Guarda o último número de voltas visto. A frase sai uma vez cada vez que o número cresce.
/// </para>
/// <para>
/// Existe à parte da tela para um arquivo só guardar a regra e o teste cobrir.
/// </para>
/// </remarks>
public sealed class AvisoDaVoltaDoAcesso
{
    private int? _base;

    /// <summary>
    /// O que a UI diz, e quando: a frase de prontidão, uma vez por volta — ou <c>null</c>.
    /// </summary>
    /// <remarks>
    /// Sem número, nada muda. O primeiro número, ou um número menor que a base, só recomeça a
    /// base. O mesmo número não fala; um número maior vira a base e fala.
    /// </remarks>
    public string? Observar(int? voltas)
    {
        if (voltas is not { } agora)
            return null;
        if (_base is not { } comeco || agora < comeco)
        {
            _base = agora;
            return null;
        }
        if (agora == comeco)
            return null;
        _base = agora;
        return PermissaoDoUsoRemoto.TextoAcessoVoltou;
    }
}
