/*
 * Holds the account's authorization book and converts it to and from a hash-checked text. Texto
 * builds the body with Corpo, hashes it, and writes doc-hash first. Ler strips doc-hash, rebuilds
 * the body and checks the hash, then parses the format, anchor fields, events, fixations and seen
 * ids. A book in the old format loads with PrecisaMigracao set and keeps that format when written
 * back, until MigrarParaAncoraFixada returns a migrated copy. ConfereCoerencia rejects unknown
 * verbs and an effective anchor that has no root key.
 */
using System.Security.Cryptography;
using System.Text;

namespace Valvotra.Autorizacao;

/// <summary>
/// O livro de autorização da conta neste aparelho: a raiz e a chave que a
/// ancora, os eventos P3 por id, as fixações reconstruídas e os ids já vistos.
/// O texto é canônico (chaves em ordem ordinal) e leva na linha
/// <c>doc-hash</c> o SHA-256 do resto; cada evento é relido pela sua forma
/// canônica e precisa dar o mesmo id.
/// </summary>
public sealed class EstadoDoLivro : IDocumentoDuravel<EstadoDoLivro>
{
    public const string Formato = "valvotra-livro-p3-2";
    /// <summary>O formato sem âncora fixada: lido, mas só serve para migrar.</summary>
    public const string FormatoAntigo = "valvotra-livro-p3-1";

    public string Raiz { get; set; } = "";
    public string RaizPkAssinatura { get; set; } = "";
    public string RaizPkProvisoria { get; set; } = "";
    public EstadoDaAncora EstadoDaAncora { get; set; } = EstadoDaAncora.Ausente;
    /// <summary>
    /// When set, Corpo writes the old format and omits the three anchor fields, and Ler leaves them
    /// at their defaults.
    /// </summary>
    public bool PrecisaMigracao { get; set; }
    public Dictionary<string, EventoP3> Eventos { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<string, FixacaoDaConta> FixacoesDaConta { get; set; } = new(StringComparer.Ordinal);
    public HashSet<string> Vistos { get; set; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Only these verbs pass ConfereCoerencia; any other verb throws TransicaoIlegal.
    /// </summary>
    public static IReadOnlySet<string> VerbosConhecidos { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "p3-raiz", "p3-ingestao", "p3-autorizar", "p3-negar", "p3-remover", MigracaoDoFormato.Verbo,
    };

    public static EstadoDoLivro DocumentoVazio() => new();

    /// <summary>
    /// Creates new dictionaries and a new set, so adding or removing entries in the copy leaves
    /// this book unchanged. The event and fixation objects themselves are shared between the two.
    /// </summary>
    public EstadoDoLivro Copia() => new()
    {
        Raiz = Raiz,
        RaizPkAssinatura = RaizPkAssinatura,
        RaizPkProvisoria = RaizPkProvisoria,
        EstadoDaAncora = EstadoDaAncora,
        PrecisaMigracao = PrecisaMigracao,
        Eventos = new(Eventos, StringComparer.Ordinal),
        FixacoesDaConta = new(FixacoesDaConta, StringComparer.Ordinal),
        Vistos = new(Vistos, StringComparer.Ordinal),
    };

    /// <summary>Só verbos do livro trocam o livro; nenhuma troca deixa a raiz sem chave efetiva.</summary>
    public void ConfereCoerencia(string requestId, string decisao)
    {
        if (!VerbosConhecidos.Contains(decisao))
            throw new ErroContrato(CategoriaAut.TransicaoIlegal, "verbo desconhecido: " + decisao);
        // A Confirmada, Local or PrimeiroUso anchor with an empty RaizPkAssinatura is rejected.
        // Provisoria and Ausente may leave it empty.
        if (EstadoDaAncoraTexto.Efetiva(EstadoDaAncora) && RaizPkAssinatura.Length == 0)
            throw new ErroContrato(CategoriaAut.SnapshotIncoerente, "ancora efetiva sem chave da raiz");
    }

    /// <summary>
    /// A migração do formato antigo: fixa a chave única da raiz. Sendo eu a
    /// raiz, a âncora é local e as fixações são reconstruídas; senão fica
    /// provisória até ser promovida.
    /// </summary>
    public EstadoDoLivro MigrarParaAncoraFixada(string contaId, bool euSouARaiz)
    {
        var validos = Eventos.Values.Where(e => ConfiancaP3.EstruturalmenteValido(e, contaId)).ToList();
        // Only structurally valid events count when finding the root's single key. If there is no
        // unique key, this throws AncoraAmbigua before anything is copied.
        var seed = ConfiancaP3.ChaveUnicaDaRaiz(Raiz, validos)
            ?? throw new ErroContrato(CategoriaAut.AncoraAmbigua, "sem chave unica da raiz");
        var n = Copia();
        n.PrecisaMigracao = false;
        // When this device is the root, the key is fixed at once and the fixations are rebuilt
        // from the events. Otherwise the key waits in RaizPkProvisoria with no fixations, so
        // nothing is trusted until promotion.
        if (euSouARaiz)
        {
            n.RaizPkAssinatura = seed; n.RaizPkProvisoria = "";
            n.EstadoDaAncora = EstadoDaAncora.Local;
            n.FixacoesDaConta = ConfiancaP3.Reconstruir(n.Raiz, seed, n.Eventos, contaId);
        }
        else
        {
            n.RaizPkAssinatura = ""; n.RaizPkProvisoria = seed;
            n.EstadoDaAncora = EstadoDaAncora.Provisoria;
            n.FixacoesDaConta = new(StringComparer.Ordinal);
        }
        return n;
    }

    public string Texto()
    {
        var corpo = Corpo();
        var t = Tabela.Ler(corpo);
        var final = new Tabela();
        // doc-hash goes first, then the body keys in body order. Ler drops doc-hash and rebuilds
        // the body, so the check relies on Tabela writing both bodies identically.
        final.Por("doc-hash", Hash(corpo));
        foreach (var k in t.Ordem) final.Por(k, t.Exigir(k));
        return final.Texto("LIVRO DE AUTORIZACAO DA CONTA — nao edite a mao.");
    }

    private string Corpo()
    {
        var t = new Tabela();
        t.Por("formato", PrecisaMigracao ? FormatoAntigo : Formato);
        t.Por("raiz", Raiz);
        if (!PrecisaMigracao)
        {
            t.Por("raiz_pk_assinatura", RaizPkAssinatura);
            t.Por("raiz_pk_provisoria", RaizPkProvisoria);
            t.Por("estado_da_ancora", EstadoDaAncoraTexto.Texto(EstadoDaAncora));
        }
        // Each event is stored as the Base64 of its UTF-8 canonical text, a bar, then the
        // signature. Base64 never contains '|', so Ler can split at the first bar.
        foreach (var (id, e) in Eventos.OrderBy(p => p.Key, StringComparer.Ordinal))
            t.Por("evento." + id, Convert.ToBase64String(Encoding.UTF8.GetBytes(e.Canonico())) + "|" + e.Assinatura);
        foreach (var (id, f) in FixacoesDaConta.OrderBy(p => p.Key, StringComparer.Ordinal))
            t.Por("fixacao." + id, string.Join('|', f.Epoca, f.ChaveDeAcordo, f.ChaveDeAssinatura,
                f.Fingerprint, f.PorEvento, f.AutorizadoEm));
        // Sorted and comma-joined. An empty set writes an empty value, which Ler reads back as no
        // ids.
        t.Por("vistos", string.Join(',', Vistos.Order(StringComparer.Ordinal)));
        return t.Texto();
    }

    private static string Hash(string corpo) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(corpo)));

    public static EstadoDoLivro Ler(string texto)
    {
        var t = Tabela.Ler(texto);
        var corpo = new Tabela();
        // Rebuilds the body without doc-hash, in file order, to recompute the hash.
        foreach (var k in t.Ordem) if (k != "doc-hash") corpo.Por(k, t.Exigir(k));
        if (t.Exigir("doc-hash") != Hash(corpo.Texto()))
            throw new ErroContrato(CategoriaAut.SnapshotInvalido, "doc-hash nao confere");

        var formato = t.Exigir("formato");
        if (formato != Formato && formato != FormatoAntigo)
            throw new ErroContrato(CategoriaAut.SnapshotInvalido, "formato desconhecido: " + formato);
        var s = new EstadoDoLivro { Raiz = t.Exigir("raiz"), PrecisaMigracao = formato == FormatoAntigo };
        if (!s.PrecisaMigracao)
        {
            s.RaizPkAssinatura = t.Exigir("raiz_pk_assinatura");
            s.RaizPkProvisoria = t.Exigir("raiz_pk_provisoria");
            s.EstadoDaAncora = EstadoDaAncoraTexto.De(t.Exigir("estado_da_ancora"));
        }
        foreach (var k in t.Ordem)
        {
            if (k.StartsWith("evento.", StringComparison.Ordinal))
            {
                var id = k["evento.".Length..];
                var v = t.Exigir(k);
                var p = v.IndexOf('|');
                EventoP3? e = null;
                // A missing bar or an empty Base64 part leaves e null. Bad Base64 is caught below.
                // All of these cases end in the same evento ilegivel error.
                if (p > 0)
                {
                    try { e = EventoP3Canonico.DoCanonico(Encoding.UTF8.GetString(Convert.FromBase64String(v[..p])), v[(p + 1)..]); }
                    catch (FormatException) { }
                }
                // The id in the key must equal the id recomputed from the parsed event, so an
                // entry filed under another id is rejected.
                if (e is null || e.Id() != id)
                    throw new ErroContrato(CategoriaAut.SnapshotInvalido, "evento ilegivel: " + id);
                s.Eventos[id] = e;
            }
            else if (k.StartsWith("fixacao.", StringComparison.Ordinal))
            {
                var id = k["fixacao.".Length..];
                var c = t.Exigir(k).Split('|');
                // For example "2|A|S|F|E|15" gives epoch 2, agreement key A, signing key S and
                // authorized-at 15. A negative or non-numeric epoch, or a non-numeric time,
                // throws.
                if (c.Length != 6 || !uint.TryParse(c[0], out var epoca) || !long.TryParse(c[5], out var em))
                    throw new ErroContrato(CategoriaAut.SnapshotInvalido, "fixacao ilegivel: " + id);
                s.FixacoesDaConta[id] = new FixacaoDaConta(id, epoca, c[1], c[2], c[3], c[4], em);
            }
        }
        var vistos = t.Exigir("vistos");
        if (vistos.Length != 0) s.Vistos.UnionWith(vistos.Split(','));
        return s;
    }
}
