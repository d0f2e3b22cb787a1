using LorsaNex.Ipc;
using Valvotra.Core.Visual;
using System.Collections.Concurrent;
using System.IO;

namespace Valvotra.App.Visual;

/// <summary>
/// A obra visual da janela. Sabe falar com o agente, projeta o que vem na
/// forma que o painel sabe desenhar e passa cada miniatura adiante assim que
/// ela chega.
/// </summary>
internal sealed class ControladorVisualDaJanela : IDisposable
{
    private readonly Control _janela;
    private readonly Func<AgentClient?> _cliente;
    private readonly SequenciaDaBuscaVisual _sequencia;
    private readonly InicioDaBuscaVisual _inicio;
    private CancellationTokenSource? _emVoo;

    private (string Consulta, ContextoDaBusca Contexto, IReadOnlyList<string>? Pastas)? _ultima;
    private bool _reforcoEnviado;

    private int _paginaLocal;

    /// <summary>
    /// As miniaturas já decodificadas, com limite de 64.
    /// </summary>
    private readonly CacheDeMiniaturas<Image> _miniaturas = new(img => img.Dispose(), 64);

    private bool _vivo = true;
    private readonly InteresseDeMiniaturasTextuais _textuais = new();

    /// <summary>
    /// Quantas decodificações correm juntas. Decode é trabalho de imagem e o
    /// programa inteirinho está na mesma máquina: abrir a página da busca
    /// numa pasta de fotos não pode virar uma disputa por CPU com o resto.
    /// </summary>
    private readonly SemaphoreSlim _vagasTextuais = new(2);

    /// <summary>
    /// A página já projetada, em ordem, com o caminho absoluto quando a raiz
    /// da pasta é conhecida.
    /// </summary>
    internal IReadOnlyList<ResultadoVisual> Acertos { get; private set; } = [];

    private SecaoVisualDaBusca _secao => _sequencia.Secao;
    internal AgentVisualEstadoPayload? Estado { get; private set; }
    internal bool SecaoVisivel => _secao.Visivel;
    internal bool Carregando => _secao.Carregando;
    internal string? Aviso => _secao.Estado == EstadoDaSecaoVisual.AguardandoPreparo ? _secao.Aviso : null;
    internal bool PodeTentarDeNovo =>
        _secao.Estado == EstadoDaSecaoVisual.AguardandoPreparo && _secao.PodeTentarDeNovo;
    internal void TentarDeNovo()
    {
        if (!PodeTentarDeNovo || _ultima is not { } u) return;
        Buscar(u.Consulta, u.Contexto, u.Pastas);
    }
    internal Action? AoMudar { get; set; }

    /// <summary>
    /// A imagem que acabou de chegar para o cartão de um id. O chamador diz
    /// qual id cada cartão tem; a janela não sabe nada de tela.
    /// </summary>
    internal Action<string>? AoMiniatura { get; set; }

    /// <summary>
    /// Como descobrir a pasta absoluta de um id de pasta. Vem de fora.
    /// </summary>
    internal Func<string, string?>? RaizDaPasta { get; set; }
    private readonly Dictionary<string, ResultadoVisual> _projetadas
        = new(StringComparer.Ordinal);

    private void PrepararRaizes(IEnumerable<AcertoVisual>? acertos)
    {
        if (acertos is null || RaizDaPasta is null) return;
        // Warms the root cache on the background thread, once per distinct folder, so Projetar on
        // the window thread finds it filled.
        foreach (string folder in acertos.Select(a => a.FolderId).Distinct(StringComparer.Ordinal))
            _raizes.GetOrAdd(folder, RaizDaPasta);
    }

    private void EsquecerProjecoes()
    {
        _projetadas.Clear();
        _raizes.Clear();
        // Removing keys while enumerating is allowed on ConcurrentDictionary. TryRemove leaves an
        // image already taken by Entregar alone, and disposes undelivered ones.
        foreach (string chave in _decodificadas.Keys)
        {
            if (_decodificadas.TryRemove(chave, out Image? img)) img.Dispose();
        }
    }

    internal ControladorVisualDaJanela(Control janela, Func<AgentClient?> cliente)
    {
        _janela = janela;
        _cliente = cliente;
        _sequencia = new SequenciaDaBuscaVisual(
            NaJanela,
            p =>
            {
                // Runs off the window thread: the decoded image is parked in _decodificadas so
                // Entregar doesn't decode it again, and the raw bytes are still returned.
                byte[]? bruto = _cliente()!.VisualMiniatura(p.FolderId, p.CaminhoRelativo, 96);
                // Null or empty bytes are passed on untouched and never decoded.
                if (bruto is null || bruto.Length == 0) return bruto;

                Image? img = Decodificar(bruto);
                if (img is not null) _decodificadas[p.RowKey] = img;
                return bruto;
            },
            rowKey =>
            {
                // Tells the sequence whether the 96-pixel cache already holds this id.
                return _miniaturas.TentarObter(Chave(rowKey), out _);
            },
            Entregar,
            Publicar);

        _inicio = new InicioDaBuscaVisual(
            () =>
            {
                _ = AtualizarEstadoAsync();
            },
            (consulta, contexto) => Buscar(consulta, contexto),
            AbrirCarregando,
            Ocultar);
    }

    private static void AnotarLote(AgentVisualBuscaPayload? r, List<AcertoVisual>? crus, int pagina)
    {
        if (r is null || r.Indisponivel != null || crus is null) return;
        string origem = "local";
        DiarioDaJanela.Escrever(AssinaturaDeLote.Linha(origem, pagina, crus.Select(a => a.RowKey).ToArray()));
    }

    private void Publicar()
    {
        var visiveis = new List<ResultadoVisual>();
        foreach (AcertoVisual a in _secao.Acertos)
        {
            // Each RowKey is projected once per search, so repeated publishes reuse the same
            // ResultadoVisual and skip root lookups.
            visiveis.Add(_projetadas.TryGetValue(a.RowKey, out ResultadoVisual? ja)
                ? ja
                : _projetadas[a.RowKey] = Projetar(a));
        }
        Acertos = visiveis;
        AoMudar?.Invoke();
    }

    private void Entregar(string rowKey, byte[] png)
    {
        Image? img;
        // TryRemove hands a pre-decoded image to exactly one caller, which gives it to the cache.
        // Without one, the bytes are decoded here on the window thread.
        if (_decodificadas.TryRemove(rowKey, out Image? deFora)) img = deFora; else img = Decodificar(png);
        // Undecodable bytes store nothing and raise no callback.
        if (img is null) return;
        _miniaturas.Guardar(Chave(rowKey), img);
        AoMiniatura?.Invoke(rowKey);
    }

    private ResultadoVisual Projetar(AcertoVisual a)
    {
        string? raiz;
        // Roots are cached per folder id, and a null answer is cached too until EsquecerProjecoes
        // clears the map.
        if (RaizDaPasta is { } achar) raiz = _raizes.GetOrAdd(a.FolderId, achar); else raiz = null;
        string? caminho = raiz is null ? null
            : Path.Combine(raiz, a.CaminhoRelativo.Replace('/', Path.DirectorySeparatorChar));
        return new ResultadoVisual(
            a.RowKey, a.FolderId, a.CaminhoRelativo,
            Path.GetFileName(a.CaminhoRelativo), a.Similaridade, caminho);
    }

    /// <summary>
    /// As raízes já descobertas, por id de pasta.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _raizes = new(StringComparer.Ordinal);

    /// <summary>
    /// Imagens decodificadas fora da janela, à espera da entrega.
    /// </summary>
    private readonly ConcurrentDictionary<string, Image> _decodificadas = new(StringComparer.Ordinal);

    /// <summary>
    /// Pergunta ao agente o estado da busca visual. O bilhete garante que só
    /// o retrato mais novo chega à janela.
    /// </summary>
    internal Task AtualizarEstadoAsync()
    {
        // The ticket is taken on the calling thread before the task starts, which fixes the order
        // used to drop stale snapshots.
        long bilhete = _inicio.NovoBilhete();
        return Task.Run(() =>
        {
            AgentVisualEstadoPayload? estado = null;
            try
            {
                estado = _cliente()!.VisualEstado();
            }
            finally
            {
                // The post runs in finally, so a failed call still reports a null state and the
                // start logic is not left waiting on this ticket.
                NaJanela(() =>
                {
                    if (!_inicio.RetratoChegou(bilhete, estado?.PodeBuscar,
                            ApresentacaoDaBuscaVisual.EstaInstalando(estado?.Estado))) return;
                    Estado = estado;
                    AoMudar?.Invoke();
                });
            }
            Reforcar(estado);
        });
    }

    /// <summary>
    /// Relê o estado num segundo plano enquanto o início pedir.
    /// </summary>
    internal void AcompanharInstalacao()
    {
        if (!_vivo || !_inicio.DeveReler) return;
        _ = AtualizarEstadoAsync();
    }

    private void Reforcar(AgentVisualEstadoPayload? e)
    {
        // The index request is sent at most once per controller, and only when activated, models
        // are ready and no indexing is running.
        if (_reforcoEnviado || !_vivo) return;
        if (e is null || !e.Ativado || !e.ModelosProntos || e.Indexando) return;
        _reforcoEnviado = true;
        _cliente()!.VisualIndexar();
    }

    /// <summary>
    /// O que a janela e a faixa chamam. Quem decide se a busca abre é o início,
    /// com o último estado conhecido.
    /// </summary>
    internal void Disparar(string consulta, bool buscaAqui, int remotos)
        => _inicio.Disparar(consulta, buscaAqui, remotos, Estado?.PodeBuscar,
            ApresentacaoDaBuscaVisual.EstaInstalando(Estado?.Estado));

    /// <summary>
    /// Entrar na seção põe o aviso na tela na hora, sem esperar o agente.
    /// </summary>
    private void AbrirCarregando(string consulta, ContextoDaBusca contexto)
    {
        // Cancelling the previous token stops its deadline and makes its late response get
        // dropped.
        _emVoo?.Cancel();
        _emVoo?.Dispose();
        _emVoo = null;

        _sequencia.Abrir(consulta, contexto);
        Acertos = [];
        EsquecerProjecoes();
        AoMudar?.Invoke();
    }

    private void Ocultar()
    {
        _sequencia.Limpar();
        Acertos = [];
        EsquecerProjecoes();
        AoMudar?.Invoke();
    }

    /// <summary>
    /// A primeira página: começa por cancelar no agente a busca anterior.
    /// </summary>
    internal void Buscar(string consulta, ContextoDaBusca contexto,
        IReadOnlyList<string>? pastas = null)
    {
        _emVoo?.Cancel();
        _emVoo?.Dispose();
        _emVoo = null;

        // When Abrir yields no request, the section is still reset but nothing is sent and _ultima
        // keeps the earlier search.
        PedidoVisual? meu = _sequencia.Abrir(consulta, contexto);
        Acertos = [];
        EsquecerProjecoes();
        AoMudar?.Invoke();
        if (meu is not { } pedido) return;
        _ultima = (consulta, contexto, pastas);
        // The first page is 1. CarregarMais pre-increments, so the first extra page is logged as
        // 2.
        _paginaLocal = 1;
        var cts = new CancellationTokenSource();
        _emVoo = cts;
        CancellationToken ct = cts.Token;

        // O prazo corre desde o disparo. Cancelado pela próxima busca ou ao
        // fechar.
        _ = Task.Delay(AvisoDaSecaoVisual.Prazo, ct).ContinueWith(
            t =>
            {
                if (!t.IsCanceled) _sequencia.ExpirarPrazo(pedido);
            },
            CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);

        _ = Task.Run(() =>
        {
            // Cancels the agent's running search before starting the new one, and this order is
            // kept inside one task.
            _cliente()!.VisualCancelarBusca();
            AgentVisualBuscaPayload? r = _cliente()!.VisualBuscar(pedido.Consulta, pastas);
            // The blocking call may return after a newer search began. Its result is then
            // discarded.
            if (ct.IsCancellationRequested) return;
            List<AcertoVisual>? crus = r?.Acertos
                .Select(a => new AcertoVisual(
                    IndiceVisualStore.RowKey(a.FolderId, a.CaminhoRelativo),
                    a.FolderId, a.CaminhoRelativo, a.Similaridade))
                .ToList();
            PrepararRaizes(crus);
            AnotarLote(r, crus, 1);
            // crus is non-null whenever r is, which the null-forgiving operator relies on.
            _sequencia.Responder(pedido, r is null ? null : new(
                r.Geracao,
                crus!,
                r.Indisponivel, r.Cursor, r.HaMais), ct);
        }, ct);
    }

    internal bool HaMais => _secao.HaMais;
    internal bool CarregandoMais => _secao.CarregandoMais;
    internal bool FalhaAoCarregarMais => _secao.FalhaAoCarregarMais;
    internal bool JaCarregouMais => _secao.LotesExtras > 0;

    /// <summary>
    /// Pede a próxima página da mesma busca, com o seu próprio prazo.
    /// </summary>
    internal void CarregarMais()
    {
        // Needs an earlier search with a live token. Sharing that token lets a new search also
        // cancel pending extra pages.
        if (_ultima is not { } u || _emVoo is not { } cts) return;
        if (_sequencia.PedirMais() is not { } pedido) return;
        AoMudar?.Invoke();
        CancellationToken ct = cts.Token;

        int pagina = ++_paginaLocal;
        _ = Task.Delay(AvisoDaSecaoVisual.Prazo, ct).ContinueWith(
            t =>
            {
                if (!t.IsCanceled) _sequencia.ExpirarMais(pedido);
            },
            CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);

        _ = Task.Run(() =>
        {
            // pedido.Apos carries the cursor from the previous page.
            AgentVisualBuscaPayload? r = _cliente()!.VisualBuscar(pedido.Consulta, u.Pastas, pedido.Apos);
            if (ct.IsCancellationRequested) return;
            List<AcertoVisual>? crus = r?.Acertos
                .Select(a => new AcertoVisual(
                    IndiceVisualStore.RowKey(a.FolderId, a.CaminhoRelativo),
                    a.FolderId, a.CaminhoRelativo, a.Similaridade))
                .ToList();
            PrepararRaizes(crus);
            AnotarLote(r, crus, pagina);
            _sequencia.ResponderMais(pedido, r is null ? null : new(
                r.Geracao, crus!, r.Indisponivel, r.Cursor, r.HaMais), ct);
        }, ct);
    }

    /// <summary>
    /// A miniatura já guardada de um id, ou nada.
    /// </summary>
    internal Image? Miniatura(string rowKey)
        => _miniaturas.TentarObter(Chave(rowKey), out Image? img) ? img : null;

    /// <summary>
    /// A chave da miniatura de 96 pixels no cache.
    /// </summary>
    private static string Chave(string rowKey) => CacheDeMiniaturas<Image>.Chave(rowKey, 96);

    /// <summary>
    /// Pede a miniatura de um item fora do lote, com poucas vagas ao mesmo tempo.
    /// </summary>
    internal void InteressarTextual(PedidoDeMiniaturaTextual pedido)
    {
        if (!_vivo) return;
        (PedidoDeMiniaturaTextual Pedido, long Geracao, CancellationToken Cancelamento)? voo;
        // Gets whether the cache already holds the id, and yields nothing when no fetch should
        // start.
        if (_textuais.Interessar(pedido,
            _miniaturas.TentarObter(Chave(pedido.RowKey), out _)) is { } teraVoo) voo = teraVoo; else return;

        _ = Task.Run(async () =>
        {
            byte[]? png = null;
            try
            {
                // If the token fires while waiting, the slot is never taken and Release is
                // skipped, keeping the semaphore count at two.
                await _vagasTextuais.WaitAsync(voo.Value.Cancelamento).ConfigureAwait(false);
                try
                {
                    // Checked again because cancellation can land between getting the slot and
                    // this call.
                    if (!voo.Value.Cancelamento.IsCancellationRequested)
                    {
                        png = _cliente()!.VisualMiniatura(
                                voo.Value.Pedido.FolderId, voo.Value.Pedido.CaminhoRelativo, 96);
                        if (png is not null && png.Length > 0)
                        {
                            Image? img = Decodificar(png);
                            if (img is not null) _decodificadas[voo.Value.Pedido.RowKey] = img;
                        }
                    }
                }
                finally
                {
                    _vagasTextuais.Release();
                }
            }
            catch (OperationCanceledException)
            {
                // Cancelado antes da vaga: conclui sem imagem.
            }
            catch (ObjectDisposedException)
            {
                return;
            }

            // Concluir always runs, even without an image, so the interest entry is closed. Only a
            // current generation with bytes gets delivered.
            NaJanela(() =>
            {
                if (_textuais.Concluir(voo.Value.Pedido.RowKey, voo.Value.Geracao,
                    png is not null))
                    Entregar(voo.Value.Pedido.RowKey, png!);
            });
        });
    }

    /// <summary>
    /// Pede a miniatura de uma foto que ainda não a tem nem está na fila do lote.
    /// </summary>
    internal void PedirSeFaltar(ResultadoVisual foto)
    {
        // Skips ids already cached or queued in the batch, so one photo is not fetched twice.
        if (_miniaturas.TentarObter(Chave(foto.RowKey), out _) || _sequencia.NaFilaDoLote(foto.RowKey)) return;
        InteressarTextual(new PedidoDeMiniaturaTextual(foto.RowKey, foto.FolderId, foto.CaminhoRelativo));
    }

    /// <summary>
    /// Mantém só os pedidos dos ids ainda visíveis.
    /// </summary>
    internal void ManterSomenteTextuais(IEnumerable<string> visiveis) =>
        _textuais.ManterSomente(visiveis);

    /// <summary>
    /// Os bytes que o agente mandou viram uma imagem desenhável. Inválidos
    /// ou corrompidos não dão imagem.
    /// </summary>
    private static Image? Decodificar(byte[] png)
    {
        try
        {
            // With validateImageData off, bad data can surface only when drawn. The Bitmap copy
            // forces that inside this try.
            using var mem = new MemoryStream(png, writable: false);
            using Image decodificada = Image.FromStream(mem, useEmbeddedColorManagement: false,
                validateImageData: false);
            // Copia tirada da fonte antes de o stream ir embora.
            return new Bitmap(decodificada);
        }
        catch (Exception ex) when (ex is ArgumentException or OutOfMemoryException
            or System.Runtime.InteropServices.ExternalException)
        {
            return null;
        }
    }

    /// <summary>
    /// Limpa o que a seção guarda.
    /// </summary>
    internal void Limpar()
    {
        _inicio.Cancelar();
        // The start logic is always cancelled. The reset and AoMudar are skipped when nothing is
        // shown.
        if (!_secao.Visivel && Acertos.Count == 0) return;
        _sequencia.Limpar();
        Acertos = [];
        EsquecerProjecoes();
        AoMudar?.Invoke();
    }

    private void NaJanela(Action acao)
    {
        if (!_vivo) return;
        try
        {
            // Actions are dropped before the handle exists or after disposal. BeginInvoke keeps
            // background threads from blocking on the window.
            if (_janela.IsDisposed || !_janela.IsHandleCreated) return;
            if (_janela.InvokeRequired) _janela.BeginInvoke(acao); else acao();
        }
        catch (Exception ex) when (ex is ObjectDisposedException or InvalidOperationException)
        {
            // Fechando o programa.
        }
    }

    public void Dispose()
    {
        // Cleared first so callbacks racing with disposal stop at NaJanela and InteressarTextual.
        _vivo = false;
        _inicio.Encerrar();
        _textuais.Limpar();
        _emVoo?.Cancel();
        _emVoo?.Dispose();
        _emVoo = null;
        AoMudar = null;
        AoMiniatura = null;
        // The cache disposes its images through the delegate given when it was created.
        _miniaturas.Dispose();
    }
}
