using LorsaNex.E2EE;

namespace Valvotra.Autorizacao;

/// <summary>
/// Falha do portão da busca: a outra ponta não tem o endosso que o Livro fixou, ou a mensagem
/// aberta não é do tipo esperado.
/// </summary>
public sealed class ErroDoPortaoDaBusca : Exception
{
    public ErroDoPortaoDaBusca(string mensagem) : base(mensagem)
    {
    }
}

/// <summary>
/// Sela e abre as mensagens da busca só com a outra ponta endossada no Livro: época e chave de
/// acordo têm de ser as fixadas.
/// </summary>
public static class PortaoDaBusca
{
    /// <summary>Exige que <paramref name="id"/> esteja no Livro com a mesma época e a mesma chave de
    /// acordo.</summary>
    public static void ExigirEndosso(string id, uint epoca, string chaveDeAcordoB64,
        IReadOnlyDictionary<string, FixacaoDaConta> noLivro)
    {
        if (!noLivro.TryGetValue(id, out var fixacao))
            throw new ErroDoPortaoDaBusca("sem endosso no livro para " + id);
        if (fixacao.Epoca != epoca)
            throw new ErroDoPortaoDaBusca($"{id}: endossado na epoca {fixacao.Epoca}, apresentou {epoca}");
        // The key is compared as exact ordinal base64 text, not as decoded bytes. The epoch must
        // match exactly, neither older nor newer.
        if (fixacao.ChaveDeAcordo != chaveDeAcordoB64)
            throw new ErroDoPortaoDaBusca(id + ": chave de acordo diferente da endossada");
    }

    public static Envelope SelarPedido(PedidoPrivado pedido, string requestId, string fornecedorId, uint epoca,
        string chaveDeAcordoB64, IReadOnlyDictionary<string, FixacaoDaConta> noLivro, Correio correio,
        bool novaSessao = false)
    {
        // The endorsement is checked before sealing, so an unendorsed provider throws and no
        // envelope is produced.
        ExigirEndosso(fornecedorId, epoca, chaveDeAcordoB64, noLivro);
        return correio.SelarBusca(pedido, requestId, fornecedorId, null, novaSessao);
    }

    public static RespostaPrivada AbrirResposta(Envelope envelope, string fornecedorId, uint epoca,
        string chaveDeAcordoB64, IReadOnlyDictionary<string, FixacaoDaConta> noLivro, Correio correio)
    {
        ExigirEndosso(fornecedorId, epoca, chaveDeAcordoB64, noLivro);
        // The check runs before Abrir, so envelopes are never opened for an unendorsed party. A
        // message of another kind throws instead of being returned.
        if (correio.Abrir(envelope) is not Aberto.Resposta resposta)
            throw new ErroDoPortaoDaBusca("esperava resposta e veio pedido");
        return resposta.Corpo;
    }

    public static (PedidoPrivado, string) AbrirPedido(Envelope envelope, string solicitanteId, uint epoca,
        string chaveDeAcordoB64, IReadOnlyDictionary<string, FixacaoDaConta> noLivro, Correio correio)
    {
        ExigirEndosso(solicitanteId, epoca, chaveDeAcordoB64, noLivro);
        if (correio.Abrir(envelope) is not Aberto.Pedido pedido)
            throw new ErroDoPortaoDaBusca("esperava pedido e veio resposta");
        return (pedido.Corpo, pedido.Sid);
    }

    public static Envelope SelarExplorar(byte[] pedido, string requestId, string fornecedorId, uint epoca,
        string chaveDeAcordoB64, IReadOnlyDictionary<string, FixacaoDaConta> noLivro, Correio correio,
        bool novaSessao = false)
    {
        ExigirEndosso(fornecedorId, epoca, chaveDeAcordoB64, noLivro);
        return correio.SelarExplorar(pedido, requestId, fornecedorId, null, novaSessao);
    }

    public static byte[] AbrirListagem(Envelope envelope, string fornecedorId, uint epoca,
        string chaveDeAcordoB64, IReadOnlyDictionary<string, FixacaoDaConta> noLivro, Correio correio)
    {
        ExigirEndosso(fornecedorId, epoca, chaveDeAcordoB64, noLivro);
        if (correio.Abrir(envelope) is not Aberto.Listagem listagem)
            throw new ErroDoPortaoDaBusca("esperava listagem e veio outra coisa");
        return listagem.Corpo;
    }

    public static (byte[], string) AbrirExplorar(Envelope envelope, string solicitanteId, uint epoca,
        string chaveDeAcordoB64, IReadOnlyDictionary<string, FixacaoDaConta> noLivro, Correio correio)
    {
        ExigirEndosso(solicitanteId, epoca, chaveDeAcordoB64, noLivro);
        if (correio.Abrir(envelope) is not Aberto.Explorar explorar)
            throw new ErroDoPortaoDaBusca("esperava pedido de explorar e veio outra coisa");
        return (explorar.Corpo, explorar.Sid);
    }

    public static Envelope SelarListagem(byte[] resposta, string requestId, string solicitanteId, uint epoca,
        string chaveDeAcordoB64, string sid, IReadOnlyDictionary<string, FixacaoDaConta> noLivro, Correio correio)
    {
        ExigirEndosso(solicitanteId, epoca, chaveDeAcordoB64, noLivro);
        return correio.SelarListagem(resposta, requestId, solicitanteId, sid);
    }

    public static Envelope SelarResposta(RespostaPrivada resposta, string requestId, string solicitanteId, uint epoca,
        string chaveDeAcordoB64, string sid, IReadOnlyDictionary<string, FixacaoDaConta> noLivro, Correio correio)
    {
        ExigirEndosso(solicitanteId, epoca, chaveDeAcordoB64, noLivro);
        return correio.SelarResposta(resposta, requestId, solicitanteId, sid);
    }
}

/// <summary>
/// Admite uma sessão nova com um par só com o Livro reconciliado há pouco
/// (<see cref="FrescorSessaoS"/>); senão dispara uma reconciliação e a espera por até
/// <see cref="PrazoDaGuarda"/>.
/// </summary>
public sealed class PortaoDaSessaoNova
{
    /// <summary>Frescor da última reconciliação que libera a sessão: 60 s.</summary>
    public const long FrescorSessaoS = 60;
    /// <summary>Recuo depois de uma falha do Livro, em que a sessão é recusada sem consulta: 10 s.</summary>
    public const long RecuoSessaoS = 10;
    /// <summary>Espera pela reconciliação em voo: 8 s.</summary>
    public const long PrazoGuardaS = 8;
    public const string Liberar = "liberar";
    public const string Esperar = "esperar";
    public const string Recusar = "recusar";
    public const string Reconciliar = "reconciliar";

    private readonly Func<CancellationToken, Task<bool>> _reconciliar;
    private readonly Func<long> _agoraS;
    private readonly Action<string>? _registrar;
    private long? _ultimaOkS;
    private long? _falhouEmS;
    private Task<bool>? _emVoo;
    private int _geracao;
    private int _reconciliacoes;

    /// <summary>A decisão do portão sobre a última reconciliação, a última falha e uma reconciliação
    /// em voo.</summary>
    public static string Decidir(long agoraS, long? ultimaOkS, long? falhouEmS, bool emVoo)
    {
        // Freshness is checked first, so a fresh reconciliation admits even while another one
        // runs. The bound is inclusive: ok at 100 frees up to 160. Negative elapsed (clock back)
        // is not fresh.
        if (ultimaOkS is { } ok && agoraS - ok >= 0 && agoraS - ok <= FrescorSessaoS) return Liberar;
        // An in-flight reconciliation wins over a recent failure, so callers wait instead of being
        // refused.
        if (emVoo) return Esperar;
        // Failure at 100: refused up to 109, reconciles from 110.
        if (falhouEmS is { } falha && agoraS - falha >= 0 && agoraS - falha < RecuoSessaoS) return Recusar;
        return Reconciliar;
    }

    /// <summary>Relógio monotônico em segundos.</summary>
    public static long RelogioMonotonicoS() => Environment.TickCount64 / 1000;

    private readonly Lock _trava = new();

    public TimeSpan PrazoDaGuarda { get; set; } = TimeSpan.FromSeconds(PrazoGuardaS);

    /// <summary>
    /// This caps the reconciliation itself, while PrazoDaGuarda caps only how long an admission
    /// waits. With 8 &lt; 30, an admission can time out while the reconciliation continues and
    /// later records an ok.
    /// </summary>
    public TimeSpan PrazoDaPassada { get; set; } = TimeSpan.FromSeconds(30);

    public PortaoDaSessaoNova(Func<CancellationToken, Task<bool>> reconciliar, Func<long>? agoraS = null,
        Action<string>? registrar = null)
    {
        _reconciliar = reconciliar;
        _agoraS = agoraS ?? RelogioMonotonicoS;
        _registrar = registrar;
    }

    public long? UltimaOkS { get { lock (_trava) return _ultimaOkS; } }

    public long? FalhouEmS { get { lock (_trava) return _falhouEmS; } }

    public bool EmVoo { get { lock (_trava) return _emVoo != null; } }

    public int Geracao { get { lock (_trava) return _geracao; } }

    /// <summary>
    /// The counter is incremented with Interlocked and read without the lock, hence Volatile.
    /// </summary>
    public int Reconciliacoes => Volatile.Read(ref _reconciliacoes);

    public long AgoraS() => _agoraS();

    /// <summary>Anota uma reconciliação bem-sucedida iniciada em <paramref name="inicioS"/>, se
    /// ainda é da mesma geração.</summary>
    public void MarcarOk(long inicioS, int geracao)
    {
        lock (_trava)
        {
            // A result started before the last Esquecer is ignored.
            if (geracao != _geracao) return;
            AnotarOkSobTrava(inicioS);
        }
    }

    private void AnotarOkSobTrava(long inicioS)
    {
        // A start not later than the stored ok does not overwrite it, unless the stored value is
        // ahead of now (clock back). Example: stored 150, now 200: start 120 ignored, start 170
        // taken.
        if (_ultimaOkS is { } ultima && inicioS <= ultima && ultima <= _agoraS()) return;
        _ultimaOkS = inicioS;
    }

    /// <summary>Esquece o estado e descarta a reconciliação em voo (nova geração).</summary>
    public void Esquecer()
    {
        lock (_trava)
        {
            // The new generation makes the in-flight task's completion ignored. The task itself is
            // not cancelled.
            _geracao++;
            _ultimaOkS = null;
            _falhouEmS = null;
            _emVoo = null;
        }
    }

    /// <summary>Dispara a reconciliação já, se o portão a pediria.</summary>
    public void Antecipar()
    {
        lock (_trava)
        {
            if (Decidir(_agoraS(), _ultimaOkS, _falhouEmS, _emVoo != null) == Reconciliar)
                _emVoo = IniciarSobTrava("partida");
        }
    }

    /// <summary>Admite a sessão nova com <paramref name="par"/>: libera, recusa ou espera pela
    /// reconciliação até <see cref="PrazoDaGuarda"/>.</summary>
    public async Task<bool> AdmitirAsync(string par, CancellationToken cancelar = default)
    {
        Task<bool> emVoo;
        int geracao;
        lock (_trava)
        {
            // Esperar has no case and falls through to await the in-flight task.
            switch (Decidir(_agoraS(), _ultimaOkS, _falhouEmS, _emVoo != null))
            {
                case Liberar:
                    return true;
                case Recusar:
                    _registrar?.Invoke($"Par — sessao nova RECUSADA sem consulta (falha do Livro ha menos de {RecuoSessaoS} s) com {Curto(par)}");
                    return false;
                case Reconciliar:
                    // Started under the lock, so concurrent admissions share one reconciliation.
                    _emVoo = IniciarSobTrava(GatilhoCurto(par));
                    break;
            }
            // Captured under the lock and awaited outside it, so other callers are not blocked.
            emVoo = _emVoo!;
            geracao = _geracao;
        }
        try
        {
            // A timeout or cancellation ends only this wait; the reconciliation keeps running.
            return await emVoo.WaitAsync(PrazoDaGuarda, cancelar).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            lock (_trava)
            {
                // The 10 s hold starts only if no Esquecer happened meanwhile. While the task is
                // still in flight, later callers still wait, since Decidir checks it before the
                // hold.
                if (geracao == _geracao) _falhouEmS = _agoraS();
            }
            _registrar?.Invoke($"Par — sessao nova RECUSADA: a reconciliacao do Livro nao terminou em {PrazoDaGuarda.TotalSeconds:0} s ({Curto(par)})");
            return false;
        }
        catch (OperationCanceledException)
        {
            // Cancellation by the caller refuses without recording a failure.
            return false;
        }
    }

    private Task<bool> IniciarSobTrava(string origem)
    {
        // Freshness counts from the start. Example: started at 100, finished at 130 → fresh until
        // 160.
        long inicio = _agoraS();
        int geracao = _geracao;
        Interlocked.Increment(ref _reconciliacoes);
        _registrar?.Invoke($"Par — Livro vencido para sessao nova: uma reconciliacao `sessao_nova` ({origem})");
        // Task.Run keeps _reconciliar off this thread and outside the lock the caller holds.
        return Task.Run(async () =>
        {
            bool ok;
            try
            {
                using CancellationTokenSource prazo = new(PrazoDaPassada);
                ok = await _reconciliar(prazo.Token).ConfigureAwait(false);
            }
            catch (Exception)
            {
                ok = false;
            }
            lock (_trava)
            {
                // A stale generation leaves all state alone, including a newer generation's
                // _emVoo.
                if (geracao == _geracao)
                {
                    if (ok) AnotarOkSobTrava(inicio);
                    else _falhouEmS = _agoraS();
                    _emVoo = null;
                }
            }
            return ok;
        });
    }

    /// <summary>
    /// Logs show at most the first 8 characters.
    /// </summary>
    private static string Curto(string par) => par.Length > 8 ? par.Substring(0, 8) : par;

    private static string GatilhoCurto(string par) => "sessao com " + Curto(par);
}

/// <summary>A sessão aberta no servidor: a conta e o token.</summary>
public sealed record SessaoDoServidor(string ContaId, string Token)
{
    public string LocalizarConta() => ContaId;
}
