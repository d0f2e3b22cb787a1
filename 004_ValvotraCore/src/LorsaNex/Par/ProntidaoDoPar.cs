/*
 * Gates each transport connection of a pair before it can carry traffic. A new connection is
 * offered to the arbiter, and the one it publishes enters Fase A: a V2 peer gets a random
 * challenge ping and is released only when the matching pong comes back within PrazoDaFaseB, while
 * a v1 peer is released at once. When the arbiter answers EmProva, the current owner must echo a
 * proof-of-life ping within PrazoDaProva. An echo keeps the owner and closes the candidate;
 * silence or a failed send promotes the candidate, which then runs Fase A itself and closes the
 * old owner once released. Per-connection state, running proofs and waiter queues share one lock,
 * and sending, publishing, closing and logging happen after it is released; timers carry a Guid
 * token and recheck state when they fire.
 */
using System.Threading.Tasks;

namespace LorsaNex.Par;

/// <summary>
/// Prontidão do par: o que cada conexão precisa provar antes de virar rota.
///
/// Compatibilidade: o fio continua sem versão. Só quem fala a V2, declarada pelo próprio protocolo, recebe o
/// desafio e passa pela Fase B; v1 é liberada direto.
///
/// Eco: só responde ping a conexão que ainda for a atual do par; a derrotada guarda ou ignora.
/// </summary>
internal sealed class ProntidaoDoPar<T> where T : class, ITransporteDoPar
{
    /// <summary>
    /// Guards all three dictionaries and every Estado and Prova field; host delegates are called
    /// only after leaving it.
    /// </summary>
    private readonly Lock _trava = new();
    /// <summary>
    /// Keyed by object identity rather than Equals, so two connections that compare equal still get
    /// separate state. Entries are created lazily by EstadoDe and removed only in Perder or
    /// Encerrar.
    /// </summary>
    private readonly Dictionary<T, Estado> _estados = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// At most one running proof of life per canonical pair id. An entry's presence alone makes the
    /// pair report "prova" and keeps AcordarEsperas quiet.
    /// </summary>
    private readonly Dictionary<string, Prova> _provas = new(StringComparer.Ordinal);
    /// <summary>
    /// Waiters per canonical pair. The whole list is removed and resolved at once, by Liberar with
    /// the released connection or by AcordarEsperas.
    /// </summary>
    private readonly Dictionary<string, List<TaskCompletionSource<T>>> _esperas = new(StringComparer.Ordinal);

    /// <summary>
    /// Agendamento padrão: uma única tarefa por chamada, cancelável. Dispose cancela só se ainda não venceu.
    /// </summary>
    private static IDisposable AgendarReal(TimeSpan quando, Action acao)
    {
        // The source is returned as the handle, and the action runs only if the delay completes
        // without its token being cancelled. The scheduled callbacks in this class still recheck a
        // token and state under the lock before acting.
        var cts = new CancellationTokenSource();
        // ExecuteSynchronously runs the action on the thread that completes the delay, with no
        // extra scheduling hop.
        Task.Delay(quando, cts.Token).ContinueWith(
            _ => { if (!_.IsCanceled) acao(); },
            CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        return cts;
    }

    /// <summary>
    /// All interaction with the host comes in as delegates. The arbiter decides ownership; send,
    /// _travar, _liberar, publish, close and cleanup act on the transport. A null registrar turns
    /// logging off.
    /// </summary>
    internal ProntidaoDoPar(
        ArbitroDoPar<T> arbitro,
        Func<string, bool> suportaV2,
        Func<T, TipoDeControle, byte[], bool> enviar,
        Action<T> travar,
        Action<T> liberar,
        Func<T, bool> viva,
        Func<string, uint?> epocaDe,
        Func<string> identidade,
        Action<T> publicar,
        Action<T, string> fechar,
        Action<T> limpar,
        Action<string>? registrar = null)
    {
        _arbitro = arbitro;
        _suportaV2 = suportaV2;
        _enviar = enviar;
        _travar = travar;
        _liberar = liberar;
        _viva = viva;
        _epocaDe = epocaDe;
        _identidade = identidade;
        _publicar = publicar;
        _fechar = fechar;
        _limpar = limpar;
        _registrar = registrar;
    }

    private readonly ArbitroDoPar<T> _arbitro;
    private readonly Func<string, bool> _suportaV2;
    private readonly Func<T, TipoDeControle, byte[], bool> _enviar;
    private readonly Action<T> _travar;
    private readonly Action<T> _liberar;
    private readonly Func<T, bool> _viva;
    private readonly Func<string, uint?> _epocaDe;
    private readonly Func<string> _identidade;
    private readonly Action<T> _publicar;
    private readonly Action<T, string> _fechar;
    private readonly Action<T> _limpar;
    private readonly Action<string>? _registrar;

    /// <summary>
    /// Per-connection progress through Fase A and Fase B. Liberada only ever goes from false to
    /// true, and once true, Liberar returns early on any later call.
    /// </summary>
    private sealed class Estado
    {
        internal bool FaseA;
        internal bool ModoV2;
        internal bool Liberada;
        /// <summary>
        /// A peer ping that arrived before this connection reached Fase A or while it was not the
        /// current one. EntrarFaseA answers it with a pong and takes it as a sign that the peer
        /// speaks V2.
        /// </summary>
        internal byte[]? PingGuardado;
        /// <summary>
        /// Own challenge ping held back when this side offered first. MandarPingAdiado sends it on
        /// the peer's ping or when PrazoDoPingDeQuemOfereceu expires, whichever comes first.
        /// </summary>
        internal byte[]? PingAdiado;
        internal IDisposable? PrazoDoPingAdiado;
        /// <summary>
        /// Body of the last ping answered, so an identical resent ping is neither echoed nor stored
        /// again.
        /// </summary>
        internal byte[]? UltimoPingRespondido;
        /// <summary>
        /// Outstanding readiness challenge. Null means it was answered, timed out or consumed by a
        /// pong from a non-owner, and VenceuFaseB then does nothing.
        /// </summary>
        internal byte[]? Desafio;
        /// <summary>
        /// Fresh Guid for this connection's Fase A. The Fase B timer captures it and acts only if
        /// it still matches.
        /// </summary>
        internal Guid Token;
        internal IDisposable? Prazo;
        /// <summary>
        /// Previous owner to close once this connection is released or its Fase B times out.
        /// </summary>
        internal T? FecharDepois;
    }

    /// <summary>
    /// A running proof of life: Antiga must echo Corpo before PrazoDaProva, or Candidata is
    /// promoted.
    /// </summary>
    private sealed class Prova
    {
        internal required Guid Token;
        internal required T Antiga;
        internal required T Candidata;
        internal required byte[] Corpo;
        /// <summary>
        /// Epoca, Geracao and Identidade are snapshots taken when the proof starts. Promover
        /// requires the live values to still match them.
        /// </summary>
        internal required uint Epoca;
        internal required long Geracao;
        internal required string Identidade;
        internal IDisposable? Prazo;
    }

    /// <summary>
    /// Null and unknown connections count as not released.
    /// </summary>
    internal bool Liberada(T? c)
    {
        if (c == null) return false;
        lock (_trava)
            return _estados.TryGetValue(c, out var estado) && estado.Liberada;
    }

    /// <summary>
    /// True while a proof runs for the pair, or while its current owner has no released state. A
    /// pair with no owner returns false.
    /// </summary>
    internal bool PrecisaAguardar(string par)
    {
        var chave = IdDoFio.Canonico(par);
        lock (_trava)
        {
            if (_provas.ContainsKey(chave)) return true;
            var dono = _arbitro.Atual(chave);
            return dono != null && (!_estados.TryGetValue(dono, out var estado) || !estado.Liberada);
        }
    }

    /// <summary>prova viva em curso e prontidao pendente sao coisas diferentes.</summary>
    internal string Espera(string par)
    {
        // Same tests as PrecisaAguardar, in the same order. A running proof therefore reports
        // "prova" even when the owner is also unreleased.
        var chave = IdDoFio.Canonico(par);
        lock (_trava)
        {
            if (_provas.ContainsKey(chave)) return "prova";
            var dono = _arbitro.Atual(chave);
            return dono != null && (!_estados.TryGetValue(dono, out var estado) || !estado.Liberada) ? "prontidao" : "nenhuma";
        }
    }

    /// <summary>
    /// Espera o dono do par validar. Com o dono ja liberado volta na hora.
    /// </summary>
    internal Task<T?> AguardarLiberacaoAsync(string par, CancellationToken cancelar)
    {
        var chave = IdDoFio.Canonico(par);
        TaskCompletionSource<T?> espera;
        string tipo;
        lock (_trava)
        {
            var dono = _arbitro.Atual(chave);
            // Fast path: an already released owner returns a completed task and never enters the
            // queue.
            if (dono != null && _estados.TryGetValue(dono, out var estado) && estado.Liberada)
                return Task.FromResult<T?>(dono);
            // RunContinuationsAsynchronously keeps awaiting code from running inline on the thread
            // that resolves the waiter in Liberar or AcordarEsperas.
            espera = new TaskCompletionSource<T?>(TaskCreationOptions.RunContinuationsAsynchronously);
            if (!_esperas.TryGetValue(chave, out var filas))
                _esperas[chave] = filas = new List<TaskCompletionSource<T?>>();
            filas.Add(espera);
            // The log label is chosen under the same lock as the queue insert, so it matches the
            // state the waiter was queued in.
            tipo = _provas.ContainsKey(chave) ? "prova" : "prontidao";
        }
        Registrar(chave, _arbitro.Atual(chave)?.Sid, $"aguardando-{tipo}", "evento");
        // WaitAsync cancels only the returned task. The completion source stays queued until the
        // pair is woken or Encerrar runs.
        return cancelar.CanBeCanceled ? espera.Task.WaitAsync(cancelar) : espera.Task;
    }

    /// <summary>
    /// Nova conexao entrou. Decide: vira dona, entra numa prova, ou cai.
    /// </summary>
    internal void AoConectar(T nova)
    {
        var par = IdDoFio.Canonico(nova.Par);
        T? candidataDescartada = null;
        var emProva = false;
        lock (_trava)
        {
            // While a proof runs, the arbiter is not consulted; the lower Sid by OrdemDoSid wins
            // the candidate slot. Example: if the new Sid compares below the current candidate's,
            // the new one replaces it and the old candidate is closed; on a tie or greater, the
            // new one is closed.
            if (_provas.TryGetValue(par, out var prova))
            {
                emProva = true;
                if (OrdemDoSid.Comparar(nova.Sid, prova.Candidata.Sid) < 0)
                {
                    candidataDescartada = prova.Candidata;
                    prova.Candidata = nova;
                }
                else
                {
                    candidataDescartada = nova;
                }
            }
        }
        // Discarding, logging and closing happen after the lock is released.
        if (emProva)
        {
            if (candidataDescartada != null)
            {
                _arbitro.MarcarDescartada(candidataDescartada, "candidata-durante-prova");
                Registrar(par, candidataDescartada.Sid, "conexao-descartada", "candidata-durante-prova");
                _fechar(candidataDescartada, "candidata-durante-prova");
            }
            return;
        }
        bool v2;
        // V2 is assumed when the pair is known to support it, or when this connection already
        // stored a peer ping, since that ping came through AoControleV2.
        lock (_trava)
            v2 = _suportaV2(par) || (_estados.TryGetValue(nova, out var comPing) && comPing.PingGuardado != null);
        // Owner read before the offer, so that, if the arbiter answers EmProva, it is known whom
        // to challenge.
        var antiga = _arbitro.Atual(par);
        // Publish callback: for V2, _travar runs before _publicar and is paired with _liberar in
        // Liberar once Fase B succeeds.
        switch (_arbitro.Oferecer(nova, _epocaDe(par), c =>
                                  {
                                      if (v2) _travar(c);
                                      _publicar(c);
                                  },
                                  _fechar,
                                  v2))
        {
            case DecisaoDaArbitragem.Publicada:
                EntrarFaseA(nova, v2, null);
                break;
            // EmProva with no earlier owner leaves nobody to challenge, so only the waiters are
            // woken.
            case DecisaoDaArbitragem.EmProva:
                if (antiga != null)
                {
                    IniciarProva(antiga, nova);
                    break;
                }
                AcordarEsperas(par);
                break;
            // Any other decision wakes the waiters. They stay queued if a proof runs or the owner
            // is not yet released.
            default:
                AcordarEsperas(par);
                break;
        }
    }

    /// <summary>conexao + desafio + ping; a antiga (se houver) fecha depois da Fase B</summary>
    private void EntrarFaseA(T c, bool v2, T? fecharDepois)
    {
        byte[]? ping = null, pongGuardado = null;
        var promovida = false;
        var token = Guid.NewGuid();
        lock (_trava)
        {
            var estado = EstadoDe(c);
            // Fase A runs at most once per connection.
            if (estado.FaseA) return;
            // ping guardado numa conexao atual, nao descartada e com epoca confirmada: promove pra v2
            if (!v2 && estado.PingGuardado != null && _arbitro.EhAtual(c) && !_arbitro.FoiDescartada(c)
                && Nullable.Equals(_arbitro.EpocaAtual(c.Par), _epocaDe(c.Par)))
            {
                v2 = true;
                promovida = true;
            }
            estado.FaseA = true;
            estado.ModoV2 = v2;
            if (v2)
            {
                // Only V2 keeps fecharDepois in state; the v1 path below closes it directly.
                estado.FecharDepois = fecharDepois;
                ping = CorpoDeControleV2.Escrever(PropositoDoControleV2.Prontidao, NovoDesafio());
                estado.Desafio = ping;
                estado.Token = token;
                // The stored peer ping is taken out of state, answered after our own ping, and
                // recorded as answered so a resend is not echoed twice.
                pongGuardado = estado.PingGuardado;
                estado.PingGuardado = null;
                if (pongGuardado != null) estado.UltimoPingRespondido = pongGuardado;
            }
        }
        if (promovida)
        {
            // _travar is needed here because the publish callback in AoConectar ran with v2 false
            // and skipped it.
            _travar(c);
            Registrar(c.Par, c.Sid, "promovida-v2", "ping-guardado");
        }
        Registrar(c.Par, c.Sid, "fase-a", v2 ? "v2" : "v1");
        // v1 is released immediately, with no challenge and no deadline.
        if (!v2 || ping == null)
        {
            Liberar(c);
            if (fecharDepois != null) _fechar(fecharDepois, "antiga-apos-fase-a");
            return;
        }
        // quem oferece primeiro adia o ping ate o outro falar
        if (QuemOfereceu(c) && pongGuardado == null)
        {
            // The deferred ping is stored only if this run is still current and unreleased; a fast
            // release in between drops it.
            lock (_trava)
                if (_estados.TryGetValue(c, out var adiada) && adiada.Token == token && !adiada.Liberada)
                {
                    adiada.PingAdiado = ping;
                    adiada.PrazoDoPingAdiado = Agendar(PrazoDoPingDeQuemOfereceu, () => MandarPingAdiado(c, "enviado-apos-prazo"));
                }
            Registrar(c.Par, c.Sid, "ping-prontidao", "adiado-ate-o-outro-falar");
        }
        else
        {
            // Sent once. A failed send is only logged, and the Fase B deadline below still closes
            // the connection if no pong comes.
            var saiu = _enviar(c, TipoDeControle.Ping, ping);
            Registrar(c.Par, c.Sid, "ping-prontidao", saiu ? "enviado" : "nao-saiu");
        }
        // The deadline is created outside the lock and attached afterwards. If the run was
        // released meanwhile by a fast pong, the handle is disposed instead of stored.
        var prazo = Agendar(PrazoDaFaseB, () => VenceuFaseB(c, token));
        lock (_trava)
            if (_estados.TryGetValue(c, out var atual) && atual.Token == token && !atual.Liberada) atual.Prazo = prazo;
            else prazo.Dispose();
        if (pongGuardado != null)
        {
            // Pong to the stored peer ping goes out after our challenge and echoes its body
            // unchanged.
            _enviar(c, TipoDeControle.Pong, pongGuardado);
            Registrar(c.Par, c.Sid, "pong-enviado", "ping-guardado");
        }
    }

    /// <summary>descarrega o ping adiado do oferecedor: o prazo ou o outro falar, o que vier primeiro</summary>
    private void MandarPingAdiado(T c, string motivo)
    {
        byte[]? ping;
        lock (_trava)
        {
            // Taking and clearing the ping under the lock means it is sent at most once, whichever
            // of the timer or the peer's ping arrives first.
            if (!_estados.TryGetValue(c, out var estado) || estado.PingAdiado == null || estado.Liberada) return;
            ping = estado.PingAdiado;
            estado.PingAdiado = null;
            estado.PrazoDoPingAdiado?.Dispose();
            estado.PrazoDoPingAdiado = null;
        }
        var saiu = _enviar(c, TipoDeControle.Ping, ping);
        Registrar(c.Par, c.Sid, "ping-prontidao", saiu ? motivo : "nao-saiu");
    }

    private void Liberar(T c)
    {
        T? fechar;
        List<TaskCompletionSource<T?>>? esperas;
        bool v2;
        lock (_trava)
        {
            // Idempotent. Challenge, deferred ping, both timers, the waiter queue and the old
            // owner are all taken out under the lock, so each is handed over once.
            var estado = EstadoDe(c);
            if (estado.Liberada) return;
            estado.Liberada = true;
            estado.Desafio = null;
            estado.PingAdiado = null;
            estado.PrazoDoPingAdiado?.Dispose();
            estado.PrazoDoPingAdiado = null;
            estado.Prazo?.Dispose();
            estado.Prazo = null;
            fechar = estado.FecharDepois;
            estado.FecharDepois = null;
            v2 = estado.ModoV2;
            _esperas.Remove(IdDoFio.Canonico(c.Par), out esperas);
        }
        // _liberar, waiter resolution and closing the old owner all follow the release, outside
        // the lock.
        _liberar(c);
        Registrar(c.Par, c.Sid, "fase-b-liberada", v2 ? "pong-eco" : "v1");
        // Waiters are resolved with c itself, not with a fresh read of the arbiter's owner.
        foreach (var espera in esperas ?? []) espera.TrySetResult(c);
        if (fechar != null)
        {
            Registrar(fechar.Par, fechar.Sid, "conexao-fechada", "antiga-apos-fase-b");
            _fechar(fechar, "antiga-apos-fase-b");
        }
    }

    private void VenceuFaseB(T c, Guid token)
    {
        T? fechar;
        lock (_trava)
        {
            // Acts only if this run still waits on its challenge. An answered, consumed, released,
            // lost or replaced run makes the call a no-op, which is what keeps a late timer
            // harmless.
            if (!_estados.TryGetValue(c, out var estado) || estado.Token != token || estado.Liberada || estado.Desafio == null) return;
            estado.Desafio = null;
            estado.PingAdiado = null;
            estado.PrazoDoPingAdiado?.Dispose();
            fechar = estado.FecharDepois;
            estado.FecharDepois = null;
        }
        Registrar(c.Par, c.Sid, "fase-b-timeout", "sem-pong");
        // The pending old owner is closed first, then this unreleased connection.
        if (fechar != null) _fechar(fechar, "fase-b-timeout");
        _fechar(c, "fase-b-timeout");
    }

    /// <summary>Ping, Pong ou controle desconhecido na Fase B. Ping vindo do outro e eco; pong casa o desafio — prontidao libera, prova de vida decide a promocao.</summary>
    internal void AoControleV2(T c, TipoDeControle tipo, byte[] corpo)
    {
        // Unparseable bodies are logged and otherwise ignored, for ping and pong alike.
        if (!CorpoDeControleV2.Ler(corpo, out var proposito, out var desafio))
        {
            Registrar(c.Par, c.Sid, tipo == TipoDeControle.Ping ? "ping-invalido" : "pong-invalido", "corpo");
            return;
        }
        if (tipo == TipoDeControle.Ping)
        {
            bool eco = false, guardada = false, repetida = false;
            lock (_trava)
            {
                // so a atual responde
                Estado? estado = null;
                // Echo requires the connection to be the arbiter's current one and already past
                // Fase A.
                eco = _arbitro.EhAtual(c) && _estados.TryGetValue(c, out estado) && estado.FaseA;
                // A body identical to the last answered ping counts as a resend: not echoed and
                // not stored.
                if (eco && estado!.UltimoPingRespondido is { } ultimo && ultimo.AsSpan().SequenceEqual(corpo))
                {
                    eco = false;
                    repetida = true;
                }
                else if (eco)
                {
                    estado!.UltimoPingRespondido = corpo;
                }
                // An unechoed ping is kept for later unless the connection was discarded. A later
                // ping overwrites an earlier stored one.
                if (!eco && !repetida && !_arbitro.FoiDescartada(c))
                {
                    // ainda sem Fase A ou ainda nao e a atual: guarda o ping pra depois
                    EstadoDe(c).PingGuardado = corpo;
                    guardada = true;
                }
            }
            if (repetida)
            {
                Registrar(c.Par, c.Sid, "ping-repetido", "ja-respondido");
                return;
            }
            if (eco)
            {
                // The pong body is the ping body unchanged; the purpose only picks the log label.
                _enviar(c, TipoDeControle.Pong, corpo);
                Registrar(c.Par, c.Sid, "pong-enviado", proposito == PropositoDoControleV2.Prontidao ? "prontidao" : "prova-de-vida");
                // o ping do outro destrava o adiado
                MandarPingAdiado(c, "enviado-apos-ping-do-outro");
            }
            else
            {
                Registrar(c.Par, c.Sid, guardada ? "ping-guardado" : "ping-ignorado", guardada ? "antes-da-fase-a" : "descartada");
            }
            return;
        }
        // Control types other than Ping and Pong are dropped silently.
        if (tipo != TipoDeControle.Pong) return;
        if (proposito == PropositoDoControleV2.Prontidao)
        {
            // o pong da prontidao so libera a conexao atual, nao descartada e com epoca confirmada
            string? motivo = null;
            lock (_trava)
            {
                // estado is null when TryGetValue fails, so an unknown connection logs pong-tardio
                // rather than pong-duplicado.
                if (!_estados.TryGetValue(c, out var estado) || estado.Desafio == null || !estado.Desafio.AsSpan().SequenceEqual(corpo))
                {
                    // desafio ja consumido ou diferente
                    motivo = estado != null && estado.Liberada ? "pong-duplicado" : "pong-tardio";
                }
                else if (_arbitro.EhAtual(c) && estado.FaseA && !_arbitro.FoiDescartada(c)
                         && Nullable.Equals(_arbitro.EpocaAtual(c.Par), _epocaDe(c.Par)))
                {
                    // a atual dona validou
                }
                else
                {
                    // conexao ja nao e a dona valida: consome o desafio sem liberar
                    estado.Desafio = null;
                    // Clearing the challenge here also makes the later Fase B timer return without
                    // closing anything.
                    motivo = "pong-ignorado";
                }
            }
            // Only a matching challenge on the valid current owner leaves motivo null and reaches
            // Liberar.
            if (motivo != null)
            {
                Registrar(c.Par, c.Sid, motivo, "prontidao");
                return;
            }
            Liberar(c);
            return;
        }
        // Any other pong purpose is treated as proof of life. It counts only from the proof's
        // Antiga and only with the exact challenge body.
        Prova? vencedora = null;
        lock (_trava)
        {
            var par = IdDoFio.Canonico(c.Par);
            if (_provas.TryGetValue(par, out var prova) && ReferenceEquals(prova.Antiga, c) && prova.Corpo.SequenceEqual(corpo))
            {
                // Removing the proof under the lock means a racing VenceuProva finds no entry and
                // cannot also promote.
                _provas.Remove(par);
                prova.Prazo?.Dispose();
                vencedora = prova;
            }
        }
        if (vencedora == null)
        {
            Registrar(c.Par, c.Sid, "pong-tardio", "prova-de-vida");
            return;
        }
        Registrar(c.Par, c.Sid, "prova-viva", "pong-eco");
        // Marking the candidate discarded first means pings it sends afterwards are not stored.
        _arbitro.MarcarDescartada(vencedora.Candidata, "sid-maior-apos-prova");
        Registrar(vencedora.Candidata.Par, vencedora.Candidata.Sid, "conexao-descartada", "sid-maior-apos-prova");
        // so a candidata fecha: a antiga acabou de provar que esta viva
        _fechar(vencedora.Candidata, "sid-maior-apos-prova");
        // Waiters kept quiet during the proof are woken now, and the old owner's release state
        // decides what they get.
        AcordarEsperas(c.Par);
    }

    private void IniciarProva(T antiga, T candidata)
    {
        var par = IdDoFio.Canonico(candidata.Par);
        // Arbiter epoch captured before the ping; Promover later compares it with _epocaDe.
        var epoca = _arbitro.EpocaAtual(par);
        // No known epoch or a dead old owner skips the ping and goes straight to Promover. With a
        // null epoch, Promover fails its first check and cancels the candidate.
        if (!(epoca is { } epocaAntiga && _viva(antiga)))
        {
            Promover(antiga, candidata, epoca, _arbitro.Geracao(par), _identidade(), "antiga-inutilizavel");
            return;
        }
        var corpo = CorpoDeControleV2.Escrever(PropositoDoControleV2.ProvaDeVida, NovoDesafio());
        var prova = new Prova
        {
            Token = Guid.NewGuid(),
            Antiga = antiga,
            Candidata = candidata,
            Corpo = corpo,
            Epoca = epocaAntiga,
            Geracao = _arbitro.Geracao(par),
            Identidade = _identidade(),
        };
        // The proof is registered before the ping goes out, so a pong racing the send still finds
        // it.
        lock (_trava)
            _provas[par] = prova;
        Registrar(par, candidata.Sid, "prova-iniciada", "sid-maior");
        // A ping that cannot be sent counts as a failed proof.
        if (!_enviar(antiga, TipoDeControle.Ping, corpo))
        {
            var recebeu = false;
            lock (_trava)
                if (_provas.Remove(par, out var agora) && agora.Token == prova.Token) recebeu = true;
            // so promove se a prova ainda era esta
            if (recebeu) Promover(antiga, candidata, epocaAntiga, prova.Geracao, prova.Identidade, "ping-nao-saiu");
            return;
        }
        var token = prova.Token;
        // Same attach-or-dispose pattern as the Fase B deadline, keyed by the proof token.
        var prazo = Agendar(PrazoDaProva, () => VenceuProva(par, token));
        lock (_trava)
            if (_provas.TryGetValue(par, out var atual) && atual.Token == token) atual.Prazo = prazo;
            else prazo.Dispose();
    }

    private void VenceuProva(string par, Guid token)
    {
        Prova prova;
        lock (_trava)
        {
            // The token check makes a timer that outlives its proof do nothing. Removing the proof
            // before Promover stops a racing pong from acting on it.
            if (!_provas.TryGetValue(par, out prova!) || prova.Token != token) return;
            _provas.Remove(par);
        }
        Registrar(par, prova.Antiga.Sid, "prova-morta", "sem-pong");
        Promover(prova.Antiga, prova.Candidata, prova.Epoca, prova.Geracao, prova.Identidade, "prova-sem-pong");
    }

    private void Promover(T antiga, T candidata, uint? epoca, long geracao, string identidade, string motivo)
    {
        // The checks short-circuit in order, so _arbitro.Promover is attempted only after epoch,
        // generation, identity and candidate liveness all pass. Example: the epoch was 7 when the
        // proof started but _epocaDe now returns 8, so the promotion is cancelled and the
        // candidate closed.
        var par = IdDoFio.Canonico(candidata.Par);
        // geracao, identidade e epoca precisam bater antes da promocao
        var venceu = epoca is { } esperada
                     && geracao == _arbitro.Geracao(par)
                     && string.Equals(identidade, _identidade(), StringComparison.Ordinal)
                     && _epocaDe(par) == esperada
                     && _viva(candidata)
                     && _arbitro.Promover(candidata, antiga, esperada,
                                          novo =>
                                          {
                                              // Same publish order as a V2 offer: _travar first,
                                              // so the promoted connection waits for Fase B.
                                              _travar(novo);
                                              _publicar(novo);
                                          });
        // On failure the candidate is discarded and closed, and the old owner stays as it was.
        if (!venceu)
        {
            _arbitro.MarcarDescartada(candidata, "promocao-cancelada");
            Registrar(par, candidata.Sid, "promocao-cancelada", motivo);
            _fechar(candidata, "promocao-cancelada");
            // With the old owner released, waiters get it; with no owner they get null; otherwise
            // they stay queued.
            AcordarEsperas(par);
            return;
        }
        Registrar(par, candidata.Sid, "conexao-promovida", motivo);
        Registrar(par, antiga.Sid, "conexao-descartada", "substituida-por-prova");
        // a promovida passa pela Fase B; a antiga fecha depois
        EntrarFaseA(candidata, true, antiga);
    }

    /// <summary>
    /// Fim da conexao. Sai da prova e do estado antes do arbitro; se era a antiga de uma prova, a candidata tenta de novo.
    /// </summary>
    internal bool Perder(T c)
    {
        var par = IdDoFio.Canonico(c.Par);
        var daProva = false;
        Estado? estado;
        lock (_trava)
        {
            // Losing the candidate ends the proof without promotion.
            if (_provas.TryGetValue(par, out var prova) && ReferenceEquals(prova.Candidata, c))
            {
                _provas.Remove(par);
                prova.Prazo?.Dispose();
                daProva = true;
            }
            // Dropping the state makes later Fase B or deferred-ping callbacks for this connection
            // find nothing and return.
            if (_estados.Remove(c, out estado)) estado.Prazo?.Dispose();
        }
        if (daProva) Registrar(par, c.Sid, "prova-cancelada", "candidata-perdida");
        // _arbitro.Perder reports whether c was the current owner; _limpar is handed to it.
        var foiAtual = _arbitro.Perder(c, _limpar);
        if (foiAtual)
        {
            Prova? sucessora = null;
            lock (_trava)
                if (_provas.TryGetValue(par, out var prova) && ReferenceEquals(prova.Antiga, c))
                {
                    _provas.Remove(par);
                    prova.Prazo?.Dispose();
                    sucessora = prova;
                }
            if (sucessora != null && !_arbitro.FoiDescartada(sucessora.Candidata))
            {
                Registrar(par, sucessora.Candidata.Sid, "prova-morta", "antiga-perdida");
                AoConectar(sucessora.Candidata);
            }
            else
            {
                AcordarEsperas(par);
            }
        }
        else if (daProva)
        {
            // a candidata sumiu: acorda quem esperava a prova
            AcordarEsperas(par);
        }
        // A connection lost while still holding an old owner to close, promoted but not yet
        // released, takes that one down too.
        if (estado?.FecharDepois is { } candidataBloqueada)
            _fechar(candidataBloqueada, "promovida-perdida");
        return foiAtual;
    }

    /// <summary>
    /// A autorizacao do par mudou: cancela provas em andamento e acorda esperas do caminho antigo.
    /// </summary>
    internal void Invalidar(string par)
    {
        var chave = IdDoFio.Canonico(par);
        Prova? prova;
        lock (_trava)
        {
            // Only the proof's candidate is discarded and closed; the current owner is not touched
            // here.
            _provas.Remove(chave, out prova);
            prova?.Prazo?.Dispose();
        }
        if (prova != null)
        {
            _arbitro.MarcarDescartada(prova.Candidata, "autorizacao-mudou");
            Registrar(chave, prova.Candidata.Sid, "prova-cancelada", "autorizacao-mudou");
            _fechar(prova.Candidata, "autorizacao-mudou");
        }
        // forcarNulo wakes every waiter with null, even when an owner is released or a proof is
        // listed.
        AcordarEsperas(chave, forcarNulo: true);
    }

    internal void Encerrar()
    {
        // Timers are disposed and all maps cleared under the lock. Waiters are cancelled
        // afterwards, outside it.
        var cancelar = new List<TaskCompletionSource<T?>>();
        lock (_trava)
        {
            foreach (var prova in _provas.Values) prova.Prazo?.Dispose();
            _provas.Clear();
            foreach (var estado in _estados.Values) estado.Prazo?.Dispose();
            _estados.Clear();
            foreach (var filas in _esperas.Values) cancelar.AddRange(filas);
            _esperas.Clear();
        }
        foreach (var espera in cancelar) espera.TrySetCanceled();
    }

    /// <summary>
    /// Acorda quem aguardava este par: com a dona liberada, ou nulo quando nao ha dona.
    /// Com prova a correr a espera fica quieta: uma candidata nova pode substituir a que tinha destravado.
    /// forcarNulo: a autorizacao do par mudou — o caminho antigo nao pode segurar quem espera acesso, mesmo com prova no ar.
    /// </summary>
    private void AcordarEsperas(string par, bool forcarNulo = false)
    {
        // Three outcomes: return and keep the queue (proof running, or owner not released),
        // resolve with the released owner, or resolve with null when there is no owner or
        // forcarNulo is set.
        var chave = IdDoFio.Canonico(par);
        List<TaskCompletionSource<T?>>? esperas = null;
        T? sinal = default;
        lock (_trava)
        {
            if (!forcarNulo && _provas.ContainsKey(chave)) return;
            var dono = _arbitro.Atual(chave);
            if (!forcarNulo && dono != null)
            {
                if (!_estados.TryGetValue(dono, out var estado) || !estado.Liberada) return;
                sinal = dono;
            }
            _esperas.Remove(chave, out esperas);
        }
        foreach (var espera in esperas ?? [])
            espera.TrySetResult(sinal);
    }

    /// <summary>
    /// Get-or-create. It mutates _estados, so callers hold _trava.
    /// </summary>
    private Estado EstadoDe(T c)
    {
        if (!_estados.TryGetValue(c, out var estado)) _estados[c] = estado = new();
        return estado;
    }

    /// <summary>
    /// A no-op when no registrar was given; DiagnosticoDoPar formats the line.
    /// </summary>
    private void Registrar(string par, string? sid, string evento, string? motivo) => _registrar?.Invoke(DiagnosticoDoPar.Linha(par, sid, evento, motivo));

    /// <summary>Silencio maximo da antiga na prova de vida: pong nao chega.</summary>
    internal TimeSpan PrazoDaProva { get; set; } = TimeSpan.FromSeconds(3);

    /// <summary>Sorteio do desafio; teste controlado troca.</summary>
    internal Func<byte[]> NovoDesafio { get; set; } = CorpoDeControleV2.NovoDesafio;

    /// <summary>Silencio maximo da Fase B para a dona: pong nao chega.</summary>
    internal TimeSpan PrazoDaFaseB { get; set; } = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Quem ofereceu primeiro adia o ping de prontidao ate o outro falar. False manda o ping na hora.
    /// </summary>
    internal Func<T, bool> QuemOfereceu { get; set; } = _ => false;

    /// <summary>prazo maximo do ping adiado de quem ofereceu</summary>
    internal TimeSpan PrazoDoPingDeQuemOfereceu { get; set; } = TimeSpan.FromSeconds(2);

    /// <summary>Agendamento de prazos. Padrão real; teste substitui pra avançar o relógio sem Task.Delay.</summary>
    internal Func<TimeSpan, Action, IDisposable> Agendar { get; set; } = AgendarReal;
}
