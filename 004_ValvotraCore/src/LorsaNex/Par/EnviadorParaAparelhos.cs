/*
 * Tracks outgoing file offers to a peer in a concurrent map keyed by offer id, and drives one send
 * through offer, reply, file request, streaming and write confirmation. EnviarAsync registers an
 * Oferta and polls its flags every 100 ms, while the serving side calls Resolver to claim the
 * offer for one transfer, then AoProgredir and AoTerminar to report bytes sent and completion. All
 * three find the offer through the id carried in the row key. Cancelar trips the offer's token
 * source, which EnviarAsync watches through a linked token. Once EnviarAsync has registered its
 * offer, its finally block removes the offer from the map and has the session forget it, however
 * the send ends.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using LorsaNex.Arquivo;

namespace LorsaNex.Par;

// Servidor das ofertas de envio para um par: a chave da fonte traz o id da oferta, e Resolver(rowKey, transferId) acha a
// oferta, confere o par e marca o pedido que vai ser servido.
internal sealed class EnviadorParaAparelhos : IServidorDeOfertas
{
    /// <summary>
    /// These are settable so the waits can be shortened: the reply wait, the gap between acceptance
    /// and the first file request, and the write-confirmation wait after the last byte.
    /// </summary>
    internal static TimeSpan PrazoDaResposta { get; set; } = TimeSpan.FromSeconds(10);
    internal static TimeSpan PrazoDoPedido { get; set; } = TimeSpan.FromSeconds(10);
    internal static TimeSpan PrazoDaConfirmacao { get; set; } = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Resolver refuses any request that arrives later than this after the offer was registered.
    /// </summary>
    internal static readonly TimeSpan ValidadeDaOferta = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Used only when the send is being cancelled, to see whether the peer had already finished
    /// writing.
    /// </summary>
    internal static TimeSpan PrazoDaConfirmacaoDoCancelamento { get; set; } = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Shared between EnviarAsync and the serving callbacks, which may run on other threads.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Oferta> _ofertas;
    private Action<string>? _registrar;

    public EnviadorParaAparelhos(Action<string>? registrar = null)
    {
        _registrar = registrar;
        _ofertas = new ConcurrentDictionary<Guid, Oferta>();
    }

    // length+SHA-256 da fonte, num só passo.
    internal static (long Tamanho, byte[] Sha256) Medir(string caminho)
    {
        // FileShare.ReadWrite lets the file be read even while another handle has it open for
        // writing. Length is read after the hash has consumed the stream, from the same handle.
        using var leitor = new FileStream(caminho, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 64 * 1024);
        var sha = SHA256.HashData(leitor);
        return (leitor.Length, sha);
    }

    // Registra a oferta para este par; devolve o disposable que tira a oferta do mapa.
    internal IDisposable OferecerParaImpressao(string par, Guid ofertaId, string caminho, string nome, long tamanho)
    {
        DateTimeOffset modificadoEm;
        // If the timestamp cannot be read, the offer is still registered, using the current time.
        try
        { modificadoEm = new DateTimeOffset(File.GetLastWriteTimeUtc(caminho), TimeSpan.Zero); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { modificadoEm = DateTimeOffset.UtcNow; }
        // Overwrites any offer already stored under this id. The returned handle only removes the
        // entry and never cancels or disposes its token source.
        _ofertas[ofertaId] = new Oferta(par, caminho, nome, tamanho, modificadoEm, DateTime.UtcNow + ValidadeDaOferta);
        return new RetirarOferta(this, ofertaId);
    }

    internal void Cancelar(Guid ofertaId)
    {
        // This only signals. A running EnviarAsync notices through its linked token and ends in
        // EncerrarCancelado. ObjectDisposedException is ignored because EnviarAsync's finally may
        // dispose the source between the lookup and Cancel.
        if (_ofertas.TryGetValue(ofertaId, out var oferta))
        {
            try { oferta.Cancelar.Cancel(); }
            catch (ObjectDisposedException) { }
        }
    }

    // Manda a oferta ao par, espera a resposta, espera o pedido do arquivo e o fim do envio, e depois a confirmação da
    // gravação. Devolve o que o outro aparelho gravou.
    internal async Task<ResultadoDoEnvio> EnviarAsync(
        EnvioNoPar sessao, ArquivoNoPar produtor, Guid ofertaId,
        string caminho, string nome, long tamanho, byte[] sha256,
        Action<long, long>? aoProgredir = null, CancellationToken token = default)
    {
        // Checked before anything is registered or sent. For example, 100_000_001 bytes returns
        // Recusado(4).
        if (tamanho > 100_000_000L)
            return new ResultadoDoEnvio.Recusado(4);

        DateTimeOffset modificadoEm;
        // Unlike OferecerParaImpressao, an unreadable timestamp aborts the send here.
        try
        { modificadoEm = new DateTimeOffset(File.GetLastWriteTimeUtc(caminho), TimeSpan.Zero); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { return new ResultadoDoEnvio.Falhou("não deu para ler o arquivo"); }

        var o = new Oferta(sessao.Par, caminho, nome, tamanho, modificadoEm, DateTime.UtcNow + ValidadeDaOferta);
        _ofertas[ofertaId] = o;
        // Fires on either the caller's token or a Cancelar call for this offer.
        using var ligado = CancellationTokenSource.CreateLinkedTokenSource(token, o.Cancelar.Token);
        var cancelamento = ligado.Token;

        // Stops the producer if a transfer was already claimed, then waits briefly using only the
        // caller's token, since the linked one is already cancelled. A result of 0 with a matching
        // hash means the file arrived anyway, so it reports Enviado(false); otherwise it reports
        // Cancelado.
        async Task<ResultadoDoEnvio> EncerrarCancelado()
        {
            if (o.TransferIdServindo is Guid transferId)
                produtor.CancelarProducao(transferId);
            EnvioParaAparelhos.Confirmacao? confirmacaoDoCancelamento = null;
            try
            { confirmacaoDoCancelamento = await sessao.EsperarConfirmacaoAsync(ofertaId, PrazoDaConfirmacaoDoCancelamento, token).ConfigureAwait(false); }
            catch (OperationCanceledException) { }
            if (confirmacaoDoCancelamento == null || confirmacaoDoCancelamento.Resultado != 0
                || !confirmacaoDoCancelamento.Sha256.AsSpan().SequenceEqual(sha256))
                return new ResultadoDoEnvio.Cancelado();
            return new ResultadoDoEnvio.Enviado(false);
        }

        try
        {
            if (!sessao.Ofertar(ofertaId, tamanho, sha256, nome))
                return new ResultadoDoEnvio.Indisponivel();
            _registrar?.Invoke(string.Create(CultureInfo.InvariantCulture,
                $"ENVIO — OFERTA {ofertaId.ToString()[..8]} para {sessao.Par[..Math.Min(8, sessao.Par.Length)]} {tamanho} B."));

            byte? resposta;
            try
            { resposta = await sessao.EsperarRespostaAsync(ofertaId, PrazoDaResposta, cancelamento).ConfigureAwait(false); }
            catch (OperationCanceledException)
            { return await EncerrarCancelado().ConfigureAwait(false); }

            // A null reply is a timeout. 1 maps to Enviado(true), other nonzero codes are passed
            // through as Recusado, and 0 continues the send.
            if (resposta == null)
                return new ResultadoDoEnvio.Indisponivel();
            if (resposta == 1)
                return new ResultadoDoEnvio.Enviado(true);
            if (resposta != 0)
                return new ResultadoDoEnvio.Recusado(resposta.Value);

            // Waits until Resolver sets Iniciou. The delay ignores cancellation, so a cancel is
            // seen at the loop check, up to about 100 ms late.
            var limiteDoPedido = DateTime.UtcNow + PrazoDoPedido;
            while (!o.Iniciou)
            {
                if (cancelamento.IsCancellationRequested)
                    return await EncerrarCancelado().ConfigureAwait(false);
                if (DateTime.UtcNow > limiteDoPedido)
                    return new ResultadoDoEnvio.Falhou("o outro aparelho aceitou e não pediu o arquivo");
                await Task.Delay(100, CancellationToken.None).ConfigureAwait(false);
            }

            // Starting at -1 ensures the first poll reports even 0 bytes. After that, a report is
            // sent only when the count changes.
            long ultimoEnviado = -1;
            while (!o.Terminou)
            {
                if (cancelamento.IsCancellationRequested)
                    return await EncerrarCancelado().ConfigureAwait(false);
                var enviados = Interlocked.Read(ref o.Enviados);
                if (enviados != ultimoEnviado)
                {
                    ultimoEnviado = enviados;
                    aoProgredir?.Invoke(enviados, tamanho);
                }
                await Task.Delay(100, CancellationToken.None).ConfigureAwait(false);
            }
            aoProgredir?.Invoke(Interlocked.Read(ref o.Enviados), tamanho);

            // A result of 0 with a mismatched hash falls through to the "não conseguiu gravar"
            // failure, 3 maps to Cancelado, and 1 maps to the integrity failure.
            EnvioParaAparelhos.Confirmacao? confirmacao;
            try
            { confirmacao = await sessao.EsperarConfirmacaoAsync(ofertaId, PrazoDaConfirmacao, cancelamento).ConfigureAwait(false); }
            catch (OperationCanceledException)
            { return await EncerrarCancelado().ConfigureAwait(false); }

            if (confirmacao == null)
                return new ResultadoDoEnvio.SemConfirmacao();
            if (confirmacao.Resultado == 0 && confirmacao.Sha256.AsSpan().SequenceEqual(sha256))
                return new ResultadoDoEnvio.Enviado(false);
            if (confirmacao.Resultado == 3)
                return new ResultadoDoEnvio.Cancelado();
            return new ResultadoDoEnvio.Falhou(confirmacao.Resultado == 1
                ? "o arquivo não chegou íntegro"
                : "o outro aparelho não conseguiu gravar");
        }
        finally
        {
            // After removal, late Resolver, AoProgredir or AoTerminar calls find nothing.
            // Disposing here is why Cancelar tolerates ObjectDisposedException.
            _ofertas.TryRemove(ofertaId, out _);
            sessao.Esquecer(ofertaId);
            o.Cancelar.Dispose();
        }
    }

    // O pedido do outro aparelho (par + rowKey) bate numa oferta registrada e ainda válida para este par;
    // marca que o pedido vai ser servido.
    public ArquivoResolvido? Resolver(string par, string rowKey, Guid transferId)
    {
        var idtxt = EnvioParaAparelhos.OfertaDaChave(rowKey);
        // A malformed or missing offer id in the row key yields null.
        if (idtxt == null || !Guid.TryParse(idtxt, out var ofertaId))
            return null;
        if (!_ofertas.TryGetValue(ofertaId, out var o))
            return null; // oferta já retirada
        // The lock serialises claims. Only the first request from the same peer (compared
        // case-insensitively), before expiry and without a cancel, wins. Any later request is
        // refused because TransferIdServindo is already set.
        lock (o)
        {
            if (!string.Equals(o.Par, par, StringComparison.OrdinalIgnoreCase)
                || DateTime.UtcNow > o.ExpiraEm || o.TransferIdServindo != null || o.Cancelar.IsCancellationRequested)
            {
                _registrar?.Invoke("ENVIO — pedido de oferta " + idtxt[..8] + " sem oferta válida para este par.");
                return null; // sem oferta válida deste par
            }
            o.TransferIdServindo = transferId;
            o.Iniciou = true;
        }
        // O ModificadoEm de cada pedido é o do momento de registrar a oferta.
        return new ArquivoResolvido(rowKey, o.Nome, o.Caminho, o.Tamanho, o.ModificadoEm);
    }

    /// <summary>
    /// Stores the absolute byte count, not an increment. Interlocked pairs with EnviarAsync's
    /// Interlocked.Read so the 64-bit value is never torn. Unknown row keys are ignored.
    /// </summary>
    public void AoProgredir(string rowKey, long enviados)
    {
        var o = Achar(rowKey);
        if (o != null)
            Interlocked.Exchange(ref o.Enviados, enviados);
    }

    /// <summary>
    /// Setting Terminou ends EnviarAsync's streaming loop and moves it on to the confirmation wait.
    /// </summary>
    public void AoTerminar(string rowKey)
    {
        var o = Achar(rowKey);
        if (o != null)
            o.Terminou = true;
    }

    /// <summary>
    /// Unlike Resolver, this lookup checks neither the peer, the expiry nor the cancel state.
    /// </summary>
    private Oferta? Achar(string rowKey)
    {
        var idtxt = EnvioParaAparelhos.OfertaDaChave(rowKey);
        if (idtxt == null || !Guid.TryParse(idtxt, out var ofertaId))
            return null;
        return _ofertas.TryGetValue(ofertaId, out var o) ? o : null;
    }

    /// <summary>
    /// Iniciou and Terminou are volatile because the serving callbacks write them and EnviarAsync
    /// polls them. Enviados is a field so it can be passed by ref to Interlocked, and
    /// TransferIdServindo is only written under the lock in Resolver.
    /// </summary>
    private sealed class Oferta
    {
        internal volatile bool Iniciou;
        internal volatile bool Terminou;
        internal long Enviados;

        public Oferta(string par, string caminho, string nome, long tamanho, DateTimeOffset modificadoEm, DateTime expiraEm)
        {
            Par = par;
            Caminho = caminho;
            Nome = nome;
            Tamanho = tamanho;
            ModificadoEm = modificadoEm;
            ExpiraEm = expiraEm;
            Cancelar = new CancellationTokenSource();
        }

        internal string Par { get; }
        internal string Caminho { get; }
        internal string Nome { get; }
        internal long Tamanho { get; }
        internal DateTimeOffset ModificadoEm { get; }
        internal DateTime ExpiraEm { get; }
        internal CancellationTokenSource Cancelar { get; }
        internal Guid? TransferIdServindo { get; set; }
    }

    /// <summary>
    /// Removes the entry by id only, leaving the offer's token source undisposed.
    /// </summary>
    private sealed class RetirarOferta(EnviadorParaAparelhos dono, Guid ofertaId) : IDisposable
    {
        public void Dispose() => dono._ofertas.TryRemove(ofertaId, out _);
    }
}
