/*
 * Reasons a path is protected: by itself, an ancestor, its target or location.
 */
namespace LorsaNex.Walking;

internal enum MotivoDeProtecao
{
    PastaDoValvotra,
    AppData,
    AntepassadoOculto,
    AntepassadoDeSistema,
    AntepassadoLink,
    Oculto,
    DeSistema,
    PoliticaDeCaminho,
    AlvoOculto,
    AlvoDeSistema,
    ProcessoDoMac,
    DiretorioDoSistema,
}
