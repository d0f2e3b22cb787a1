using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LorsaNex.Par;

namespace Valvotra.Core.Visual;

/// <summary>Os pedidos que a tela da busca visual faz ao outro aparelho, guardando o que já veio.</summary>
/// <remarks>
/// A ponta é o único ponto da tela da busca visual que liga as partes: recebe as linhas que aparecem,
/// entrega as miniaturas já guardadas, e decide o que pedir — no máximo três de cada vez, sem repetir
/// nada que esteja guardado, esteja a caminho ou tenha falhado há pouco. O que chega é guardado pela
/// mesma chave da resposta, e a tela é avisada só dessas linhas, para redesenhar.
/// </remarks>
internal sealed class CoordenadorDeMiniaturasRemotas<T> : IDisposable where T : class
{
    /// <summary>
    /// At most three requests run at once; Bombear starts a new one only when one of these slots
    /// frees up.
    /// </summary>
    internal const int MaximoSimultaneo = 3;
    /// <summary>
    /// When the queue grows past 64, the oldest entries are dropped from the front. For example,
    /// adding a 65th key evicts the first key still waiting.
    /// </summary>
    internal const int TetoDaFila = 64;
    /// <summary>
    /// A key gets two retries for transient failures. The third transient failure moves it to the
    /// 30-second wait and marks it as exhausted.
    /// </summary>
    internal const int MaximoDeRepeticoes = 2;
    internal static readonly TimeSpan EsperaAposFalha = TimeSpan.FromSeconds(30);
    /// <summary>
    /// With zero, the retry goes back on the queue as soon as the delay completes. Only cancelling
    /// the lifetime token stops it.
    /// </summary>
    internal static readonly TimeSpan EsperaTransitoria = TimeSpan.Zero;

    private readonly CacheDeMiniaturasRemotas<T> _cache;
    private readonly Func<ChaveDeMiniaturaRemota, string, CancellationToken, Task<ResultadoDeMiniaturaRemota<T>>> _buscar;
    private readonly Action<string>? _cancelarRemoto;
    private readonly Action<ChaveDeMiniaturaRemota>? _aoChegar;
    private readonly Func<DateTimeOffset> _agora;
    private readonly Func<bool> _mostrar;
    private readonly Func<TimeSpan, CancellationToken, Task> _atrasar;
    private int _pedidos, _acertos, _transferencias, _cancelamentos, _retidas;
    private readonly RetencaoDaPesquisa? _retencao;
    private readonly Func<byte[], T?>? _decodificar;
    private long _bytesRecebidos;
    private bool _descartado;
    private readonly Action<string>? _diagnostico;

    /// <summary>É um problema passageiro do caminho entre os dois aparelhos, e não da miniatura em si.</summary>
    /// <remarks>
    /// Antes todas as falhas valiam o mesmo, e esta desapareceu em um pedido das suas — passava-se
    /// meio minuto sem tentar a miniatura de quem ainda estava na tela — sendo que ela volta na
    /// mesma hora, assim que o canal fica pronto. Aqui ela é distinguida das outras, que essas não
    /// mudam sozinhas.
    /// </remarks>
    internal static bool Transitoria(string? motivo) =>
        motivo == "canal-fechado" || motivo == "sem-par" || motivo == "conexao-nao-publicada";

    private readonly Lock _trava = new Lock();
    private readonly Dictionary<ChaveDeMiniaturaRemota, Voo> _emVoo = new();
    private readonly LinkedList<ChaveDeMiniaturaRemota> _fila = new();
    private readonly Dictionary<ChaveDeMiniaturaRemota, DateTimeOffset> _falhas = new();
    private readonly HashSet<ChaveDeMiniaturaRemota> _contadas = new();
    private readonly Dictionary<string, int> _falhasPorMotivo = new(StringComparer.Ordinal);
    private readonly HashSet<ChaveDeMiniaturaRemota> _visiveis = new();
    private readonly Dictionary<ChaveDeMiniaturaRemota, int> _transitorias = new();
    private readonly HashSet<ChaveDeMiniaturaRemota> _aguardandoRepeticao = new();
    private readonly HashSet<ChaveDeMiniaturaRemota> _esgotadas = new();
    private CancellationTokenSource _vida = new CancellationTokenSource();

    internal CoordenadorDeMiniaturasRemotas(
        CacheDeMiniaturasRemotas<T> cache,
        Func<ChaveDeMiniaturaRemota, string, CancellationToken, Task<ResultadoDeMiniaturaRemota<T>>> buscar,
        Action<string>? cancelarRemoto = null,
        Action<ChaveDeMiniaturaRemota>? aoChegar = null,
        Func<DateTimeOffset>? agora = null,
        Func<bool>? mostrar = null,
        Action<string>? diagnostico = null,
        Func<TimeSpan, CancellationToken, Task>? atrasar = null,
        RetencaoDaPesquisa? retencao = null,
        Func<byte[], T?>? decodificar = null)
    {
        _atrasar = atrasar ?? Task.Delay;
        // Retention is kept only when there is a decoder, because Reidratar can turn retained
        // bytes into an image only through _decodificar.
        _retencao = decodificar is null ? null : retencao;
        _decodificar = decodificar;
        _cache = cache;
        _buscar = buscar;
        _cancelarRemoto = cancelarRemoto;
        _aoChegar = aoChegar;
        _agora = agora ?? (() => DateTimeOffset.UtcNow);
        _mostrar = mostrar ?? (() => true);
        _diagnostico = diagnostico;
    }

    private void Diag(string? tid, string etapa, string? motivo = null, long? bytes = null) =>
        _diagnostico?.Invoke(DiagnosticoDeMiniaturas.Linha("pesquisador", tid, null, etapa, motivo, null, null, null, bytes, null));

    private bool Mostrar()
    {
        // If the visibility check throws, it counts as not showing, so nothing is queued or
        // started.
        try { return _mostrar(); }
        catch (InvalidOperationException) { return false; }
        catch (System.IO.IOException) { return false; }
    }

    /// <summary>
    /// Aplica a escolha do utilizador: com as miniaturas desligadas, esquece tudo o que guardou e está pedindo.
    /// </summary>
    internal void AplicarPreferencia(bool ligada)
    {
        if (!ligada) Limpar("aplicar-preferencia");
    }

    internal CacheDeMiniaturasRemotas<T> Cache => _cache;

    /// <summary>A retenção ligada, se há (só quando há como decodificar).</summary>
    internal RetencaoDaPesquisa? Retencao => _retencao;

    /// <summary>Miniaturas em reidratação agora.</summary>
    internal int Reidratando { get { lock (_trava) return _reidratando.Count; } }

    internal int EmVoo { get { lock (_trava) return _emVoo.Count; } }

    internal int NaFila { get { lock (_trava) return _fila.Count; } }

    /// <summary>A miniatura já guardada dessa linha, se há.</summary>
    internal T? Obter(ChaveDeMiniaturaRemota chave) =>
        _cache.TentarObter(chave, out var imagem) ? imagem : default;

    /// <summary>Marca a linha como visível e, se a miniatura dela não está guardada, retida, a caminho
    /// nem falhou há pouco, põe-na na fila de pedidos.</summary>
    internal void Interessar(ChaveDeMiniaturaRemota chave)
    {
        InteressarSobTrava(chave, out var primeiraVez);
        if (primeiraVez) Diag(null, "linha-visivel");
    }

    private void InteressarSobTrava(ChaveDeMiniaturaRemota chave, out bool primeiraVez)
    {
        primeiraVez = false;
        lock (_trava)
        {
            // After Dispose, or while thumbnails are hidden, the row is not even recorded as
            // visible.
            if (_descartado || !Mostrar()) return;
            // _contadas lets each row add to _pedidos and _acertos only once until
            // ReiniciarContagem or Limpar clears it.
            primeiraVez = _contadas.Add(chave);
            _visiveis.Add(chave);

            if (_cache.Contem(chave))
            {
                if (primeiraVez) { _pedidos++; _acertos++; }
                return;
            }
            if (_emVoo.ContainsKey(chave) || _fila.Contains(chave)) return;
            if (_retencao is not null && _retencao.Contem(chave))
            {
                if (primeiraVez) { _pedidos++; _acertos++; }
                // The set stops two decodes of the same key from running at once. The captured
                // token lets Limpar abandon a decode already running.
                if (_reidratando.Add(chave))
                {
                    var vida = _vida.Token;
                    _ = Task.Run(() => Reidratar(chave, vida));
                }
                return;
            }
            // A transient retry is already pending, and RepetirDepoisAsync will put the key back
            // in the queue itself.
            if (_aguardandoRepeticao.Contains(chave)) return;
            // If a failure is recorded at t, interest at t+20s is ignored, and interest at t+30s
            // queues the key again.
            if (_falhas.TryGetValue(chave, out var ha) && _agora() - ha < EsperaAposFalha) return;

            if (primeiraVez) _pedidos++;
            _fila.AddLast(chave);
            while (_fila.Count > TetoDaFila) _fila.RemoveFirst();
            // Bombear expects _trava to be held, and every caller calls it inside the lock.
            Bombear();
        }
    }

    /// <summary>
    /// Faz a fila de pedidos pendentes refletir só as linhas que estão aparecendo agora, descartando o que
    /// já saiu de vista e cancelando o que está a caminho para essas linhas. Chamar a cada vez que a área
    /// visível da busca muda.
    /// </summary>
    /// <remarks>
    /// A fila é curta (até <see cref="TetoDaFila"/>), mas sem isto enche de pedidos de linhas que já
    /// saíram de vista.
    /// </remarks>
    internal void ManterSomente(IEnumerable<ChaveDeMiniaturaRemota> visiveis, string responsavel = "visibilidade")
    {
        // The caller's sequence is enumerated before taking the lock.
        var manter = new HashSet<ChaveDeMiniaturaRemota>(visiveis);
        List<Voo> paraCancelar;
        lock (_trava)
        {
            // O que chega depois só interessa se a linha ainda aparece.
            _visiveis.Clear();
            _visiveis.UnionWith(manter);

            for (var no = _fila.First; no != null;)
            {
                var proximo = no.Next;
                if (!manter.Contains(no.Value)) _fila.Remove(no);
                no = proximo;
            }

            paraCancelar = _emVoo.Values.Where(v => !manter.Contains(v.Chave)).ToList();
            // Removing these flights from _emVoo first means ExecutarAsync sees them as no longer
            // valid, so it counts them as cancelled and stores nothing.
            foreach (var voo in paraCancelar) _emVoo.Remove(voo.Chave);
            Bombear();
        }
        // Cancellation runs outside the lock because it invokes the remote-cancel and diagnostic
        // callbacks.
        Cancelar(paraCancelar, responsavel);
    }

    internal void NovaConsulta(IEnumerable<ChaveDeMiniaturaRemota> visiveis)
    {
        // Nova consulta do utilizador: esquece tudo o que guardou e está pedindo.
        Limpar("nova-consulta");
    }

    /// <summary>Recomeça a contagem das linhas e das repetições para a consulta que vai começar.</summary>
    internal void ReiniciarContagem()
    {
        lock (_trava)
        {
            _contadas.Clear();
            _transitorias.Clear();
            // As esgotadas voltam a ser contadas aqui e, sem este esquecimento, não entram na fila da
            // consulta seguinte — a tela aguarda uma miniatura que nunca chega.
            foreach (var chave in _esgotadas) _falhas.Remove(chave);
            _esgotadas.Clear();
        }
    }

    /// <summary>Os aparelhos que aparecem no que está guardado, retido, a caminho ou na fila.</summary>
    internal IReadOnlyCollection<string> AparelhosConhecidos()
    {
        // The cache and retention are read outside _trava.
        var conhecidos = new HashSet<string>(_cache.Aparelhos(), StringComparer.Ordinal);
        if (_retencao is not null)
            conhecidos.UnionWith(_retencao.Aparelhos());
        lock (_trava)
        {
            foreach (var chave in _emVoo.Keys) conhecidos.Add(chave.ValvotraId);
            foreach (var chave in _fila) conhecidos.Add(chave.ValvotraId);
        }
        return conhecidos;
    }

    /// <summary>Tira um aparelho inteiro do que a busca guarda e está pedindo — a cópia que estiver trazendo desse aparelho e tudo que estiver pedindo para ele.</summary>
    /// <remarks>
    /// Está aqui, e não só na cache, para os pedidos que ainda estão a caminho não voltarem a encher
    /// a cache depois. <paramref name="valvotraId"/> pode vir em qualquer formato de Guid; é comparado
    /// no formato em que a busca o guarda.
    /// </remarks>
    internal void LimparAparelho(string valvotraId, string responsavel = "limpar-aparelho")
    {
        // A parsed Guid is normalised to lowercase with hyphens, so "{ABC…}" and "abc…" match.
        // Text that is not a Guid is compared as given.
        var id = Guid.TryParse(valvotraId, out var g) ? g.ToString() : valvotraId;
        List<Voo> perto;
        lock (_trava)
        {
            for (var no = _fila.First; no != null;)
            {
                var proximo = no.Next;
                var chave = no.Value;
                if (chave.ValvotraId == id) _fila.Remove(no);
                no = proximo;
            }
            perto = _emVoo.Values.Where(v => v.Chave.ValvotraId == id).ToList();
            foreach (var voo in perto) _emVoo.Remove(voo.Chave);
            foreach (var chave in _falhas.Keys.Where(k => k.ValvotraId == id).ToArray()) _falhas.Remove(chave);
            foreach (var chave in _transitorias.Keys.Where(k => k.ValvotraId == id).ToArray()) _transitorias.Remove(chave);
            _aguardandoRepeticao.RemoveWhere(k => k.ValvotraId == id);
            _esgotadas.RemoveWhere(k => k.ValvotraId == id);
            _visiveis.RemoveWhere(k => k.ValvotraId == id);
            // Taking the key out of _reidratando makes any pending Reidratar discard its decoded
            // image.
            _reidratando.RemoveWhere(k => k.ValvotraId == id);
            _retencao?.LimparAparelho(id);
        }
        Cancelar(perto, responsavel);
        // The in-flight entries were already removed, so a late reply is discarded rather than
        // refilling the cache cleared here.
        _cache.LimparAparelho(id);
    }

    internal void Limpar() => Limpar("limpar");

    private void Limpar(string responsavel)
    {
        List<Voo> paraCancelar;
        lock (_trava)
        {
            _fila.Clear();
            paraCancelar = _emVoo.Values.ToList();
            _emVoo.Clear();
            _falhas.Clear();
            _contadas.Clear();
            _transitorias.Clear();
            _aguardandoRepeticao.Clear();
            _esgotadas.Clear();
            _visiveis.Clear();
            _reidratando.Clear();
            _retencao?.Limpar();
            // Cancelling the lifetime token stops pending rehydrations and retry delays. The fresh
            // source gives later work a live token.
            try { _vida.Cancel(); } catch (ObjectDisposedException) { }
            _vida.Dispose();
            _vida = new CancellationTokenSource();
        }
        Cancelar(paraCancelar, responsavel);
        _cache.Limpar();
    }

    internal MetricasDeMiniaturasRemotas Metricas()
    {
        lock (_trava)
            return new MetricasDeMiniaturasRemotas(
                _pedidos, _acertos, _transferencias, _bytesRecebidos, _cancelamentos,
                new Dictionary<string, int>(_falhasPorMotivo, StringComparer.Ordinal), _retidas);
    }

    internal Task? TarefaEmVoo(ChaveDeMiniaturaRemota chave)
    {
        lock (_trava) return _emVoo.TryGetValue(chave, out var v) ? v.Tarefa : null;
    }

    private sealed class Voo(ChaveDeMiniaturaRemota chave, string transferId)
    {
        internal ChaveDeMiniaturaRemota Chave { get; } = chave;
        internal string TransferId { get; } = transferId;
        internal CancellationTokenSource Cancelar { get; } = new CancellationTokenSource();
        internal Task? Tarefa { get; set; }
    }

    private void Bombear()
    {
        while (!_descartado && _emVoo.Count < MaximoSimultaneo && _fila.First is { } no && Mostrar())
        {
            _fila.RemoveFirst();
            // Each attempt gets a new TransferId, so a retry is a separate transfer that can be
            // cancelled remotely on its own.
            var voo = new Voo(no.Value, Guid.NewGuid().ToString());
            _emVoo[voo.Chave] = voo;
            // The fetch runs off the lock. Its completion takes _trava again in ExecutarAsync.
            voo.Tarefa = Task.Run(() => ExecutarAsync(voo));
        }
    }

    private async Task ExecutarAsync(Voo voo)
    {
        ResultadoDeMiniaturaRemota<T>? r = null;
        Diag(voo.TransferId, "pedido-ao-agent");
        // On cancellation r stays null. Any other exception becomes the reason "interno", which is
        // not transient and goes straight to the 30-second wait.
        try { r = await _buscar(voo.Chave, voo.TransferId, voo.Cancelar.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        catch (Exception)      { r = new ResultadoDeMiniaturaRemota<T>(null, "interno", 0, null); }

        var aposentar = false;
        var repetir = false;
        T? descartar = null;

        lock (_trava)
        {
            // After a clear, the same key may belong to a newer Voo. Only the flight still
            // registered removes its own entry.
            var aindaValido = _emVoo.TryGetValue(voo.Chave, out var atual) && ReferenceEquals(atual, voo);
            if (aindaValido) _emVoo.Remove(voo.Chave);

            // Results from cancelled or stale flights, or from after disposal, are not stored.
            // Their image is disposed after the lock is released.
            if (voo.Cancelar.IsCancellationRequested || !aindaValido || _descartado)
            {
                _cancelamentos++;
                descartar = r?.Imagem;
            }
            else if (r?.Imagem is { } imagem)
            {
                _transferencias++;
                // Negative byte counts are clamped to zero.
                _bytesRecebidos += Math.Max(0, r.BytesRecebidos);
                aposentar = true;
                descartar = null;
                _falhas.Remove(voo.Chave);
                _transitorias.Remove(voo.Chave);
                _esgotadas.Remove(voo.Chave);
                // The cache now holds the image, so descartar stays null and it is not disposed
                // here.
                _cache.Guardar(voo.Chave, imagem);
                // Os bytes que vieram ficam retidos para a próxima pesquisa.
                if (r.Jpeg is { } bytes)
                    _retencao?.Reter(voo.Chave, bytes);
            }
            else
            {
                // A null result, from a cancellation nobody requested, is counted as
                // "desconhecido".
                var chaveMotivo = r?.Motivo ?? "desconhecido";
                _falhasPorMotivo[chaveMotivo] = _falhasPorMotivo.GetValueOrDefault(chaveMotivo) + 1;
                var tentativas = _transitorias.GetValueOrDefault(voo.Chave);
                // With tentativas 0 or 1 the key is retried. At 2 it falls to the else branch.
                if (Transitoria(chaveMotivo) && tentativas < MaximoDeRepeticoes)
                {
                    _transitorias[voo.Chave] = tentativas + 1;
                    _aguardandoRepeticao.Add(voo.Chave);
                    repetir = true;
                }
                else
                {
                    _falhas[voo.Chave] = _agora();
                    _transitorias.Remove(voo.Chave);
                    // Only transient failures that used up their retries are marked exhausted, so
                    // ReiniciarContagem can lift their wait.
                    if (Transitoria(chaveMotivo)) _esgotadas.Add(voo.Chave);
                }
            }
            Bombear();
        }

        // Disposal and callbacks happen after the lock is released.
        if (descartar is IDisposable d) d.Dispose();
        // Cancelar may still reach this source after this point, which is why it catches
        // ObjectDisposedException.
        voo.Cancelar.Dispose();
        if (repetir)
        {
            Diag(voo.TransferId, "canal-nao-pronto", r?.Motivo);
            _ = RepetirDepoisAsync(voo.Chave);
        }
        else if (aposentar)
        {
            Diag(voo.TransferId, "cache-preenchido", bytes: Math.Max(0, r!.BytesRecebidos));
            // Só agora, já no cache, para o redesenho encontrar a linha que chegou.
            _aoChegar?.Invoke(voo.Chave);
        }
    }

    private async Task RepetirDepoisAsync(ChaveDeMiniaturaRemota chave)
    {
        CancellationToken vida;
        lock (_trava)
        {
            // After disposal the retry marker is dropped so no key stays waiting.
            if (_descartado)
            {
                _aguardandoRepeticao.Remove(chave);
                return;
            }
            vida = _vida.Token;
        }
        try { await _atrasar(EsperaTransitoria, vida).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }

        var recolocar = false;
        lock (_trava)
        {
            // Remove returns false when a clear dropped the marker in the meantime, so a retry
            // that was cleared is never re-queued.
            if (!_aguardandoRepeticao.Remove(chave) || vida.IsCancellationRequested || _descartado) return;
            // A tela só repete o que ainda está aparecendo — a fila nunca volta a crescer por conta de
            // uma linha que já saiu de vista (o mesmo guarda que o pedido tinha ao entrar na fila).
            if (!Mostrar() || !_visiveis.Contains(chave)) return;
            // A key that reached the cache, the flights or the queue by another path is not added
            // twice.
            if (!_cache.Contem(chave) && !_emVoo.ContainsKey(chave) && !_fila.Contains(chave))
            {
                _fila.AddLast(chave);
                while (_fila.Count > TetoDaFila) _fila.RemoveFirst();
                recolocar = true;
                Bombear();
            }
        }
        if (recolocar) Diag(null, "repeticao-apos-canal");
    }

    private void Cancelar(List<Voo> voos, string responsavel)
    {
        foreach (var voo in voos)
        {
            Diag(voo.TransferId, "cancelado", responsavel);
            try { voo.Cancelar.Cancel(); } catch (ObjectDisposedException) { }
            // The remote side is told the TransferId so it can stop its transfer too.
            _cancelarRemoto?.Invoke(voo.TransferId);
        }
    }

    public void Dispose()
    {
        // A ordem importa: marcar o descarte antes de cancelar os voos faz com que um voo que termine
        // entretanto seja contado como cancelado, sem guardar nada nem voltar a bombear a fila.
        lock (_trava) { _descartado = true; }
        Limpar("fechar-janela");
    }

    private readonly HashSet<ChaveDeMiniaturaRemota> _reidratando = new();

    private void Reidratar(ChaveDeMiniaturaRemota chave, CancellationToken vida)
    {
        // Decodifica os bytes retidos fora da trava.
        T? imagem = null;
        // The retained bytes may already be gone after a clear. In that case imagem stays null.
        if (_retencao!.TentarObter(chave, out var dados) && dados is not null)
            try { imagem = _decodificar!(dados); } catch (Exception) { imagem = null; }

        var chegou = false;
        lock (_trava)
        {
            // Deixou de interessar, foi cancelada ou a ponta foi descartada: descarta sem guardar.
            if (_reidratando.Remove(chave) && !vida.IsCancellationRequested && !_descartado)
            {
                if (imagem is not null)
                {
                    _cache.Guardar(chave, imagem);
                    _retidas++;
                    imagem = null; // guardada: agora pertence à cache
                    chegou = true;
                }
                else
                {
                    // Não foi possível decodificar: esquece o que estava retido, para a linha voltar a
                    // ser pedida ao aparelho.
                    _retencao!.Esquecer(chave);
                }
            }
        }
        if (imagem is IDisposable vasilha) vasilha.Dispose();
        if (chegou)
        {
            Diag(null, "retida-local");
            _aoChegar?.Invoke(chave);
        }
    }
}
