/*
 * Names the kinds of account; SemAssinatura, value zero, is the default.
 */
namespace Valvotra.Core.Apresentacao;

public enum TipoDaConta
{
    SemAssinatura,
    TesteGratuito,
    Stripe,
    Apple,
    GooglePlay,
    OutroProvedor,
    Cortesia,
}
