/*
 * States of the coordinator; NaoIniciado, value zero, is the default.
 */
namespace Valvotra.Core.Visual;

public enum EstadoDoCoordenador
{
    NaoIniciado,
    AguardandoAgent,
    Consultando,
    Exibindo,
    Encerrado,
}
