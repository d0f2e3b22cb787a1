namespace LorsaNex.Par;

/// <summary>
/// Kinds of negotiation message: offer, answer, candidate and refusal.
/// </summary>
internal enum TipoDeNegociacao
{
    Oferta,
    Resposta,
    Candidato,
    Recusa,
}
