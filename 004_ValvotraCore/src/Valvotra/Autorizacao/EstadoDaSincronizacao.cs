/*
 * Holds the sync state for a ledger and round-trips it through one JSON text. The state is a
 * cursor, a set of seen ids, a publication situation per key, three optional timestamps, a
 * divergence flag and a counter. Texto writes this state; Ler accepts only text carrying the same
 * format tag and returns null, rather than throwing, on any shape or value it cannot read. Copia
 * builds new set and dictionary instances, so adding or removing entries in the copy leaves the
 * original untouched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Valvotra.Autorizacao;

public sealed class EstadoDaSincronizacao
{
    /// <summary>
    /// Ler rejects any text whose "formato" value differs from this tag.
    /// </summary>
    public const string Formato = "valvotra-sincronizacao-livro-v2";

    public CursorDoLivro? Cursor { get; set; }

    public HashSet<string> Vistos { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, SituacaoDePublicacao> Pub { get; } = new(StringComparer.Ordinal);
    public long? UltimaIdsS { get; set; }
    public long? UltimaCompletaS { get; set; }
    public long? UltimaOkS { get; set; }
    public bool Divergencia { get; set; }

    public long LivroN { get; set; }

    public EstadoDaSincronizacao Copia()
    {
        var c = new EstadoDaSincronizacao { Cursor = Cursor, UltimaIdsS = UltimaIdsS, UltimaCompletaS = UltimaCompletaS, UltimaOkS = UltimaOkS, Divergencia = Divergencia, LivroN = LivroN };
        c.Vistos.UnionWith(Vistos);
        // Values are assigned as they are, so the copy shares them with the original.
        foreach (var (d, s) in Pub) { c.Pub[d] = s; }
        return c;
    }

    public string Texto()
    {
        // The cursor is written as [CriadoEmUs, Id] or null, and each pub entry as [state name,
        // Tentativas, ProximoS]. Both collections are sorted ordinally, so equal states always
        // produce identical text.
        var doc = new JsonObject
        {
            ["formato"] = Formato,
            ["cursor"] = Cursor is { } cursor ? new JsonArray(cursor.CriadoEmUs, cursor.Id) : null,
            ["vistos"] = new JsonArray(Vistos.Order(StringComparer.Ordinal).Select(v => (JsonNode)v).ToArray()),
            ["pub"] = new JsonObject(Pub.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => new KeyValuePair<string, JsonNode?>(p.Key, new JsonArray((JsonNode)p.Value.Estado.ToString(), p.Value.Tentativas, p.Value.ProximoS)))),
            ["ultima_ids_s"] = UltimaIdsS,
            ["ultima_completa_s"] = UltimaCompletaS,
            ["ultima_ok_s"] = UltimaOkS,
            ["divergencia"] = Divergencia,
            ["livro_n"] = LivroN,
        };
        return doc.ToJsonString() + "\n";
    }

    public static EstadoDaSincronizacao? Ler(string texto)
    {
        try
        {
            // A missing or non-string "formato" yields null, since a non-string GetValue throws
            // one of the caught exceptions.
            if (JsonNode.Parse(texto) is not JsonObject o || o["formato"]?.GetValue<string>() != Formato) { return null; }
            var e = new EstadoDaSincronizacao();
            if (o["cursor"] is JsonArray cursor)
            {
                if (cursor.Count != 2) { return null; }
                e.Cursor = new CursorDoLivro(cursor[0]!.GetValue<long>(), cursor[1]!.GetValue<string>());
            }
            else if (o["cursor"] is not null) { return null; }
            if (o["vistos"] is not JsonArray vistos) { return null; }
            foreach (var v in vistos) { e.Vistos.Add(v!.GetValue<string>()); }
            if (o["pub"] is not JsonObject pub) { return null; }
            foreach (var (did, nodo) in pub)
            {
                if (nodo is not JsonArray par || par.Count != 3) { return null; }
                // Enum.TryParse also accepts numeric strings such as "7", so IsDefined rejects
                // numbers that name no member.
                if (!Enum.TryParse(par[0]!.GetValue<string>(), out EstadoDePublicacao estado) || !Enum.IsDefined(estado)) { return null; }
                e.Pub[did] = new SituacaoDePublicacao(estado, par[1]!.GetValue<int>(), par[2]!.GetValue<long>());
            }
            e.UltimaIdsS = o["ultima_ids_s"]?.GetValue<long>();
            e.UltimaCompletaS = o["ultima_completa_s"]?.GetValue<long>();
            e.UltimaOkS = o["ultima_ok_s"]?.GetValue<long>();
            // A missing flag reads as false and a missing counter as 0.
            e.Divergencia = o["divergencia"]?.GetValue<bool>() ?? false;
            e.LivroN = o["livro_n"]?.GetValue<long>() ?? 0;
            // A negative counter, such as -1, makes the whole text unreadable.
            return e.LivroN >= 0 ? e : null;
        }
        catch (Exception x) when (x is JsonException or InvalidOperationException or FormatException or ArgumentException or NullReferenceException or OverflowException) { return null; }
    }
}
