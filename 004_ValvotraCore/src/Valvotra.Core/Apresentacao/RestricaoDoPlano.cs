/*
 * Pairs a plan-restriction message with the action offered alongside it.
 */
namespace Valvotra.Core.Apresentacao;

public sealed record RestricaoDoPlano(string Texto, AcaoDoUsoRemoto Acao);
