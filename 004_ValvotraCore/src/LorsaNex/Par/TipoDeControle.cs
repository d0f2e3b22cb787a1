namespace LorsaNex.Par;

/// <summary>
/// Byte tags for control messages, from ping and pong to refusal.
/// </summary>
internal enum TipoDeControle : byte
{
    Ping = 1,
    Pong = 2,
    Pedido = 3,
    Resposta = 4,
    Recusa = 5,
}
