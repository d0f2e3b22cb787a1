namespace LorsaNex.Par;

/// <summary>Por onde passa a conexão de par: ainda negociando, direta entre os aparelhos, ou pelo TURN.</summary>
internal enum CaminhoDoPar
{
    Negociando,
    Direto,
    Relay,
    Relayed,
    UseRelayedAddress,
}
