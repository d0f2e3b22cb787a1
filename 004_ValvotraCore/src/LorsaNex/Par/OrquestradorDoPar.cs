using System.Collections.Concurrent;
using System.Text;
using LorsaNex.E2EE;
using SIPSorcery.Net;

namespace LorsaNex.Par;

/// <summary>
/// O trilho do par do lado do Windows.
/// Sabe negociar em cima do trilho do suporte, escutar o que
/// chega no canal combinado e devolver pelo mesmo canal, ouvir
/// quando um outro computador chama, dizer a mim mesmo que
/// estou vivo,
/// e disponibilizar o transporte assim que houver conexao viva.
/// </summary>
internal sealed partial class OrquestradorDoPar : IDisposable
{
    private readonly string _eu;
    private readonly ISeloDoPar _selo;
    private readonly IIceConfigProvider _ice;
    private readonly Func<EnvelopeDeNegociacao, CancellationToken, Task> _enviarSignaling;
    private readonly Action<string>? _registrar;
    // A GUARDA DO PRÉ-REGISTRO. Candidatos ICE chegam às vezes ANTES do envelope de oferta que cria o sid
    // como par de rede (reordenação na borda). A guarda espera SÓ uma curta janela de montagem.
    // A ORDEM de chegada da guarda é preservada: por sid uma fila com o envelope inteiro.
    private sealed class CandidatosAntesDoRegistro
    {
        internal readonly DateTimeOffset Desde = DateTimeOffset.UtcNow;
        internal readonly ConcurrentQueue<EnvelopeDeNegociacao> Fila = new ConcurrentQueue<EnvelopeDeNegociacao>();
    }

    /// <summary>Teto DURO de candidatos guardados por sid antes do registro — derruba antes de apagar.</summary>
    internal const int TetoDeCandidatosGuardadosPorSid = 64;
    /// <summary>Teto de SIDs com candidatos guardados ANTES do registro — derruba antes de apagar.</summary>
    internal const int TetoDeSidsComCandidatosGuardados = 8;
    internal int CandidatosAntesDoRegistroGuardados =>
        _antesDoRegistro.Values.Sum(g => g.Fila.Count);
    /// <summary>GUARDA DO CANDIDATO ANTES DO REGISTRO. Um sid desconhecido com candidatos chega
    /// às vezes ANTES do envelope de oferta que cria o sid como par de rede (reordenação na borda). Guarda
    /// o envelope inteiro na ORDEM de chegada. SÓ janela
    /// de montagem; a ORDEM é preservada por sid; o que não se aplica cai.</summary>
    private bool GuardarAntesDoRegistro(EnvelopeDeNegociacao e)
    {
        // Guarda só pelo remetente já declarado na oferta em montagem ou por um de-origem confiável.
        if (!(_sidsNaGuarda.TryGetValue(e.Sid, out var emissor) && string.Equals(emissor, e.De, StringComparison.Ordinal))
            && !_selo.Confiavel(e.De))
            return false;
        var agora = DateTimeOffset.UtcNow;
        foreach (var entrada in _antesDoRegistro)
            if (agora - entrada.Value.Desde > PrazosDaNegociacao.Total)
                _antesDoRegistro.TryRemove(entrada);
        if (!_antesDoRegistro.ContainsKey(e.Sid) && _antesDoRegistro.Count >= TetoDeSidsComCandidatosGuardados)
            return false;
        var grupo = _antesDoRegistro.GetOrAdd(e.Sid, _ => new CandidatosAntesDoRegistro());
        if (grupo.Fila.Count >= TetoDeCandidatosGuardadosPorSid)
            return false; // derruba antes de apagar
        grupo.Fila.Enqueue(e);
        return true;
    }

    /// <summary>Aplica os candidatos guardados para o sid recém-registrado, na ORDEM de chegada —
    /// com o envelope inteiro.</summary>
    private void AplicarGuardadosAntesDoRegistro(string sid)
    {
        if (!_antesDoRegistro.TryRemove(sid, out var grupo)) return;
        var aplicados = grupo.Fila.Count;
        if (aplicados > 0) _registrar?.Invoke($"Par — {aplicados} candidato(s) guardado(s) antes do registro aplicados sid={sid}");
        while (grupo.Fila.TryDequeue(out var e)) ReceberCandidato(e);
    }
    private readonly RegistroDeNegociacoes _registro = new();
    private readonly ConcurrentDictionary<string, ParEmNegociacao> _emCurso =
        new ConcurrentDictionary<string, ParEmNegociacao>(StringComparer.Ordinal);
    private volatile bool _encerrado;
    // Candidatos que chegam antes do registro do sid, guardados com TETO DURO.
    // O envelope inteiro é guardado.
    private readonly ConcurrentDictionary<string, CandidatosAntesDoRegistro> _antesDoRegistro =
        new ConcurrentDictionary<string, CandidatosAntesDoRegistro>(StringComparer.Ordinal);
    // Remetente CANÔNICO de cada sid cuja oferta está passando por um portão; a guarda de candidatos
    // antes do registro aceita também estes sids.
    private readonly ConcurrentDictionary<string, string> _sidsNaGuarda =
        new ConcurrentDictionary<string, string>(StringComparer.Ordinal);
    /// <summary>Prazo da prontidão: o mecanismo sonda a cada PassoDaProntidao até este prazo.</summary>
    internal TimeSpan PrazoDaProntidao { get; set; } = TimeSpan.FromSeconds(10);
    internal TimeSpan PassoDaProntidao { get; set; } = TimeSpan.FromMilliseconds(20);
    /// <summary>Prazo da coleta que alimenta a ANSWER única. O responder espera os candidatos
    /// locais até concluir a coleta OU estourar este prazo.</summary>
    internal static readonly TimeSpan PrazoDaColeta = TimeSpan.FromSeconds(10);
    private readonly Lock _travaDasChaves = new();
    internal OrquestradorDoPar(string eu, ISeloDoPar selo, IIceConfigProvider ice,
        Func<EnvelopeDeNegociacao, CancellationToken, Task> enviarSignaling,
        Action<string>? registrar = null)
    {
        // O nome deste lado entra no DadoAutenticadoDoPar do envelope; a forma canônica garante
        // que remetente e destinatário assinam o mesmo nome.
        _eu = IdDoFio.Canonico(eu);
        _selo = selo;
        _ice = ice;
        _enviarSignaling = enviarSignaling;
        _registrar = registrar;
    }
    /// <summary>Chamado uma vez por par, quando o primeiro canal abre.</summary>
    internal Action<PeerTransport>? AoConectar { get; set; }
    /// <summary>Chamado a cada pedido que chega pelo trilho combinado do catálogo.</summary>
    internal Action<PeerTransport, byte[]>? AoChegarCatalogo { get; set; }
    /// <summary>Chamado a cada pedido que chega pelo trilho combinado do arquivo.</summary>
    internal Action<PeerTransport, byte[]>? AoChegarArquivo { get; set; }
    /// <summary>Chamado a cada pedido que chega pelo trilho combinado da busca opcional.</summary>
    internal Action<PeerTransport, byte[]>? AoChegarBusca { get; set; }
    internal Action<PeerTransport>? AoPerderPar { get; set; }
    internal Action<PeerTransport>? AoNascerConexao { get; set; }
    internal Action<PeerTransport, TipoDeControle, byte[]>? AoControleV2 { get; set; }
    /// <summary>Contagem das negociações que este lado recusou ou que falharam.</summary>
    internal int NegociacoesRecusadas { get; private set; }
    /// <summary>Quantas conexões ESTE lado tem vivas agora, em qualquer
    /// fase: nascendo (negociando), ligadas, ou estabelecidas e servindo.</summary>
    internal int ConexoesVivas => _emCurso.Count;
    /// <summary>PORTÃO DE SESSÃO: chamado com o remetente ANTES de montar
    /// a resposta real. Null mantém o comportamento sem portão.</summary>
    internal Func<string, CancellationToken, Task<bool>>? PortaoDeSessaoNova { get; set; }
    /// <summary>PORTAL DO PLANO: consultado com o remetente já confiável, ANTES de montar a sessão.
    /// Devolver true deixa o pedido seguir; falha do portal também deixa o pedido seguir.</summary>
    internal Func<string, CancellationToken, Task<bool>>? PortaoDoPlanoDoPar { get; set; }
    /// <summary>Consulta o portão DE SESSÃO; falha do portão é fail-closed.</summary>
    private async Task<bool> AdmitirSessaoNovaAsync(Func<string, CancellationToken, Task<bool>> portao, string par, CancellationToken token)
    {
        try
        {
            return await portao(par, token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _registrar?.Invoke("Par — portão da sessão nova falhou (" + ex.GetType().Name + "); sessão recusada");
            return false; // fail-closed do portão
        }
    }

    private async Task<bool> AdmitirPeloPlanoAsync(Func<string, CancellationToken, Task<bool>> portao, string par, CancellationToken token)
    {
        try
        {
            return await portao(par, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            return false; // cancelado: não atende
        }
        catch (Exception ex)
        {
            _registrar?.Invoke("Par — portaria do plano falhou (" + ex.GetType().Name + "); atende (falha aberta)");
            return true; // fail-open
        }
    }

    /// <summary>Chamado por fora (Program, WsSignaling) a cada envelope de
    /// negociação que chega. Confere o destinatário e trilha por tipo.</summary>
    internal async Task AoChegarSignalingAsync(EnvelopeDeNegociacao? e, CancellationToken token)
    {
        if (e is null) return;
        if (!string.Equals(e.Para, _eu, StringComparison.Ordinal)) return;
        switch (e.Tipo)
        {
            case TipoDeNegociacao.Oferta: await ReceberOfertaAsync(e, token).ConfigureAwait(false); break;
            case TipoDeNegociacao.Resposta: await ReceberRespostaAsync(e).ConfigureAwait(false); break;
            case TipoDeNegociacao.Candidato: ReceberCandidato(e); break;
            default:
                _registrar?.Invoke("Par — o outro lado recusou sid=" + e.Sid
                    + ": " + (e.Motivo ?? "-"));
                Falhar(e.Sid, "recusa do outro lado");
                break;
        }
    }

    private async Task ReceberOfertaAsync(EnvelopeDeNegociacao e, CancellationToken token)
    {
        // PORTÃO DE SESSÃO: o primeiro portão, ANTES de montar a conexão.
        if (PortaoDeSessaoNova is { } portao)
        {
            _sidsNaGuarda[e.Sid] = e.De;
            bool atender;
            try { atender = await AdmitirSessaoNovaAsync(portao, e.De, token).ConfigureAwait(false); }
            finally { _sidsNaGuarda.TryRemove(e.Sid, out _); }
            if (_encerrado) { _antesDoRegistro.TryRemove(e.Sid, out _);
                _registrar?.Invoke("Par — oferta descartada: o orquestrador foi encerrado durante a guarda sid=" + e.Sid);
                return; }
            if (!atender && _selo.Confiavel(e.De))
            {
                var recusa = NegociacoesRecusadas; NegociacoesRecusadas = recusa + 1;
                _antesDoRegistro.TryRemove(e.Sid, out _);
                _registrar?.Invoke("Par — oferta recusada: Livro desatualizado e não confirmado agora sid=" + e.Sid + " de " + e.De);
                await Recusar(e.Sid, e.De, MotivoNaoFoiPossivelNegociar, token).ConfigureAwait(false);
                return;
            }
        }
        if (!_selo.Confiavel(e.De))
        {
            var recusa = NegociacoesRecusadas; NegociacoesRecusadas = recusa + 1;
            _antesDoRegistro.TryRemove(e.Sid, out _);
            _registrar?.Invoke("Par — oferta de par NÃO FIXADO, recusada: " + e.De);
            await Recusar(e.Sid, e.De, "sem_confianca", token).ConfigureAwait(false);
            return;
        }
        // PORTAL DO PLANO: a plataforma pode recusar o pedido; recusa ANTES do registro — nenhum objeto nasce.
        if (PortaoDoPlanoDoPar is { } portaoDoPlano)
        {
            _sidsNaGuarda[e.Sid] = e.De;
            bool atender;
            try { atender = await AdmitirPeloPlanoAsync(portaoDoPlano, e.De, token).ConfigureAwait(false); }
            finally { _sidsNaGuarda.TryRemove(e.Sid, out _); }
            if (_encerrado)
            {
                _antesDoRegistro.TryRemove(e.Sid, out _);
                _registrar?.Invoke("Par — oferta descartada: o orquestrador foi encerrado durante a portaria sid=" + e.Sid);
                return;
            }
            if (!atender)
            {
                NegociacoesRecusadas++;
                _antesDoRegistro.TryRemove(e.Sid, out _);
                _registrar?.Invoke("Par — oferta recusada pela portaria do plano sid=" + e.Sid + " de " + e.De);
                await Recusar(e.Sid, e.De, MotivoNaoFoiPossivelNegociar, token).ConfigureAwait(false);
                return;
            }
        }
        if (e.EfemeroPublico is null || e.Nonce is null || e.Cifrado is null)
        {
            _antesDoRegistro.TryRemove(e.Sid, out _);
            _registrar?.Invoke("Par — oferta malformada sid=" + e.Sid);
            return;
        }
        var sessao = _registro.Abrir(e.Sid, e.De, false, DateTimeOffset.UtcNow);
        if (!sessao.RegistrarPublicaDele(e.EfemeroPublico))
        {
            _registrar?.Invoke("Par — efêmero fora do formato sid=" + e.Sid);
            _registro.Fechar(e.Sid);
            return;
        }
        byte[] sdp;
        try
        {
            sdp = _selo.AbrirNegociacao(e.Nonce, e.Cifrado,
                DadoAutenticadoDoPar.Negociacao(e.De, _eu, e.Sid, "oferta"), e.De);
        }
        catch (Exception ex) when (ex is ErroDoCofre or ErroDoSeloDoPar)
        {
            _registrar?.Invoke("Par — oferta não abriu sid=" + e.Sid);
            _registro.Fechar(e.Sid);
            return;
        }
        try
        {
            _registrar?.Invoke("Par — oferta recebida sid=" + e.Sid + " de " + e.De);
            _registrar?.Invoke("Par — preparando conexão sid=" + e.Sid);
            var pc = await CriarConexaoAsync(token).ConfigureAwait(false);
            var estado = new ParEmNegociacao(e.Sid, e.De, pc);
            _emCurso[e.Sid] = estado;
            AoNascerConexao?.Invoke(estado.Transporte);
            // Autorização revalidada depois de a conexão nascer.
            if (!_selo.Confiavel(e.De))
            {
                Falhar(e.Sid, "sem-autorizacao");
                return;
            }
            _registrar?.Invoke("Par — sid registrado sid=" + e.Sid);
            Ligar(estado);
            // Candidatos que chegaram antes do registro são aplicados assim que o sid existe, na ORDEM.
            AplicarGuardadosAntesDoRegistro(e.Sid);
            // SetRemoteDescription sequencial.
            pc.setRemoteDescription(new RTCSessionDescriptionInit
            {
                type = RTCSdpType.offer,
                sdp = Encoding.UTF8.GetString(sdp),
            });
            // Chaves antes do envio desta resposta.
            if (!RegistrarChaves(estado, sessao.Efemero, e.EfemeroPublico)) return;
            var resposta = pc.createAnswer();
            await pc.setLocalDescription(resposta).ConfigureAwait(false);
            // ANSWER única: espera os candidatos locais e a coleta terminada,
            // ou o prazo se estourar, e aí manda uma ANSWER completa.
            await Task.WhenAny(estado.Coleta.Task, Task.Delay(PrazoDaColeta, token))
                .ConfigureAwait(false);
            var textoNaoTrickle = ComporNaoTrickle(pc.localDescription.sdp.ToString(), estado.Locais());
            await EnviarSeladoAsync(TipoDeNegociacao.Resposta, e.Sid, e.De, sessao,
                Encoding.UTF8.GetBytes(textoNaoTrickle), token).ConfigureAwait(false);
            _registrar?.Invoke("Par — resposta enviada sid=" + e.Sid + " para " + e.De);
            estado.AplicarCandidatosGuardados();
        }
        catch (Exception ex)
        {
            Falhar(e.Sid, "falha ao responder: " + ex.GetType().Name);
        }
    }

    /// <summary>A resposta só é aplicada a um sid com oferta nossa em curso.</summary>
    private async Task ReceberRespostaAsync(EnvelopeDeNegociacao e)
    {
        if (!_emCurso.TryGetValue(e.Sid, out var estado)) return;
        if (!string.Equals(e.De, estado.Par, StringComparison.Ordinal)) return;
        var gravar = _registro.Achar(e.Sid, DateTimeOffset.UtcNow);
        if (gravar is null || e.EfemeroPublico is null || e.Nonce is null || e.Cifrado is null
            || !gravar.RegistrarPublicaDele(e.EfemeroPublico))
        {
            Falhar(e.Sid, "resposta malformada");
            return;
        }
        try
        {
            var sdp = _selo.AbrirNegociacao(e.Nonce, e.Cifrado,
                DadoAutenticadoDoPar.Negociacao(e.De, _eu, e.Sid, "resposta"), e.De);
            if (!RegistrarChaves(estado, gravar.Efemero, e.EfemeroPublico)) return;
            estado.Conexao.setRemoteDescription(new RTCSessionDescriptionInit
            {
                type = RTCSdpType.answer,
                sdp = Encoding.UTF8.GetString(sdp),
            });
            _registrar?.Invoke("Par — resposta aplicada sid=" + e.Sid);
            estado.AplicarCandidatosGuardados();
            await Task.CompletedTask.ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is ErroDoCofre or ErroDoSeloDoPar)
        {
            Falhar(e.Sid, "resposta não abriu");
        }
    }

    private void ReceberCandidato(EnvelopeDeNegociacao e)
    {
        if (!_emCurso.TryGetValue(e.Sid, out var estado))
        {
            // Candidato que chega ANTES do envelope de oferta que cria o sid: em vez
            // de descartar, guarda na janela de montagem.
            if (GuardarAntesDoRegistro(e))
            {
                _registrar?.Invoke("Par — candidato GUARDADO sid=" + e.Sid + ": sid ainda não registrado");
                // Rechecagem após guardar: o sid pode ter sido registrado entre a consulta e a guarda.
                if (_emCurso.ContainsKey(e.Sid)) AplicarGuardadosAntesDoRegistro(e.Sid);
                return;
            }
            _registrar?.Invoke("Par — candidato DESCARTADO sid=" + e.Sid + ": sid ainda não registrado (par não fixado ou teto)");
            return;
        }
        if (e.Nonce is null || e.Cifrado is null)
        {
            _registrar?.Invoke("Par — candidato DESCARTADO sid=" + e.Sid + ": envelope incompleto");
            return;
        }
        _registrar?.Invoke("Par — candidato remoto recebido sid=" + e.Sid);
        try
        {
            var cand = _selo.AbrirNegociacao(e.Nonce, e.Cifrado,
                DadoAutenticadoDoPar.Negociacao(e.De, _eu, e.Sid, "candidato"), e.De);
            _registrar?.Invoke("Par — candidato remoto aplicado sid=" + e.Sid);
            estado.AcrescentarCandidato(new RTCIceCandidateInit
            {
                candidate = Encoding.UTF8.GetString(cand),
                sdpMid = "0",
                sdpMLineIndex = 0,
            });
        }
        catch (Exception ex) when (ex is ErroDoCofre or ErroDoSeloDoPar)
        {
            _registrar?.Invoke("Par — candidato não abriu sid=" + e.Sid);
        }
    }

    /// <summary>Envia um ping ou pong de controle selado pelo canal de controle.</summary>
    internal bool EnviarControleV2(PeerTransport t, TipoDeControle tipo, byte[] corpo)
    {
        if (tipo is not (TipoDeControle.Ping or TipoDeControle.Pong)) return false;
        try
        {
            var (aad, conteudo) = _selo.SelarControle(corpo,
                DadoAutenticadoDoParV2.Controle(_eu, t.Par, t.Sid, (byte)tipo), t.Par, t.Sid);
            var quadro = FormatoDeControle.Escrever(tipo, Guid.Parse(t.Sid), aad, conteudo);
            if (quadro is null || t.EstadoDoCanal(CanalDoPar.Controle) != "open") return false;
            t.Enviar(CanalDoPar.Controle, quadro);
            return true;
        }
        catch (Exception ex) when (ex is ErroDoCofre or ErroDoSeloDoPar or FormatException or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>Responde um pong selado pelo canal de controle.</summary>
    private void ResponderPong(PeerTransport t)
    {
        try
        {
            var (aad, conteudo) = _selo.SelarControle(Encoding.UTF8.GetBytes("pong"),
                DadoAutenticadoDoPar.Controle(_eu, t.Par, t.Sid, (byte)TipoDeControle.Pong), t.Par, t.Sid);
            var quadro = FormatoDeControle.Escrever(TipoDeControle.Pong,
                Guid.Parse(t.Sid), aad, conteudo);
            if (quadro is null)
            {
                _registrar?.Invoke("Par — pong não montou sid=" + t.Sid);
                return;
            }
            var estado = t.EstadoDoCanal(CanalDoPar.Controle);
            t.Enviar(CanalDoPar.Controle, quadro);
            _registrar?.Invoke("Par — PONG enviado (canal=" + estado + ") sid=" + t.Sid);
        }
        catch (Exception ex) when (ex is ErroDoCofre or ErroDoSeloDoPar or FormatException)
        {
            _registrar?.Invoke("Par — não conseguiu responder o pong");
        }
    }

    /// <summary>Lê o <c>typ</c> de um candidato local: o que distingue
    /// host, reflexivo e retransmitido quando se lê o registro.</summary>
    internal static string TipoDoCandidato(string? candidato) =>
        candidato is null ? "?"
        : candidato.Contains(" typ relay", StringComparison.Ordinal) ? "relay"
        : candidato.Contains(" typ srflx", StringComparison.Ordinal) ? "srflx"
        : candidato.Contains(" typ prflx", StringComparison.Ordinal) ? "prflx"
        : candidato.Contains(" typ host", StringComparison.Ordinal) ? "host"
        : "?";

    /// <summary>Monta o SDP em modo sem coleta: os candidatos locais entram
    /// dentro do próprio corpo, depois do último candidato ou antes do ID de mídia.</summary>
    internal static string ComporNaoTrickle(string sdp, IReadOnlyList<RTCIceCandidate> candidatos)
    {
        var linhas = sdp.Split("\r\n").ToList();
        var atributos = candidatos.Select(c => "a=candidate:" + c.candidate)
            .Where(l => !linhas.Contains(l, StringComparer.Ordinal)).Distinct(StringComparer.Ordinal).ToList();
        if (atributos.Count == 0) return sdp;
        var ultimo = linhas.FindLastIndex(l => l.StartsWith("a=candidate:", StringComparison.Ordinal));
        var posicao = ultimo >= 0 ? ultimo : linhas.FindIndex(l => l.StartsWith("a=mid:", StringComparison.Ordinal)) - 1;
        if (posicao < 0) return sdp;
        linhas.InsertRange(posicao + 1, atributos);
        return string.Join("\r\n", linhas);
    }

    private void RelatarCaminho(ParEmNegociacao estado)
    {
        // Candidato nominado por LEITURA do checklist.
        try
        {
            var caminho = estado.Conexao.GetRtpChannel()?.NominatedEntry;
            if (caminho is null) _registrar?.Invoke("Par — caminho indisponível sid=" + estado.Sid);
            else _registrar?.Invoke($"Par — caminho local={caminho.LocalCandidate?.type} "
                + $"remoto={caminho.RemoteCandidate?.type} "
                + $"proto={caminho.LocalCandidate?.protocol} sid={estado.Sid}");
        }
        catch (Exception ex) { _registrar?.Invoke("Par — caminho não lido (" + ex.GetType().Name + ") sid=" + estado.Sid); } // caminho é diagnóstico: nunca derruba a conexão
    }

    private async Task<RTCPeerConnection> CriarConexaoAsync(CancellationToken token)
    {
        var ice = await _ice.ObterAsync(token).ConfigureAwait(false);
        return new RTCPeerConnection(new RTCConfiguration
        {
            // Apenas credenciais ainda válidas entram.
            iceServers = ice.Validos(DateTimeOffset.UtcNow).Select(servidor => new RTCIceServer
            {
                urls = string.Join(',', servidor.Urls),
                username = servidor.Usuario,
                credential = servidor.Credencial,
            }).ToList(),
        });
    }

    private void Ligar(ParEmNegociacao estado)
    {
        estado.Conexao.onicecandidate += candidato =>
        {
            estado.GuardarLocal(candidato);
            _registrar?.Invoke("Par — candidato local typ=" + TipoDoCandidato(candidato.candidate)
                + " sid=" + estado.Sid);
            // Envia no mesmo instante que a coleta fecha o candidato.
            var gravar = _registro.Achar(estado.Sid, DateTimeOffset.UtcNow);
            if (gravar == null) return; // sem sessão de negociação registrada para o sid
            _ = EnviarSeladoAsync(TipoDeNegociacao.Candidato, estado.Sid, estado.Par,
                gravar, Encoding.UTF8.GetBytes(candidato.candidate), CancellationToken.None);
        };
        estado.Conexao.onicegatheringstatechange += g =>
        {
            _registrar?.Invoke($"Par — coleta {g} sid={estado.Sid}");
            if (g == RTCIceGatheringState.complete) estado.Coleta.TrySetResult(true);
        };
        estado.Conexao.oniceconnectionstatechange += i =>
            _registrar?.Invoke($"Par — ICE {i} sid={estado.Sid}");
        estado.Transporte.AoFecharCanal += qual =>
        {
            // Catálogo/busca opcional: ausência dele não encerra a conexão.
            if (qual is CanalDoPar.Catalogo or CanalDoPar.Busca) return;
            if (EstaEmCurso(estado)) Falhar(estado.Sid, "canal " + NomesDeCanal.De(qual) + " fechou");
        };
        // Canais do outro lado chegam depois da oferta; cada um é
        // guardado em seu posto assim que abre.
        estado.Conexao.ondatachannel += canal =>
        {
            var qual = canal.label switch
            {
                "valvotra-controle" => (CanalDoPar?)CanalDoPar.Controle,
                "valvotra-catalogo" => CanalDoPar.Catalogo,
                "valvotra-arquivo" => CanalDoPar.Arquivo,
                "valvotra-busca" => CanalDoPar.Busca,
                _ => null,
            };
            if (qual is null) return;
            estado.Transporte.Registrar(qual.Value, canal);
            _registrar?.Invoke("Par — canal recebido: " + canal.label + " sid=" + estado.Sid);
        };
        estado.Conexao.onconnectionstatechange += novo =>
        {
            _registrar?.Invoke($"Par — conexão {novo} sid={estado.Sid}");
            if (novo == RTCPeerConnectionState.connected)
            {
                // Conectado é prontidão bruta de rede: o orquestrador publica o transporte
                // quando os canais estão prontos e há sessão.
                // Uma nova passagem por 'connected' NÃO reconstrói sessão nem publica de novo.
                if (!estado.MarcarLigado())
                {
                    _registrar?.Invoke("Par — conexão voltou a 'connected' sid=" + estado.Sid
                        + "; a sessão já está ligada e NÃO será refeita.");
                    return;
                }
                if (!_selo.TemSessao(estado.Par, estado.Sid)) { Falhar(estado.Sid, "conectou sem chaves de sessão"); return; }
                RelatarCaminho(estado);
                // A entrega só começa com a conexão ligada.
                estado.Transporte.AoReceber += (canal, dados) =>
                {
                    switch (canal)
                    {
                        case CanalDoPar.Controle:
                            _registrar?.Invoke($"Par — controle recebido {dados.Length} B sid={estado.Sid}");
                            AoChegarControle(estado.Transporte, dados); break;
                        case CanalDoPar.Catalogo: AoChegarCatalogo?.Invoke(estado.Transporte, dados); break;
                        case CanalDoPar.Arquivo: AoChegarArquivo?.Invoke(estado.Transporte, dados); break;
                        case CanalDoPar.Busca: AoChegarBusca?.Invoke(estado.Transporte, dados); break;
                    }
                };
                estado.Concluir();
                _ = PublicarQuandoProntaAsync(estado);
                return;
            }
            // Fechamento ou falha derruba a conexão, sem reabertura.
            if (novo is RTCPeerConnectionState.closed or RTCPeerConnectionState.failed)
                Falhar(estado.Sid, $"conexão {novo}");
        };
    }

    /// <summary>
    /// A publicação exige os canais de controle e arquivo e a sessão, com espera limitada.
    /// Só publica se esta negociação ainda é a que está em `_emCurso` para o sid.
    /// </summary>
    internal async Task PublicarQuandoProntaAsync(ParEmNegociacao estado)
    {
        var relógio = System.Diagnostics.Stopwatch.StartNew();
        var avisada = false;
        while (true)
        {
            if (!EstaEmCurso(estado)) return;
            var controle = estado.EstadoDoCanal(CanalDoPar.Controle);
            var arquivo = estado.EstadoDoCanal(CanalDoPar.Arquivo);
            var prontidao = ProntidaoDaConexao.Avaliar(estado.Conectada(), controle, arquivo,
                _selo.TemSessao(estado.Par, estado.Sid));
            if (prontidao == EstadoDaProntidao.Pronta) break;
            if (prontidao == EstadoDaProntidao.Perdida)
            {
                _registrar?.Invoke(DiagnosticoDoPar.Linha(estado.Par, estado.Sid,
                    "prontidao-perdida", ProntidaoDaConexao.Falta(controle, arquivo)));
                Falhar(estado.Sid, "a conexão perdeu os canais antes de ficar pronta");
                return;
            }
            if (relógio.Elapsed >= PrazoDaProntidao)
            {
                _registrar?.Invoke(DiagnosticoDoPar.Linha(estado.Par, estado.Sid,
                    "prontidao-timeout", ProntidaoDaConexao.Falta(controle, arquivo)));
                Falhar(estado.Sid, "os canais não abriram a tempo");
                return;
            }
            if (!avisada)
            {
                avisada = true;
                _registrar?.Invoke(DiagnosticoDoPar.Linha(estado.Par, estado.Sid,
                    "aguardando-canais", ProntidaoDaConexao.Falta(controle, arquivo)));
            }
            await Task.Delay(PassoDaProntidao).ConfigureAwait(false);
        }
        if (!EstaEmCurso(estado)) return;
        _registrar?.Invoke(DiagnosticoDoPar.Linha(estado.Par, estado.Sid,
            "canais-abertos", "controle-e-arquivo"));
        AoConectar?.Invoke(estado.Transporte);
        estado.Pronto.TrySetResult(estado.Transporte);
    }

    private bool EstaEmCurso(ParEmNegociacao estado) =>
        !estado.Descartada
        && _emCurso.TryGetValue(estado.Sid, out var atual) && ReferenceEquals(atual, estado);

    private async Task EnviarSeladoAsync(TipoDeNegociacao tipo, string sid, string par,
        SessaoDeNegociacao gravar, byte[] corpo, CancellationToken token)
    {
        var any = DadoAutenticadoDoPar.Negociacao(_eu, par, sid,
            tipo.ToString().ToLowerInvariant());
        var (conteudo, nonce) = _selo.SelarNegociacao(corpo, any, par);
        await _enviarSignaling(new EnvelopeDeNegociacao(tipo, sid, _eu, par,
            gravar.Efemero.Publica, conteudo, nonce, null), token).ConfigureAwait(false);
    }

    /// <summary>Motivo enviado ao emissor quando a negociação é recusada agora; ele ouve a recusa
    /// em vez de a conexão cair sem aviso.</summary>
    internal const string MotivoNaoFoiPossivelNegociar = "nao foi possivel negociar";

    private Task Recusar(string sid, string para, string motivo, CancellationToken token) =>
        _enviarSignaling(new EnvelopeDeNegociacao(TipoDeNegociacao.Recusa, sid, _eu, para,
            null, null, null, motivo), token);

    /// <summary>
    /// Toda falha de negociação passa por aqui: tira do mapa, desiste da conexão
    /// e encerra a sessão que esta negociação ergueu.
    /// </summary>
    internal void Falhar(string sid, string porque)
    {
        // ORIGEM DO FECHAMENTO: o Windows é quem fecha o seu objeto e registra isso.
        _registrar?.Invoke("Par — fechamento solicitado origem=Windows/" + porque + " sid=" + sid);
        _registrar?.Invoke("Par — negociação falhou sid=" + sid + ": " + porque);
        _antesDoRegistro.TryRemove(sid, out _);
        if (_emCurso.TryRemove(sid, out var estado))
        {
            estado.Desistir();
            AoPerderPar?.Invoke(estado.Transporte);
        }
        _registro.Fechar(sid);
        // SÓ quando ESTA negociação ergueu as chaves.
        if (estado is { ChavesRegistradas: true })
            _selo.EncerrarSessao(estado.Par, sid);
        NegociacoesRecusadas++;
    }

    /// <summary>Registra as chaves de sessão uma vez por sid; um sid que já tem chaves de outra
    /// conexão é recusado.</summary>
    internal bool RegistrarChaves(ParEmNegociacao estado, Efemero efemero, byte[] publicaEfemeraDele)
    {
        using var guarda = _travaDasChaves.EnterScope();
        if (_selo.TemSessao(estado.Par, estado.Sid))
        {
            _registrar?.Invoke("Par — sid já tem chaves de outra conexão; recusando sid=" + estado.Sid);
            Falhar(estado.Sid, "sid repetido com chaves de outra conexão");
            return false;
        }
        estado.ChavesRegistradas = true;
        _selo.AbrirSessao(estado.Par, efemero, publicaEfemeraDele, estado.Sid);
        if (_emCurso.TryGetValue(estado.Sid, out var atual) && ReferenceEquals(atual, estado)) return true;
        // A negociação acabou enquanto as chaves nasciam: encerra a sessão recém-aberta.
        _selo.EncerrarSessao(estado.Par, estado.Sid);
        _registrar?.Invoke("Par — chaves descartadas: a negociação já tinha acabado sid=" + estado.Sid);
        return false;
    }

    internal void AcompanharParaProva(ParEmNegociacao estado)
    {
        _emCurso[estado.Sid] = estado;
        AoNascerConexao?.Invoke(estado.Transporte);
    }

    // Donos de pares que têm conexão no ar ou nascendo.
    internal IReadOnlyCollection<string> ParesEmCurso =>
        [.. _emCurso.Values.Select(p => p.Par).Distinct(StringComparer.Ordinal)];

    // Derruba as conexões deste orquestrador que negociam com o par.
    // Devolve quantas conexões foram para o chão.
    internal int EncerrarPar(string par, string motivo)
    {
        var canonico = IdDoFio.Canonico(par);
        var encerradas = 0;
        foreach (var pendente in _emCurso)
            if (string.Equals(pendente.Value.Par, canonico, StringComparison.Ordinal))
            {
                // Marca descartada antes de falhar para que não seja publicada depois.
                pendente.Value.Descartada = true;
                Falhar(pendente.Key, motivo);
                encerradas++;
            }
        return encerradas;
    }

    /// <summary>
    /// Descarta uma conexão: se ainda está no mapa, cai pelo mesmo caminho do `Falhar`;
    /// senão fecha de vez o transporte.
    /// </summary>
    internal void Descartar(PeerTransport transporte, string motivo)
    {
        if (_emCurso.TryGetValue(transporte.Sid, out var estado) && ReferenceEquals(estado.Transporte, transporte))
        {
            estado.Descartada = true;
            Falhar(transporte.Sid, "descartada pela arbitragem: " + motivo);
            return;
        }
        // A conexão substituída já está FORA do mapa: este é o único descarte dela.
        transporte.FecharDeVerdade();
    }

    /// <summary>Dispose do orquestrador desiste de todas as negociações, encerra as sessões
    /// com chaves e limpa o mapa.</summary>
    public void Dispose()
    {
        _encerrado = true;
        foreach (var pendente in _emCurso)
        {
            _registrar?.Invoke("Par — fechamento solicitado origem=Windows/Dispose sid=" + pendente.Value.Sid);
            pendente.Value.Desistir();
            if (pendente.Value.ChavesRegistradas)
                _selo.EncerrarSessao(pendente.Value.Par, pendente.Value.Sid);
        }
        _emCurso.Clear();
    }

}
