/*
 * Three reasons something cannot be approved; JaAutorizado is the zero default.
 */
namespace Valvotra.Autorizacao;

public enum MotivoNaoAprovavel
{
    JaAutorizado,
    PrecisaPedirDeNovo,
    IdentidadeDiferente,
}
