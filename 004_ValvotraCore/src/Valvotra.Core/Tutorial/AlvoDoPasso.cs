namespace Valvotra.Core.Tutorial;

/// <summary>
/// Para que o anel aponta em cada passo.
/// </summary>
internal enum AlvoDoPasso
{
    /// <summary>
    /// BoasVindas is the zero value, so an unset step targets the welcome.
    /// </summary>
    BoasVindas,
    AdicionarPasta,
    Indexacao,
    Autorizacao,
    Aparelhos,
    Busca,
    Explorar,
    Privacidade,
}
