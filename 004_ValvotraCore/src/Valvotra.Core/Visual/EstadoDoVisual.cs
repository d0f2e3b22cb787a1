/*
 * States of the Visual feature as an enum; NaoAtivado, value zero, is the default.
 */
namespace Valvotra.Core.Visual;

public enum EstadoDoVisual
{
    NaoAtivado,
    VerificandoDisponibilidade,
    Baixando,
    Pausado,
    Verificando,
    Pronto,
    Indexando,
    ParcialmenteIndexado,
    ErroRecuperavel,
    AtualizacaoDisponivel,
}
