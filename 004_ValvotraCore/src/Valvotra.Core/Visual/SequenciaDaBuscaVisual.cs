using System.Collections.Concurrent;

namespace Valvotra.Core.Visual;

/// <summary>
/// A <b>seção</b> "Fotos parecidas" e o seu <b>rosto de rede</b>: confronta as respostas do agente
/// na interface e busca as miniaturas que faltam no cache.
/// </summary>
public sealed class SequenciaDaBuscaVisual
{
    private readonly Action<Action> _naInterface;
    private readonly Func<PedidoDeMiniatura, byte[]?> _pedirMiniatura;
    private readonly Func<string, bool> _jaNoCache;
    private readonly Action<string, byte[]> _entregar;
    private readonly Action _aoPublicar;

    /// <summary>A busca de miniaturas em curso do ultimo lote aceito.</summary>
    public Task? MiniaturasEmCurso { get; private set; }

    public SecaoVisualDaBusca Secao { get; } = new();

    /// <summary>
    /// As miniaturas ainda na fila do lote, pela chave de linha.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _naFila = new(StringComparer.Ordinal);

    /// <summary>
    /// Pedidos de miniatura feitos de fato.
    /// </summary>
    public int MiniaturasPedidas { get; private set; }

    public SequenciaDaBuscaVisual(
        Action<Action> naInterface,
        Func<PedidoDeMiniatura, byte[]?> pedirMiniatura,
        Func<string, bool> jaNoCache,
        Action<string, byte[]> entregar,
        Action aoPublicar)
    {
        ArgumentNullException.ThrowIfNull(naInterface);
        ArgumentNullException.ThrowIfNull(pedirMiniatura);
        ArgumentNullException.ThrowIfNull(jaNoCache);
        ArgumentNullException.ThrowIfNull(entregar);
        ArgumentNullException.ThrowIfNull(aoPublicar);
        _naInterface = naInterface;
        _pedirMiniatura = pedirMiniatura;
        _jaNoCache = jaNoCache;
        _entregar = entregar;
        _aoPublicar = aoPublicar;
    }

    /// <summary>A miniatura desta chave ainda esta na fila do lote.</summary>
    public bool NaFilaDoLote(string rowKey) => _naFila.ContainsKey(rowKey);

    public PedidoVisual? Abrir(string? consulta, ContextoDaBusca? contexto)
        => Secao.Abrir(consulta, contexto);

    public void Limpar() => Secao.Limpar();

    /// <summary>
    /// O prazo passou do lado do relógio: confronta na <b>interface</b>, como toda entrada nossa.
    /// </summary>
    public void ExpirarPrazo(PedidoVisual pedido)
    {
        _naInterface(() =>
        {
            if (Secao.ExpirarPrazo(pedido)) _aoPublicar();
        });
    }

    /// <summary>
    /// O agente respondeu a pesquisa: confronta TUDO na <b>interface</b> — a seção, que ganha o
    /// cursor do <c>(+ Resultado)</c>, e as miniaturas, das quais só busca as que faltam no cache.
    /// </summary>
    public void Responder(PedidoVisual pedido, RespostaDaBuscaVisual resposta, CancellationToken ct = default)
    {
        _naInterface(() =>
        {
            if (!Secao.Aceitar(pedido, resposta?.Geracao ?? 0, resposta?.Acertos,
                    resposta?.Indisponivel, resposta?.Cursor, resposta?.HaMais ?? false))
                return;
            _aoPublicar();

            var pendentes = new List<PedidoDeMiniatura>();
            foreach (var p in Secao.PedidosDeMiniatura())
                if (!_jaNoCache(p.RowKey)) pendentes.Add(p);
            if (pendentes.Count == 0 || ct.IsCancellationRequested) return;

            MiniaturasEmCurso = Buscar(pedido.Geracao, pendentes, ct);
        });
    }

    /// <summary>Pede o próximo lote: a continuação do (+ Resultado).</summary>
    public PedidoVisualDeMais? PedirMais() => Secao.PedirMais();

    /// <summary>Igual ao <see cref="ExpirarPrazo"/>: o prazo passou do lado do relógio.</summary>
    public void ExpirarMais(PedidoVisualDeMais pedido)
    {
        _naInterface(() =>
        {
            if (Secao.ExpirarMais(pedido)) _aoPublicar();
        });
    }

    /// <summary>O lote de continuação do (+ Resultado) voltou do agente: só vale para o pedido
    /// de continuação atual.</summary>
    public void ResponderMais(PedidoVisualDeMais pedido, RespostaDaBuscaVisual resposta,
        CancellationToken ct = default)
    {
        _naInterface(() =>
        {
            // Lote sem acertos ou com motivo de indisponibilidade conta como falha
            var falhou = resposta?.Acertos is null || resposta.Indisponivel is not null;
            var continuacao = resposta?.Cursor ?? pedido.Apos;
            var novos = Secao.AceitarMais(pedido, falhou ? null : resposta!.Acertos,
                continuacao, resposta?.HaMais ?? false);
            if (novos is null) return;     // pedido que ja nao vale: o lote é do passado
            _aoPublicar();

            var pendentes = new List<PedidoDeMiniatura>();
            foreach (var a in novos)
                if (!_jaNoCache(a.RowKey)) pendentes.Add(new PedidoDeMiniatura(a.RowKey, a.FolderId, a.CaminhoRelativo));
            if (pendentes.Count == 0 || ct.IsCancellationRequested) return;

            MiniaturasEmCurso = Buscar(pedido.Geracao, pendentes, ct);
        });
    }

    private Task Buscar(long geracao, List<PedidoDeMiniatura> pendentes, CancellationToken ct)
    {
        foreach (var p in pendentes) _naFila[p.RowKey] = 0;
        return Task.Run(() =>
        {
            try
            {
                foreach (var pedido in pendentes)
                {
                    if (ct.IsCancellationRequested) return;
                    MiniaturasPedidas++;
                    byte[]? bytes;
                    try { bytes = _pedirMiniatura(pedido); }
                    finally { _naFila.TryRemove(pedido.RowKey, out _); }
                    if (bytes is not null && bytes.Length > 0 && !ct.IsCancellationRequested)
                    {
                        var bytesLocal = bytes;
                        var chave = pedido.RowKey;
                        // a seção reconfere na interface, pela geração
                        _naInterface(() =>
                        {
                            if (Secao.AceitaMiniatura(geracao, chave))
                                _entregar(chave, bytesLocal);
                        });
                    }
                }
            }
            finally
            {
                foreach (var p in pendentes) _naFila.TryRemove(p.RowKey, out _);
            }
        }, ct);
    }

}
