// =============================================================================
// DispensaDePedido — o objeto de autorização de sessão. Lado .NET, espelho do
// objeto da árvore-prova.
//
// NÃO É CREDENCIAL: não abre shell. A dispensa só vale para a conta que ela diz,
// assinada por um Autorizador fixado nessa conta, e só para o pedido que ela amarra.
// =============================================================================

using System.Security.Cryptography;
using System.Text;

namespace Valvotra.Autorizacao;

/// <summary>O que o tribunal assina. Espelho do DispensaDePedido da árvore-prova.</summary>
public sealed record DispensaDePedido(
    string ContaId,
    string RequestId,
    string PedidoSha256,
    string SolicitadoId,
    uint SolicitadoEpoca,
    string AutorizadorId,
    uint AutorizadorEpoca,
    string AutorizadorPkAssinatura,
    long EmitidoEm,
    string Assinatura = "")
{
    /// <summary>Não muda em correção de bug; um formato novo abre um cabeçalho novo.</summary>
    public const string Cabecalho = "valvotra-dispensa-v1";

    /// <summary>Canônico: o que o tribunal assina (menos <c>Assinatura</c>).</summary>
    public string Canonico()
    {
        // Key names and order form the signed bytes, and Id hashes this exact text. Changing
        // either changes every id and voids every existing signature.
        return string.Join("\n", [
            Cabecalho,
            "conta_id=" + ContaId,
            "request_id=" + RequestId,
            "pedido_sha256=" + PedidoSha256,
            "solicitado_id=" + SolicitadoId,
            "solicitado_epoca=" + SolicitadoEpoca,
            "autorizador_id=" + AutorizadorId,
            "autorizador_epoca=" + AutorizadorEpoca,
            "autorizador_pk_assinatura=" + AutorizadorPkAssinatura,
            "emitido_em=" + EmitidoEm,
        ]);
    }

    /// <summary>sha256-hex do canônico (sem assinatura): o id próprio desta dispensa.</summary>
    public string Id =>
        Sha256Hex(Canonico());

    /// <summary>
    /// Lowercase hex of SHA-256: always 64 characters.
    /// </summary>
    private static string Sha256Hex(string s) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(s)));

    /// <summary>sha256 do pedido — o que a dispensa amarra.</summary>
    public static string Impressao(SolicitacaoDeEntrada p) =>
        Sha256Hex(p.Canonico());

    /// <summary>Inverso do canônico: <paramref name="texto"/> exato ou null.</summary>
    public static DispensaDePedido? DoCanonico(string texto, string assinatura)
    {
        // 'Cabecalho' abre o texto: sem ele, não é desta.
        if (!texto.StartsWith(Cabecalho + "\n", StringComparison.Ordinal)) return null;
        // With ordinal keys, a repeated key keeps its last value. The closing re-render check
        // still rejects the text, because the re-rendered text lists each key once.
        var linhas = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var l in texto.Split('\n'))
        {
            // The split is at the first '=', so values may themselves contain '=', such as base64
            // padding in keys.
            var i = l.IndexOf('=');
            // 'i > 0': linha sem nome não entra.
            if (i > 0) linhas[l[..i]] = l[(i + 1)..];
        }
        string? Key(string k) => linhas.TryGetValue(k, out var v) ? v : null;
        if (Key("conta_id") is not { } conta) return null;
        if (Key("request_id") is not { } req) return null;
        if (Key("pedido_sha256") is not { } sha) return null;
        if (Key("solicitado_id") is not { } sol) return null;
        // TryParse also accepts forms like "012". Those parse to 12, re-render as "12", and fail
        // the final comparison.
        if (!uint.TryParse(Key("solicitado_epoca"), out var solEp)) return null;
        if (Key("autorizador_id") is not { } aut) return null;
        if (!uint.TryParse(Key("autorizador_epoca"), out var autEp)) return null;
        if (Key("autorizador_pk_assinatura") is not { } pk) return null;
        if (!long.TryParse(Key("emitido_em"), out var em)) return null;
        // The signature travels outside the text and is never part of the canonical form.
        var d = new DispensaDePedido(conta, req, sha, sol, solEp, aut, autEp, pk, em, assinatura);
        // Obrigatório: com chave duplicada ou linha a mais, o texto não re-canoniza igual —
        // dois textos diferentes não podem valer a mesma dispensa.
        if (d.Canonico() != texto) return null;
        return d;
    }

    /// <summary>Assina <paramref name="contaId"/>+<paramref name="p"/> com <paramref name="par"/> do Autorizador assinalado. <c>PedidoSha256 = Impressao(p)</c>.</summary>
    public static DispensaDePedido Assinada(
        SolicitacaoDeEntrada p, string contaId,
        string autorizadorId, uint autorizadorEpoca,
        ParDeAssinatura par, long emitidoEm)
    {
        // The requester's id and epoch come from the request's card. The authorizer's public key
        // comes from the signing pair, so it always matches the key that signs.
        var d0 = new DispensaDePedido(contaId, p.RequestId, Impressao(p), p.Cartao.ValvotraId, p.Cartao.Epoca,
            autorizadorId, autorizadorEpoca, par.PublicaB64(), emitidoEm, "");
        // The signature covers the canonical form, which leaves Assinatura out. Signing before or
        // after filling it yields the same text.
        return d0 with {
            Assinatura = par.Assinar(d0.Canonico()),
        };
    }

    /// <summary>Sim sse (<paramref name="contaId"/> do chamador, <paramref name="fixacoes"/> da conta): <c>ContaId == contaId</c>, a chave do Autorizador bate E a assinatura confere.</summary>
    public bool Aceita(string contaId, IReadOnlyDictionary<string, FixacaoDaConta> fixacoes) =>
        ContaId == contaId
        && fixacoes.TryGetValue(AutorizadorId, out var f)
        && f.Epoca == AutorizadorEpoca
        && f.ChaveDeAssinatura == AutorizadorPkAssinatura
        // O canônico de que a assinatura fala é este, recanonizado.
        && AssinaturaP3.Confere(Canonico(), Assinatura, AutorizadorPkAssinatura);

    /// <summary>Alcança a sessão? <c>RequestId</c>, <c>ContaId</c> e a impressão todos iguais ao pedido em mãos.</summary>
    public bool Alcanca(SolicitacaoDeEntrada p) =>
        p.RequestId == RequestId && p.ContaId == ContaId && Impressao(p) == PedidoSha256;
}
