/*
 * Defines a device entry request with a canonical text form that is signed and parsed back, the
 * full set of result code strings, and an in-memory server whose deliveries can be altered. A
 * request is built and signed with Assinada, checked with AutoassinaturaConfere, and rebuilt from
 * text by DoCanonico, which accepts only text that re-renders exactly. ServidorNaoConfiavel keeps
 * presence flags, pending requests and published events behind one lock. On read, it can swap a
 * device's card, repeat events or shuffle them.
 */
namespace Valvotra.Autorizacao;

public sealed record SolicitacaoDeEntrada(
    string RequestId, string ContaId, CartaoDoAparelho Cartao, long EmitidoEm, string Assinatura = "")
{
    /// <summary>
    /// Assinatura is left out of the text, so the signature covers every other field. The first
    /// line is a fixed header with no '='.
    /// </summary>
    public string Canonico() => string.Join('\n',
        "valvotra-solicitacao-v1", "request_id=" + RequestId, "conta_id=" + ContaId, "valvotra_id=" + Cartao.ValvotraId,
        "epoca=" + Cartao.Epoca, "pk_acordo=" + Cartao.PkAcordo, "pk_assinatura=" + Cartao.PkAssinatura,
        "emitido_em=" + EmitidoEm);

    public static SolicitacaoDeEntrada Assinada(string requestId, string contaId,
        CartaoDoAparelho cartao, long emitidoEm, ParDeAssinatura par)
    {
        // The unsigned copy keeps the default empty Assinatura. The signature is then made over
        // its canonical text.
        var sem = new SolicitacaoDeEntrada(requestId, contaId, cartao, emitidoEm);
        return sem with { Assinatura = par.Assinar(sem.Canonico()) };
    }

    /// <summary>
    /// An empty signature fails at once. The check uses the card's own PkAssinatura, so a pass
    /// shows that the sender holds that key, not that it is authorized.
    /// </summary>
    public bool AutoassinaturaConfere() => Assinatura.Length > 0 && Cartao.PublicasValidas()
        && AssinaturaP3.Confere(Canonico(), Assinatura, Cartao.PkAssinatura);

    public static SolicitacaoDeEntrada? DoCanonico(string texto, string assinatura)
    {
        var pares = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var l in texto.Split('\n'))
        {
            var i = l.IndexOf('=');
            // The line is split at the first '=', so a value may itself contain '='. Lines with no
            // '=' or a leading '=' are skipped, including the header. A repeated key keeps its
            // last value.
            if (i > 0) pares[l[..i]] = l[(i + 1)..];
        }
        string? Get(string k) => pares.TryGetValue(k, out var v) ? v : null;
        // A missing key, or an epoca or emitido_em value that fails to parse, gives null.
        if (Get("request_id") is not { } requestId || Get("conta_id") is not { } contaId
            || Get("valvotra_id") is not { } valvotra || Get("epoca") is not { } epocaTxt
            || !uint.TryParse(epocaTxt, out var epoca)
            || Get("pk_acordo") is not { } pkA || Get("pk_assinatura") is not { } pkS
            || Get("emitido_em") is not { } emitidoTxt || !long.TryParse(emitidoTxt, out var emitidoEm))
            return null;
        var sol = new SolicitacaoDeEntrada(requestId, contaId, new CartaoDoAparelho(valvotra, epoca, pkA, pkS), emitidoEm, assinatura);
        // The rebuilt text must match the input exactly. This rejects reordered, extra or
        // duplicate lines, and non-canonical numbers: "epoca=007" parses as 7 but re-renders as
        // "epoca=7", so it is refused.
        return sol.Canonico() == texto ? sol : null;
    }
}

public static class ResultadoP3
{
    public const string OkRaizReivindicada = "ok-raiz-reivindicada", OkAutorizado = "ok-autorizado", OkNegado = "ok-negado",
        OkRemovido = "ok-removido", Idempotente = "idempotente";

    public const string RecusadoRaizJaExiste = "recusado-raiz-ja-existe", RecusadoContaJaExiste = "recusado-conta-ja-existe",
        RecusadoSemConta = "recusado-sem-conta", RecusadoNaoSouAutorizado = "recusado-nao-sou-autorizado",
        RecusadoAlvoLapidado = "recusado-alvo-lapidado", RecusadoAutoEndosso = "recusado-auto-endosso",
        RecusadoSolicitacaoDesconhecida = "recusado-solicitacao-desconhecida", RecusadoFalhaDeGravacao = "recusado-falha-de-gravacao",
        DuravelIndeterminado = "duravel-indeterminado";

    public const string RecusadoRecuperacaoNecessaria = "recusado-recuperacao-necessaria",
        RecusadoDecisaoSemEfeito = "recusado-decisao-sem-efeito",
        RecusadoAncoraAmbigua = "recusado-ancora-ambigua",
        RecusadoAncoraAusente = "recusado-ancora-ausente",
        RecusadoEpocaNoMaximo = "recusado-epoca-no-maximo",
        RecusadoMigracaoNecessaria = "recusado-migracao-necessaria",
        RecusadoAncoraDivergente = "recusado-ancora-divergente";

    /// <summary>
    /// Lists each of the 21 constants declared above, once each.
    /// </summary>
    public static readonly string[] Todos =
    {
        OkRaizReivindicada, OkAutorizado, OkNegado, OkRemovido, Idempotente, RecusadoRaizJaExiste,
        RecusadoContaJaExiste, RecusadoSemConta, RecusadoNaoSouAutorizado, RecusadoAlvoLapidado,
        RecusadoAutoEndosso, RecusadoSolicitacaoDesconhecida, RecusadoFalhaDeGravacao, DuravelIndeterminado,
        RecusadoRecuperacaoNecessaria, RecusadoDecisaoSemEfeito, RecusadoAncoraAmbigua, RecusadoAncoraAusente,
        RecusadoEpocaNoMaximo, RecusadoMigracaoNecessaria, RecusadoAncoraDivergente
    };
}

public sealed class ServidorNaoConfiavel
{
    /// <summary>
    /// A single lock guards presence, requests and events. It is released when each method's scope
    /// ends.
    /// </summary>
    private readonly Lock _trava = new();

    /// <summary>
    /// Conjunto de IDs que o servidor afirma serem autorizados a este conjunto.
    /// </summary>
    public HashSet<string>? AfirmaAutorizados { get; set; } = new();

    /// <summary>Aparelhos cujo cartão o servidor substitui na entrega.</summary>
    public Dictionary<string, CartaoDoAparelho> Substituicoes { get; } = new();

    private readonly Dictionary<string, bool> _presenca = new();
    private readonly Dictionary<string, SolicitacaoDeEntrada> _solicitacoes = new();
    private readonly Dictionary<string, EventoP3> _eventos = new();

    public void AnunciarPresenca(string id, bool online)
    {
        using var _ = _trava.EnterScope();
        _presenca[id] = online;
    }

    public bool EstaOnline(string id)
    {
        using var _ = _trava.EnterScope();
        // An id that was never announced reads as offline (false).
        return _presenca.GetValueOrDefault(id);
    }

    public void PedirEntrada(SolicitacaoDeEntrada s)
    {
        using var _ = _trava.EnterScope();
        // A second request with the same RequestId replaces the first.
        _solicitacoes[s.RequestId] = s;
    }

    public List<SolicitacaoDeEntrada> SolicitacoesPendentes()
    {
        using var _ = _trava.EnterScope();
        return _solicitacoes.Values
            .Select(s => Substituicoes.TryGetValue(s.Cartao.ValvotraId, out var novo) ? s with { Cartao = novo } : s)
            .OrderBy(s => s.RequestId, StringComparer.Ordinal).ToList();
    }

    public void Publicar(EventoP3 e)
    {
        using var _ = _trava.EnterScope();
        // Events are keyed by their canonical id, so publishing the same event again replaces it
        // rather than adding it.
        _eventos[EventoP3Canonico.Id(e)] = e;
    }

    /// <summary>duplicar: envia cada evento N vezes.</summary>
    public List<EventoP3> BaixarEventos(bool embaralhar = false, int duplicar = 1)
    {
        using var _ = _trava.EnterScope();
        var r = new List<EventoP3>();
        // Values of duplicar below 1 are treated as 1. For example, with 2 stored events and
        // duplicar = 3, the list holds 6 entries.
        for (var i = 0; i < Math.Max(1, duplicar); i++) r.AddRange(_eventos.Values);
        // Ordering by a random key per entry gives a shuffled order.
        if (embaralhar) r = r.OrderBy(_ => Random.Shared.Next()).ToList();
        return r;
    }

    public void Esquecer(string id)
    {
        using var _ = _trava.EnterScope();
        // The id must be the same canonical id used in Publicar. An unknown id does nothing.
        _eventos.Remove(id);
    }
}
