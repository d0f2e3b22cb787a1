using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;

namespace LorsaNex.Par;

/// <summary>
/// O lado que PEDE a miniatura a um par. <b>FALHA ABERTO</b>: se o pedido não fecha dentro do prazo de silêncio, devolve
/// <see cref="DesfechoDaMiniatura.Falhou"/> e o chamador desenha o quadrado cinza.
/// <para/>
/// Até <see cref="MaximoSimultaneo"/> pedidos em voo por par; cada um é identificado pelo seu <c>transfer_id</c>.
/// <para/>
/// Devolve APENAS o que veio do par desta sessão (por isso confere o SID do quadro).
/// </summary>
internal sealed class ReceptorDeMiniatura : IDisposable
{
    /// <summary>
    /// Checked with the duplicate-ID test under _trava in PedirAsync. A fifth request while four
    /// are pending fails with "ocupado" and sends nothing.
    /// </summary>
    internal const int MaximoSimultaneo = 4;

    /// <summary>Prazo de silêncio durante a transferência (rearmado a cada quadro que passa).</summary>
    internal static TimeSpan PrazoDeSilencio { get; set; } = TimeSpan.FromSeconds(15);

    private readonly ITransporteDoPar _transporte;
    private readonly Guid _sid;
    private readonly Func<string> _eu;
    private readonly ISeloDoPar _selo;
    private readonly Action<string>? _registrar;
    private readonly Lock _trava = new();

    /// <summary>
    /// Entries are added only under _trava and removed only by Encerrar, which matches key and
    /// instance together. Each flight therefore completes at most once.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, MiniaturaEmVoo> _voos = new();

    /// <summary>Amostra das recusas por SID divergente: limita quantas delas vão para o log.</summary>
    private readonly AmostraDeOcorrencias _recusasPorSid = new(aCada: 20);

    /// <param name="registrar">Escreve UMA linha no log do agente.</param>
    internal ReceptorDeMiniatura(ITransporteDoPar transporte, Guid sid, Func<string> eu, ISeloDoPar selo, Action<string>? registrar = null)
    {
        _transporte = transporte;
        _sid = sid;
        _eu = eu;
        _selo = selo;
        _registrar = registrar;
    }

    internal static ReceptorDeMiniatura? Criar(ITransporteDoPar transporte, Func<string> eu, ISeloDoPar selo, Action<string>? registrar = null)
    {
        return Guid.TryParse(transporte.Sid, out var sid)
            ? new ReceptorDeMiniatura(transporte, sid, eu, selo, registrar)
            : null;
    }

    internal string Par => _transporte.Par;
    internal ITransporteDoPar Transporte => _transporte;
    internal int EmVoo => _voos.Count;

    /// <summary>Pede a miniatura de UMA linha no teto <paramref name="lado"/> e espera o desfecho.
    /// Pedido inválido, limite de voos atingido ou canal fechado devolvem <see cref="DesfechoDaMiniatura.Falhou"/> com o motivo.</summary>
    internal async Task<DesfechoDaMiniatura> PedirAsync(Guid transferId, string rowKey, string? assinatura, int lado, CancellationToken cancelar = default)
    {
        // O pedido fora do padrão é rejeitado antes do cifrador e sem ocupar voo nenhum.
        if (string.IsNullOrEmpty(rowKey) || lado is < 1 or > 512)
            return new DesfechoDaMiniatura.Falhou("pedido-invalido");
        byte[] corpo;
        try
        {
            // The body is built before a slot is reserved, so a rejected argument never leaves one
            // of the four slots occupied.
            corpo = CorposDeArquivo.PedidoDeMiniatura(rowKey, assinatura, lado, 1, 1);
        }
        catch (ArgumentOutOfRangeException)
        {
            return new DesfechoDaMiniatura.Falhou("pedido-invalido");
        }

        MiniaturaEmVoo atual;
        // The count check and the insert share one lock. Without it, two callers could both see
        // three flights, both add, and leave five.
        using (_trava.EnterScope())
        {
            if (_voos.Count >= MaximoSimultaneo || _voos.ContainsKey(transferId))
            {
                Diag(transferId, "erro", motivo: "ocupado");
                return new DesfechoDaMiniatura.Falhou("ocupado");
            }
            atual = new MiniaturaEmVoo(transferId, lado);
            _voos[transferId] = atual;
        }

        // If the request frame cannot go out, the flight just added is removed again and its slot
        // frees at once.
        if (!Enviar(TipoDeQuadroDeArquivo.PedidoDeMiniatura, transferId, 0, corpo))
            return Encerrar(atual, new DesfechoDaMiniatura.Falhou("canal-fechado"));
        Diag(transferId, "quadro8-enviado");

        // This is armed only after sending, so the silence deadline also covers the wait for the
        // peer's first frame.
        RearmarSilencio(atual);
        // If the token is already cancelled, Register runs Cancelar at once and the await below
        // returns Cancelada.
        using var ligacao = cancelar.Register(() => Cancelar(transferId, "consumidor"));
        // Espera runs continuations asynchronously, so completing it from a frame handler or timer
        // callback does not run this caller inline.
        return await atual.Espera.Task.ConfigureAwait(false);
    }

    /// <summary>Quem PEDIU manda CANCELA no canal de arquivo e desiste. Só cancela uma miniatura em voo deste receptor.</summary>
    internal bool Cancelar(Guid transferId, string responsavel = "pedido-do-usuario")
    {
        // Unknown or already finished IDs return false and send nothing.
        if (!_voos.TryGetValue(transferId, out var atual))
            return false;
        Enviar(TipoDeQuadroDeArquivo.Cancela, transferId, 0, CorposDeArquivo.Cancela(MotivoDeCancelamento.PedidoDoUsuario));
        Encerrar(atual, new DesfechoDaMiniatura.Cancelada(), responsavel);
        return true;
    }

    /// <summary>Quadro que chegou pelo canal de arquivo deste par. NUNCA lança: o canal é de bytes de entrada.</summary>
    internal void AoChegarQuadro(byte[] dados)
    {
        try
        {
            if (FormatoDeArquivo.Ler(dados, out var quadro) != ErroDeQuadroDeArquivo.Nenhum)
                return;
            // O SID do quadro tem de ser o da sessão anunciada.
            if (quadro.Sid != _sid)
            {
                // A recusa só vai ao log para transferência em voo e dentro da amostra.
                if (_voos.ContainsKey(quadro.TransferId) && _recusasPorSid.Contar(out var recusas))
                    _registrar?.Invoke(DiagnosticoDeMiniaturas.Linha("pesquisador", quadro.TransferId, quadro.Sid, etapa: "quadro-recusado-sid", motivo: $"sid-divergente-x{recusas}"));
                return;
            }
            // Frames for IDs not in flight are dropped before any decryption.
            if (!_voos.TryGetValue(quadro.TransferId, out var atual))
                return;                            // quadro solto (tail de um pedido já encerrado, ou intruso)

            // With no local identity the associated data cannot be built, so the frame is dropped
            // and the flight ends by silence.
            var eu = _eu() ?? "";
            if (eu.Length == 0)
                return;

            // O dado autenticado amarra par, destino, sessão, transferência, tipo e offset.
            var dadoAssociado = DadoAutenticadoDeArquivo.De(_transporte.Par, eu, quadro.Sid, quadro.TransferId, quadro.Tipo, quadro.Offset);
            byte[] claro;
            try
            {
                // The nonce is the 12 bytes at NonceInicio. A single frame that fails to open ends
                // the whole transfer with "selo".
                claro = _selo.AbrirArquivo(dados.AsSpan(quadro.NonceInicio, 12).ToArray(), dados.AsSpan(quadro.CifradoInicio, quadro.CifradoTamanho).ToArray(), dadoAssociado, _transporte.Par, _sid.ToString());
            }
            catch (Exception)
            {
                Encerrar(atual, new DesfechoDaMiniatura.Falhou("selo"));
                return;
            }

            // Only authenticated frames rearm the deadline, so other traffic cannot keep a flight
            // alive. Authenticated frames of an unlisted type only rearm it.
            RearmarSilencio(atual);
            switch (quadro.Tipo)
            {
                case TipoDeQuadroDeArquivo.Inicio:
                    AoChegarInicio(claro, atual);
                    break;
                case TipoDeQuadroDeArquivo.Chunk:
                    AoChegarChunk(claro, quadro.Offset, atual);
                    break;
                case TipoDeQuadroDeArquivo.Fim:
                    AoChegarFim(claro, atual);
                    break;
                case TipoDeQuadroDeArquivo.Erro:       // notícia de desfecho, não intimação para um "abortar"
                    // An unreadable error body still ends the flight, with the default code.
                    Encerrar(atual, new DesfechoDaMiniatura.Recusada(CorposDeArquivo.LerErro(claro).GetValueOrDefault()));
                    break;
                case TipoDeQuadroDeArquivo.Cancela:    // a origem encerrou a transferência
                    Encerrar(atual, new DesfechoDaMiniatura.Cancelada(), "outro-lado");
                    break;
            }
        }
        catch (Exception ex)
        {
            _registrar?.Invoke($"MINIATURA PAR — falha ao tratar quadro ({ex.GetType().Name}).");
        }
    }

    private void AoChegarInicio(byte[] corpo, MiniaturaEmVoo atual)
    {
        InicioDeMiniatura inicio;
        // A second Inicio is a protocol error. The size must be 1 to 51200, format and version
        // must be 1, and the longest side must not exceed the requested one: a request for 256
        // that gets 300x200 fails.
        if (atual.Buffer != null || CorposDeArquivo.LerInicioDeMiniatura(corpo) is not InicioDeMiniatura lido
            || lido.TamanhoJpeg is < 1 or > 51200
            || lido.Formato != 1 || lido.Versao != 1
            || lido.Largura < 1 || lido.Altura < 1 || Math.Max(lido.Largura, lido.Altura) > atual.Lado)
        {
            Encerrar(atual, new DesfechoDaMiniatura.Falhou("protocolo"));
            return;
        }
        inicio = lido;

        atual.Buffer = new byte[inicio.TamanhoJpeg];
        atual.Largura = inicio.Largura;
        atual.Altura = inicio.Altura;
        atual.Assinatura = inicio.AssinaturaAtual;
        Diag(atual.TransferId, "inicio", largura: inicio.Largura, altura: inicio.Altura, bytes: inicio.TamanhoJpeg);
    }

    private void AoChegarChunk(byte[] corpo, ulong offset, MiniaturaEmVoo atual)
    {
        var buffer = atual.Buffer;
        // Chunks must arrive in order with no gaps or overlap: after 8192 bytes, the next offset
        // must be 8192. A chunk before Inicio, or one that runs past the declared size, ends the
        // flight.
        if (buffer == null || (long)offset != atual.Recebidos || atual.Recebidos + corpo.Length > buffer.Length)
        {
            Encerrar(atual, new DesfechoDaMiniatura.Falhou("protocolo"));
            return;
        }
        corpo.CopyTo(buffer, atual.Recebidos);
        atual.Recebidos += corpo.Length;
        atual.Chunks++;
    }

    private void AoChegarFim(byte[] corpo, MiniaturaEmVoo atual)
    {
        var buffer = atual.Buffer;
        // This is logged before validation, so it appears even when Fim is then rejected.
        Diag(atual.TransferId, "chunk", $"quadros-{atual.Chunks}", bytes: atual.Recebidos);
        if (buffer == null || CorposDeArquivo.LerFim(corpo) is not var (total, resumo))
        {
            Encerrar(atual, new DesfechoDaMiniatura.Falhou("protocolo"));
            return;
        }

        Diag(atual.TransferId, "fim", bytes: total);

        // Total aferido E SHA-256.
        var sha = SHA256.HashData(buffer);
        // The declared total, the bytes received and the SHA-256 must all match the buffer. A
        // digest of the wrong length makes FixedTimeEquals return false.
        if (total != buffer.Length || atual.Recebidos != buffer.Length || !CryptographicOperations.FixedTimeEquals(sha, resumo))
        {
            Encerrar(atual, new DesfechoDaMiniatura.Falhou("integridade"));
            return;
        }

        // The local buffer goes into the outcome. Encerrar clears only the flight's field, not
        // this array.
        Diag(atual.TransferId, "sha256-validado", bytes: buffer.Length, ms: atual.Milissegundos);
        // O desfecho leva a assinatura que viajou no início da transferência.
        Encerrar(atual, new DesfechoDaMiniatura.Recebida(buffer, atual.Largura, atual.Altura, atual.Assinatura));
    }

    private bool Enviar(TipoDeQuadroDeArquivo tipo, Guid transferId, ulong offset, byte[] claro)
    {
        var eu = _eu() ?? "";
        if (eu.Length == 0)
            return false;
        if (_transporte.EstadoDoCanal(CanalDoPar.Arquivo) != "open")
            return false;
        try
        {
            var dadoAssociado = DadoAutenticadoDeArquivo.De(eu, _transporte.Par, _sid, transferId, tipo, offset);
            var (nonce, cifrado) = _selo.SelarArquivo(claro, dadoAssociado, _transporte.Par, _sid.ToString());
            var quadro = FormatoDeArquivo.Escrever(tipo, _sid, transferId, offset, nonce, cifrado);
            if (quadro == null)
                return false;
            _transporte.Enviar(CanalDoPar.Arquivo, quadro);
            return true;
        }
        catch (Exception ex)
        {
            // Enviar never throws, so Cancelar and the timer callback can call it without their
            // own handling.
            _registrar?.Invoke($"MINIATURA PAR — {tipo} não saiu ({ex.GetType().Name}).");
            return false;
        }
    }

    #region ENCERRAMENTO (UMA vez só)

    private void RearmarSilencio(MiniaturaEmVoo atual)
    {
        // Disposing the previous source stops its timer.
        atual.Silencio?.Dispose();
        var prazo = new CancellationTokenSource(PrazoDeSilencio);
        prazo.Token.Register(() =>
        {
            // Compared by instance, so a transfer ID reused by a later request is not ended by an
            // old timer.
            if (_voos.TryGetValue(atual.TransferId, out var emVoo) && ReferenceEquals(emVoo, atual))
            {
                Enviar(TipoDeQuadroDeArquivo.Cancela, atual.TransferId, 0, CorposDeArquivo.Cancela(MotivoDeCancelamento.Encerrando));
                Encerrar(atual, new DesfechoDaMiniatura.Falhou("silencio"));
            }
        });
        atual.Silencio = prazo;
    }

    private DesfechoDaMiniatura Encerrar(MiniaturaEmVoo atual, DesfechoDaMiniatura desfecho, string? responsavel = null)
    {
        // This removal decides who finishes. A later caller gets its own outcome back without
        // completing Espera or logging.
        if (!_voos.TryRemove(new KeyValuePair<Guid, MiniaturaEmVoo>(atual.TransferId, atual)))
            return desfecho;
        // Late frames and timers now find nothing to act on.
        atual.Silencio?.Dispose();
        atual.Silencio = null;
        atual.Buffer = null;

        // Recebida is not logged here because it was already logged as sha256-validado.
        switch (desfecho)
        {
            case DesfechoDaMiniatura.Cancelada:
                Diag(atual.TransferId, "cancelado", motivo: responsavel ?? "desconhecido", ms: atual.Milissegundos);
                break;
            case DesfechoDaMiniatura.Falhou f when f.Motivo == "silencio":
                Diag(atual.TransferId, "timeout", motivo: "silencio", ms: atual.Milissegundos);
                break;
            case DesfechoDaMiniatura.Falhou f:
                Diag(atual.TransferId, "erro", motivo: f.Motivo, ms: atual.Milissegundos);
                break;
            case DesfechoDaMiniatura.Recusada r:
                Diag(atual.TransferId, "erro", motivo: "recusada", codigo: (int)r.Codigo, ms: atual.Milissegundos);
                break;
        }

        atual.Espera.TrySetResult(desfecho);
        return desfecho;
    }

    /// <summary>O canal ou o par fecharam: quem pediu NÃO fica esperando.</summary>
    internal void Fechar(string motivo, string? motivoDoDesfecho = null)
    {
        if (_voos.IsEmpty)
            return;
        _registrar?.Invoke($"MINIATURA PAR — encerrando {_voos.Count} prévia(s): {motivo}.");
        // Encerrar removes entries during the loop, so the values are copied first.
        foreach (var atual in _voos.Values.ToArray())
            Encerrar(atual, new DesfechoDaMiniatura.Falhou(motivoDoDesfecho ?? "conexao-perdida"));
    }

    public void Dispose() => Fechar("receptor descartado");

    #endregion

    private sealed class MiniaturaEmVoo
    {
        /// <summary>
        /// Taken at construction, so Milissegundos counts from the slot reservation, before the
        /// send.
        /// </summary>
        private readonly long _inicio = Stopwatch.GetTimestamp();

        public MiniaturaEmVoo(Guid transferId, int lado)
        {
            TransferId = transferId;
            Lado = lado;
            Espera = new TaskCompletionSource<DesfechoDaMiniatura>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        internal Guid TransferId { get; }
        internal int Lado { get; }
        internal TaskCompletionSource<DesfechoDaMiniatura> Espera { get; }
        internal byte[]? Buffer { get; set; }
        internal int Recebidos { get; set; }
        internal int Chunks { get; set; }
        internal int Largura { get; set; }
        internal int Altura { get; set; }
        internal string? Assinatura { get; set; }
        internal CancellationTokenSource? Silencio { get; set; }
        internal long Milissegundos => (long)Stopwatch.GetElapsedTime(_inicio).TotalMilliseconds;
    }

    private void Diag(Guid tid, string etapa, string? motivo = null, int? codigo = null, int? largura = null, int? altura = null, long? bytes = null, long? ms = null)
    {
        _registrar?.Invoke(DiagnosticoDeMiniaturas.Linha("pesquisador", tid, _sid, etapa, motivo, codigo, largura, altura, bytes, ms));
    }
}
