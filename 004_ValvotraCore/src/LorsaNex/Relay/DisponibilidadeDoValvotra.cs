/*
 * Tri-state availability; Desconhecida is the enum default, value zero.
 */
namespace LorsaNex.Relay;

internal enum DisponibilidadeDoValvotra
{
    Desconhecida,
    Disponivel,
    Indisponivel,
}
