namespace Valvotra.Autorizacao;

/// <summary>
/// MAQUINA AUTORIZADA: o transportador LE A CAIXA do Valvotra e deposita nela o que publica.
/// </summary>
public sealed class TransporteDaCaixa : ITransporteDoLivro
{
    private readonly ICaixaPostal _caixa;
    private readonly string _contaId;
    private readonly string _userId;

    public TransporteDaCaixa(ICaixaPostal caixa, string contaId, string userId)
    {
        _caixa = caixa;
        _contaId = contaId;
        _userId = userId;
    }

    private static ErroDeRedeDoLivro Rede(string op, Exception e) => new(op, e);

    /// <summary>O acervo desta conta, deduplicado e ordenado por id.</summary>
    private async Task<List<LinhaDoLivro>> TudoAsync(string op, CancellationToken t)
    {
        List<EventoP3> evs;
        List<DispensaDePedido> limpezas;
        // Only the caller's cancellation passes through unchanged. Every other failure, including
        // a cancellation from another source, becomes a network error tagged with the operation
        // name.
        try
        {
            (evs, limpezas) = await _caixa.RecolherEventosEDispensasAsync(_contaId, t).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (t.IsCancellationRequested) { throw; }
        catch (Exception e) { throw Rede(op, e); }
        // The box has no creation time, so every line is built with CriadoEmUs = 0.
        var simples = evs.Select(e => new LinhaDoLivro(EventoP3Canonico.Id(e), EventoP3Canonico.Canonico(e), e.Assinatura, 0));
        var duplas = limpezas.Select(d => new LinhaDoLivro(d.Id, d.Canonico(), d.Assinatura, 0));
        var porId = new SortedDictionary<string, LinhaDoLivro>(StringComparer.Ordinal);
        // TryAdd keeps the first line for each id. Events come before dismissals, so an event wins
        // when the ids collide. The ordinal sort matches the axis the cursor uses.
        foreach (var l in simples.Concat(duplas))
            porId.TryAdd(l.Id, l);
        return porId.Values.ToList();
    }

    /// <summary>
    /// A null cursor means starting from the beginning. The comparison is strict, so the line under
    /// the cursor is not returned again.
    /// </summary>
    private static bool Depois(LinhaDoLivro l, CursorDoLivro? apos) =>
        apos == null || CursorDoLivro.Comparar(CursorDoLivro.De(l), apos.Value) > 0;

    public async Task<IReadOnlyList<LinhaDoLivro>> PorIdsAsync(IReadOnlyList<string> ids, CancellationToken t)
    {
        var alvo = new HashSet<string>(ids, StringComparer.Ordinal);
        // Each call fetches the whole collection and filters it here.
        return (await TudoAsync("porIds", t).ConfigureAwait(false)).Where(l => alvo.Contains(l.Id)).ToList();
    }

    public async Task<int> PublicarAsync(LinhaDoLivro meu, CancellationToken t)
    {
        try
        {
            var ev = EventoP3Canonico.DoCanonico(meu.Corpo, meu.Assinatura);
            // The body is tried as an event first, then as a dismissal. 400 is returned without
            // depositing anything.
            if (ev != null) { await _caixa.DepositarEventoAsync(ev, _contaId, _userId, t).ConfigureAwait(false); return 201; }
            var di = DispensaDePedido.DoCanonico(meu.Corpo, meu.Assinatura);
            if (di != null) { await _caixa.DepositarDispensaAsync(di, _contaId, _userId, t).ConfigureAwait(false); return 201; }
            return 400;    // o canonico nao era evento NEM dispensa
        }
        catch (OperationCanceledException) when (t.IsCancellationRequested) { throw; }
        catch (Exception e) { throw Rede("publicar", e); }
    }

    /// <summary>
    /// Since every line from the box has time 0, desdeUs filters nothing here, and only the cursor
    /// and the limit apply.
    /// </summary>
    public async Task<IReadOnlyList<LinhaDoLivro>> IncrementaisAsync(long desdeUs, CursorDoLivro? apos, int limite, CancellationToken t)
    {
        var acervo = await TudoAsync("incrementais", t).ConfigureAwait(false);
        // a caixa nao traz hora de criacao (0): essas linhas passam e o cursor decide
        return acervo.Where(l => (l.CriadoEmUs == 0 || l.CriadoEmUs >= desdeUs) && Depois(l, apos)).Take(limite).ToList();
    }

    public async Task<IReadOnlyList<string>> IdsAsync(string? aposId, int limite, CancellationToken t)
    {
        var acervo = await TudoAsync("ids", t).ConfigureAwait(false);
        // aposId is exclusive and uses ordinal comparison, the same order the collection is sorted
        // in.
        return acervo.Select(l => l.Id).Where(i => aposId == null || string.CompareOrdinal(i, aposId) > 0).Take(limite).ToList();
    }

    /// <summary>
    /// Ordenado pelo MESMO eixo do cursor: as limpezas entram no mesmo acervo ordenado por id
    /// que os eventos, e a paginacao pelo cursor nao se perde.
    /// </summary>
    public async Task<IReadOnlyList<LinhaDoLivro>> CompletaAsync(CursorDoLivro? apos, int limite, CancellationToken t)
    {
        var acervo = await TudoAsync("completa", t).ConfigureAwait(false);
        return acervo.Where(l => Depois(l, apos)).Take(limite).ToList();
    }
}
