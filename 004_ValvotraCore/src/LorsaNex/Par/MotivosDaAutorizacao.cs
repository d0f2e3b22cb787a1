/*
 * Kebab-case string codes for authorization states and changes, such as revocation or a changed
 * key, epoch or endorsement.
 */
namespace LorsaNex.Par;

internal static class MotivosDaAutorizacao
{
    internal const string Revogado = "revogado";
    internal const string Autorizado = "autorizado";
    internal const string EpocaMudou = "epoca-mudou";
    internal const string ChaveMudou = "chave-mudou";
    internal const string EndossoMudou = "endosso-mudou";
    internal const string SemAutorizacao = "sem-autorizacao";
}
