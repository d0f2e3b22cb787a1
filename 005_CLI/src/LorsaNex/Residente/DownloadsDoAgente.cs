using System.Collections.Concurrent;
using LorsaNex.Instalacao;
using LorsaNex.Ipc;
using LorsaNex.Par;

namespace LorsaNex.Residente;

/// <summary>Uma cópia que chegou de outro aparelho e está na pasta de recebidos deste.</summary>
internal sealed record CopiaRecebida(
    string ValvotraId, string? Titulo, string CaminhoRelativo, string Caminho, string Nome, long Tamanho);

/// <summary>
/// Os downloads que a janela pede a outro aparelho da conta: disca o par (ou reusa a conexão
/// aberta), pede o arquivo pela chave no canal de arquivo e grava na pasta de recebidos, com o
/// tamanho e a soma SHA-256 conferidos pelo <see cref="ReceptorDeArquivo"/>. O progresso e o
/// desfecho voltam na fala do pipe.
/// </summary>
internal sealed class DownloadsDoAgente : IDisposable
{
    /// <summary>Prazo para a discagem do par.</summary>
    internal static TimeSpan PrazoDaDiscagem { get; set; } = TimeSpan.FromSeconds(30);

    private readonly Func<string, CancellationToken, Task<ITransporteDoPar>> _transporte;
    private readonly Func<string> _eu;
    private readonly Func<ISeloDoPar?> _selo;
    private readonly string? _pasta;
    private readonly Action<string>? _registrar;

    /// <summary>UM receptor por par, pelo id canônico, amarrado à conexão em que nasceu.</summary>
    private readonly ConcurrentDictionary<string, ReceptorDeArquivo> _receptores = new(StringComparer.Ordinal);

    /// <summary>O que está em curso, para o cancelamento chegar pelo id.</summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _emCurso = new(StringComparer.Ordinal);

    private readonly Lock _trava = new();
    private readonly List<CopiaRecebida> _recebidas = [];

    /// <param name="transporte">A conexão pronta com o par (discada ou reusada).</param>
    /// <param name="eu">O id-do-fio deste Agent.</param>
    /// <param name="selo">O selo que está valendo agora.</param>
    /// <param name="pasta">A pasta de recebidos; null é a de fábrica.</param>
    /// <param name="registrar">Para onde vai o diagnóstico.</param>
    internal DownloadsDoAgente(
        Func<string, CancellationToken, Task<ITransporteDoPar>> transporte,
        Func<string> eu,
        Func<ISeloDoPar?> selo,
        string? pasta = null,
        Action<string>? registrar = null)
    {
        _transporte = transporte;
        _eu = eu;
        _selo = selo;
        _pasta = pasta;
        _registrar = registrar;
    }

    /// <summary>A estante dos recebidos: a cópia que chegou entra na lista de Arquivos Recebidos.</summary>
    internal EnvioDoAgente? Estante { get; set; }

    /// <summary>Os pares com receptor de arquivo agora.</summary>
    internal IReadOnlyCollection<string> Pares => [.. _receptores.Keys];

    /// <summary>O receptor de arquivo do par agora (os envios recebidos gravam por ele).</summary>
    internal ReceptorDeArquivo? ReceptorDe(string par) =>
        _receptores.TryGetValue(IdDoFio.Canonico(par), out var receptor) ? receptor : null;

    /// <summary>A conexão abriu: um receptor novo, amarrado a ela, toma o lugar do anterior.</summary>
    internal void AoConectar(ITransporteDoPar transporte)
    {
        var par = IdDoFio.Canonico(transporte.Par);
        if (_receptores.TryRemove(par, out var anterior)) anterior.Fechar("o par reconectou");
        if (_selo() is not { } selo) return;
        if (ReceptorDeArquivo.Criar(transporte, _eu, selo, _pasta, _registrar) is { } receptor)
            _receptores[par] = receptor;
    }

    /// <summary>A conexão acabou: o receptor amarrado a ela fecha e libera quem esperava.</summary>
    internal void AoPerderPar(ITransporteDoPar transporte)
    {
        var par = IdDoFio.Canonico(transporte.Par);
        if (_receptores.TryGetValue(par, out var receptor)
            && ReferenceEquals(receptor.Transporte, transporte)
            && _receptores.TryRemove(new KeyValuePair<string, ReceptorDeArquivo>(par, receptor)))
            receptor.Fechar(ReceptorDeArquivo.MotivoDaConexaoPerdida);
    }

    /// <summary>Repassa o quadro do canal de arquivo só ao receptor desta conexão.</summary>
    internal void AoChegarQuadro(ITransporteDoPar transporte, byte[] dados)
    {
        if (_receptores.TryGetValue(IdDoFio.Canonico(transporte.Par), out var receptor)
            && ReferenceEquals(receptor.Transporte, transporte))
            receptor.AoChegarQuadro(dados);
    }

    /// <summary>Fecha o receptor do par cuja autorização mudou. <c>true</c> quando havia.</summary>
    internal bool InvalidarPar(string par, string motivo)
    {
        if (!_receptores.TryRemove(IdDoFio.Canonico(par), out var receptor)) return false;
        receptor.Fechar("autorizacao: " + motivo, "o outro aparelho deixou de estar autorizado");
        return true;
    }

    /// <summary>Baixa o arquivo que a janela pediu; o progresso vai por <paramref name="aoProgredir"/>.</summary>
    internal async Task<AgentDownloadPayload> BaixarAsync(
        PedidoDeDownload pedido,
        Action<AgentDownloadPayload>? aoProgredir,
        CancellationToken cancelar)
    {
        var transferId = Guid.NewGuid();
        var tid = transferId.ToString();
        if (string.IsNullOrEmpty(pedido.Identidade) || string.IsNullOrEmpty(pedido.ValvotraId))
            return Falha(tid, "Falta a chave do arquivo no outro aparelho.");

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancelar);
        _emCurso[tid] = cts;
        using var emAndamento = TransferenciasEmAndamento.Entrar();
        var sessao = Estante?.Registro.GeracaoDaSessao ?? 0;
        try
        {
            aoProgredir?.Invoke(new AgentDownloadPayload(tid, AgentDownloadPayload.Solicitando, 0, 0, pedido.Titulo));
            var alvo = IdDoFio.Canonico(pedido.ValvotraId);

            ITransporteDoPar transporte;
            using (var prazo = CancellationTokenSource.CreateLinkedTokenSource(cts.Token))
            {
                prazo.CancelAfter(PrazoDaDiscagem);
                try
                {
                    transporte = await _transporte(alvo, prazo.Token).ConfigureAwait(false);
                }
                catch (ErroDeAutorizacaoDoPar erro)
                {
                    _registrar?.Invoke($"DOWNLOAD — {tid}: par não autorizado ({erro.Motivo}).");
                    return Falha(tid, "O outro aparelho não está autorizado no livro da conta.");
                }
                catch (Exception ex) when (ex is OperationCanceledException or InvalidOperationException
                    or IOException or TimeoutException or ObjectDisposedException or ErroDeIce)
                {
                    if (cts.IsCancellationRequested) return Cancelado(tid);
                    _registrar?.Invoke($"DOWNLOAD — {tid}: discagem falhou ({ex.GetType().Name}: {ex.Message}).");
                    return Falha(tid, DownloadNaJanela.OrigemOffline);
                }
            }

            if (!_receptores.TryGetValue(alvo, out var receptor) || !ReferenceEquals(receptor.Transporte, transporte))
                return Falha(tid, "A conexão com o outro aparelho não ficou pronta.");

            var desfecho = await receptor.PedirAsync(
                pedido.Identidade,
                p => aoProgredir?.Invoke(new AgentDownloadPayload(
                    tid, AgentDownloadPayload.Transferindo, p.Recebidos, p.Totais, p.Nome,
                    DecorridoMs: (long)p.Decorrido.TotalMilliseconds, BytesPorSegundo: p.BytesPorSegundo ?? 0,
                    Caminho: ClassificacaoDoCaminho.Rotulo(p.Caminho))),
                cts.Token,
                pedido.AutorizarNuvem,
                transferId).ConfigureAwait(false);

            switch (desfecho)
            {
                case DesfechoDaTransferencia.Recebido r:
                    lock (_trava)
                        _recebidas.Add(new CopiaRecebida(alvo, pedido.Titulo, pedido.CaminhoRelativo, r.Caminho, r.Nome, r.Tamanho));
                    _registrar?.Invoke($"DOWNLOAD — {tid}: recebido {r.Tamanho} B, sha {r.Sha256}.");
                    Estante?.RegistrarDownload(alvo, pedido.Titulo, r, sessao);
                    return new AgentDownloadPayload(tid, AgentDownloadPayload.Recebido, r.Tamanho, r.Tamanho, r.Nome,
                        r.Caminho, null, (long)r.Duracao.TotalMilliseconds, r.BytesPorSegundo ?? 0,
                        ClassificacaoDoCaminho.Rotulo(r.Rota));
                case DesfechoDaTransferencia.Recusado { Codigo: CodigoDeErroDeArquivo.SoNoDispositivo }:
                    return new AgentDownloadPayload(tid, AgentDownloadPayload.SoNaNuvem, 0, 0, pedido.Titulo);
                case DesfechoDaTransferencia.Recusado r:
                    return Falha(tid, MotivoDaRecusa(r.Codigo));
                case DesfechoDaTransferencia.Falhou f:
                    return Falha(tid, f.Motivo);
                default:
                    return Cancelado(tid);
            }
        }
        finally
        {
            _emCurso.TryRemove(new KeyValuePair<string, CancellationTokenSource>(tid, cts));
        }
    }

    /// <summary>Cancela pelo id da transferência; o desfecho chega pelo próprio <see cref="BaixarAsync"/>.</summary>
    internal bool Cancelar(string transferId, string? origem)
    {
        if (!_emCurso.TryGetValue(transferId, out var cts)) return false;
        _registrar?.Invoke($"DOWNLOAD — {transferId}: cancelado ({origem ?? "janela"}).");
        try
        {
            cts.Cancel();
            return true;
        }
        catch (ObjectDisposedException)
        {
            return false; // o download venceu a corrida e já se foi
        }
    }

    /// <summary>As cópias recebidas desde que o Agent subiu e que ainda estão no disco.</summary>
    internal IReadOnlyList<CopiaRecebida> Recebidos()
    {
        lock (_trava) return [.. _recebidas.Where(c => File.Exists(c.Caminho))];
    }

    /// <summary>O código da recusa do outro lado → o texto que a janela mostra.</summary>
    internal static string MotivoDaRecusa(CodigoDeErroDeArquivo codigo) => codigo switch
    {
        CodigoDeErroDeArquivo.NaoEncontrado => "O arquivo não está no índice do outro aparelho.",
        CodigoDeErroDeArquivo.ArquivoSumiu => "O arquivo não está mais no outro aparelho.",
        CodigoDeErroDeArquivo.IndiceIndisponivel or CodigoDeErroDeArquivo.IndiceAusente =>
            "O índice do outro aparelho não está disponível agora.",
        CodigoDeErroDeArquivo.SemAcesso => "O outro aparelho não deu acesso ao arquivo.",
        CodigoDeErroDeArquivo.Ocupado => "O outro aparelho está ocupado com outras transferências.",
        CodigoDeErroDeArquivo.ArquivoAlterado or CodigoDeErroDeArquivo.AlteradoDepois =>
            "O arquivo mudou no outro aparelho durante o envio.",
        _ => "O outro aparelho recusou o arquivo.",
    };

    private static AgentDownloadPayload Falha(string tid, string motivo) =>
        new(tid, AgentDownloadPayload.Falhou, 0, 0, Motivo: motivo);

    private static AgentDownloadPayload Cancelado(string tid) =>
        new(tid, AgentDownloadPayload.Cancelado, 0, 0);

    public void Dispose()
    {
        foreach (var emCurso in _emCurso.Values)
        {
            try { emCurso.Cancel(); }
            catch (ObjectDisposedException) { }
        }
        foreach (var receptor in _receptores.Values) receptor.Fechar("Agent encerrando");
        _receptores.Clear();
    }
}
