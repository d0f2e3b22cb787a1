namespace LorsaNex.Par;

/// <summary>
/// Resultado do envio do pedido de licença.
///
/// Negócio e infraestrutura não disputam a mesma saída: uma recusa e uma rede partida
/// são valores distintos e pedem tratamentos distintos.
/// </summary>
internal abstract record ResultadoDoEnvio
{
    private ResultadoDoEnvio() { }

    /// <summary>O pedido chegou.</summary>
    internal sealed record Enviado(bool JaTinha) : ResultadoDoEnvio;

    /// <summary>
    /// O Valvotra conversou e disse não. É definitiva: não se repete no segundo servidor.
    /// </summary>
    internal sealed record Recusado(byte Decisao) : ResultadoDoEnvio;

    /// <summary>O canal não levou o pedido. Isto sim justifica tentar o outro servidor.</summary>
    internal sealed record Indisponivel() : ResultadoDoEnvio;

    /// <summary>
    /// O pedido chegou mas o Valvotra não confirmou a tempo. Não é "indisponível".
    /// </summary>
    internal sealed record SemConfirmacao() : ResultadoDoEnvio;

    /// <summary>
    /// O envio foi cancelado. Não é recusa do Valvotra.
    /// </summary>
    internal sealed record Cancelado() : ResultadoDoEnvio;

    internal sealed record Falhou(string Porque) : ResultadoDoEnvio;
}
