using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using LorsaNex.Arquivo;
using LorsaNex.Explorar;
using LorsaNex.Instalacao;
using Valvotra.Core.Visual;

namespace LorsaNex.Par;

/// <summary>
/// A ponta produtora do arquivo entre dois agentes do mesmo plano. Atende so o
/// canal "arquivo", e so por pedido e por chave: nunca navega pastas, nunca
/// recebe caminho. Aceita pedidos em paralelo, ate <see cref="MaximoSimultaneo"/>.
/// Cada pedido e cada resposta carregam o sid da sessao e so valem dentro dela;
/// um quadro de outra sessao e descartado.
///
/// MINIATURA: o canal traz pedidos de miniatura de uma foto. O produtor gera o
/// JPEG no lado pedido e devolve pelo mesmo contrato do arquivo —
/// INICIO/CHUNK/FIM.
/// </summary>
internal sealed class ArquivoNoPar : IDisposable
{
    /// <summary>
    /// Teto de transferencias simultaneas EM SAIDA.
    /// </summary>
    internal const int MaximoSimultaneo = 4;

    // Backpressure pelo transporte real: o envio so avanca quando o buffered
    // amount do canal esta abaixo da marca alta, e aguarda ate cair abaixo da
    // baixa — nunca polling cego.
    private const ulong MarcaAlta = 256 * 1024;
    private const ulong MarcaBaixa = 64 * 1024;
    private static readonly TimeSpan PrazoDoDreno = TimeSpan.FromSeconds(30);

    private readonly ITransporteDoPar _transporte;
    private readonly Guid _sid;
    private readonly Func<string> _eu;
    private readonly ISeloDoPar _selo;
    private readonly Func<string> _caminhoDoBanco;
    private readonly Action<string>? _registrar;
    private readonly ProdutorDeMiniaturasRemotas? _miniaturas;
    private readonly Lock _trava = new();
    private readonly ConcurrentDictionary<Guid, CancellationTokenSource> _emCurso = new();
    // Recusas por sid divergente sao amostradas: 20 por sessao dao para
    // diagnosticar sem inundar o registro.
    private readonly AmostraDeOcorrencias _recusasPorSid = new(20);
    // Pedidos de miniatura tem registro separado: o preview nunca toma um dos
    // 4 slots do download.
    private readonly ConcurrentDictionary<Guid, ProducaoDeMiniatura> _miniaturasEmCurso = new();

    private ArquivoNoPar(ITransporteDoPar transporte, Guid sid, Func<string> eu, ISeloDoPar selo,
        Func<string> caminhoDoBanco, Action<string>? registrar, ProdutorDeMiniaturasRemotas? miniaturas)
    {
        _transporte = transporte;
        _sid = sid;
        _eu = eu;
        _selo = selo;
        _caminhoDoBanco = caminhoDoBanco;
        _registrar = registrar;
        _miniaturas = miniaturas;
    }

    /// <summary>
    /// null quando a sessão não tem sid válido — recusar antes de tocar o arquivo.
    /// </summary>
    internal static ArquivoNoPar? Criar(ITransporteDoPar transporte, Func<string> eu, ISeloDoPar selo,
        Func<string> caminhoDoBanco, Action<string>? registrar, ProdutorDeMiniaturasRemotas? miniaturas = null)
        => Guid.TryParse(transporte.Sid, out var sid)
            ? new ArquivoNoPar(transporte, sid, eu, selo, caminhoDoBanco, registrar, miniaturas) : null;

    internal string Par => _transporte.Par;

    internal IServidorDeOfertas? Ofertas { get; set; }

    /// <summary>
    /// Portaria do plano: quando devolve false, pedidos de conteudo do plano e
    /// pedidos de miniatura sao recusados. Pedidos de oferta passam sempre.
    /// </summary>
    internal Func<bool>? AdmitirPedido { get; set; }

    /// <summary>
    /// Cancela a produção de um transfer. Se o id não está mais em curso, nada
    /// é cancelado. Sempre avisa o outro agente com CANCELA, para que o lado
    /// que pediu interrompa também.
    /// </summary>
    internal void CancelarProducao(Guid transferId)
    {
        CancellationTokenSource? cancelar;
        // The lookup is done under the lock and Cancel outside it. The task disposes its source
        // when it ends, so Cancel can race with that and throw ObjectDisposedException, which is
        // ignored.
        lock (_trava) _emCurso.TryGetValue(transferId, out cancelar);
        try { cancelar?.Cancel(); }
        catch (ObjectDisposedException) { }

        // CANCELA goes out even when nothing was found locally. It runs off the caller's thread
        // and any failure is swallowed, because the transfer is being abandoned either way.
        _ = Task.Run(async () =>
        {
            try
            {
                await EnviarAsync(transferId, TipoDeQuadroDeArquivo.Cancela, 0,
                    CorposDeArquivo.Cancela(MotivoDeCancelamento.PedidoDoUsuario), default).ConfigureAwait(false);
            }
            catch (Exception) { }
        });
    }

    internal ITransporteDoPar Transporte => _transporte;

    private string SidTexto => _sid.ToString();

    // ---------------------------------------------------------- diagnostico --

    // Uma linha por etapa do produtor (ver DiagnosticoDeMiniaturas).
    private void Diag(Guid tid, string etapa, string? motivo = null, int? codigo = null,
        int? largura = null, int? altura = null, long? bytes = null, long? ms = null)
        => _registrar?.Invoke(DiagnosticoDeMiniaturas.Linha(
            "produtor", tid, _sid, etapa, motivo, codigo, largura, altura, bytes, ms));

    private void RecusarMiniatura(Guid tid, CodigoDeErroDeArquivo codigo, string motivo)
    {
        Diag(tid, "erro", motivo, (ushort)codigo);
        Responder(tid, codigo);
    }

    internal void AoChegarQuadro(byte[] dados)
    {
        try
        {
            // Malformed frames are only logged, never answered.
            var erro = FormatoDeArquivo.Ler(dados, out var lido);
            if (erro != ErroDeQuadroDeArquivo.Nenhum)
            {
                _registrar?.Invoke($"ARQUIVO PAR — quadro recusado ({erro}).");
                return;
            }
            if (lido.Sid != _sid)
            {
                _registrar?.Invoke("ARQUIVO PAR — quadro de outra sessão; descartado.");
                // Cancela e PedidoDeMiniatura de outra sessao aparecem com
                // contagem na trilha de diagnostico.
                if ((lido.Tipo == TipoDeQuadroDeArquivo.Cancela || lido.Tipo == TipoDeQuadroDeArquivo.PedidoDeMiniatura)
                    && _recusasPorSid.Contar(out var ocorridas))
                {
                    _registrar?.Invoke(DiagnosticoDeMiniaturas.Linha(
                        "produtor", lido.TransferId, lido.Sid, "quadro-recusado-sid",
                        $"sid-divergente-x{ocorridas}"));
                }
                return;
            }

            // Other frame types are ignored on the producing side.
            switch (lido.Tipo)
            {
                case TipoDeQuadroDeArquivo.Pedido:
                    AoChegarPedido(dados, lido);
                    break;
                case TipoDeQuadroDeArquivo.Cancela:
                    AoChegarCancela(lido);
                    break;
                case TipoDeQuadroDeArquivo.PedidoDeMiniatura:
                    AoChegarPedidoDeMiniatura(dados, lido);
                    break;
            }
        }
        catch (Exception ex)
        {
            // Registra o tipo para diagnóstico e nunca deixa a falha morrer em silêncio.
            _registrar?.Invoke("ARQUIVO PAR — falha ao tratar quadro (" + ex.GetType().Name + ").");
        }
    }

    /// <summary>
    /// O outro lado mandou interromper: cancela a produção em curso por esse
    /// transfer_id, seja de arquivo, seja de miniatura.
    /// </summary>
    private void AoChegarCancela(QuadroDeArquivo lido)
    {
        CancellationTokenSource? cancelar = null;
        lock (_trava)
        {
            // A file transfer with this id wins over a miniature with the same id. Responsavel is
            // set before Cancel so the task's cancellation catch logs "outro-lado".
            _emCurso.TryGetValue(lido.TransferId, out cancelar);
            if (cancelar == null && _miniaturasEmCurso.TryGetValue(lido.TransferId, out var preview))
            {
                preview.Responsavel = "outro-lado";
                cancelar = preview.Cancelar;
            }
        }
        if (cancelar == null) return;
        _registrar?.Invoke("ARQUIVO PAR — o outro lado cancelou.");
        try { cancelar.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    private void AoChegarPedido(byte[] dados, QuadroDeArquivo lido)
    {
        // Pedido decifrado, decodificado e validado fora da trava; o registro
        // do transfer em curso volta dentro dela.
        string rowKey;
        // Without its own identity this agent can neither build the authenticated data nor reply,
        // so the request is dropped silently.
        if (_eu() is not { Length: > 0 } eu) return;
        var ad = DadoAutenticadoDeArquivo.De(_transporte.Par, eu, lido.Sid, lido.TransferId,
            TipoDeQuadroDeArquivo.Pedido, 0);
        try
        {
            // The nonce is always taken as 12 bytes from NonceInicio.
            var abertoClaro = _selo.AbrirArquivo(
                dados.AsSpan(lido.NonceInicio, 12).ToArray(),
                dados.AsSpan(lido.CifradoInicio, lido.CifradoTamanho).ToArray(),
                ad, _transporte.Par, SidTexto);
            rowKey = CorposDeArquivo.LerPedido(abertoClaro);
        }
        catch (Exception)
        {
            _registrar?.Invoke("ARQUIVO PAR — PEDIDO não abriu; descartado.");
            return;
        }

        // A body that opens but yields no key is answered with NaoEncontrado.
        if (rowKey == null)
        {
            Responder(lido.TransferId, CodigoDeErroDeArquivo.NaoEncontrado);
            return;
        }
        // Pedido de oferta passa pela porta comum; o resto do pedido passa
        // pela portaria do plano.
        if (EnvioParaAparelhos.OfertaDaChave(rowKey) == null
            && AdmitirPedido is { } admitir && !admitir())
        {
            _registrar?.Invoke("ARQUIVO PAR — PEDIDO recusado pela portaria do plano.");
            Responder(lido.TransferId, CodigoDeErroDeArquivo.SemAcesso);
            return;
        }

        CancellationTokenSource cancelar;
        lock (_trava)
        {
            if (_emCurso.ContainsKey(lido.TransferId))
            {
                _registrar?.Invoke("ARQUIVO PAR — PEDIDO repetido para o mesmo transfer_id; recusando.");
                Responder(lido.TransferId, CodigoDeErroDeArquivo.Ocupado);
                return;
            }
            // A fifth concurrent request is refused with Ocupado rather than queued.
            if (_emCurso.Count >= MaximoSimultaneo)
            {
                _registrar?.Invoke($"ARQUIVO PAR — já há {_emCurso.Count} transferências em curso; recusando.");
                Responder(lido.TransferId, CodigoDeErroDeArquivo.Ocupado);
                return;
            }
            // Um transfer_id repetido e recusado, nunca substituido.
            cancelar = new CancellationTokenSource();
            _emCurso[lido.TransferId] = cancelar;
        }

        _ = Task.Run(async () =>
        {
            // The transport hold lasts for the whole transfer and is released when the task ends.
            using var emAndamento = _transporte.Adquirir("arquivo:" + _transporte.Par);
            using (cancelar)
            {
                try
                {
                    await AtenderAsync(lido.TransferId, rowKey, cancelar.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    _registrar?.Invoke("ARQUIVO PAR — transferência cancelada.");
                }
                catch (Exception ex)
                {
                    _registrar?.Invoke("ARQUIVO PAR — falhou (" + ex.GetType().Name + ").");
                    // Cancellation gets no ERRO reply. Only unexpected failures answer Interno.
                    Responder(lido.TransferId, CodigoDeErroDeArquivo.Interno);
                }
                finally
                {
                    // Removes the entry only if it still maps to this same source. After Fechar
                    // clears the map, a new PEDIDO with the same transfer_id can register again,
                    // and this old task must not remove it.
                    lock (_trava) _emCurso.TryRemove(
                        new KeyValuePair<Guid, CancellationTokenSource>(lido.TransferId, cancelar));
                }
            }
        });
    }

    /// <summary>
    /// Miniaturas em produção — exposto para os testes provarem que o preview
    /// nunca toma um dos 4 slots do download.
    /// </summary>
    internal int MiniaturasEmCurso => _miniaturasEmCurso.Count;

    /// <summary>
    /// Pedido de miniatura do outro lado: valida o selo, recusa pedido
    /// invalido, admite pelo plano, exige o indice visual ou a foto servida
    /// pelo Explorar, recusa pedido repetido ou produtor ocupado e produz o
    /// JPEG em segundo plano pelo mesmo contrato do arquivo (INICIO/CHUNK/FIM).
    /// Cada falha tem o seu codigo: o painel nunca confunde arquivo mudado com
    /// indice indisponivel.
    /// </summary>
    private void AoChegarPedidoDeMiniatura(byte[] dados, QuadroDeArquivo lido)
    {
        if (_eu() is not { Length: > 0 } eu) return;
        var ad = DadoAutenticadoDeArquivo.De(_transporte.Par, eu, lido.Sid, lido.TransferId,
            TipoDeQuadroDeArquivo.PedidoDeMiniatura, 0);
        byte[] claro;
        try
        {
            claro = _selo.AbrirArquivo(
                dados.AsSpan(lido.NonceInicio, 12).ToArray(),
                dados.AsSpan(lido.CifradoInicio, lido.CifradoTamanho).ToArray(),
                ad, _transporte.Par, SidTexto);
        }
        catch (Exception)
        {
            _registrar?.Invoke("MINIATURA PAR — pedido não abriu; descartado.");
            Diag(lido.TransferId, "erro", "selo");
            return;
        }

        // O quadro chegou e o selo valeu.
        Diag(lido.TransferId, "quadro8-recebido");

        var leitura = CorposDeArquivo.LerPedidoDeMiniatura(claro, out var pedido);
        if (leitura == LeituraDePedidoDeMiniatura.Invalido)
        {
            RecusarMiniatura(lido.TransferId, CodigoDeErroDeArquivo.NaoEncontrado, "pedido-invalido");
            return;
        }
        if (AdmitirPedido is { } admitir && !admitir())
        {
            RecusarMiniatura(lido.TransferId, CodigoDeErroDeArquivo.SemAcesso, "plano-do-par");
            return;
        }
        var produtor = _miniaturas;
        // Refuses when there is no producer, or when it has neither the visual index nor Explorar
        // photo serving.
        if (produtor == null || !produtor.VisualDisponivel() && !produtor.ServeFotoDoExplorar())
        {
            RecusarMiniatura(lido.TransferId, CodigoDeErroDeArquivo.IndiceIndisponivel, "visual-indisponivel");
            return;
        }
        // Availability is checked before format, so an unavailable producer answers
        // IndiceIndisponivel even for an unsupported format.
        if (leitura == LeituraDePedidoDeMiniatura.FormatoNaoSuportado)
        {
            RecusarMiniatura(lido.TransferId, CodigoDeErroDeArquivo.FormatoNaoSuportado, "formato-nao-suportado");
            return;
        }

        var producao = new ProducaoDeMiniatura();
        lock (_trava)
        {
            // A miniature id is checked against both maps, so a preview never reuses the id of a
            // file transfer in progress.
            var repetido = _miniaturasEmCurso.ContainsKey(lido.TransferId) || _emCurso.ContainsKey(lido.TransferId);
            if (repetido || !produtor.TentarOcupar())
            {
                // The unused source is disposed here because the finally that normally disposes it
                // never runs for a refused request.
                producao.Cancelar.Dispose();
                RecusarMiniatura(lido.TransferId, CodigoDeErroDeArquivo.Ocupado,
                    repetido ? "repetido" : "ocupado");
                return;
            }
            _miniaturasEmCurso[lido.TransferId] = producao;
        }

        _ = Task.Run(async () =>
        {
            using var emAndamento = _transporte.Adquirir("miniatura:" + _transporte.Par);
            Diag(lido.TransferId, "produtor-iniciado");
            try
            {
                await AtenderMiniaturaAsync(lido.TransferId, pedido, produtor, producao.Cancelar.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                Diag(lido.TransferId, "cancelado", producao.Responsavel);
                // A revogacao pela perda do indice visual e respondida; o
                // cancelamento pelo outro lado ou pelo fechamento nao.
                if (producao.Revogada)
                    Responder(lido.TransferId, CodigoDeErroDeArquivo.IndiceIndisponivel);
            }
            catch (Exception ex)
            {
                _registrar?.Invoke("MINIATURA PAR — falhou (" + ex.GetType().Name + ").");
                RecusarMiniatura(lido.TransferId, CodigoDeErroDeArquivo.Interno, "excecao-" + ex.GetType().Name);
            }
            finally
            {
                // Same pairing as the file path: the entry goes only if it still holds this
                // production. Liberar below balances the TentarOcupar that admitted it and runs on
                // every exit.
                lock (_trava) _miniaturasEmCurso.TryRemove(
                    new KeyValuePair<Guid, ProducaoDeMiniatura>(lido.TransferId, producao));
                produtor.Liberar();
                producao.Cancelar.Dispose();
            }
        });
    }

    private async Task AtenderMiniaturaAsync(Guid transferId, PedidoDeMiniatura pedido,
        ProdutorDeMiniaturasRemotas produtor, CancellationToken token)
    {
        var alvo = ResolvedorDeArquivo.Resolver(_caminhoDoBanco(), pedido.RowKey, out var falha);
        if (alvo == null)
        {
            RecusarMiniatura(transferId,
                falha == FalhaDeResolucao.BancoIndisponivel ? CodigoDeErroDeArquivo.IndiceIndisponivel
                : CodigoDeErroDeArquivo.NaoEncontrado,
                "nao-resolvido");
            return;
        }
        Diag(transferId, "item-resolvido");

        // Sem o indice visual, so fotos servidas pelo Explorar ganham miniatura.
        var visual = produtor.VisualDisponivel();
        if (!visual && FamiliaExplorar.De(alvo.Titulo, false) != "foto")
        {
            RecusarMiniatura(transferId, CodigoDeErroDeArquivo.IndiceIndisponivel, "visual-indisponivel");
            return;
        }

        // O par referencia a miniatura pelo ITEM (RowKey); se o arquivo local
        // mudou desde o pedido, a assinatura diverge e o pedido e recusado.
        var assinatura = ResolvedorDeArquivo.AssinaturaAtual(_caminhoDoBanco(), pedido.RowKey);
        // The comparison happens only when both signatures exist. A missing signature on either
        // side lets the request through.
        if (pedido.Assinatura != null && assinatura != null
            && !string.Equals(pedido.Assinatura, assinatura, StringComparison.Ordinal))
        {
            RecusarMiniatura(transferId, CodigoDeErroDeArquivo.ArquivoAlterado, "assinatura-diferente");
            return;
        }

        token.ThrowIfCancellationRequested();
        // The side is capped at 256: a request for 1024 yields 256, and one for 128 stays 128.
        var lado = Math.Min(pedido.LadoMax, 256);
        var sw = Stopwatch.GetTimestamp();
        var (jpeg, falhaGeracao) = produtor.Gerar(alvo.CaminhoAbsoluto, lado, token);
        var ms = (long)Stopwatch.GetElapsedTime(sw).TotalMilliseconds;
        if (jpeg == null)
        {
            // Only an undecodable source is reported as an unsupported format. Every other
            // generation failure is Interno.
            RecusarMiniatura(transferId,
                falhaGeracao == FalhaDaMiniaturaRemota.NaoDecodificavel
                    ? CodigoDeErroDeArquivo.FormatoNaoSuportado
                    : CodigoDeErroDeArquivo.Interno,
                "geracao-falhou");
            return;
        }
        Diag(transferId, "jpeg-produzido", largura: jpeg.Largura, altura: jpeg.Altura,
            bytes: jpeg.Jpeg.Length, ms: ms);

        // A capacidade pode ter caido durante a geracao.
        if (visual ? !produtor.VisualDisponivel() : !produtor.ServeFotoDoExplorar())
        {
            RecusarMiniatura(transferId, CodigoDeErroDeArquivo.IndiceIndisponivel, "visual-indisponivel");
            return;
        }
        token.ThrowIfCancellationRequested();

        var conteudo = jpeg.Jpeg;
        if (!await EnviarAsync(transferId, TipoDeQuadroDeArquivo.Inicio, 0,
                CorposDeArquivo.InicioDeMiniatura(conteudo.Length, jpeg.Largura, jpeg.Altura,
                    lado, 1, 1, assinatura), token)
            .ConfigureAwait(false))
        {
            Diag(transferId, "erro", "canal-fechado-no-inicio");
            return;
        }
        Diag(transferId, "inicio", bytes: conteudo.Length);

        var quadros = 0;
        // A 40000-byte JPEG goes out in 3 chunks at offsets 0, 16308 and 32616, the last one 7384
        // B. The offset is the byte position in the JPEG.
        for (var posicao = 0; posicao < conteudo.Length; posicao += 16308)
        {
            token.ThrowIfCancellationRequested();
            var tamanho = Math.Min(16308, conteudo.Length - posicao);
            if (!await EnviarAsync(transferId, TipoDeQuadroDeArquivo.Chunk, (ulong)posicao,
                    conteudo.AsSpan(posicao, tamanho).ToArray(), token).ConfigureAwait(false))
            {
                Diag(transferId, "erro", "canal-fechado-no-chunk", bytes: posicao);
                return;
            }
            quadros++;
        }
        Diag(transferId, "chunk", $"quadros-{quadros}", bytes: conteudo.Length);

        // The drain result is not used here. Only loss of the connection stops FIM.
        await DrenarAsync(token).ConfigureAwait(false);
        if (!_transporte.Utilizavel)
        {
            Diag(transferId, "erro", "conexao-caiu-no-dreno", bytes: conteudo.Length);
            return;
        }

        // FIM carries the full length and the SHA-256 of the whole JPEG so the receiver can verify
        // it.
        var fim = await EnviarAsync(transferId, TipoDeQuadroDeArquivo.Fim, 0,
            CorposDeArquivo.Fim(conteudo.Length, SHA256.HashData(conteudo)), token).ConfigureAwait(false);
        Diag(transferId, fim ? "fim" : "erro", fim ? null : "canal-fechado-no-fim", bytes: conteudo.Length);
        if (fim) _registrar?.Invoke("MINIATURA PAR — prévia enviada.");
    }

    /// <summary>
    /// Revoga as prévias em voo quando o índice visual deixa de valer. Se o
    /// produtor serve fotos pelo Explorar, nada é revogado. Devolve quantas
    /// cancelou.
    /// </summary>
    internal int RevogarMiniaturas()
    {
        // With a null producer this yields false and the snapshot proceeds. Any previews present
        // are then revoked.
        if (_miniaturas?.ServeFotoDoExplorar() ?? false) return 0;
        ProducaoDeMiniatura[] revogadas;
        lock (_trava)
        {
            revogadas = _miniaturasEmCurso.Values.ToArray();
        }
        foreach (var r in revogadas)
        {
            // Revogada and Responsavel are written before Cancel so the catch in the production
            // task already sees them. Only revoked previews get an IndiceIndisponivel reply. The
            // snapshot is taken under the lock and cancelled outside it.
            r.Revogada = true;
            r.Responsavel = "visual-indisponivel";
            try { r.Cancelar.Cancel(); } catch (ObjectDisposedException) { }
        }
        if (revogadas.Length > 0)
            _registrar?.Invoke($"MINIATURA PAR — {revogadas.Length} prévia(s) revogada(s).");
        return revogadas.Length;
    }

    /// <summary>Identidade, estado e cancelamento isolados de cada preview.</summary>
    private sealed class ProducaoDeMiniatura
    {
        /// <summary>
        /// Volatile because these are written from the receive, revoke or close paths and read by
        /// the production task.
        /// </summary>
        private volatile bool _revogada;
        // Causa do ultimo cancelamento, para o diagnostico.
        private volatile string _responsavel = "desconhecido";

        internal bool Revogada
        {
            get => _revogada;
            set => _revogada = value;
        }

        internal string Responsavel
        {
            get => _responsavel;
            set => _responsavel = value;
        }

        internal CancellationTokenSource Cancelar { get; } = new();
    }

    private async Task AtenderAsync(Guid transferId, string rowKey, CancellationToken token)
    {
        using var emAndamento = TransferenciasEmAndamento.Entrar();
        var ehOferta = EnvioParaAparelhos.OfertaDaChave(rowKey) != null;
        var falha = FalhaDeResolucao.NaoEncontrado;
        // Offer resolution reports no failure reason, so a null offer is answered as
        // NaoEncontrado.
        var alvo = ehOferta ? Ofertas?.Resolver(_transporte.Par, rowKey, transferId)
            : ResolvedorDeArquivo.Resolver(_caminhoDoBanco(), rowKey, out falha);
        try
        {
            await AtenderResolvidoAsync(transferId, rowKey, alvo, falha, ehOferta, token).ConfigureAwait(false);
        }
        finally
        {
            // O arquivo ja foi lido ou recusado: a oferta resolvida e encerrada.
            if (ehOferta && alvo != null) Ofertas?.AoTerminar(rowKey);
        }
    }

    private async Task AtenderResolvidoAsync(Guid transferId, string rowKey,
        LorsaNex.Arquivo.ArquivoResolvido? alvo, FalhaDeResolucao falha, bool ehOferta,
        CancellationToken token)
    {
        if (alvo == null)
        {
            _registrar?.Invoke($"ARQUIVO PAR — não resolveu ({falha}).");
            Responder(transferId, falha switch
            {
                FalhaDeResolucao.NaoEncontrado => CodigoDeErroDeArquivo.NaoEncontrado,
                FalhaDeResolucao.ArquivoSumiu => CodigoDeErroDeArquivo.ArquivoSumiu,
                FalhaDeResolucao.BancoIndisponivel => CodigoDeErroDeArquivo.IndiceIndisponivel,
                _ => CodigoDeErroDeArquivo.NaoEncontrado
            });
            return;
        }

        _registrar?.Invoke($"ARQUIVO PAR — PEDIDO {transferId}: {alvo.Tamanho} B, enviando \"{alvo.Titulo}\".");

        FileStream leitura;
        try
        {
            // FileShare.ReadWrite lets other writers keep the file open. That is why ContinuaIgual
            // rechecks it before FIM. Any open failure is answered as SemAcesso.
            leitura = new FileStream(alvo.CaminhoAbsoluto, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite, 16308, useAsync: true);
        }
        catch (Exception)
        {
            Responder(transferId, CodigoDeErroDeArquivo.SemAcesso);
            return;
        }

        await using (leitura.ConfigureAwait(false))
        {
            // If INICIO cannot be sent, the channel is unusable, so no error reply is attempted.
            if (!await EnviarAsync(transferId, TipoDeQuadroDeArquivo.Inicio, 0,
                    CorposDeArquivo.Inicio(alvo.Tamanho, alvo.Titulo), token)
                .ConfigureAwait(false))
                return;

            using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[16308];
            ulong offset = 0;
            long total = 0;
            // Progress is logged each time another MiB is passed: at 1048576 B, 2097152 B, and so
            // on.
            var proximoRelato = 1L << 20;

            _registrar?.Invoke($"ARQUIVO PAR — começando a enviar chunks "
                + $"({alvo.Tamanho} B, carga {buffer.Length} B por chunk).");
            while (true)
            {
                token.ThrowIfCancellationRequested();
                var lidos = await leitura.ReadAsync(buffer, token).ConfigureAwait(false);
                if (lidos == 0) break;
                digest.AppendData(buffer, 0, lidos);

                // A copy is sent because the buffer is reused by the next read. The digest covers
                // exactly the bytes sent.
                if (!await EnviarAsync(transferId, TipoDeQuadroDeArquivo.Chunk, offset,
                        buffer.AsSpan(0, lidos).ToArray(), token).ConfigureAwait(false))
                {
                    _registrar?.Invoke($"ARQUIVO PAR — envio interrompido em {total}/{alvo.Tamanho} B.");
                    return;
                }
                offset += (ulong)lidos;
                total += lidos;
                if (ehOferta) Ofertas?.AoProgredir(rowKey, total);
                if (total >= proximoRelato)
                {
                    _registrar?.Invoke($"ARQUIVO PAR — envio {total}/{alvo.Tamanho} B, "
                        + $"buffered={_transporte.BytesPendentes(CanalDoPar.Arquivo)}");
                    proximoRelato += 1L << 20;
                }
            }
            _registrar?.Invoke($"ARQUIVO PAR — todos os chunks enfileirados "
                + $"({total} B, buffered={_transporte.BytesPendentes(CanalDoPar.Arquivo)}).");

            // Sem este dreno o FIM entrava na mesma fila congestionada.
            _registrar?.Invoke("ARQUIVO PAR — aguardando dreno final, buffered="
                + _transporte.BytesPendentes(CanalDoPar.Arquivo));
            var drenou = await DrenarAsync(token).ConfigureAwait(false);

            // A dropped connection gets no ERRO reply, since nothing more could be delivered.
            if (!_transporte.Utilizavel)
            {
                _registrar?.Invoke($"ARQUIVO PAR — {transferId}: envio ABORTADO — a conexão deixou de estar "
                    + $"utilizável com {_transporte.BytesPendentes(CanalDoPar.Arquivo)} B ainda na fila "
                    + $"({total} B lidos do arquivo).");
                return;
            }
            _registrar?.Invoke((drenou ? "ARQUIVO PAR — dreno final concluído, buffered="
                    : "ARQUIVO PAR — dreno final INCOMPLETO, buffered=") + _transporte.BytesPendentes(CanalDoPar.Arquivo));

            // This is checked after the drain and just before FIM. A file shorter than resolved
            // also fails, because the bytes read must equal Tamanho.
            if (!ContinuaIgual(alvo, total))
            {
                _registrar?.Invoke("ARQUIVO PAR — o arquivo mudou durante o envio; nada de sucesso.");
                Responder(transferId, CodigoDeErroDeArquivo.ArquivoAlterado);
                return;
            }

            var resumo = digest.GetHashAndReset();
            _registrar?.Invoke("ARQUIVO PAR — enviando FIM");
            var fim = await EnviarAsync(transferId, TipoDeQuadroDeArquivo.Fim, 0,
                CorposDeArquivo.Fim(total, resumo), token)
                .ConfigureAwait(false);
            _registrar?.Invoke(fim ? "ARQUIVO PAR — FIM enviado" : "ARQUIVO PAR — FIM NÃO saiu: o canal recusou.");
            _registrar?.Invoke(fim
                    ? $"ARQUIVO PAR — {transferId}: {total} B e FIM entregues ao transporte"
                        + (drenou ? "" : " (fila ainda não vazia)") + "; a integridade é conferida pelo receptor."
                    : $"ARQUIVO PAR — {transferId}: envio NÃO concluído — o FIM não saiu ({total} B lidos).");
        }
    }

    /// <summary>
    /// O arquivo ainda é o mesmo que foi resolvido: existe, tem o tamanho e a
    /// data de gravação resolvidos e foi lido até o fim.
    /// </summary>
    private static bool ContinuaIgual(LorsaNex.Arquivo.ArquivoResolvido alvo, long lidos)
    {
        try
        {
            var consulta = new FileInfo(alvo.CaminhoAbsoluto);
            // The write time is compared exactly, as UTC with a zero offset. Any I/O exception
            // counts as changed.
            return consulta.Exists
                && consulta.Length == alvo.Tamanho
                && lidos == alvo.Tamanho
                && new DateTimeOffset(consulta.LastWriteTimeUtc, TimeSpan.Zero) == alvo.ModificadoEm;
        }
        catch (Exception) { return false; }
    }

    private async Task<bool> EnviarAsync(Guid transferId, TipoDeQuadroDeArquivo tipo, ulong offset,
        byte[] claro, CancellationToken token)
    {
        if (_eu() is not { Length: > 0 } eu) return false;

        // Um canal que nao abriu e falha permanente: abortar aqui impede que um
        // quadro caia em buffer local ou que o FIM encerre uma transferencia morta.
        var estado = _transporte.EstadoDoCanal(CanalDoPar.Arquivo);
        if (estado != "open")
        {
            _registrar?.Invoke($"ARQUIVO PAR — abortando {tipo}: canal está \"{estado}\".");
            return false;
        }

        // Outgoing authenticated data puts this agent first and the peer second. Incoming requests
        // are opened with the pair reversed. The offset is bound too, so a chunk cannot be
        // replayed at another position.
        var ad = DadoAutenticadoDeArquivo.De(eu, _transporte.Par, _sid, transferId, tipo, offset);
        var (nonce, cifrado) = _selo.SelarArquivo(claro, ad, _transporte.Par, SidTexto);
        var quadro = FormatoDeArquivo.Escrever(tipo, _sid, transferId, offset, nonce, cifrado);
        // Escrever yields null when the sealed frame exceeds the frame limit. The 16308-byte chunk
        // size keeps data chunks under that limit.
        if (quadro == null)
        {
            _registrar?.Invoke($"ARQUIVO PAR — {tipo} de {claro.Length} B não coube no quadro de {16384} B.");
            return false;
        }

        var pendentes = _transporte.BytesPendentes(CanalDoPar.Arquivo);
        // Waiting starts only at or above 256 KiB pending and lasts until the queue is below 64
        // KiB. For example, at 300000 B buffered the send waits until fewer than 65536 B remain.
        // Below 256 KiB it sends at once.
        if (pendentes >= MarcaAlta)
        {
            _registrar?.Invoke($"ARQUIVO PAR — aguardando backpressure, buffered={pendentes}");
            await _transporte.AguardarVazaoAsync(CanalDoPar.Arquivo, MarcaBaixa, token).ConfigureAwait(false);
            _registrar?.Invoke("ARQUIVO PAR — backpressure liberado, buffered=" + _transporte.BytesPendentes(CanalDoPar.Arquivo));
        }

        // Uma conexao que deixou de ser utilizavel durante a espera nao recebe
        // mais quadros: a transferencia para logo.
        if (!_transporte.Utilizavel)
        {
            _registrar?.Invoke($"ARQUIVO PAR — abortando {tipo}: a conexão deixou de estar utilizável "
                + $"com {_transporte.BytesPendentes(CanalDoPar.Arquivo)} B ainda na fila.");
            return false;
        }
        try
        {
            // Only InvalidOperationException becomes false. Other failures propagate, and the file
            // path turns them into an Interno reply.
            _transporte.Enviar(CanalDoPar.Arquivo, quadro);
            return true;
        }
        catch (InvalidOperationException)
        {
            _registrar?.Invoke($"ARQUIVO PAR — abortando {tipo}: o canal sumiu no envio.");
            return false;
        }
    }

    private async Task<bool> DrenarAsync(CancellationToken token)
    {
        using var prazo = CancellationTokenSource.CreateLinkedTokenSource(token);
        prazo.CancelAfter(PrazoDoDreno);
        // A threshold of 1 means waiting for an empty queue. Only the 30 s deadline is swallowed;
        // cancellation by the caller's token propagates.
        try { await _transporte.AguardarVazaoAsync(CanalDoPar.Arquivo, 1, prazo.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            _registrar?.Invoke("ARQUIVO PAR — o dreno final venceu o prazo.");
        }
        // True only when the connection is still usable and nothing is pending. A drain that timed
        // out still returns normally.
        return _transporte.Utilizavel && _transporte.BytesPendentes(CanalDoPar.Arquivo) == 0;
    }

    /// <summary>
    /// Fire-and-forget with no token, so an error reply is not cut short by the transfer's own
    /// cancellation.
    /// </summary>
    private void Responder(Guid transferId, CodigoDeErroDeArquivo codigo)
        => _ = Task.Run(async () =>
        {
            try
            {
                await EnviarAsync(transferId, TipoDeQuadroDeArquivo.Erro, 0,
                    CorposDeArquivo.Erro(codigo), default).ConfigureAwait(false);
            }
            catch (Exception) { }
        });

    internal void Fechar(string motivo)
    {
        CancellationTokenSource[] cancelar;
        lock (_trava)
        {
            // Clearing the map frees all slots at once. Each task's later TryRemove then finds
            // nothing to remove. Miniatures stay in their map and are removed by their own task.
            cancelar = _emCurso.Values.ToArray();
            _emCurso.Clear();
            // As miniaturas em curso sao canceladas sob a mesma trava em que o
            // produtor remove o seu registro.
            foreach (var miniatura in _miniaturasEmCurso.Values)
            {
                miniatura.Responsavel = "conexao-encerrada";
                try { miniatura.Cancelar.Cancel(); } catch (ObjectDisposedException) { }
            }
        }
        // Returns before the log when no file transfer was running, even if miniatures were just
        // cancelled.
        if (cancelar.Length == 0) return;
        _registrar?.Invoke($"ARQUIVO PAR — encerrando {cancelar.Length} envio(s): {motivo}.");
        foreach (var c in cancelar) { try { c.Cancel(); } catch (ObjectDisposedException) { } }
    }

    /// <summary>
    /// Dispose only signals cancellation. It does not wait for the tasks to finish.
    /// </summary>
    public void Dispose() => Fechar("sessão encerrada");
}
