/*
 * Four decisions a P3 step can take; Autorizar is the zero default.
 */
namespace Valvotra.Autorizacao;

public enum DecisaoP3
{
    Autorizar,
    Negar,
    Remover,
    Pedir,
}
