using System.Collections.Concurrent;
using LorsaNex.Ipc;
using LorsaNex.Par;

namespace LorsaNex.Residente;

/// <summary>
/// O outro lado do pedido de miniatura: a thumbnail que uma estação pediu SAI
/// pela conexão com o outro aparelho, e o Agent entrega no pipe.
/// </summary>
internal sealed class MiniaturasDoAgente : IDisposable
{
    /// <summary>Prazo para a discagem do par.</summary>
    internal static TimeSpan PrazoDaDiscagem { get; set; } = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Cap on requests in flight at once. It is checked before dialling, so a request over the cap
    /// never opens a connection.
    /// </summary>
    internal const int MaximoSimultaneo = 4;

    /// <summary>A cada quantos desfechos sai a linha de métricas.</summary>
    private const int RelatoACada = 20;

    private readonly Func<string, CancellationToken, Task<ITransporteDoPar>> _transporte;

    /// <summary>O id-do-fio deste Agent.</summary>
    private readonly Func<string> _eu;

    /// <summary>O selo do plugin que está valendo agora.</summary>
    private readonly Func<ISeloDoPar?> _selo;

    /// <summary>Para onde vai o diagnóstico; <see langword="null"/> nos testes.</summary>
    private readonly Action<string>? _registrar;

    /// <summary>UM receptor por par, pelo id canônico.</summary>
    private readonly ConcurrentDictionary<string, ReceptorDeMiniatura> _receptores
        = new(StringComparer.Ordinal);

    /// <summary>O que está em voo, para o cancelamento chegar pelo id sem portador.</summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _emVoo = new(StringComparer.Ordinal);

    /// <summary>
    /// Guards the counters and _falhas. _ocupadas is kept with Interlocked instead, so the capacity
    /// check never waits on this lock.
    /// </summary>
    private readonly System.Threading.Lock _trava = new();
    private int _ocupadas;
    private int _pedidos;
    private int _recebidas;
    private int _canceladas;
    private int _desfechos;
    private long _bytes;
    private readonly Dictionary<string, int> _falhas = new(StringComparer.Ordinal);

    internal MiniaturasDoAgente(
        Func<string, CancellationToken, Task<ITransporteDoPar>> transporte,
        Func<string> eu,
        Func<ISeloDoPar?> selo,
        Action<string>? registrar = null)
    {
        _transporte = transporte;
        _eu = eu;
        _selo = selo;
        _registrar = registrar;
    }

    /// <summary>Para o observador: pedidos ainda sem portador de volta.</summary>
    internal int EmVoo => _emVoo.Count;

    /// <summary>Repassa um quadro ao canal de miniatura do par.</summary>
    internal void AoChegarQuadro(string par, byte[] dados)
    {
        // A frame for a pair that has no receptor is dropped.
        if (_receptores.TryGetValue(IdDoFio.Canonico(par), out var receptor))
            receptor.AoChegarQuadro(dados);
    }

    /// <summary>Os pares com canal de miniatura aberto agora.</summary>
    internal IReadOnlyCollection<string> Pares => [.. _receptores.Keys];

    /// <summary>
    /// Fecha o receptor do par cuja autorização mudou; os outros continuam onde estão.
    /// <c>true</c> quando havia canal.
    /// </summary>
    internal bool InvalidarPar(string par, string motivo)
    {
        // Only the caller whose TryRemove succeeds closes the receptor, so two invalidations close
        // it once.
        if (!_receptores.TryRemove(IdDoFio.Canonico(par), out var receptor)) return false;
        receptor.Fechar("autorizacao: " + motivo, "autorizacao-mudou");
        return true;
    }

    /// <summary>Repassa o quadro só ao receptor amarrado a este transporte.</summary>
    internal void AoChegarQuadro(ITransporteDoPar transporte, byte[] dados)
    {
        // After a reconnect the old transport can still deliver frames. The reference check keeps
        // them away from the receptor bound to the new connection.
        if (_receptores.TryGetValue(IdDoFio.Canonico(transporte.Par), out var receptor)
            && ReferenceEquals(receptor.Transporte, transporte))
            receptor.AoChegarQuadro(dados);
    }

    /// <summary>
    /// O transporte está aberto: o receptor anterior do par é fechado e um novo,
    /// amarrado a esta conexão, toma o lugar dele.
    /// </summary>
    internal void AoConectar(ITransporteDoPar transporte)
    {
        var par = IdDoFio.Canonico(transporte.Par);
        // The old receptor is closed even when no new one follows, so a pair with no seal ends up
        // with no channel.
        if (_receptores.TryRemove(par, out var anterior)) anterior.Fechar("o par reconectou");

        var selo = _selo();
        if (selo is null) return; // sem selo não há receptor
        var receptor = ReceptorDeMiniatura.Criar(transporte, _eu, selo, _registrar);
        if (receptor is not null) _receptores[par] = receptor;
    }

    /// <summary>
    /// Quando a conexão com o par acaba, fecha o receptor amarrado a ela, o que
    /// libera quem estava esperando por ele.
    /// </summary>
    internal void AoPerderPar(ITransporteDoPar transporte)
    {
        var par = IdDoFio.Canonico(transporte.Par);
        // This removes the entry only while it still maps to this receptor. A reconnect that adds
        // a new receptor between the check and the removal keeps its entry.
        if (_receptores.TryGetValue(par, out var receptor)
            && ReferenceEquals(receptor.Transporte, transporte)
            && _receptores.TryRemove(new KeyValuePair<string, ReceptorDeMiniatura>(par, receptor)))
            receptor.Fechar("a conexão com o par acabou");
    }

    /// <summary>
    /// Pede a miniatura na ponta de lá e traduz o desfecho para a fala do pipe.
    /// </summary>
    internal async Task<AgentMiniaturaRemotaPayload> PedirAsync(
        PedidoDeMiniaturaRemota pedido,
        CancellationToken cancelar)
    {
        var tid = pedido.TransferId;
        // An invalid request is counted as an outcome but not as a request, which can make
        // _desfechos reach _pedidos early and emit a metrics line.
        if (!Guid.TryParse(tid, out var transferId) || string.IsNullOrEmpty(pedido.RowKey))
            return Contar(Falha(tid, "pedido-invalido"), pediu: false);

        Diag(tid, null, "pedido-criado");

        // Capacidade antes de discar: o que não cabe falha na hora, sem virar conexão.
        if (Interlocked.Increment(ref _ocupadas) > MaximoSimultaneo)
        {
            Interlocked.Decrement(ref _ocupadas);
            Diag(tid, null, "erro", "ocupado");
            return Contar(Falha(tid, "ocupado"), pediu: true);
        }

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancelar);
        // A TransferId already in flight is refused as "ocupado". The slot is released here
        // because the finally below does not run for this path.
        if (!_emVoo.TryAdd(tid, cts))
        {
            Interlocked.Decrement(ref _ocupadas);
            Diag(tid, null, "erro", "ocupado");
            return Contar(Falha(tid, "ocupado"), pediu: true);
        }

        try
        {
            var alvo = IdDoFio.Canonico(pedido.ValvotraId);

            // A discagem tem prazo próprio, para o pedido não ficar sem resposta.
            ITransporteDoPar? transporte = null;
            var discouSemPar = false;
            using (var prazo = CancellationTokenSource.CreateLinkedTokenSource(cts.Token))
            {
                prazo.CancelAfter(PrazoDaDiscagem);
                Diag(tid, null, "aguardando-discagem");
                try
                {
                    // Um canal já aberto volta na hora: a conexão é reusada.
                    var conexao = _transporte(alvo, prazo.Token);
                    // This has to be read before the await. Afterwards every successful task is
                    // complete, and a reused connection could no longer be told from a new one.
                    var reusada = conexao.IsCompletedSuccessfully;
                    transporte = await conexao.ConfigureAwait(false);
                    if (transporte is not null) Diag(tid, transporte.Sid, reusada ? "conexao-reusada" : "conexao-criada");
                }
                catch (Exception ex) when (ex is OperationCanceledException or InvalidOperationException
                    or System.IO.IOException or TimeoutException)
                {
                    transporte = null;
                    // True only when the dial's own deadline fired. A cancel from the caller or
                    // from Cancelar also trips prazo, but it sets cts too.
                    discouSemPar = prazo.IsCancellationRequested && !cts.IsCancellationRequested;
                    Diag(tid, null, discouSemPar || ex is TimeoutException ? "timeout" : "erro",
                        discouSemPar ? "discagem" : $"discagem-{ex.GetType().Name}");
                }
            }

            // A cancel wins over any dial result, even a transport that did arrive.
            if (cts.IsCancellationRequested)
                return Contar(new AgentMiniaturaRemotaPayload(tid, "cancelada"), pediu: true);

            // The receptor must belong to the exact transport returned. A transport with no
            // receptor, for example because there was no seal, ends as "sem-par".
            if (transporte is null || !_receptores.TryGetValue(alvo, out var receptor)
                || !ReferenceEquals(receptor.Transporte, transporte))
            {
                Diag(tid, transporte?.Sid, "erro", "sem-par");
                return Contar(Falha(tid, "sem-par"), pediu: true);
            }

            var desfecho = await receptor.PedirAsync(transferId, pedido.RowKey, pedido.Assinatura,
                256, cts.Token).ConfigureAwait(false);

            // Canal fechado: uma segunda tentativa, pelo receptor de um canal já pronto.
            if (desfecho is DesfechoDaMiniatura.Falhou { Motivo: "canal-fechado" }
                && !cts.IsCancellationRequested)
            {
                Diag(tid, transporte.Sid, "canal-nao-pronto", "canal-fechado");
                // Only one retry. A second "canal-fechado" goes back as a failure.
                var seguinte = await ReceptorComCanalProntoAsync(alvo, cts.Token).ConfigureAwait(false);
                if (seguinte is not null)
                {
                    Diag(tid, seguinte.Transporte.Sid, "repeticao-apos-canal");
                    transporte = seguinte.Transporte;
                    desfecho = await seguinte.PedirAsync(transferId, pedido.RowKey,
                        pedido.Assinatura, 256, cts.Token).ConfigureAwait(false);
                }
            }

            var resposta = Traduzir(tid, desfecho);
            if (desfecho is DesfechoDaMiniatura.Recebida recebida)
                Diag(tid, transporte.Sid, "entregue-pipe", bytes: recebida.Jpeg.Length);
            return Contar(resposta, pediu: true);
        }
        finally
        {
            // This removes only this request's own entry. Cancelar may still hold the cts after
            // disposal, which is why it catches ObjectDisposedException.
            _emVoo.TryRemove(new KeyValuePair<string, CancellationTokenSource>(tid, cts));
            Interlocked.Decrement(ref _ocupadas);
        }
    }

    /// <summary>
    /// O receptor do par quando o canal de miniatura dele está aberto;
    /// <see langword="null"/> quando não está ou a discagem não deu.
    /// </summary>
    private async Task<ReceptorDeMiniatura?> ReceptorComCanalProntoAsync(string alvo, CancellationToken cancelar)
    {
        using var prazo = CancellationTokenSource.CreateLinkedTokenSource(cancelar);
        prazo.CancelAfter(PrazoDaDiscagem);
        ITransporteDoPar? transporte;
        try
        {
            transporte = await _transporte(alvo, prazo.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is OperationCanceledException or InvalidOperationException
            or System.IO.IOException or TimeoutException)
        {
            return null;
        }
        // The receptor is used only when the thumbnail channel reports "open" and is bound to this
        // same transport.
        if (transporte is null || transporte.EstadoDoCanal(CanalDoPar.Miniatura) != "open") return null;
        return _receptores.TryGetValue(IdDoFio.Canonico(alvo), out var esse)
            && ReferenceEquals(esse.Transporte, transporte) ? esse : null;
    }

    /// <summary>
    /// Cancela pelo id da transferência; o desfecho chega pelo próprio
    /// <see cref="PedirAsync"/>, sem evento nenhum.
    /// </summary>
    internal bool Cancelar(string transferId)
    {
        if (!_emVoo.TryGetValue(transferId, out var cts)) return false;
        Diag(transferId, null, "cancelado", "janela");
        try
        {
            cts.Cancel();
            return true;
        }
        catch (ObjectDisposedException)
        {
            return false; // o pedido venceu a corrida e já se foi
        }
    }

    /// <summary>O PORTÃO entre o desfecho do pipeline e a fala do pipe.</summary>
    internal static AgentMiniaturaRemotaPayload Traduzir(string tid, DesfechoDaMiniatura desfecho) => desfecho switch
    {
        DesfechoDaMiniatura.Recebida r =>
            new AgentMiniaturaRemotaPayload(tid, "recebida", Convert.ToBase64String(r.Jpeg), r.Largura, r.Altura, r.Assinatura),
        DesfechoDaMiniatura.Recusada r => new AgentMiniaturaRemotaPayload(tid, "recusada", null, 0, 0, null, MotivoDoCodigo(r.Codigo)),
        DesfechoDaMiniatura.Cancelada => new AgentMiniaturaRemotaPayload(tid, "cancelada"),
        DesfechoDaMiniatura.Falhou f => Falha(tid, f.Motivo),
        _ => Falha(tid, "desconhecido"),
    };

    /// <summary>
    /// O código de erro → o texto que vai no campo <c>motivo</c> do pipe.
    /// </summary>
    internal static string MotivoDoCodigo(CodigoDeErroDeArquivo codigo) => codigo switch
    {
        CodigoDeErroDeArquivo.DesligadasPelaConta => "miniaturas-desligadas",
        CodigoDeErroDeArquivo.FormatoNaoSuportado => "formato-nao-suportado",
        CodigoDeErroDeArquivo.AlteradoDepois => "arquivo-alterado",
        CodigoDeErroDeArquivo.NaoEncontrado => "nao-encontrado",
        CodigoDeErroDeArquivo.SemAcesso => "sem-acesso",
        CodigoDeErroDeArquivo.Ocupado => "ocupado",
        CodigoDeErroDeArquivo.IndiceAusente => "indice-indisponivel",
        CodigoDeErroDeArquivo.SoNoDispositivo => "so-na-nuvem",
        CodigoDeErroDeArquivo.Interno => "interno",
        _ => "recusada",
    };

    /// <summary>
    /// O DIAGNÓSTICO desta ponta: uma linha por etapa do pedido, com o
    /// TransferId, o SID e os bytes.
    /// </summary>
    private void Diag(string tid, string? sid, string etapa, string? motivo = null, long? bytes = null) =>
        _registrar?.Invoke(DiagnosticoDeMiniaturas.Linha("pesquisador", tid, sid, etapa, motivo, bytes: bytes));

    /// <summary>Conta o pedido, o desfecho e o motivo, e monta a linha de métricas seguinte.</summary>
    private AgentMiniaturaRemotaPayload Contar(AgentMiniaturaRemotaPayload r, bool pediu)
    {
        string? linha = null;
        using (_trava.EnterScope())
        {
            if (pediu) _pedidos++;
            switch (r.Estado)
            {
                case "recebida":
                    _recebidas++;
                    // The byte count is estimated from the Base64 length: 1368 chars count as 1026
                    // bytes. Padding characters are counted too, so the total can run up to 2
                    // bytes high per thumbnail.
                    _bytes += (r.JpegBase64?.Length ?? 0) * 3L / 4L;
                    break;
                case "cancelada":
                    _canceladas++;
                    break;
                default:
                    var motivo = r.Motivo ?? "desconhecido";
                    _falhas[motivo] = _falhas.GetValueOrDefault(motivo) + 1;
                    break;
            }
            // A line goes out every 20 outcomes, or whenever outcomes have caught up with
            // requests. LinhaDeMetricas takes _trava again, and System.Threading.Lock allows
            // re-entry by the same thread.
            if (++_desfechos % RelatoACada == 0 || _desfechos >= _pedidos) linha = LinhaDeMetricas();
        }
        // Logged outside the lock so a slow logger does not hold up other requests.
        if (linha is not null) _registrar?.Invoke(linha);
        return r;
    }

    internal string LinhaDeMetricas()
    {
        using var _ = _trava.EnterScope();
        // Sorted by motive so the line reads the same for the same counts.
        var porMotivo = _falhas.Count == 0 ? "0"
            : string.Join(",", _falhas.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => $"{p.Key}:{p.Value}"));
        return $"MINIATURAS REMOTAS (Agent) — pedidos={_pedidos} recebidas={_recebidas} "
            + $"bytes={_bytes} canceladas={_canceladas} falhas={porMotivo}";
    }

    private static AgentMiniaturaRemotaPayload Falha(string tid, string motivo) =>
        new(tid, "falhou", null, 0, 0, null, motivo);

    public void Dispose()
    {
        foreach (var par in _emVoo)
        {
            Diag(par.Key, null, "cancelado", "agente-encerrando");
            // A request finishing at the same moment may already have disposed its source.
            try { par.Value.Cancel(); }
            catch (ObjectDisposedException) { }
        }
        foreach (var receptor in _receptores.Values) receptor.Fechar("atendente descartado");
        _receptores.Clear();
    }
}
