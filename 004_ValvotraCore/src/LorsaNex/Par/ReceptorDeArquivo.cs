/*
 * Receives one or more files from the paired device over the file channel and places each one in a
 * receive folder. PedirAsync registers a TransferenciaEmVoo in _voos and sends a sealed request.
 * It then waits on that entry's TaskCompletionSource. Incoming frames enter through
 * AoChegarQuadro, which checks the session and transfer id, opens the AEAD seal and dispatches by
 * frame type. An Inicio frame opens a partial file, Chunk frames append to it in strict order
 * while feeding a SHA-256, and a Fim frame checks size and hash before the file is renamed or
 * handed back. Once a transfer is registered, each way it can end goes through Encerrar, which
 * acts only once per transfer and completes the waiting task.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace LorsaNex.Par;

/// <summary>O lado que recebe o <c>arquivo</c>: pede um arquivo ao outro
/// aparelho pelo canal de arquivo e recebe os pedaços selados. Confere o
/// tamanho e a soma SHA-256, e só então dá ao arquivo o nome definitivo
/// dentro da pasta de recebidos.</summary>
internal sealed partial class ReceptorDeArquivo : IDisposable
{
    /// <summary>O motivo que acompanha o encerramento da conexão: texto pronto
    /// para cair junto do fim da transferência em cada chamador.</summary>
    internal const string MotivoDaConexaoPerdida =
        "a conexão com o outro aparelho acabou";

    /// <summary>Motivo de um <c>Enviar</c> que volta falso porque o canal
    /// estava fechado. Sem ele o usuário via um <c>Falhou</c> mudo sem
    /// explicação.</summary>
    internal const string MotivoDoCanalFechado =
        "o canal de arquivo não está aberto";

    private readonly ITransporteDoPar _transporte;
    /// <summary>
    /// Parsed from the transport's Sid in Criar. Frames carrying any other Sid are dropped, and
    /// this value is bound into the authenticated data in both directions.
    /// </summary>
    private readonly Guid _sid;
    /// <summary>
    /// Read on every incoming and outgoing frame. When it yields null or empty, incoming frames are
    /// ignored and Enviar returns false.
    /// </summary>
    private readonly Func<string> _eu;
    private readonly ISeloDoPar _selo;
    private readonly string _pastaDeDestino;
    /// <summary>
    /// Optional log sink. Every use goes through ?.Invoke, so null simply disables logging.
    /// </summary>
    private readonly Action<string>? _registrar;

    /// <summary>
    /// Cap on transfers in flight for this receptor, checked under _trava in PedirAsync. With 4
    /// already registered, a fifth request fails without sending anything.
    /// </summary>
    internal const int MaximoSimultaneo = 4;

    /// <summary>
    /// Makes the count check and the insert in PedirAsync one step, so two concurrent requests
    /// can't both pass the limit. Other paths use the dictionary's own atomic operations without
    /// this lock.
    /// </summary>
    private readonly Lock _trava = new();

    // ConcurrentDictionary para suportar múltiplas transferências simultâneas
    // com o mesmo aparelho.
    private readonly ConcurrentDictionary<Guid, TransferenciaEmVoo> _voos = new();

    internal ReceptorDeArquivo(
        ITransporteDoPar transporte,
        Guid sid,
        Func<string> eu,
        ISeloDoPar selo,
        string pastaDeDestino,
        Action<string>? registrar = null)
    {
        _transporte = transporte;
        _sid = sid;
        _eu = eu;
        _selo = selo;
        _pastaDeDestino = pastaDeDestino;
        _registrar = registrar;
    }

    /// <summary>
    /// Returns null when the transport's Sid is not a GUID. A null folder falls back to
    /// PastaDeRecebidos.Caminho.
    /// </summary>
    internal static ReceptorDeArquivo? Criar(
        ITransporteDoPar transporte,
        Func<string> eu,
        ISeloDoPar selo,
        string? pastaDeDestino = null,
        Action<string>? registrar = null)
    {
        if (!Guid.TryParse(transporte.Sid, out var sid)) return null;
        return new ReceptorDeArquivo(
            transporte, sid, eu, selo, pastaDeDestino ?? PastaDeRecebidos.Caminho, registrar);
    }

    internal string Par => _transporte.Par;

    internal ITransporteDoPar Transporte => _transporte;

    internal bool Ocupado => !_voos.IsEmpty;

    internal int EmVoo => _voos.Count;

    /// <summary>
    /// The result comes from atual.Espera, which only Encerrar completes. transferIdDefinido lets
    /// the caller pick the id, and an id already in flight is refused. With promover false, the
    /// file keeps its temporary name and the caller gets the partial path.
    /// </summary>
    internal async Task<DesfechoDaTransferencia> PedirAsync(
        string rowKey,
        Action<ProgressoDaTransferencia>? aoProgredir = null,
        CancellationToken cancelar = default,
        bool autorizarNuvem = false,
        Guid? transferIdDefinido = null,
        bool promover = true,
        string? pastaDeDestino = null)
    {
        var transferId = transferIdDefinido ?? Guid.NewGuid();
        TransferenciaEmVoo atual;

        lock (_trava)
        {
            if (_voos.Count >= MaximoSimultaneo)
            {
                _registrar?.Invoke(
                    $"ARQUIVO PAR — PEDIDO recusado aqui: já há {_voos.Count} transferências em voo.");
                return new DesfechoDaTransferencia.Falhou("já há downloads demais com aquele aparelho");
            }

            // Only reached with a caller-supplied id, since a fresh Guid.NewGuid will not collide
            // in practice.
            if (_voos.ContainsKey(transferId))
                return new DesfechoDaTransferencia.Falhou("transfer_id repetido");

            atual = new TransferenciaEmVoo(transferId, aoProgredir, () => _transporte.CaminhoSelecionado)
            {
                Promover = promover,
                Pasta = pastaDeDestino ?? _pastaDeDestino,
            };
            _voos[transferId] = atual;
        }

        // From here the entry is registered, so every failure must go through Encerrar to remove
        // it and complete Espera.
        if (!PastaDeRecebidos.Garantir(atual.Pasta))
            return Encerrar(atual, new DesfechoDaTransferencia.Falhou("não deu para preparar a pasta de recebidos"));

        _registrar?.Invoke(string.Create(CultureInfo.InvariantCulture,
            $"ARQUIVO PAR — transfer_id novo {transferId}; pedindo a {_transporte.Par}"));

        // A cloud-authorized request uses the PedidoAutorizado frame type. The same flag is stored
        // below so the silence timer can wait longer before the file is announced.
        var tipo = autorizarNuvem ? TipoDeQuadroDeArquivo.PedidoAutorizado : TipoDeQuadroDeArquivo.Pedido;
        if (!Enviar(tipo, transferId, 0UL, CorposDeArquivo.Pedido(rowKey)))
            return Encerrar(atual, new DesfechoDaTransferencia.Falhou(MotivoDoCanalFechado));

        _registrar?.Invoke(string.Create(CultureInfo.InvariantCulture,
            $"ARQUIVO PAR — PEDIDO {transferId} enviado."));

        atual.Relatar(true);
        // Autorizada must be set before RearmarSilencio so that the first timer already uses
        // PrazoDeSilencioComNuvem.
        atual.Autorizada = autorizarNuvem;
        RearmarSilencio(atual);

        // If the token is already cancelled, Register runs Cancelar at once. Espera is then
        // completed with Cancelado before the await. The registration is disposed once the
        // transfer ends.
        using (cancelar.Register(() => Cancelar(transferId)))
        {
            return await atual.Espera.Task.ConfigureAwait(false);
        }
    }

    /// <summary>
    /// A no-op for an unknown or finished id. The Cancela frame is sent best-effort; its result is
    /// ignored, and the transfer ends as Cancelado either way.
    /// </summary>
    internal void Cancelar(Guid transferId)
    {
        if (!_voos.TryGetValue(transferId, out var atual)) return;

        Enviar(TipoDeQuadroDeArquivo.Cancela, atual.TransferId, 0UL,
            CorposDeArquivo.Cancela(MotivoDeCancelamento.PedidoDoUsuario));
        Encerrar(atual, new DesfechoDaTransferencia.Cancelado());
    }

    /// <summary>
    /// Entry point for raw frames from the file channel. The outer catch logs only the exception
    /// type and swallows it, so a bad frame never reaches the transport's caller.
    /// </summary>
    internal void AoChegarQuadro(byte[] dados)
    {
        try
        {
            var erro = FormatoDeArquivo.Ler(dados, out var quadro);
            if (erro != default)
            {
                _registrar?.Invoke($"ARQUIVO PAR — quadro recusado ({erro}).");
                return;
            }

            // Frames for another session or for a transfer that is not (or no longer) in flight
            // are dropped silently, before any decryption.
            if (quadro.Sid != _sid) return;
            if (!_voos.TryGetValue(quadro.TransferId, out var atual)) return;

            // The silence timer is reset as soon as a frame matches an active transfer, before the
            // seal is checked.
            RearmarSilencio(atual);

            var eu = _eu() ?? "";
            if (eu.Length == 0) return;

            // The peer goes first and the local identity second, the reverse of Enviar. Each side
            // therefore binds the sender first, and a frame sealed by one side opens on the other.
            var dadoAutenticado = DadoAutenticadoDeArquivo.De(
                _transporte.Par, eu, quadro.Sid, quadro.TransferId, quadro.Tipo, quadro.Offset);

            byte[] claro;
            try
            {
                // The nonce is the 12 bytes at NonceInicio. The ciphertext slice offsets come from
                // FormatoDeArquivo.Ler.
                claro = _selo.AbrirArquivo(
                    dados.AsSpan(quadro.NonceInicio, 12).ToArray(),
                    dados.AsSpan(quadro.CifradoInicio, quadro.CifradoTamanho).ToArray(),
                    dadoAutenticado,
                    _transporte.Par,
                    _sid.ToString());
            }
            catch (Exception)
            {
                // Any exception from opening, not just an authentication failure, ends the whole
                // transfer as Falhou.
                _registrar?.Invoke(string.Create(CultureInfo.InvariantCulture,
                    $"ARQUIVO PAR — AEAD recusou {quadro.Tipo} em offset {quadro.Offset}."));
                Encerrar(atual, new DesfechoDaTransferencia.Falhou("um pedaço não passou na verificação de segurança"));
                return;
            }

            switch (quadro.Tipo)
            {
                case TipoDeQuadroDeArquivo.Inicio:
                    AoChegarInicio(claro, atual);
                    return;
                case TipoDeQuadroDeArquivo.Chunk:
                    AoChegarChunk(claro, quadro.Offset, atual);
                    return;
                case TipoDeQuadroDeArquivo.Fim:
                    AoChegarFim(claro, atual);
                    return;
                case TipoDeQuadroDeArquivo.Erro:
                    AoChegarErro(claro, atual);
                    return;
                // The peer cancelled, so the transfer ends as Cancelado and no frame is sent back.
                case TipoDeQuadroDeArquivo.Cancela:
                    Encerrar(atual, new DesfechoDaTransferencia.Cancelado());
                    break;
            }
        }
        catch (Exception ex)
        {
            _registrar?.Invoke("ARQUIVO PAR — falha ao tratar quadro (" + ex.GetType().Name + ").");
        }
    }

    /// <summary>
    /// A non-null Escrita means an Inicio was already accepted for this transfer, so a second one
    /// ends it.
    /// </summary>
    private void AoChegarInicio(byte[] corpo, TransferenciaEmVoo atual)
    {
        if (atual.Escrita is not null)
        {
            Encerrar(atual, new DesfechoDaTransferencia.Falhou("o outro aparelho mandou dois INÍCIOS"));
            return;
        }

        var inicio = CorposDeArquivo.LerInicio(corpo);
        if (inicio is null)
        {
            Encerrar(atual, new DesfechoDaTransferencia.Falhou("o anúncio do arquivo veio malformado"));
            return;
        }
        var (tamanho, nome) = inicio.Value;

        var parcial = PastaDeRecebidos.Parcial(atual.Pasta, atual.TransferId);

        // The space check runs only when EspacoLivre returns a value. If free space is unknown,
        // reception goes ahead.
        if (PastaDeRecebidos.EspacoLivre(atual.Pasta) is { } livres
            && !PastaDeRecebidos.TemEspaco(livres, tamanho))
        {
            _registrar?.Invoke(string.Create(CultureInfo.InvariantCulture,
                $"ARQUIVO PAR — sem espaço para {tamanho} B (livres {livres} B)."));
            Encerrar(atual, new DesfechoDaTransferencia.Falhou("não há espaço livre suficiente neste computador"));
            return;
        }

        // The id is added to PastaDeRecebidos.Ativos before LimparAbandonadosUmaVez runs. Encerrar
        // removes it again.
        PastaDeRecebidos.Ativos[atual.TransferId] = 0;

        var apagados = PastaDeRecebidos.LimparAbandonadosUmaVez(atual.Pasta);
        if (apagados is not null && apagados.Count > 0)
            _registrar?.Invoke($"ARQUIVO PAR — parciais abandonados apagados: {apagados.Count}.");

        try
        {
            // FileMode.Create truncates any leftover partial for this id, and FileShare.None keeps
            // other openers out while chunks are written.
            atual.Escrita = new FileStream(
                parcial, FileMode.Create, FileAccess.Write, FileShare.None, 16308, false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Encerrar(atual, new DesfechoDaTransferencia.Falhou("não deu para criar o arquivo temporário"));
            return;
        }

        // Parcial is set only after the stream opened. If creation fails, Encerrar has no path and
        // deletes nothing.
        atual.Parcial = parcial;
        atual.Nome = nome;
        // Once the size is set, Totais is nonzero and later rearms use PrazoDeSilencio. For an
        // authorized request, the Inicio frame itself was still rearmed with the 5-minute cloud
        // deadline, and the first Chunk rearms with 60 s.
        atual.TamanhoAnunciado = tamanho;

        _registrar?.Invoke(string.Create(CultureInfo.InvariantCulture,
            $"ARQUIVO PAR — INÍCIO: {tamanho} B."));

        atual.Relatar(true);
    }

    /// <summary>
    /// Appends one decrypted chunk to the partial file and the running hash.
    /// </summary>
    private void AoChegarChunk(byte[] corpo, ulong offset, TransferenciaEmVoo atual)
    {
        var escrita = atual.Escrita;
        if (escrita is null)
        {
            Encerrar(atual, new DesfechoDaTransferencia.Falhou("chegou conteúdo antes do anúncio do arquivo"));
            return;
        }

        // Chunks must be strictly contiguous, with no gaps, repeats or reordering. After chunks of
        // 16000 and 16000 bytes, the only accepted offset is 32000.
        if ((long)offset != atual.Recebidos)
        {
            _registrar?.Invoke(string.Create(CultureInfo.InvariantCulture,
                $"ARQUIVO PAR — offset fora de ordem: veio {offset}, esperado {atual.Recebidos}."));
            Encerrar(atual, new DesfechoDaTransferencia.Falhou("os pedaços chegaram fora de ordem"));
            return;
        }

        try
        {
            escrita.Write(corpo, 0, corpo.Length);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Encerrar(atual, new DesfechoDaTransferencia.Falhou("não deu para gravar no computador"));
            return;
        }

        // The hash and the counter advance only after a successful write, so both always describe
        // exactly the bytes on disk.
        atual.Digest.AppendData(corpo, 0, corpo.Length);
        atual.Recebidos += corpo.Length;

        // The overrun is detected after the bytes are written. Encerrar then deletes the partial
        // file with them.
        if (atual.TamanhoAnunciado is { } anunciado && atual.Recebidos > anunciado)
        {
            Encerrar(atual, new DesfechoDaTransferencia.Falhou("veio mais conteúdo do que o anunciado"));
            return;
        }

        atual.Relatar(false);
    }

    /// <summary>
    /// Requires a well-formed Fim plus the Parcial, Nome and TamanhoAnunciado set by Inicio. A Fim
    /// before Inicio fails here.
    /// </summary>
    private void AoChegarFim(byte[] corpo, TransferenciaEmVoo atual)
    {
        var fim = CorposDeArquivo.LerFim(corpo);
        if (fim is not { } fecho
            || atual.Parcial is not { } parcial
            || atual.Nome is not { } nome
            || atual.TamanhoAnunciado is not { } anunciado)
        {
            Encerrar(atual, new DesfechoDaTransferencia.Falhou("o fecho do arquivo veio malformado"));
            return;
        }

        try
        {
            // Disposing flushes the buffered writes, so a disk error at this point still fails the
            // transfer.
            atual.Escrita?.Dispose();
        }
        catch (IOException)
        {
            Encerrar(atual, new DesfechoDaTransferencia.Falhou("não deu para gravar no computador"));
            return;
        }
        // Cleared so that Encerrar does not try to dispose the stream a second time.
        atual.Escrita = null;

        var soma = atual.Digest.GetHashAndReset();

        // The checks run in a fixed order: received against announced, then the sender's own
        // count, then the hash. Announced 1000 with 900 received gives "faltou conteúdo: 900 de
        // 1000 bytes".
        if (atual.Recebidos != anunciado)
        {
            Encerrar(atual, new DesfechoDaTransferencia.Falhou(string.Create(CultureInfo.InvariantCulture,
                $"faltou conteúdo: {atual.Recebidos} de {anunciado} bytes")));
            return;
        }

        if (fecho.Item1 != atual.Recebidos)
        {
            Encerrar(atual, new DesfechoDaTransferencia.Falhou("o outro aparelho contou um tamanho diferente"));
            return;
        }

        if (!soma.AsSpan().SequenceEqual(fecho.Item2))
        {
            Encerrar(atual, new DesfechoDaTransferencia.Falhou("a verificação de integridade não bateu"));
            return;
        }

        var sha = Convert.ToHexStringLower(soma);

        // Without promotion, the partial file is kept (apagarParcial false). The result carries
        // its path and the name exactly as sent by the peer, without the NomeSeguroDeArquivo
        // cleanup.
        if (!atual.Promover)
        {
            atual.Relatar(true);
            Encerrar(atual, new DesfechoDaTransferencia.Recebido(
                parcial,
                nome,
                atual.Recebidos,
                sha,
                atual.Decorrido,
                MedidaDaVelocidade.Media(atual.Recebidos, atual.Decorrido),
                _transporte.CaminhoSelecionado), false);
            return;
        }

        // A null result means Promover already ended the transfer through Encerrar.
        var destino = Promover(atual, nome, parcial);
        if (destino is null) return;

        _registrar?.Invoke(string.Create(CultureInfo.InvariantCulture,
            $"ARQUIVO PAR — recebido inteiro: {atual.Recebidos} B, sha {sha.Substring(0, 16)}…"));

        atual.Relatar(true);

        var decorrido = atual.Decorrido;
        var media = MedidaDaVelocidade.Media(atual.Recebidos, decorrido);
        // Media may return null, in which case the log line gets no speed suffix.
        var sufixo = media is { } velocidade
            ? " (" + MedidaDaVelocidade.EmVelocidade(velocidade) + ")"
            : "";

        _registrar?.Invoke(
            $"ARQUIVO PAR — transferência de {atual.Recebidos} B em " +
            MedidaDaVelocidade.EmTempo(decorrido) + sufixo +
            ", caminho " + ClassificacaoDoCaminho.Rotulo(_transporte.CaminhoSelecionado) + ".");

        // The result carries the final path and its actual file name, which may include a " (n)"
        // suffix added by Promover.
        Encerrar(atual, new DesfechoDaTransferencia.Recebido(
            destino,
            Path.GetFileName(destino),
            atual.Recebidos,
            sha,
            decorrido,
            media,
            _transporte.CaminhoSelecionado), false);
    }

    /// <summary>
    /// Moves the partial file to a free, sanitized name inside the transfer's folder. Candidates
    /// run from the sanitized name itself through "raiz (2)ext" up to "raiz (1000)ext", for example
    /// "foto.jpg", "foto (2).jpg" and so on. Each name is first reserved by creating it empty with
    /// CreateNew, and the partial then replaces it. Returns null after calling Encerrar.
    /// </summary>
    private string? Promover(TransferenciaEmVoo atual, string nomeDoFio, string parcial)
    {
        var seguro = NomeSeguroDeArquivo.DoFio(nomeDoFio);
        var raiz = Path.GetFileNameWithoutExtension(seguro);
        var extensao = Path.GetExtension(seguro);

        for (var tentativa = 1; tentativa <= 1000; tentativa++)
        {
            var nome = tentativa == 1
                ? seguro
                : string.Create(CultureInfo.InvariantCulture, $"{raiz} ({tentativa}){extensao}");
            var destino = Path.Combine(atual.Pasta, nome);

            // Each candidate must resolve inside atual.Pasta. One that doesn't ends the transfer
            // instead of trying the next suffix.
            if (!NomeSeguroDeArquivo.DentroDaPasta(atual.Pasta, destino))
            {
                _registrar?.Invoke("ARQUIVO PAR — nome recusado: destino fora da pasta de recebidos.");
                Encerrar(atual, new DesfechoDaTransferencia.Falhou("o nome do arquivo não pôde ser usado com segurança"));
                return null;
            }

            try
            {
                using (new FileStream(destino, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                }
            }
            catch (IOException)
            {
                // Any IOException, including a name that already exists, moves on to the next
                // candidate.
                continue;
            }
            catch (UnauthorizedAccessException)
            {
                _registrar?.Invoke("ARQUIVO PAR — sem acesso para gravar na pasta de recebidos.");
                Encerrar(atual, new DesfechoDaTransferencia.Falhou("não deu para guardar o arquivo no computador"));
                return null;
            }

            try
            {
                // Overwrite is true because the destination is the empty reservation just created
                // above.
                File.Move(parcial, destino, true);
                return destino;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                try
                {
                    // Removes the empty reservation so that a failed move leaves no zero-byte file
                    // under the final name.
                    File.Delete(destino);
                }
                catch (Exception ex2) when (ex2 is IOException or UnauthorizedAccessException)
                {
                }
                _registrar?.Invoke("ARQUIVO PAR — não deu para nomear o arquivo recebido.");
                Encerrar(atual, new DesfechoDaTransferencia.Falhou("não deu para guardar o arquivo no computador"));
                return null;
            }
        }

        _registrar?.Invoke("ARQUIVO PAR — nomes demais em colisão na pasta de recebidos.");
        Encerrar(atual, new DesfechoDaTransferencia.Falhou("não deu para guardar o arquivo no computador"));
        return null;
    }

    private void AoChegarErro(byte[] corpo, TransferenciaEmVoo atual)
    {
        // An unreadable code becomes the default of its type. The transfer ends as Recusado, not
        // Falhou.
        var codigo = CorposDeArquivo.LerErro(corpo).GetValueOrDefault();
        _registrar?.Invoke($"ARQUIVO PAR — o outro lado recusou ({codigo}).");
        Encerrar(atual, new DesfechoDaTransferencia.Recusado(codigo));
    }

    /// <summary>
    /// Returns false without sending when there is no local identity, when the file channel's state
    /// is not "open", when FormatoDeArquivo.Escrever returns null, or when sealing or sending
    /// throws.
    /// </summary>
    private bool Enviar(TipoDeQuadroDeArquivo tipo, Guid transferId, ulong offset, byte[] claro)
    {
        var eu = _eu() ?? "";
        if (eu.Length == 0) return false;

        if (_transporte.EstadoDoCanal(CanalDoPar.Arquivo) != "open")
        {
            _registrar?.Invoke($"ARQUIVO PAR — abortando {tipo}: o canal não está aberto.");
            return false;
        }

        try
        {
            // The local identity goes first here. AoChegarQuadro uses the opposite order for
            // frames coming in.
            var dadoAutenticado = DadoAutenticadoDeArquivo.De(eu, _transporte.Par, _sid, transferId, tipo, offset);
            var (nonce, cifrado) = _selo.SelarArquivo(claro, dadoAutenticado, _transporte.Par, _sid.ToString());
            var quadro = FormatoDeArquivo.Escrever(tipo, _sid, transferId, offset, nonce, cifrado);
            if (quadro is null) return false;

            _transporte.Enviar(CanalDoPar.Arquivo, quadro);
            return true;
        }
        catch (Exception ex)
        {
            _registrar?.Invoke($"ARQUIVO PAR — {tipo} não saiu ({ex.GetType().Name}).");
            return false;
        }
    }

    /// <summary>
    /// Replaces the transfer's silence timer. Disposing the old source drops its pending timeout.
    /// The cloud deadline applies only while the request was authorized and no size has been
    /// announced yet.
    /// </summary>
    private void RearmarSilencio(TransferenciaEmVoo atual)
    {
        atual.Silencio?.Dispose();

        var silencio = new CancellationTokenSource(
            atual.Autorizada && atual.Totais == 0L ? PrazoDeSilencioComNuvem : PrazoDeSilencio);
        silencio.Token.Register(() =>
        {
            // A timer that fires after the transfer ended, or after its id maps to another
            // instance, does nothing.
            if (!_voos.TryGetValue(atual.TransferId, out var registrado) || !ReferenceEquals(registrado, atual))
                return;

            _registrar?.Invoke("ARQUIVO PAR — o outro aparelho parou de responder.");
            Encerrar(atual, new DesfechoDaTransferencia.Falhou("o outro aparelho parou de responder no meio do envio"));
        });
        atual.Silencio = silencio;
    }

    /// <summary>
    /// Ends a transfer exactly once and returns desfecho, so callers can return it directly. Only
    /// the first call wins: later calls return without touching files or the task.
    /// </summary>
    private DesfechoDaTransferencia Encerrar(
        TransferenciaEmVoo atual,
        DesfechoDaTransferencia desfecho,
        bool apagarParcial = true)
    {
        // This removes the entry only while its id still maps to this very instance.
        if (!_voos.TryRemove(new System.Collections.Generic.KeyValuePair<Guid, TransferenciaEmVoo>(
                atual.TransferId, atual)))
            return desfecho;

        atual.Silencio?.Dispose();
        atual.Silencio = null;

        PastaDeRecebidos.Ativos.TryRemove(atual.TransferId, out _);

        try
        {
            atual.Escrita?.Dispose();
        }
        catch (IOException)
        {
        }
        atual.Escrita = null;

        // The partial is deleted by default. Successful receptions pass false, either because the
        // file was moved or because the caller receives the partial path.
        if (apagarParcial && atual.Parcial is { } parcial)
        {
            try
            {
                if (File.Exists(parcial)) File.Delete(parcial);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }

        // TrySetResult is the single point where PedirAsync's await resumes.
        atual.Espera.TrySetResult(desfecho);
        return desfecho;
    }

    /// <summary>
    /// motivo is only logged. Every transfer still in flight ends as Falhou with desfecho, or
    /// MotivoDaConexaoPerdida when none is given.
    /// </summary>
    internal void Fechar(string motivo, string? desfecho = null)
    {
        if (_voos.IsEmpty) return;

        _registrar?.Invoke($"ARQUIVO PAR — encerrando {_voos.Count} recepção(ões): {motivo}.");
        // A snapshot is taken because Encerrar removes entries while the loop runs.
        foreach (var atual in _voos.Values.ToArray())
            Encerrar(atual, new DesfechoDaTransferencia.Falhou(desfecho ?? MotivoDaConexaoPerdida));
    }

    public void Dispose() => Fechar("receptor descartado");

    /// <summary>
    /// Static and settable, so a change affects every receptor from its next rearm onward.
    /// </summary>
    internal static TimeSpan PrazoDeSilencio { get; set; } = TimeSpan.FromSeconds(60);

    internal static TimeSpan PrazoDeSilencioComNuvem { get; set; } = TimeSpan.FromMinutes(5);

    /// <summary>O estado de UMA transferência enquanto ela corre.</summary>
    private sealed partial class TransferenciaEmVoo
    {
        /// <summary>
        /// The stopwatch starts here, so Decorrido and the average speed include the request and
        /// the wait for the peer's first frame.
        /// </summary>
        public TransferenciaEmVoo(
            Guid transferId,
            Action<ProgressoDaTransferencia>? aoProgredir,
            Func<CaminhoDoPar> caminho)
        {
            TransferId = transferId;
            Espera = new TaskCompletionSource<DesfechoDaTransferencia>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            _aoProgredir = aoProgredir;
            _caminho = caminho;
            Digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            _cronometro = Stopwatch.StartNew();
            _velocidade = new MedidaDaVelocidade();
            _ultimoPercentual = -1;
            _ultimoRelato = DateTimeOffset.MinValue;
            // Por padrão promove. O chamador define como false quando quer
            // receber o arquivo com o nome temporário e promover ele mesmo.
            Promover = true;
            Pasta = "";
        }

        internal Guid TransferId { get; }

        // RunContinuationsAsynchronously: quem termina a transferência não
        // continua rodando o código de quem espera por ela.
        internal TaskCompletionSource<DesfechoDaTransferencia> Espera { get; }

        internal FileStream? Escrita { get; set; }
        internal string? Parcial { get; set; }
        // false = o arquivo fica com o nome temporário na pasta e o chamador
        // recebe o caminho do parcial.
        internal bool Promover { get; set; }
        // Pasta destino desta transferência: a pasta default do receptor ou
        // uma pasta customizada definida pelo chamador.
        internal string Pasta { get; set; }
        internal string? Nome { get; set; }
        internal long? TamanhoAnunciado { get; set; }
        // true quando o pedido saiu como PEDIDO_AUTORIZADO; o silêncio antes
        // do anúncio pode então durar o prazo maior.
        internal bool Autorizada { get; set; }

        /// <summary>
        /// Stays 0 until Inicio announces the size. RearmarSilencio reads it to choose the
        /// deadline.
        /// </summary>
        internal long Totais => TamanhoAnunciado ?? 0L;
        /// <summary>
        /// Bytes written and hashed so far. AoChegarChunk accepts only a chunk whose offset equals
        /// this value.
        /// </summary>
        internal long Recebidos { get; set; }
        internal IncrementalHash Digest { get; }
        internal CancellationTokenSource? Silencio { get; set; }

        internal TimeSpan Decorrido => _cronometro.Elapsed;

        private static readonly TimeSpan IntervaloMinimo = TimeSpan.FromMilliseconds(150);
        private readonly Action<ProgressoDaTransferencia>? _aoProgredir;
        private readonly Func<CaminhoDoPar> _caminho;
        private readonly Stopwatch _cronometro;
        private readonly MedidaDaVelocidade _velocidade;
        private int _ultimoPercentual;
        private DateTimeOffset _ultimoRelato;
    }
}
