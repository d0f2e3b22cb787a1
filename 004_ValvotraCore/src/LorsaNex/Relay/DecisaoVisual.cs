/*
 * Display decisions: include, pending, three omission reasons, seed, prepare or respond.
 */
namespace LorsaNex.Relay;

internal enum DecisaoVisual
{
    Incluir,
    Pendente,
    OmitirOffline,
    OmitirSemSuporte,
    OmitirFiltro,
    Semear,
    Preparar,
    Responder,
}
