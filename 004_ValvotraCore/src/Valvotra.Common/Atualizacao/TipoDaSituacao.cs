namespace Valvotra.Core.Atualizacao;

public enum TipoDaSituacao
{
    EmDia,
    Disponivel,
    ObrigatoriaEmBreve,
    Obrigatoria,
}
