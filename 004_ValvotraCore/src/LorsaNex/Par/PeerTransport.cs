using System.Globalization;
using System.Threading.Channels;
using SIPSorcery.Net;
namespace LorsaNex.Par;
/// <summary>Transporte do par sobre o SIPSorcery. O único arquivo do agente que o enxerga (Lei 13).</summary>
internal sealed class PeerTransport : ITransporteDoPar
{
    const int ConsultaMs = 10;

    readonly RTCPeerConnection _par;
    readonly LifetimeDoPar     _posse;
    // Canais abertos: só o fechamento de um deles avisa AoFecharCanal.
    readonly HashSet<CanalDoPar> _abertos = [];

    internal PeerTransport(RTCPeerConnection par, string parId, string sid,
        Action? aoFicarSemUsuarios)
    {
        _par = par;
        Par = IdDoFio.Canonico(parId);
        Sid = sid;
        // A null callback becomes a no-op, so LifetimeDoPar always gets a delegate.
        _posse = new LifetimeDoPar(aoFicarSemUsuarios ?? (() => { }));
    }

    /// <summary>Quem é o par. Já passa por <see cref="IdDoFio"/> na construção.</summary>
    public string Par { get; }
    public string Sid { get; }

    public event Action<CanalDoPar, byte[]>? AoReceber;
    internal event Action<CanalDoPar>? AoFecharCanal;

    // Posse do transporte: quem mantém o par vivo segura o LifetimeDoPar e o
    // solta quando desiste. O transporte não fala em usuário nem em apelido.
    internal LifetimeDoPar Posse => _posse;

    public bool Utilizavel => _par.connectionState == RTCPeerConnectionState.connected;

    public string EstadoDoCanal(CanalDoPar canal)
    {
        lock (_trava)
        {
            return _canais.TryGetValue(canal, out var rtc) ? rtc.readyState.ToString() : "ausente";
        }
    }

    internal void Registrar(CanalDoPar qual, RTCDataChannel canal)
    {
        lock (_trava)
        {
            // Registering the same CanalDoPar again replaces the earlier RTCDataChannel, and its
            // open mark is kept.
            _canais[qual] = canal;
            // Estado no instante do registro: pode já estar aberto quando a
            // reconstrução reusa um canal que esta ponta não fechou.
            if (canal.readyState == RTCDataChannelState.open)
                _abertos.Add(qual);
        }
        canal.onmessage += (_, _, d) =>
        {
            // Handlers run holding _trava, so they must not wait on another thread that needs this
            // transport's lock.
            lock (_trava)
                AoReceber?.Invoke(qual, d);
        };
        canal.onopen += () =>
        {
            lock (_trava)
                _abertos.Add(qual);
        };
        canal.onclose += () =>
        {
            bool eraDele;
            lock (_trava)
                eraDele = _abertos.Remove(qual);
            // Only a channel found in _abertos reports closing. A second onclose, or one for a
            // channel never seen open, raises nothing. The event fires outside the lock.
            if (eraDele)
                AoFecharCanal?.Invoke(qual);
        };
    }

    readonly Dictionary<CanalDoPar, RTCDataChannel> _canais = [];
    readonly Lock _trava = new();

    // Quadros enviados pelos canais de aplicação antes dela estar liberada esperam aqui.
    readonly List<(CanalDoPar Canal, byte[] Dados)> _retidos = [];
    bool _aplicacaoTravada;

    internal bool QuemOfereceu { get; set; }

    /// <summary>
    /// Teto de quadros retidos antes do canal de aplicação estar liberado.
    /// </summary>
    internal const int TetoDeRetidos = 256;

    /// <summary>Trava os quadros de aplicação até a casca pegar o lugar do transporte.</summary>
    internal void TravarAplicacao()
    {
        lock (_trava)
        {
            _aplicacaoTravada = true;
        }
    }

    /// <summary>
    /// Casca pegou o lugar: libera o que ficou retido antes e devolve a entrega normal.
    /// </summary>
    internal void LiberarAplicacao()
    {
        lock (_trava)
        {
            _aplicacaoTravada = false;
            // Flushing under the same lock that Enviar uses to check the flag keeps retained
            // frames ahead of any frame sent after the release. Frames for channels no longer
            // registered are dropped.
            foreach (var (canal, dados) in _retidos)
                if (_canais.TryGetValue(canal, out var rtc))
                    rtc.send(dados, 0, dados.Length);
            _retidos.Clear();
        }
    }

    internal bool AplicacaoLiberada
    {
        get
        {
            lock (_trava)
                return !_aplicacaoTravada;
        }
    }

    public ulong BytesPendentes(CanalDoPar canal)
    {
        lock (_trava)
            return _canais.TryGetValue(canal, out var rtc) ? rtc.bufferedAmount : 0;
    }

    public CaminhoDoPar CaminhoSelecionado
    {
        get
        {
            try
            {
                // Par feito na mão (só os testes passam por aqui): sem mídia nenhuma,
                // então não há par escolhido e a conta não cabe.
                var entrada = _par.GetRtpChannel()?.NominatedEntry;
                return entrada is null
                    ? CaminhoDoPar.Negociando
                    : ClassificacaoDoCaminho.De(entrada.LocalCandidate?.type.ToString(), entrada.RemoteCandidate?.type.ToString());
            }
            catch (Exception)
            {
                return CaminhoDoPar.Negociando;
            }
        }
    }

    public void Enviar(CanalDoPar canal, ReadOnlySpan<byte> quadro)
    {
        RTCDataChannel? rtc;
        lock (_trava)
        {
            _canais.TryGetValue(canal, out rtc);
            // CL passa direto mesmo antes da casca pegar o lugar do transporte:
            // o permanente do canal CL não pode depender dela para chegar.
            if (canal != CanalDoPar.ControleDaLinha && _aplicacaoTravada && rtc is not null)
            {
                // The cap counts frames, not bytes. Once 256 frames wait, the send throws instead
                // of dropping, and the frame stays unqueued.
                if (_retidos.Count >= TetoDeRetidos)
                    throw new InvalidOperationException("quadros retidos antes da prontidão acima do teto");
                // The span is copied because it may not outlive this call, while the frame waits
                // until LiberarAplicacao.
                _retidos.Add((canal, quadro.ToArray()));
                return;
            }
        }
        if (rtc is null)
            throw new InvalidOperationException(string.Create(CultureInfo.InvariantCulture, $"canal {NomesDeCanal.De(canal)} não está aberto"));
        rtc.send(quadro.ToArray(), 0, quadro.Length);
    }

    public async Task AguardarVazaoAsync(CanalDoPar canal, ulong ate, CancellationToken cancelar)
    {
        // The loop also stops when the connection leaves connected, so a dead peer never keeps the
        // wait polling. Cancelling throws from Task.Delay.
        while (BytesPendentes(canal) >= ate && Utilizavel)
            await Task.Delay(ConsultaMs, cancelar).ConfigureAwait(false);
    }

    public PasseDoPar Adquirir(string motivo) => _posse.Adquirir(motivo);

    public void Dispose()
    {
        FecharDeVerdade();
    }

    internal void FecharDeVerdade()
    {
        _posse.MudarPara(EstadoDoPar.Encerrando);
        lock (_trava)
        {
            foreach (var canal in _canais.Values)
                canal.close();
            // After this, Enviar on any channel throws, and retained frames are discarded without
            // being sent.
            _canais.Clear();
            _retidos.Clear();
        }
        _par.close();
    }
}
