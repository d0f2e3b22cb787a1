/*
 * Reasons a peer refuses input, with Nenhum as no refusal.
 */
namespace LorsaNex.Par;

internal enum MotivoDeRecusaNoPar
{
    Nenhum,
    SidInesperado,
    ComecoNoMeio,
    ForaDeSequencia,
    TotalMudou,
    GrandeDemais,
}
