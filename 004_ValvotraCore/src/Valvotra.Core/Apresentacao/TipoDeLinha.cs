/*
 * Kinds of line state; Nenhuma, value zero, is the default.
 */
namespace Valvotra.Core.Apresentacao;

public enum TipoDeLinha
{
    Nenhuma,
    Pendente,
    Autorizado,
    NaoAprovavel,
}
