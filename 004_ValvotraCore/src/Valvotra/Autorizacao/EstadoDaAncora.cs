namespace Valvotra.Autorizacao;

/// <summary>
/// Estado da âncora monótona do catálogo, quando ela foi mostrada a este
/// aparelho.
/// </summary>
public enum EstadoDaAncora
{
    /// <summary>Ainda não recebida (reconstrução completa).</summary>
    Ausente,
    /// <summary>Recebida e arquivada, mas ainda sem guarda durável.</summary>
    Provisoria,
    /// <summary>Guarda confirmada.</summary>
    Confirmada,
    /// <summary>Âncora local confirmada.</summary>
    Local,
    /// <summary>Primeiro uso: nenhuma âncora esperada existe.</summary>
    PrimeiroUso,
}
