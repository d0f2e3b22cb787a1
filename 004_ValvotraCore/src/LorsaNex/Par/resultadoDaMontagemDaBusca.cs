namespace LorsaNex.Par;

/// <summary>
/// A relação da montagem de um buscar/resposta de catálogo com quem chamou — o
/// desfecho, o tipo (que diz ao par o que pediu e a forma segundo a qual decodificar
/// o corpo), o corpo quando completa + <c>Recebidos</c>/<c>Total</c> ajudam a mostrar uma
/// falha claramente.
/// </summary>
internal readonly record struct ResultadoDaMontagemDaBusca(DesfechoDaMontagemNoPar Desfecho, TipoDeQuadroDeBusca Tipo, byte[]? Corpo, uint Recebidos,
    uint Total, MotivoDeRecusaNoPar Motivo);
