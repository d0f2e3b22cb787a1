/*
 * Kinds of model tower; Nenhuma, value zero, is the default.
 */
namespace Valvotra.Core.Visual;

public enum TipoDeTorre
{
    Nenhuma,
    Imagem,
    Texto,
}
