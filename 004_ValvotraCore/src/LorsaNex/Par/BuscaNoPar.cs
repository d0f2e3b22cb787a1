using System;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using LorsaNex.Relay;

namespace LorsaNex.Par;

/// <summary>
/// A busca local de um par, no canal <see cref="CanalDoPar.Busca"/>.
///
/// Ela MONTA o que chega em quadros próprios e entrega ao motor já montado:
/// pedidos vão a quem atende, resultados vão a quem perguntou.
/// </summary>
sealed class BuscaNoPar
{
    // Marcas de fluxo do canal de busca, em BYTES.
    //
    // A marca de subida fica MUITO ACIMA do que uma conversa de busca ocupa
    // (algumas dezenas de KiB), de modo que o caminho normal
    // não pausa nunca.
    private const ulong MarcaAlta = 256ul * 1024;
    /// <summary>
    /// Hysteresis: sending pauses once 262144 B are pending and resumes as the channel drains
    /// toward 65536 B. Pausing and resuming therefore don't alternate on every frame.
    /// </summary>
    private const ulong MarcaBaixa = 64ul * 1024;

    private readonly ITransporteDoPar _transporte;
    private readonly Guid _sid;
    private readonly Func<PedidoDeBusca, string, Func<JsonNode, CancellationToken, Task>, bool> _atender;
    private readonly Action<string> _registrar;
    private readonly MontagemDaBuscaNoPar _montagem;
    private readonly Lock _trava = new();

    // Um envio de cada vez POR PAR, para os quadros de duas mensagens não se
    // misturarem no canal.
    private readonly SemaphoreSlim _envio = new(1, 1);

    // As respostas esperadas, pela identidade do PEDIDO. Sem isso, um resultado
    // tardio de uma pergunta já vencida seria entregue à pergunta que veio depois.
    private readonly ConcurrentDictionary<string, TaskCompletionSource<JsonNode?>> _pendentes
        = new(StringComparer.Ordinal);

    /// <summary>
    /// This is read without the lock by arrival, asking and sending, so it is volatile.
    /// </summary>
    private volatile bool _fechada;

    /// <summary>Só existe quando o sid do transporte é um GUID válido.</summary>
    internal static BuscaNoPar? Criar(
        ITransporteDoPar transporte,
        Func<PedidoDeBusca, string, Func<JsonNode, CancellationToken, Task>, bool> atender,
        Action<string> registrar)
    {
        // A sid that is not a GUID produces no session at all.
        if (!Guid.TryParse(transporte.Sid, out var sid)) return null;
        return new BuscaNoPar(transporte, sid, atender, registrar);
    }

    private BuscaNoPar(
        ITransporteDoPar transporte,
        Guid sid,
        Func<PedidoDeBusca, string, Func<JsonNode, CancellationToken, Task>, bool> atender,
        Action<string> registrar)
    {
        _transporte = transporte;
        _sid = sid;
        _atender = atender;
        _registrar = registrar;
        _montagem = new MontagemDaBuscaNoPar(sid);
    }

    internal string Par => _transporte.Par;

    /// <summary>O transporte do par desta sessão.</summary>
    internal ITransporteDoPar Transporte => _transporte;

    internal bool CanalAberto => !_fechada && _transporte.EstadoDoCanal(CanalDoPar.Busca) == "open";

    // ----- o que chega -----

    /// <summary>Um quadro completo daquele canal.</summary>
    internal void AoChegarQuadro(byte[] dados)
    {
        if (_fechada) return; // sessão já fechada: descartado em silêncio
        ResultadoDaMontagemDaBusca resultado;
        lock (_trava)
        {
            // Parsing and assembly happen under one lock, so frames are fed to the assembly one at
            // a time and in the order they are handled.
            var leitura = FormatoDaBuscaNoPar.Ler(dados, out var quadro);
            if (leitura != ErroDeQuadroDeBusca.Nenhum)
            {
                // Desfaz a parcial na recusa: um quadro inválido invalida
                // a mensagem que estava sendo montada
                _montagem.Descartar();
                _registrar?.Invoke($"BUSCA PAR — quadro recusado ({leitura}) de {_transporte.Par}");
                return;
            }
            resultado = _montagem.Receber(quadro, dados.AsSpan(quadro.CorpoInicio, quadro.CorpoTamanho));
        }
        if (resultado.Desfecho == DesfechoDaMontagemNoPar.Recusada)
        {
            _registrar?.Invoke($"BUSCA PAR — montagem recusada ({resultado.Motivo}) de {_transporte.Par}");
            return;
        }
        // A message still being built, or one with no body, has nothing to deliver yet.
        if (resultado.Desfecho != DesfechoDaMontagemNoPar.Completa || resultado.Corpo is not { } corpo) return;

        switch (resultado.Tipo)
        {
            case TipoDeQuadroDeBusca.Pedido:
                ReceberPedido(corpo);
                break;
            case TipoDeQuadroDeBusca.Resultado:
                ReceberResultado(corpo);
                break;
            // A desistência do par não traz resultado a entregar
            case TipoDeQuadroDeBusca.Cancela:
                break;
        }
    }

    /// <summary>Um pedido de busca que o par fez a este aparelho.</summary>
    private void ReceberPedido(byte[] corpo)
    {
        // Without a handler, incoming questions are ignored and get no reply.
        if (_atender is null) return; // este lado não pesquisa arquivos
        PedidoDeBusca? pedido;
        try
        {
            // Contrato tipado, igual ao da busca remota
            pedido = JsonSerializer.Deserialize(corpo, BuscaRemotaJson.Default.PedidoDeBusca);
        }
        catch (JsonException)
        {
            _registrar?.Invoke($"BUSCA PAR — pedido ilegível de {_transporte.Par}");
            return;
        }
        if (pedido is null) return;

        // The handler receives a callback that sends its answer back to this same peer as a
        // result.
        _atender(pedido, _transporte.Par, (conteudo, token) => ResponderAsync(conteudo, token));
    }

    private void ReceberResultado(byte[] corpo)
    {
        JsonNode? conteudo;
        try
        {
            conteudo = JsonNode.Parse(corpo);
        }
        catch (JsonException)
        {
            _registrar?.Invoke($"BUSCA PAR — resultado ilegível de {_transporte.Par}");
            return;
        }

        // Only a string request_id matches a waiting question. A result with no id, or with an id
        // that has expired or is unknown, is dropped. TryRemove makes sure each waiter is
        // completed at most once.
        var requestId = (conteudo as JsonObject)?["request_id"] is JsonValue valor && valor.TryGetValue<string>(out var texto) ? texto : null;
        if (requestId is not null && _pendentes.TryRemove(requestId, out var espera))
            espera.TrySetResult(conteudo);
    }

    /// <summary>
    /// O lado que atende: monta a resposta e manda, em quadros do tipo resultado.
    /// </summary>
    private async Task ResponderAsync(JsonNode conteudo, CancellationToken token)
    {
        var corpo = System.Text.Encoding.UTF8.GetBytes(conteudo.ToJsonString());
        if (!await EnviarAsync(corpo, TipoDeQuadroDeBusca.Resultado, token).ConfigureAwait(false))
            _registrar?.Invoke($"BUSCA PAR — resposta de {corpo.Length} B não saiu para {_transporte.Par}");
    }

    /// <summary>
    /// Manda o <paramref name="pedido"/> ao par e espera a resposta de mesmo
    /// <paramref name="requestId"/> até o <paramref name="prazo"/>. Devolve
    /// <c>null</c> se o canal não estiver aberto, se o envio falhar ou se o prazo vencer.
    /// </summary>
    internal async Task<JsonNode?> PerguntarAsync(string requestId, JsonNode pedido, TimeSpan prazo, CancellationToken token)
    {
        if (!CanalAberto) return null;

        // Registrada ANTES de mandar: a resposta pode chegar antes do await do envio retornar.
        var espera = new TaskCompletionSource<JsonNode?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // If a question with the same requestId is still pending, the indexer replaces its entry.
        _pendentes[requestId] = espera;
        try
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(pedido.ToJsonString());
            if (!await EnviarAsync(bytes, TipoDeQuadroDeBusca.Pedido, token).ConfigureAwait(false)) return null;
            // If the deadline passes, this throws TimeoutException, which becomes null. Cancelling
            // the token throws OperationCanceledException, which is not caught here.
            return await espera.Task.WaitAsync(prazo, token).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            return null;
        }
        finally
        {
            // Removal always happens, even after a delivery, so a late result finds no waiter.
            _pendentes.TryRemove(requestId, out _);
        }
    }

    // ----- a conta dos bytes -----

    /// <summary>
    /// Manda uma mensagem em um ou mais quadros. Devolve se chegou TODA — um
    /// quadro a menos truncaria a conversa, e por isso uma mensagem que não
    /// cabe no teto sequer sai.
    /// </summary>
    private async Task<bool> EnviarAsync(
        byte[] corpo,
        TipoDeQuadroDeBusca tipo,
        CancellationToken token)
    {
        // Each message gets a new Guid, so frames from different messages stay distinct. Null
        // means the body is over the ceiling.
        var quadros = FormatoDaBuscaNoPar.Partir(tipo, _sid, Guid.NewGuid(), corpo);
        if (quadros is null)
        {
            _registrar?.Invoke($"BUSCA PAR — mensagem de {corpo.Length} B não coube no teto de 4183040 B.");
            return false;
        }

        // The semaphore is held during flow-control waits too, so a second message can't slip in
        // between the frames of the first.
        await _envio.WaitAsync(token).ConfigureAwait(false);
        try
        {
            foreach (var quadro in quadros)
            {
                // The channel is checked again before every frame. If it closes midway, only part
                // of the message has gone out, and false is returned.
                if (!CanalAberto) return false;
                if (_transporte.BytesPendentes(CanalDoPar.Busca) >= MarcaAlta)
                    await _transporte.AguardarVazaoAsync(CanalDoPar.Busca, MarcaBaixa, token).ConfigureAwait(false);
                try
                {
                    _transporte.Enviar(CanalDoPar.Busca, quadro);
                }
                catch (InvalidOperationException)
                {
                    // O canal fechou ENTRE a checagem e o envio — corrida normal
                    // de fim de sessão com pedido ainda em voo
                    return false;
                }
            }
            return true;
        }
        finally
        {
            _envio.Release();
        }
    }

    /// <summary>A sessão acabou: descarta a parcial e libera quem ainda espera.</summary>
    internal void Fechar(string motivo)
    {
        // The flag is set first, so frames and questions that arrive after this are turned away
        // before the partial is discarded.
        _fechada = true;
        lock (_trava) _montagem.Descartar();
        foreach (var chave in _pendentes.Keys)
            if (_pendentes.TryRemove(chave, out var espera)) espera.TrySetResult(null);
        _registrar?.Invoke($"BUSCA PAR — sessão com {_transporte.Par} fechada: {motivo}");
    }
}
