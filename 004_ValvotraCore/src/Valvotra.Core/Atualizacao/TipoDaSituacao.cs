/*
 * Update situations, from EmDia through Obrigatoria; EmDia is the zero default.
 */
namespace Valvotra.Core.Atualizacao;

public enum TipoDaSituacao
{
    EmDia,
    Disponivel,
    DisponivelOpcional,
    ObrigatoriaEmBreve,
    Obrigatoria,
}
