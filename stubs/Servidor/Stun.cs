// Substituto do servidor STUN que a função de ICE entregaria: responde ao Binding Request (RFC 5389)
// em UDP, em 127.0.0.1 na mesma porta do HTTP, com o XOR-MAPPED-ADDRESS de quem perguntou.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace Valvotra.Servidor;

internal sealed class Stun : BackgroundService
{
    private const uint Biscoito = 0x2112A442;

    private readonly UdpClient _udp;

    /// <summary>Porta 0 (o HTTP numa porta livre, nos testes): o STUN também fica numa porta livre.</summary>
    internal Stun(int porta)
    {
        _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, porta));
        Porta = ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;
    }

    internal int Porta { get; }

    protected override async Task ExecuteAsync(CancellationToken parar)
    {
        using var udp = _udp;
        while (!parar.IsCancellationRequested)
        {
            UdpReceiveResult r;
            try { r = await udp.ReceiveAsync(parar); }
            catch (OperationCanceledException) { return; }
            catch (SocketException) { continue; }
            if (Responder(r.Buffer, r.RemoteEndPoint) is { } resposta)
                await udp.SendAsync(resposta, r.RemoteEndPoint, parar);
        }
    }

    internal static byte[]? Responder(byte[] pedido, IPEndPoint de)
    {
        if (pedido.Length < 20 || BinaryPrimitives.ReadUInt16BigEndian(pedido) != 0x0001
            || BinaryPrimitives.ReadUInt32BigEndian(pedido.AsSpan(4)) != Biscoito
            || de.Address.AddressFamily != AddressFamily.InterNetwork)
            return null;
        var resposta = new byte[32];
        BinaryPrimitives.WriteUInt16BigEndian(resposta, 0x0101);
        BinaryPrimitives.WriteUInt16BigEndian(resposta.AsSpan(2), 12);
        pedido.AsSpan(4, 16).CopyTo(resposta.AsSpan(4));          // biscoito + id da transação
        BinaryPrimitives.WriteUInt16BigEndian(resposta.AsSpan(20), 0x0020); // XOR-MAPPED-ADDRESS
        BinaryPrimitives.WriteUInt16BigEndian(resposta.AsSpan(22), 8);
        resposta[25] = 0x01;                                        // IPv4
        BinaryPrimitives.WriteUInt16BigEndian(resposta.AsSpan(26), (ushort)(de.Port ^ (Biscoito >> 16)));
        var ip = BinaryPrimitives.ReadUInt32BigEndian(de.Address.GetAddressBytes());
        BinaryPrimitives.WriteUInt32BigEndian(resposta.AsSpan(28), ip ^ Biscoito);
        return resposta;
    }
}
