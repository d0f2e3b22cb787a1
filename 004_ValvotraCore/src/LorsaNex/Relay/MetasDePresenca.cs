using System.Text.Json.Nodes;

namespace LorsaNex.Relay;

/// <summary>
/// Retrato das metas de presença vindas do relé (snapshot e mudanças de joins/leaves). Para cada peer guarda a
/// plataforma e a capacidade anunciada em cada meta: visual (visual_suportado E visual_habilitado), miniaturas,
/// prontidão v2, recebe arquivos v1, imprime v1, busca pronta, explorar v1 e busca via par v1.
///
/// O estado vive só em memória: um novo snapshot refaz o retrato e <see cref="Limpar"/> esquece tudo.
/// </summary>
internal sealed class MetasDePresenca
{
    /// <summary>
    /// This single lock guards both the outer map and every inner dictionary, so no bag may be read
    /// or changed outside it.
    /// </summary>
    private readonly System.Threading.Lock _trava = new();
    private readonly Dictionary<string, Dictionary<string, (string Plataforma, CapacidadeVisual Capacidade)>> _porId = new(StringComparer.Ordinal);

    /// <summary>valvotra_id → verdadeiro se o peer tem metas e TODAS declaram <c>busca_pronta</c> falso.
    /// Meta sem <c>busca_pronta</c> não conta como não pronta.
    /// </summary>
    internal IReadOnlyDictionary<string, bool> BuscaNaoPronta()
    {
        using (_trava.EnterScope())
        {
            // Count > 0 is needed because All over an empty bag is true. Without it, a peer with
            // no metas would be reported as not ready.
            return _porId.ToDictionary(p => p.Key, p => p.Value.Count > 0 && p.Value.Values.All(m => m.Capacidade.BuscaPronta == false), StringComparer.Ordinal);
        }
    }

    /// <summary>(Re)esboça o retrato a partir do mapa de presença inteiro do snapshot e devolve os presentes
    /// com a sua plataforma.
    /// </summary>
    internal IReadOnlyDictionary<string, string> Retrato(JsonNode? mapa)
    {
        using (_trava.EnterScope())
        {
            // The map is cleared first so that peers absent from the new snapshot disappear. A
            // null or non-object map leaves the map empty.
            _porId.Clear();
            foreach (var (id, metas) in Chaves(mapa))
            {
                Adicionar(id, metas);
            }
            return Presentes();
        }
    }

    /// <summary>Aplica joins/leaves de uma mudança e recompõe o retrato. Devolve os que ENTRARAM (com a
    /// plataforma) e os que SAÍRAM.
    /// </summary>
    internal (IReadOnlyDictionary<string, string> Entraram, IReadOnlyDictionary<string, string> Sairam) Mudanca(JsonNode? joins, JsonNode? leaves)
    {
        using (_trava.EnterScope())
        {
            // These ids are captured before any change is applied, so entered and left are the
            // differences against this set.
            var antes = new HashSet<string>(_porId.Keys, StringComparer.Ordinal);
            // Joins are applied before leaves. If one change joins and leaves the same phx_ref,
            // that meta ends up removed.
            foreach (var (id, metas) in Chaves(joins))
            {
                Adicionar(id, metas);
            }
            foreach (var (id, metas) in Chaves(leaves))
            {
                if (!_porId.TryGetValue(id, out var bag))
                {
                    continue;
                }
                // A leave with no metas drops the peer entirely, whatever refs it still holds.
                if (metas is null || metas.Count == 0)
                {
                    _porId.Remove(id);
                }
                else
                {
                    foreach (var meta in metas)
                    {
                        // Metas are removed by phx_ref. A leaving meta without a ref removes the
                        // empty-key entry.
                        bag.Remove(Referencia(meta));
                    }
                    if (bag.Count == 0)
                    {
                        _porId.Remove(id);
                    }
                }
            }
            var depois = Presentes();
            var entraram = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var (id, plataforma) in depois)
            {
                // An id that was already present is never reported as entered, even if it joined
                // new metas.
                if (!antes.Contains(id))
                {
                    entraram[id] = plataforma;
                }
            }
            var sairam = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var id in antes)
            {
                if (!depois.ContainsKey(id))
                {
                    // Peers that left are reported with an empty platform.
                    sairam[id] = string.Empty;
                }
            }
            return (entraram, sairam);
        }
    }

    /// <summary>Esquece o retrato inteiro.</summary>
    internal void Limpar()
    {
        using (_trava.EnterScope())
        {
            _porId.Clear();
        }
    }

    /// <summary>Capacidade visual do peer: suportado, habilitado e miniaturas valem se alguma meta os declara.
    /// Ausente na presença vira capacidade vazia (nada suportado).
    /// </summary>
    internal CapacidadeVisual VisualDe(string valvotraId)
    {
        using var _ = this._trava.EnterScope();
        if (!this._porId.TryGetValue(valvotraId, out var bag)) { return default; }
        var suportado = bag.Values.Any(m => m.Capacidade.Suportado);
        var efetiva = bag.Values.Any(m => m.Capacidade.Efetiva);
        var miniaturas = bag.Values.Any(m => m.Capacidade.MiniaturasSuportadas);
        // Only the three visual fields are filled. The other capabilities always come back false
        // or null here.
        return new(suportado, efetiva, miniaturas, false, false, false, null, false, false);
    }

    /// <summary>valvotra_id → verdadeiro se alguma meta do peer atende miniaturas.</summary>
    internal IReadOnlyDictionary<string, bool> MiniaturasSuportadas()
    {
        using var _ = this._trava.EnterScope();
        return this._porId.ToDictionary(p => p.Key, p => p.Value.Values.Any(m => m.Capacidade.AtendeMiniaturas), StringComparer.Ordinal);
    }

    /// <summary>Prontidão v2 anunciada pelo peer (<c>par_prontidao</c>). false na ausência.</summary>
    internal bool ProntidaoV2(string valvotraId)
    {
        using var _ = this._trava.EnterScope();
        return this._porId.TryGetValue(LorsaNex.Par.IdDoFio.Canonico(valvotraId), out var bag) && bag.Values.Any(m => m.Capacidade.ProntidaoV2);
    }

    /// <summary>Capacidade <c>recebe_arquivos_v1</c> do peer. false na ausência.</summary>
    internal bool RecebeArquivos(string valvotraId)
    {
        using var _ = this._trava.EnterScope();
        return this._porId.TryGetValue(LorsaNex.Par.IdDoFio.Canonico(valvotraId), out var bag) && bag.Values.Any(m => m.Capacidade.RecebeArquivos);
    }

    /// <summary>Capacidade <c>imprime_v1</c> do peer. false na ausência.</summary>
    internal bool Imprime(string valvotraId)
    {
        using var _ = this._trava.EnterScope();
        return this._porId.TryGetValue(LorsaNex.Par.IdDoFio.Canonico(valvotraId), out var bag) && bag.Values.Any(m => m.Capacidade.Imprime);
    }

    /// <summary>Capacidade <c>explorar_v1</c> do peer. false na ausência.</summary>
    internal bool Explorar(string valvotraId)
    {
        using var _ = this._trava.EnterScope();
        return this._porId.TryGetValue(LorsaNex.Par.IdDoFio.Canonico(valvotraId), out var bag) && bag.Values.Any(m => m.Capacidade.Explorar);
    }

    /// <summary>Capacidade <c>busca_p2p_v1</c> do peer. false na ausência.</summary>
    internal bool BuscaPeloPar(string valvotraId)
    {
        using var _ = this._trava.EnterScope();
        return this._porId.TryGetValue(LorsaNex.Par.IdDoFio.Canonico(valvotraId), out var bag) && bag.Values.Any(m => m.Capacidade.BuscaPeloPar);
    }

    /// <summary>valvotra_id → verdadeiro se alguma meta do peer anuncia busca via par.</summary>
    internal IReadOnlyDictionary<string, bool> BuscaPeloParPorAparelho()
    {
        using var _ = this._trava.EnterScope();
        return this._porId.ToDictionary(p => p.Key, p => p.Value.Values.Any(m => m.Capacidade.BuscaPeloPar), StringComparer.Ordinal);
    }

    /// <summary>valvotra_id → verdadeiro se alguma meta do peer anuncia explorar v1.</summary>
    internal IReadOnlyDictionary<string, bool> ExplorarPorAparelho()
    {
        using var _ = this._trava.EnterScope();
        return this._porId.ToDictionary(p => p.Key, p => p.Value.Values.Any(m => m.Capacidade.Explorar), StringComparer.Ordinal);
    }

    /// <summary>valvotra_id → visual efetivamente habilitado (suportado e habilitado) em alguma meta do peer.</summary>
    internal IReadOnlyDictionary<string, bool> VisualHabilitado()
    {
        using var _ = this._trava.EnterScope();
        return this._porId.ToDictionary(p => p.Key, p => p.Value.Values.Any(m => m.Capacidade.Efetiva), StringComparer.Ordinal);
    }

    private void Adicionar(string id, JsonArray? metas)
    {
        if (!this._porId.TryGetValue(id, out var bag))
        {
            bag = new(StringComparer.Ordinal);
            this._porId[id] = bag;
        }
        if (metas is null || metas.Count == 0)
        {
            // A peer with no metas still gets an empty-key placeholder with default capacity, so
            // it counts as present but announces nothing. TryAdd keeps any meta already stored
            // under the empty key.
            bag.TryAdd(string.Empty, (string.Empty, default));
            return;
        }
        foreach (var meta in metas)
        {
            // A missing busca_pronta stays null rather than false, so BuscaNaoPronta can tell "not
            // announced" apart from "not ready".
            var suportado = Booleano(meta?["visual_suportado"]);
            // Habilitado só vale junto com suportado; miniaturas_suportadas é lido sozinho.
            bag[Referencia(meta)] = (Texto(meta?["plataforma"]), new(suportado, suportado && Booleano(meta?["visual_habilitado"]), Booleano(meta?["miniaturas_suportadas"]), LorsaNex.Par.ProntidaoAnunciada.SuportaV2(meta?["par_prontidao"]), Booleano(meta?["recebe_arquivos_v1"]), Booleano(meta?["imprime_v1"]), meta?["busca_pronta"] is not null ? Booleano(meta["busca_pronta"]) : null, Booleano(meta?["explorar_v1"]), Booleano(meta?["busca_p2p_v1"])));
        }
    }

    private IReadOnlyDictionary<string, string> Presentes()
    {
        // The platform is the first non-empty one among the peer's metas. It is empty when no meta
        // declares one.
        return this._porId.ToDictionary(p => p.Key, p => p.Value.Values.Select(m => m.Plataforma).FirstOrDefault(s => s.Length > 0) ?? string.Empty, StringComparer.Ordinal);
    }

    // O id vem do peer e não é confiável: só chaves que são Guid válidos entram, na forma normalizada.
    private static IEnumerable<(string Id, JsonArray? Metas)> Chaves(JsonNode? mapa)
    {
        if (mapa is not JsonObject obj)
        {
            yield break;
        }
        foreach (var (chave, valor) in obj)
        {
            if (Guid.TryParse(chave, out var id))
            {
                // Keys are stored in Guid's default lowercase hyphenated form. For example,
                // "6F9619FF-8B86-D011-B42D-00C04FC964FF" becomes
                // "6f9619ff-8b86-d011-b42d-00c04fc964ff", so lookups must use that same form.
                yield return (id.ToString(), valor?["metas"] as JsonArray);
            }
        }
    }

    /// <summary>phx_ref = chave da própria meta no canal. Meta sem ref colapsa na chave vazia.</summary>
    private static string Referencia(JsonNode? meta) => Texto(meta?["phx_ref"]);

    /// <summary>
    /// Values that are not strings, such as numbers, read as empty.
    /// </summary>
    private static string Texto(JsonNode? no) => no is JsonValue v && v.TryGetValue<string>(out var s) && s is not null ? s : string.Empty;

    /// <summary>
    /// Only a real JSON boolean true counts. The string "true", 1 or null all read as false.
    /// </summary>
    private static bool Booleano(JsonNode? no) => no is JsonValue v && v.TryGetValue<bool>(out var b) && b;
}

/// <summary>Violação de protocolo: frame válido em JSON mas que não cabe na sessão. Distinta de
/// TimeoutException (silêncio): aqui o peer mandou algo errado.
/// </summary>
internal sealed class ProtocoloVioladoException(string mensagem) : Exception(mensagem);
