/*
 * Where a choice came from: first time, saved, or unreadable save.
 */
namespace LorsaNex.Par;

internal enum ProcedenciaDaEscolha
{
    PrimeiraVez,
    Salva,
    NaoFoiPossivelLer,
}
