// SUBSTITUTO do SIPSorcery (pacote NuGet "SIPSorcery", WebRTC), que o feed de pacotes não serve.
// Só os membros que OrquestradorDoPar.cs e PeerTransport.cs chamam, mais o lado que oferece
// (createDataChannel/createOffer), com os nomes e namespaces do SIPSorcery. Não há ICE, DTLS nem
// SCTP: os canais de dados de dois agentes NESTA máquina passam por uma conexão TCP em 127.0.0.1.
// O candidato ICE de cada lado é o ponto de escuta em loopback ("... 127.0.0.1 <porta> typ host");
// quem responde disca para o candidato de quem ofereceu; quem ofereceu dá a conexão por ligada
// quando já tem a resposta, e então abre os seus canais do outro lado.
// Os servidores STUN/TURN da configuração não são usados: em loopback não há o que atravessar.
// No fio TCP cada quadro é: tipo(1) | rótulo(2 + UTF-8) | corpo(4 + bytes), big-endian.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SIPSorcery.Net;

internal enum RTCSdpType { offer, answer }

internal enum SetDescriptionResultEnum { OK, Error }

internal enum RTCIceGatheringState { @new, gathering, complete }

internal enum RTCIceConnectionState { @new, checking, connected, disconnected, failed, closed }

internal enum RTCPeerConnectionState { @new, connecting, connected, disconnected, failed, closed }

internal enum RTCDataChannelState { connecting, open, closing, closed }

internal enum RTCIceCandidateType { host, srflx, prflx, relay }

internal enum RTCIceProtocol { udp, tcp }

internal enum DataChannelPayloadProtocols { WebRTC_Binary = 53 }

internal delegate void OnDataChannelMessageDelegate(RTCDataChannel dc, DataChannelPayloadProtocols protocol, byte[] data);

internal sealed class RTCIceServer
{
    public string? urls;
    public string? username;
    public string? credential;
}

internal sealed class RTCConfiguration
{
    public List<RTCIceServer>? iceServers;
}

internal sealed class RTCSessionDescriptionInit
{
    public RTCSdpType type;
    public string sdp = "";
}

internal sealed class SDP(string texto)
{
    public override string ToString() => texto;
}

internal sealed class RTCSessionDescription(RTCSdpType type, SDP sdp)
{
    public RTCSdpType type { get; } = type;
    public SDP sdp { get; } = sdp;
}

internal sealed class RTCIceCandidateInit
{
    public string candidate = "";
    public string? sdpMid;
    public ushort sdpMLineIndex;
}

internal sealed class RTCIceCandidate
{
    internal RTCIceCandidate(IPEndPoint ponto)
    {
        address = ponto.Address.ToString();
        port = (ushort)ponto.Port;
        // Candidates here are always host candidates over TCP on a loopback port. SIPSorcery
        // gathers its candidates over UDP and can also offer srflx and relay candidates.
        candidate = $"1 1 tcp 2130706431 {address} {port} typ host";
    }

    public string candidate { get; }
    public string address { get; }
    public ushort port { get; }
    public RTCIceCandidateType type => RTCIceCandidateType.host;
    public RTCIceProtocol protocol => RTCIceProtocol.tcp;

    /// <summary>O ponto de um candidato "[candidate:]fundação componente tcp prioridade endereço porta typ host".</summary>
    internal static IPEndPoint? Ponto(string? texto)
    {
        if (texto is null) return null;
        var partes = texto.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Only loopback addresses are accepted. Any other candidate text gives null and is
        // dropped, including addresses that SIPSorcery would use.
        if (partes.Length < 6 || !IPAddress.TryParse(partes[4], out var endereco)
            || !IPAddress.IsLoopback(endereco) || !int.TryParse(partes[5], out var porta) || porta is < 1 or > 65535)
            return null;
        return new IPEndPoint(endereco, porta);
    }
}

internal sealed class ChecklistEntry(RTCIceCandidate local, RTCIceCandidate remoto)
{
    public RTCIceCandidate LocalCandidate { get; } = local;
    public RTCIceCandidate RemoteCandidate { get; } = remoto;
}

internal sealed class RtpIceChannel(ChecklistEntry? nominado)
{
    public ChecklistEntry? NominatedEntry { get; } = nominado;
}

internal sealed class RTCDataChannel
{
    private readonly RTCPeerConnection _conexao;
    private long _pendentes;

    internal RTCDataChannel(RTCPeerConnection conexao, string rotulo, RTCDataChannelState estado)
    {
        _conexao = conexao;
        label = rotulo;
        readyState = estado;
    }

    public string label { get; }
    public RTCDataChannelState readyState { get; private set; }
    public ulong bufferedAmount => (ulong)Interlocked.Read(ref _pendentes);

    public event OnDataChannelMessageDelegate? onmessage;
    public event Action? onopen;
    public event Action? onclose;

    public void send(byte[] data, int offset, int count)
    {
        if (readyState != RTCDataChannelState.open)
            throw new InvalidOperationException("o canal " + label + " não está aberto");
        Interlocked.Add(ref _pendentes, count);
        try { _conexao.Escrever(RTCPeerConnection.Mensagem, label, data.AsSpan(offset, count)); }
        finally { Interlocked.Add(ref _pendentes, -count); }
    }

    public void close()
    {
        if (readyState == RTCDataChannelState.closed) return;
        try { _conexao.Escrever(RTCPeerConnection.Fechar, label, []); }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException) { }
        Fechou();
    }

    internal void Abriu()
    {
        if (readyState != RTCDataChannelState.connecting) return;
        readyState = RTCDataChannelState.open;
        onopen?.Invoke();
    }

    /// <summary>
    /// Every message is tagged WebRTC_Binary, because this stub has no separate way to send
    /// strings. In SIPSorcery, text messages carry WebRTC_String.
    /// </summary>
    internal void Chegou(byte[] dados) => onmessage?.Invoke(this, DataChannelPayloadProtocols.WebRTC_Binary, dados);

    internal void Fechou()
    {
        if (readyState == RTCDataChannelState.closed) return;
        readyState = RTCDataChannelState.closed;
        onclose?.Invoke();
    }
}

internal sealed class RTCPeerConnection
{
    internal const byte Ligar = 0, Abrir = 1, Mensagem = 2, Fechar = 3;

    private readonly Lock _trava = new();
    private readonly Lock _travaDaEscrita = new();
    private readonly Dictionary<string, RTCDataChannel> _canais = new(StringComparer.Ordinal);
    private TcpListener? _escuta;
    private TcpClient? _tcp;
    private NetworkStream? _fluxo;
    private RTCIceCandidate? _candidatoLocal;
    private IPEndPoint? _pontoRemoto;
    private bool _ofereco;
    private bool _discou;
    private bool _ligada;
    private bool _fechada;

    /// <summary>
    /// The configuration, including its iceServers, is ignored completely.
    /// </summary>
    public RTCPeerConnection(RTCConfiguration? configuration = null)
    {
    }

    public event Action<RTCIceCandidate>? onicecandidate;
    public event Action<RTCIceGatheringState>? onicegatheringstatechange;
    public event Action<RTCIceConnectionState>? oniceconnectionstatechange;
    public event Action<RTCDataChannel>? ondatachannel;
    public event Action<RTCPeerConnectionState>? onconnectionstatechange;

    public RTCPeerConnectionState connectionState { get; private set; } = RTCPeerConnectionState.@new;
    public RTCSessionDescription? localDescription { get; private set; }
    public RTCSessionDescription? remoteDescription { get; private set; }

    /// <summary>Cria um canal deste lado; ele abre do outro lado quando a conexão liga.</summary>
    public Task<RTCDataChannel> createDataChannel(string label)
    {
        var canal = new RTCDataChannel(this, label, RTCDataChannelState.connecting);
        bool ligada;
        lock (_trava)
        {
            _canais[label] = canal;
            ligada = _ligada;
        }
        if (ligada)
        {
            Escrever(Abrir, label, []);
            canal.Abriu();
        }
        return Task.FromResult(canal);
    }

    public RTCSessionDescriptionInit createOffer() => new() { type = RTCSdpType.offer, sdp = Sdp() };

    public RTCSessionDescriptionInit createAnswer() => new() { type = RTCSdpType.answer, sdp = Sdp() };

    /// <summary>Guarda a descrição local e "coleta" o único candidato: um ponto de escuta em loopback.</summary>
    public Task setLocalDescription(RTCSessionDescriptionInit init)
    {
        RTCIceCandidate candidato;
        lock (_trava)
        {
            if (_fechada) throw new InvalidOperationException("a conexão está fechada");
            _ofereco = init.type == RTCSdpType.offer;
            localDescription = new RTCSessionDescription(init.type, new SDP(init.sdp));
            _escuta = new TcpListener(IPAddress.Loopback, 0);
            _escuta.Start();
            candidato = _candidatoLocal = new RTCIceCandidate((IPEndPoint)_escuta.LocalEndpoint);
        }
        onicegatheringstatechange?.Invoke(RTCIceGatheringState.gathering);
        onicecandidate?.Invoke(candidato);
        onicegatheringstatechange?.Invoke(RTCIceGatheringState.complete);
        if (_ofereco) _ = AceitarAsync();
        else Discar();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Any description text is accepted with OK unless the connection is closed. Nothing is parsed
    /// except the first loopback a=candidate line.
    /// </summary>
    public SetDescriptionResultEnum setRemoteDescription(RTCSessionDescriptionInit init)
    {
        var ponto = init.sdp.Split(["\r\n", "\n"], StringSplitOptions.None)
            .Where(l => l.StartsWith("a=candidate:", StringComparison.Ordinal))
            .Select(l => RTCIceCandidate.Ponto(l["a=candidate:".Length..]))
            .FirstOrDefault(p => p is not null);
        bool ligarAgora;
        lock (_trava)
        {
            if (_fechada) return SetDescriptionResultEnum.Error;
            remoteDescription = new RTCSessionDescription(init.type, new SDP(init.sdp));
            _pontoRemoto ??= ponto;
            ligarAgora = _ofereco && _tcp is not null;
        }
        Mudar(RTCPeerConnectionState.connecting);
        if (ligarAgora) LigarDeQuemOfereceu();
        else Discar();
        return SetDescriptionResultEnum.OK;
    }

    public void addIceCandidate(RTCIceCandidateInit init)
    {
        var ponto = RTCIceCandidate.Ponto(init.candidate.StartsWith("candidate:", StringComparison.Ordinal)
            ? init.candidate["candidate:".Length..] : init.candidate);
        if (ponto is null) return;
        lock (_trava) _pontoRemoto ??= ponto;
        Discar();
    }

    /// <summary>O par de candidatos em uso, quando a conexão já ligou.</summary>
    public RtpIceChannel? GetRtpChannel()
    {
        lock (_trava)
        {
            if (!_ligada || _candidatoLocal is null || _tcp?.Client.RemoteEndPoint is not IPEndPoint remoto) return null;
            return new RtpIceChannel(new ChecklistEntry(_candidatoLocal, new RTCIceCandidate(remoto)));
        }
    }

    public void close()
    {
        RTCDataChannel[] canais;
        lock (_trava)
        {
            if (_fechada) return;
            _fechada = true;
            canais = [.. _canais.Values];
        }
        foreach (var canal in canais) canal.close();
        lock (_trava)
        {
            connectionState = RTCPeerConnectionState.closed;
            _escuta?.Stop();
            _tcp?.Dispose();
        }
    }

    // Quem responde disca quando já tem a descrição local e o candidato de quem ofereceu.
    private void Discar()
    {
        IPEndPoint? ponto;
        lock (_trava)
        {
            if (_ofereco || _discou || _fechada || localDescription is null || _pontoRemoto is null) return;
            _discou = true;
            ponto = _pontoRemoto;
        }
        _ = Task.Run(async () =>
        {
            var tcp = new TcpClient { NoDelay = true };
            try
            {
                await tcp.ConnectAsync(ponto).ConfigureAwait(false);
            }
            catch (SocketException)
            {
                tcp.Dispose();
                Caiu();
                return;
            }
            if (!Adotar(tcp)) return;
            oniceconnectionstatechange?.Invoke(RTCIceConnectionState.checking);
            _ = LerAsync();
        });
    }

    private async Task AceitarAsync()
    {
        TcpClient tcp;
        try
        {
            tcp = await _escuta!.AcceptTcpClientAsync().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
        {
            return;
        }
        tcp.NoDelay = true;
        if (!Adotar(tcp)) return;
        bool temResposta;
        lock (_trava)
        {
            _escuta?.Stop();
            temResposta = remoteDescription is not null;
        }
        _ = LerAsync();
        if (temResposta) LigarDeQuemOfereceu();
    }

    private bool Adotar(TcpClient tcp)
    {
        lock (_trava)
        {
            if (_fechada || _tcp is not null)
            {
                tcp.Dispose();
                return false;
            }
            _tcp = tcp;
            _fluxo = tcp.GetStream();
            return true;
        }
    }

    // Quem ofereceu liga a conexão: avisa o outro lado e abre lá os seus canais.
    private void LigarDeQuemOfereceu()
    {
        RTCDataChannel[] canais;
        lock (_trava)
        {
            if (_ligada || _fechada) return;
            _ligada = true;
            canais = [.. _canais.Values];
        }
        try
        {
            Escrever(Ligar, "", []);
            foreach (var canal in canais) Escrever(Abrir, canal.label, []);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException)
        {
            Caiu();
            return;
        }
        Ligou();
        foreach (var canal in canais) canal.Abriu();
    }

    private void Ligou()
    {
        oniceconnectionstatechange?.Invoke(RTCIceConnectionState.connected);
        Mudar(RTCPeerConnectionState.connected);
    }

    private void Mudar(RTCPeerConnectionState novo)
    {
        lock (_trava)
        {
            if (_fechada || connectionState == novo
                || connectionState is RTCPeerConnectionState.connected or RTCPeerConnectionState.failed && novo == RTCPeerConnectionState.connecting)
                return;
            connectionState = novo;
        }
        onconnectionstatechange?.Invoke(novo);
    }

    internal void Escrever(byte tipo, string rotulo, ReadOnlySpan<byte> corpo)
    {
        var nome = Encoding.UTF8.GetBytes(rotulo);
        var quadro = new byte[1 + 2 + nome.Length + 4 + corpo.Length];
        quadro[0] = tipo;
        BinaryPrimitives.WriteUInt16BigEndian(quadro.AsSpan(1), (ushort)nome.Length);
        nome.CopyTo(quadro.AsSpan(3));
        BinaryPrimitives.WriteInt32BigEndian(quadro.AsSpan(3 + nome.Length), corpo.Length);
        corpo.CopyTo(quadro.AsSpan(7 + nome.Length));
        var fluxo = _fluxo ?? throw new InvalidOperationException("a conexão ainda não ligou");
        lock (_travaDaEscrita) fluxo.Write(quadro);
    }

    private async Task LerAsync()
    {
        var fluxo = _fluxo!;
        var cabeca = new byte[7];
        try
        {
            while (true)
            {
                await fluxo.ReadExactlyAsync(cabeca.AsMemory(0, 3)).ConfigureAwait(false);
                var nome = new byte[BinaryPrimitives.ReadUInt16BigEndian(cabeca.AsSpan(1))];
                await fluxo.ReadExactlyAsync(nome).ConfigureAwait(false);
                await fluxo.ReadExactlyAsync(cabeca.AsMemory(3, 4)).ConfigureAwait(false);
                var tamanho = BinaryPrimitives.ReadInt32BigEndian(cabeca.AsSpan(3));
                if (tamanho < 0) break;
                var corpo = new byte[tamanho];
                await fluxo.ReadExactlyAsync(corpo).ConfigureAwait(false);
                Tratar(cabeca[0], Encoding.UTF8.GetString(nome), corpo);
            }
        }
        catch (Exception ex) when (ex is IOException or EndOfStreamException or ObjectDisposedException or SocketException)
        {
        }
        Caiu();
    }

    private void Tratar(byte tipo, string rotulo, byte[] corpo)
    {
        RTCDataChannel? canal;
        switch (tipo)
        {
            case Ligar:
                lock (_trava) _ligada = true;
                Ligou();
                break;
            case Abrir:
                canal = new RTCDataChannel(this, rotulo, RTCDataChannelState.open);
                lock (_trava) _canais[rotulo] = canal;
                ondatachannel?.Invoke(canal);
                break;
            case Mensagem:
                lock (_trava) _canais.TryGetValue(rotulo, out canal);
                canal?.Chegou(corpo);
                break;
            case Fechar:
                lock (_trava) _canais.Remove(rotulo, out canal);
                canal?.Fechou();
                break;
        }
    }

    // O outro lado sumiu (ou a discagem falhou): os canais fecham e a conexão falha.
    private void Caiu()
    {
        RTCDataChannel[] canais;
        lock (_trava)
        {
            if (_fechada) return;
            canais = [.. _canais.Values];
        }
        foreach (var canal in canais) canal.Fechou();
        oniceconnectionstatechange?.Invoke(RTCIceConnectionState.failed);
        Mudar(RTCPeerConnectionState.failed);
    }

    /// <summary>
    /// The SDP has no ICE credentials, no DTLS fingerprint and no candidate lines. SIPSorcery's
    /// offers and answers include ice-ufrag, ice-pwd and a fingerprint.
    /// </summary>
    private static string Sdp() =>
        "v=0\r\no=- " + Random.Shared.NextInt64(1, long.MaxValue) + " 1 IN IP4 127.0.0.1\r\ns=-\r\nt=0 0\r\n"
        + "m=application 9 TCP/DTLS/SCTP webrtc-datachannel\r\nc=IN IP4 127.0.0.1\r\na=mid:0\r\n";
}
