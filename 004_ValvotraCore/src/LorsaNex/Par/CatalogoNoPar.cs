/*
 * Exchanges catalogs with the other peer over the session's catalog channel. PerguntarAsync sends
 * one request and awaits a TaskCompletionSource that Encerrar completes. AoChegarQuadro validates
 * each incoming frame and feeds it to the chunk assembler. Each whole message then goes to Atender
 * when it is the peer's request, or to ReceberFragmento when it is part of our answer. The fields
 * guarded by _trava describe at most one live outgoing request, and starting a new request
 * completes the previous wait with null. Answers to the peer are split into frames and sent on a
 * background task, with backpressure.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LorsaNex.Catalogo;
using LorsaNex.Relay;

namespace LorsaNex.Par;

// O QUE ESTE ARQUIVO FAZ:
// Monta e recebe o catálogo do outro par pelo canal de catálogo da sessão, e
// atende o pedido do outro par com o catálogo deste computador. A resposta é
// remontada por inteiro e só então aberta pela distribuição (selo conferido).
internal sealed class CatalogoNoPar : IDisposable
{
    /// <summary>
    /// When the catalog channel has 262144 bytes or more pending, sending pauses until the backlog
    /// falls to MarcaBaixa (65536 bytes).
    /// </summary>
    private const ulong MarcaAlta = 262144UL;
    private const ulong MarcaBaixa = 65536UL;

    /// <summary>
    /// Ten seconds for the first valid fragment to arrive, passed to RelogioDoPedido together with
    /// the relay's quiet-period and overall ceilings.
    /// </summary>
    internal static readonly TimeSpan PrazoDoPrimeiroQuadro = TimeSpan.FromSeconds(10);

    private readonly ITransporteDoPar _transporte;
    private readonly Guid _sid;
    private readonly MontagemDeChunksDoPar _chunks;
    private readonly Func<string> _eu;
    private readonly Func<ISeloDoCatalogo> _selo;
    private readonly Func<AtendenteDeCatalogo> _atendente;
    private readonly Action<string> _registrar;
    private RemontagemDoCatalogo _remontagem;
    private RelogioDoPedido _relogio;
    private TaskCompletionSource<RespostaDeCatalogo> _espera;
    private bool _primeiroQuadroValido;
    private readonly Lock _trava = new Lock();
    /// <summary>
    /// An empty id means no request is pending; ReceberFragmento drops every fragment while it is
    /// empty.
    /// </summary>
    private string _requestId = "";

    /// <summary>
    /// Handed to RelogioDoPedido, so a test can swap in its own TimeProvider.
    /// </summary>
    internal TimeProvider Relogio { get; set; } = TimeProvider.System;

    private CatalogoNoPar(ITransporteDoPar transporte, Guid sid, Func<string> eu, Func<ISeloDoCatalogo> selo, Func<AtendenteDeCatalogo> atendente, Action<string> registrar)
    {
        _transporte = transporte;
        _sid = sid;
        _chunks = new MontagemDeChunksDoPar(sid);
        _eu = eu;
        _selo = selo;
        _atendente = atendente;
        _registrar = registrar;
    }

    /// <summary>
    /// Returns null, not an instance, when the transport's Sid does not parse as a GUID, so callers
    /// must check for null.
    /// </summary>
    internal static CatalogoNoPar Criar(ITransporteDoPar transporte, Func<string> eu, Func<ISeloDoCatalogo> selo, Func<AtendenteDeCatalogo> atendente, Action<string> registrar)
    {
        if (!Guid.TryParse(transporte.Sid, out Guid sid))
        {
            return null;
        }
        return new CatalogoNoPar(transporte, sid, eu, selo, atendente, registrar);
    }

    internal string Par => _transporte.Par;

    internal ITransporteDoPar Transporte => _transporte;

    internal async Task<RespostaDeCatalogo> PerguntarAsync(long desde, CancellationToken token)
    {
        string eu = _eu() ?? "";
        // The pass stays held for the whole request and is released in the outer finally, even on
        // the early null returns.
        PasseDoPar passe = _transporte.Adquirir("catalogo:" + _transporte.Par);
        try
        {
            if (_transporte.EstadoDoCanal(CanalDoPar.Catalogo) != "open")
            {
                _registrar?.Invoke("CATÁLOGO PAR — canal não está aberto (" + _transporte.EstadoDoCanal(CanalDoPar.Catalogo) + "); não perguntei.");
                return null;
            }

            string requestId = Guid.NewGuid().ToString();
            var espera = new TaskCompletionSource<RespostaDeCatalogo>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Under the lock, any earlier wait gets null, a fresh reassembly is created and
            // partial chunks are discarded. This happens before the send, so frames left over from
            // an older request cannot mix into this one.
            lock (_trava)
            {
                _espera?.TrySetResult(null);
                _requestId = requestId;
                _remontagem = new RemontagemDoCatalogo();
                _relogio = null;
                _primeiroQuadroValido = false;
                _espera = espera;
                _chunks.Descartar();
            }

            try
            {
                byte[] pedido = JsonSerializer.SerializeToUtf8Bytes(new PedidoDeCatalogo(requestId, _transporte.Par, desde, eu), CatalogoNoFioJson.Default.PedidoDeCatalogo);
                if (!await EnviarAsync(pedido, TipoDeQuadroDeCatalogo.Pedido, token).ConfigureAwait(false))
                {
                    Encerrar(requestId, null, "o canal não aceitou o pedido");
                    return null;
                }

                // The timer is created only after the send, so a valid fragment may already have
                // arrived; the check at 105 replays that progress into the new timer.
                using var relogio = new RelogioDoPedido(token, PrazoDoPrimeiroQuadro, ClienteRelay.PrazoDoCatalogo, ClienteRelay.TetoDoCatalogo, Relogio);
                lock (_trava)
                {
                    // Another PerguntarAsync replaced this request while the send was in flight,
                    // so this caller gives up with null.
                    if (_requestId != requestId)
                    {
                        return null;
                    }
                    _relogio = relogio;
                    if (_primeiroQuadroValido)
                    {
                        relogio.Progrediu();
                    }
                }

                // When the timer's token fires, the pending wait ends with null. The logged reason
                // is the overall ceiling if it was exceeded. Otherwise it is the quiet period
                // after a valid first fragment, or the 10 s first-fragment deadline.
                using (relogio.Token.Register(() =>
                    Encerrar(requestId, null,
                        relogio.EstourouOTeto
                            ? $"passou do teto de {ClienteRelay.TetoDoCatalogo.TotalMinutes:0} min"
                            : PrimeiroQuadroValido(requestId)
                                ? $"ficou {ClienteRelay.PrazoDoCatalogo.TotalSeconds:0} s SEM QUADRO"
                                : $"ficou {PrazoDoPrimeiroQuadro.TotalSeconds:0} s sem o PRIMEIRO QUADRO")))
                {
                    _registrar?.Invoke($"CATÁLOGO PAR — pedido enviado {requestId} " + $"para {_transporte.Par} (desde {desde}).");
                    return await espera.Task.ConfigureAwait(false);
                }
            }
            finally
            {
                // Clears state only if it still belongs to this request, leaving a newer request's
                // state alone.
                lock (_trava)
                {
                    if (_requestId == requestId)
                    {
                        _requestId = "";
                        _remontagem = null;
                        _relogio = null;
                        _primeiroQuadroValido = false;
                        _espera = null;
                        _chunks.Descartar();
                    }
                }
            }
        }
        finally
        {
            ((IDisposable)passe)?.Dispose();
        }
    }

    internal void AoChegarQuadro(byte[] dados)
    {
        try
        {
            // A malformed frame is logged and dropped without touching any pending request.
            ErroDeQuadroDeCatalogo erro = FormatoDeCatalogoNoPar.Ler(dados, out QuadroDeCatalogoNoPar quadro);
            if (erro != ErroDeQuadroDeCatalogo.Nenhum)
            {
                _registrar?.Invoke($"CATÁLOGO PAR — quadro recusado ({erro}).");
                return;
            }

            ResultadoDaMontagemNoPar resultado;
            lock (_trava)
            {
                // The chunk assembler is only touched under _trava, because Descartar is called on
                // it from other methods under the same lock.
                resultado = _chunks.Receber(quadro, dados.AsSpan(quadro.CorpoInicio, quadro.CorpoTamanho));
            }

            // A refused assembly ends whatever request is pending (null id), whereas a partial or
            // complete one counts as progress.
            switch (resultado.Desfecho)
            {
                case DesfechoDaMontagemNoPar.Incompleta:
                    Progrediu();
                    return;
                case DesfechoDaMontagemNoPar.Recusada:
                    _registrar?.Invoke($"CATÁLOGO PAR — montagem recusada ({resultado.Motivo}).");
                    Encerrar(null, null, $"montagem recusada ({resultado.Motivo})");
                    return;
                default:
                    Progrediu();
                    Entregar(resultado.Tipo, resultado.Corpo);
                    return;
            }
        }
        catch (Exception ex)
        {
            // Any failure while handling a frame is logged by exception type only and swallowed,
            // so the receive path keeps running.
            _registrar?.Invoke("CATÁLOGO PAR — falha ao tratar quadro (" + ex.GetType().Name + ").");
        }
    }

    private bool PrimeiroQuadroValido(string requestId)
    {
        lock (_trava)
        {
            return _requestId == requestId && _primeiroQuadroValido;
        }
    }

    /// <summary>
    /// Frames count as progress only once a valid first fragment has been seen, so earlier chunks
    /// do not reset the first-fragment deadline.
    /// </summary>
    private void Progrediu()
    {
        lock (_trava)
        {
            if (_primeiroQuadroValido)
            {
                _relogio?.Progrediu();
            }
        }
    }

    private void Entregar(TipoDeQuadroDeCatalogo tipo, byte[] mensagem)
    {
        // Pedido is the peer asking for our catalog and Aborto ends our pending request; every
        // other message type is read as a fragment of our answer.
        if (tipo == TipoDeQuadroDeCatalogo.Pedido)
        {
            Atender(mensagem);
            return;
        }
        if (tipo == TipoDeQuadroDeCatalogo.Aborto)
        {
            _registrar?.Invoke("CATÁLOGO PAR — o outro lado abortou.");
            Encerrar(null, null, "aborto do outro lado");
            return;
        }
        ReceberFragmento(mensagem);
    }

    private void ReceberFragmento(byte[] mensagem)
    {
        FragmentoDoCatalogo fragmento;
        try
        {
            fragmento = JsonSerializer.Deserialize(mensagem, FragmentoJson.Default.FragmentoDoCatalogo);
        }
        catch (JsonException)
        {
            return;
        }
        if (fragmento is null)
        {
            return;
        }

        RemontagemDoCatalogo remontagem;
        lock (_trava)
        {
            // Late fragments, from a superseded request or arriving after the request ended, are
            // ignored here.
            if (_requestId.Length == 0 || fragmento.RequestId != _requestId)
            {
                return;
            }
            remontagem = _remontagem;
            // A fragment marks the first frame as valid if its status is not "ok" or its index
            // falls in [0, Total); for example Total 3 accepts Indice 0 to 2 but not 3.
            if (remontagem != null
                && (fragmento.Status != "ok" || (fragmento.Total > 0 && fragmento.Indice >= 0 && fragmento.Indice < fragmento.Total)))
            {
                _primeiroQuadroValido = true;
                _relogio?.Progrediu();
            }
        }
        if (remontagem == null)
        {
            return;
        }

        bool completa;
        // Reassembly is locked on its own object rather than _trava, so other callers can still
        // take _trava while it runs.
        lock (remontagem)
        {
            completa = remontagem.Receber(fragmento);
        }
        if (!completa)
        {
            return;
        }

        // With status "ok" the assembled pieces are opened and their seal checked by
        // AberturaDaResposta.Montar. Any other status yields a response carrying that status, no
        // lots and the fragment's final version.
        RespostaDeCatalogo resposta = fragmento.Status == "ok"
            ? AberturaDaResposta.Montar(remontagem, _selo(), _eu() ?? "", _registrar)
            : new RespostaDeCatalogo(fragmento.RequestId, fragmento.From, fragmento.Status, Array.Empty<LoteNoFio>(), fragmento.VersaoFinal, "");
        _registrar?.Invoke("CATÁLOGO PAR — resposta completa " + fragmento.RequestId + ".");
        // Passing the request id makes this a no-op if a newer request has taken over in the
        // meantime.
        Encerrar(fragmento.RequestId, resposta, null);
    }

    private void Encerrar(string requestId, RespostaDeCatalogo resposta, string motivo)
    {
        TaskCompletionSource<RespostaDeCatalogo> espera;
        lock (_trava)
        {
            // A null id ends whatever is pending. Only _espera and the chunks are cleared here;
            // the rest of the state is reset by PerguntarAsync's finally.
            if (requestId != null && _requestId != requestId)
            {
                return;
            }
            espera = _espera;
            _espera = null;
            _chunks.Descartar();
        }
        if (espera == null)
        {
            return;
        }
        if (motivo != null)
        {
            _registrar?.Invoke("CATÁLOGO PAR — pedido encerrado: " + motivo + ".");
        }
        // TrySetResult makes a second completion harmless, and the awaiting caller resumes on its
        // own thread because of RunContinuationsAsynchronously.
        espera.TrySetResult(resposta);
    }

    internal void Fechar(string motivo)
    {
        Encerrar(null, null, motivo);
    }

    public void Dispose()
    {
        Fechar("sessão encerrada");
    }

    private void Atender(byte[] mensagem)
    {
        // A null answerer means requests from the peer are silently ignored, as are requests that
        // EhParaMim rejects.
        AtendenteDeCatalogo atendente = _atendente();
        if (atendente == null)
        {
            return;
        }

        PedidoDeCatalogo pedido;
        try
        {
            pedido = JsonSerializer.Deserialize(mensagem, CatalogoNoFioJson.Default.PedidoDeCatalogo);
        }
        catch (JsonException)
        {
            return;
        }
        if (pedido is null || !atendente.EhParaMim(pedido))
        {
            return;
        }

        _registrar?.Invoke($"CATÁLOGO PAR — PEDIDO RECEBIDO {pedido.RequestId} " + $"(desde {pedido.Desde}) de {_transporte.Par}.");
        // The reply runs on the thread pool without being awaited, with its own pass, and stops at
        // the first fragment the channel does not accept.
        Task.Run(async () =>
        {
            PasseDoPar passe = _transporte.Adquirir("catalogo:atender:" + _transporte.Par);
            try
            {
                List<FragmentoDoCatalogo> fragmentos = atendente.Fragmentar(pedido);
                foreach (FragmentoDoCatalogo fragmento in fragmentos)
                {
                    byte[] corpo = JsonSerializer.SerializeToUtf8Bytes(fragmento, FragmentoJson.Default.FragmentoDoCatalogo);
                    // CancellationToken.None means waiting for the channel to drain cannot be
                    // cancelled from here.
                    if (!await EnviarAsync(corpo, TipoDeQuadroDeCatalogo.Fragmento, CancellationToken.None).ConfigureAwait(false))
                    {
                        _registrar?.Invoke("CATÁLOGO PAR — o canal fechou no meio da resposta; o resto não foi enviado.");
                        return;
                    }
                }
                _registrar?.Invoke($"CATÁLOGO PAR — {pedido.RequestId}: {fragmentos.Count} fragmento(s) enviado(s) pelo par.");
            }
            catch (Exception ex)
            {
                _registrar?.Invoke("CATÁLOGO PAR — falha ao responder (" + ex.GetType().Name + ").");
            }
            finally
            {
                ((IDisposable)passe)?.Dispose();
            }
        });
    }

    private async Task<bool> EnviarAsync(byte[] corpo, TipoDeQuadroDeCatalogo tipo, CancellationToken token)
    {
        // Every message gets a fresh GUID and is split into frames; null means the body exceeds
        // the format's ceiling and nothing is sent.
        List<byte[]> quadros = FormatoDeCatalogoNoPar.Partir(tipo, _sid, Guid.NewGuid(), corpo);
        if (quadros == null)
        {
            _registrar?.Invoke($"CATÁLOGO PAR — mensagem de {corpo.Length} B não coube " + "no teto de 1045760 B.");
            return false;
        }

        foreach (byte[] quadro in quadros)
        {
            // Checked before each frame, so a channel that closes mid-message stops the send with
            // false.
            if (_transporte.EstadoDoCanal(CanalDoPar.Catalogo) != "open")
            {
                return false;
            }
            if (_transporte.BytesPendentes(CanalDoPar.Catalogo) >= MarcaAlta)
            {
                await _transporte.AguardarVazaoAsync(CanalDoPar.Catalogo, MarcaBaixa, token).ConfigureAwait(false);
            }
            try
            {
                _transporte.Enviar(CanalDoPar.Catalogo, quadro);
            }
            catch (InvalidOperationException)
            {
                // Only InvalidOperationException from Enviar becomes a false result; any other
                // exception propagates to the caller.
                return false;
            }
        }
        return true;
    }
}
