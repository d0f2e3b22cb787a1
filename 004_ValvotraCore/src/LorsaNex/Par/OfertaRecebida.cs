using System;

namespace LorsaNex.Par;

/// <summary>Uma oferta chegada do outro lado, entregue a quem a trata.</summary>
internal sealed record OfertaRecebida(
    Guid OfertaId,
    EnvioParaAparelhos.Oferta? Oferta,
    bool VersaoDesconhecida);
