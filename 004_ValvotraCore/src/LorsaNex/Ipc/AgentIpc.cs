/*
 * Immutable record carrying an id, a list of destinations and optional candidates.
 */
namespace LorsaNex.Ipc;

/// <summary>
/// Candidatos is null unless the caller supplies it.
/// </summary>
internal sealed record AgentEnvioPayload(
    string EnvioId,
    IReadOnlyList<AgentDestinoDeEnvio> Destinos,
    IReadOnlyList<AgentCandidatoDeEnvio>? Candidatos = null);
