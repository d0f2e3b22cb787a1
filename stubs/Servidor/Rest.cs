// Substituto do PostgREST do projeto Supabase (/rest/v1/<tabela>): GET com select=, filtros
// (eq, neq, gt, gte, lt, lte, in, is, not., or=(…), and=(…)), order=, limit=, offset=; POST (um objeto
// ou uma lista) com Prefer: resolution=merge-duplicates | ignore-duplicates e return=representation;
// PATCH e DELETE com filtros. A RLS de cada tabela é "só as linhas do próprio usuário" (auth.uid()).
// Os gatilhos que o código cita: em `aparelhos`, visto_em muda em todo UPDATE e o teto de aparelhos do
// plano recusa o aparelho a mais (400, P0001, "valvotra_limite_de_aparelhos"). `contas_de_avaliacao`
// é só leitura para os clientes (a marca é do operador; ver /admin).
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace Valvotra.Servidor;

internal sealed class Rest(Estado estado, Auth auth, Cobranca cobranca)
{
    private static readonly Dictionary<string, string> Chaves = new(StringComparer.Ordinal)
    {
        ["aparelhos"] = "valvotra_id",
        ["eventos_de_autorizacao"] = "id",
        ["solicitacoes_de_autorizacao"] = "request_id",
        ["declaracoes_de_isolamento"] = "id",
        ["contas_de_avaliacao"] = "user_id",
    };

    private static readonly HashSet<string> SoLeitura = new(StringComparer.Ordinal) { "contas_de_avaliacao" };

    private const int LimiteDoApelido = 40;

    internal static string Chave(string tabela) => Chaves.TryGetValue(tabela, out var c) ? c : "id";

    /// <summary>
    /// Agora always writes six fractional digits through Formatar, whereas Postgres trims trailing
    /// zeros of the fraction in timestamptz output, so equal instants can come back as different
    /// text here.
    /// </summary>
    internal static string Agora() => Formatar(DateTimeOffset.UtcNow);

    /// <summary>timestamptz como o PostgREST o devolve: microssegundos e +00:00.</summary>
    internal static string Formatar(DateTimeOffset t) =>
        t.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff", CultureInfo.InvariantCulture) + "+00:00";

    private static IResult ErroPg(int status, string codigo, string mensagem, string? detalhe = null) =>
        Results.Json(new JsonObject
        {
            ["code"] = codigo,
            ["details"] = detalhe,
            ["hint"] = null,
            ["message"] = mensagem,
        }, statusCode: status);

    internal void Mapear(WebApplication app)
    {
        var g = app.MapGroup("/rest/v1").AddEndpointFilter(async (ctx, next) =>
            string.IsNullOrEmpty(ctx.HttpContext.Request.Headers["apikey"])
                ? Auth.Erro(401, "no_api_key", "No API key found in request")
                : await next(ctx));

        g.MapMethods("/rpc/{nome}", ["GET", "POST"], (string nome, HttpRequest r) =>
            cobranca.Rpc(nome, auth.Validar(Auth.Portador(r))));

        g.MapGet("/{tabela}", (string tabela, HttpRequest r) => Com(r, c => Ler(tabela, c, r)));
        g.MapPost("/{tabela}", async (string tabela, HttpRequest r) =>
        {
            var corpo = await Ler(r);
            return Com(r, c => SoLeitura.Contains(tabela) ? Rls() : Inserir(tabela, c.UserId, corpo, r.Headers["Prefer"].ToString(), r.Query["on_conflict"]));
        });
        g.MapMethods("/{tabela}", ["PATCH"], async (string tabela, HttpRequest r) =>
        {
            var corpo = await Ler(r) as JsonObject;
            return Com(r, c => SoLeitura.Contains(tabela) ? Rls() : corpo == null
                ? ErroPg(400, "PGRST102", "Empty or invalid json")
                : Atualizar(tabela, c, corpo, r));
        });
        g.MapDelete("/{tabela}", (string tabela, HttpRequest r) => Com(r, c => SoLeitura.Contains(tabela) ? Rls() : Apagar(tabela, c, r)));
    }

    private static IResult Rls() => ErroPg(403, "42501", "permission denied for table");

    private static async Task<JsonNode?> Ler(HttpRequest r)
    {
        try { return await JsonNode.ParseAsync(r.Body); }
        catch (System.Text.Json.JsonException) { return null; }
    }

    private IResult Com(HttpRequest r, Func<Chamador, IResult> acao)
    {
        var c = auth.Validar(Auth.Portador(r));
        return c == null ? ErroPg(401, "PGRST301", "JWT expired or invalid") : acao(c);
    }

    private static bool Representar(HttpRequest r) =>
        r.Headers["Prefer"].ToString().Contains("return=representation", StringComparison.Ordinal);

    // ----------------------------------------------------------------- leitura --

    private IResult Ler(string tabela, Chamador c, HttpRequest r)
    {
        Func<JsonObject, bool> filtro;
        try { filtro = Filtro(r.Query); }
        catch (FormatException e) { return ErroPg(400, "PGRST100", "failed to parse filter", e.Message); }
        lock (estado.Trava)
        {
            IEnumerable<JsonObject> linhas = estado.Tabela(tabela).Where(l => l.Dono == c.UserId).Select(l => l.Dados).Where(filtro);
            linhas = Ordenar(linhas, r.Query["order"]);
            // Only the offset and limit query parameters page the result here; a Range header or
            // Prefer: count=exact, which PostgREST answers with a Content-Range header, is
            // ignored.
            if (int.TryParse(r.Query["offset"], out var pular)) linhas = linhas.Skip(pular);
            if (int.TryParse(r.Query["limit"], out var limite)) linhas = linhas.Take(limite);
            return Results.Json(Projetar(linhas, r.Query["select"]));
        }
    }

    private static JsonArray Projetar(IEnumerable<JsonObject> linhas, string? select)
    {
        var colunas = string.IsNullOrEmpty(select) || select == "*" ? null : select.Split(',', StringSplitOptions.TrimEntries);
        var saida = new JsonArray();
        foreach (var l in linhas)
        {
            if (colunas == null) { saida.Add(l.DeepClone()); continue; }
            var o = new JsonObject();
            // A column named in select that the row lacks comes back as null here, whereas
            // PostgREST rejects an unknown column with an error; renames, casts and embedded
            // resources in select are not parsed either.
            foreach (var col in colunas) o[col] = l[col]?.DeepClone();
            saida.Add(o);
        }
        return saida;
    }

    private static IEnumerable<JsonObject> Ordenar(IEnumerable<JsonObject> linhas, string? ordem)
    {
        if (string.IsNullOrEmpty(ordem)) return linhas;
        IOrderedEnumerable<JsonObject>? ordenadas = null;
        foreach (var termo in ordem.Split(','))
        {
            var partes = termo.Split('.');
            var col = partes[0];
            // Only the desc modifier is read, so nullsfirst and nullslast, which PostgREST honors,
            // are ignored here and nulls keep the order Comparar gives them.
            bool desc = partes.Contains("desc");
            Comparison<JsonObject> cmp = (a, b) => Comparar(a[col], b[col]) * (desc ? -1 : 1);
            var comparador = Comparer<JsonObject>.Create(cmp);
            ordenadas = ordenadas == null ? linhas.OrderBy(x => x, comparador) : ordenadas.ThenBy(x => x, comparador);
        }
        return ordenadas ?? linhas;
    }

    // ----------------------------------------------------------------- filtros --

    private static readonly HashSet<string> Reservados = new(StringComparer.Ordinal)
    { "select", "order", "limit", "offset", "on_conflict", "columns" };

    internal static Func<JsonObject, bool> Filtro(IQueryCollection query)
    {
        var condicoes = new List<Func<JsonObject, bool>>();
        foreach (var (nome, valores) in query)
        {
            if (Reservados.Contains(nome)) continue;
            foreach (var valor in valores)
            {
                if (valor == null) continue;
                if (nome is "or" or "and" or "not.or" or "not.and")
                    condicoes.Add(Logica(nome, valor));
                else
                    condicoes.Add(Condicao(nome, valor));
            }
        }
        return l => condicoes.All(f => f(l));
    }

    private static Func<JsonObject, bool> Logica(string operador, string lista)
    {
        bool negar = operador.StartsWith("not.", StringComparison.Ordinal);
        bool ou = operador.EndsWith("or", StringComparison.Ordinal);
        if (!lista.StartsWith('(') || !lista.EndsWith(')')) throw new FormatException("lista lógica sem parênteses: " + lista);
        var itens = Dividir(lista[1..^1]).Select(item =>
        {
            foreach (var prefixo in new[] { "not.and", "not.or", "and", "or" })
                if (item.StartsWith(prefixo + "(", StringComparison.Ordinal))
                    return Logica(prefixo, item[prefixo.Length..]);
            int ponto = item.IndexOf('.');
            if (ponto <= 0) throw new FormatException("condição ilegível: " + item);
            return Condicao(item[..ponto], item[(ponto + 1)..]);
        }).ToList();
        return l => negar ^ (ou ? itens.Any(f => f(l)) : itens.All(f => f(l)));
    }

    /// <summary>Separa por vírgulas de fora de parênteses e de aspas.</summary>
    private static List<string> Dividir(string texto)
    {
        var partes = new List<string>();
        var atual = new StringBuilder();
        int nivel = 0;
        bool aspas = false;
        for (int i = 0; i < texto.Length; i++)
        {
            char ch = texto[i];
            if (aspas && ch == '\\' && i + 1 < texto.Length) { atual.Append(ch).Append(texto[++i]); continue; }
            if (ch == '"') aspas = !aspas;
            else if (!aspas && ch == '(') nivel++;
            else if (!aspas && ch == ')') nivel--;
            else if (!aspas && nivel == 0 && ch == ',') { partes.Add(atual.ToString()); atual.Clear(); continue; }
            atual.Append(ch);
        }
        if (atual.Length > 0) partes.Add(atual.ToString());
        return partes;
    }

    private static string SemAspas(string v) =>
        v.Length >= 2 && v[0] == '"' && v[^1] == '"' ? v[1..^1].Replace("\\\"", "\"").Replace("\\\\", "\\") : v;

    private static Func<JsonObject, bool> Condicao(string coluna, string expressao)
    {
        bool negar = expressao.StartsWith("not.", StringComparison.Ordinal);
        if (negar) expressao = expressao[4..];
        int ponto = expressao.IndexOf('.');
        if (ponto <= 0) throw new FormatException("filtro sem operador: " + coluna + "=" + expressao);
        var op = expressao[..ponto];
        var bruto = expressao[(ponto + 1)..];
        // Only the operators listed below are known here; like, ilike, cs, cd, fts and the other
        // PostgREST operators end in a 400 PGRST100 here, though PostgREST accepts them.
        Func<JsonNode?, bool> teste = op switch
        {
            "eq" => v => v != null && Comparar(v, SemAspas(bruto)) == 0,
            "neq" => v => v != null && Comparar(v, SemAspas(bruto)) != 0,
            "gt" => v => v != null && Comparar(v, SemAspas(bruto)) > 0,
            "gte" => v => v != null && Comparar(v, SemAspas(bruto)) >= 0,
            "lt" => v => v != null && Comparar(v, SemAspas(bruto)) < 0,
            "lte" => v => v != null && Comparar(v, SemAspas(bruto)) <= 0,
            "in" => Em(bruto),
            "is" => bruto switch
            {
                "null" => v => v == null,
                "true" => v => v is JsonValue b && b.TryGetValue<bool>(out var x) && x,
                "false" => v => v is JsonValue b && b.TryGetValue<bool>(out var x) && !x,
                _ => throw new FormatException("is." + bruto),
            },
            _ => throw new FormatException("operador desconhecido: " + op),
        };
        return l => negar ^ teste(l[coluna]);
    }

    private static Func<JsonNode?, bool> Em(string bruto)
    {
        if (!bruto.StartsWith('(') || !bruto.EndsWith(')')) throw new FormatException("in. sem parênteses");
        var valores = Dividir(bruto[1..^1]).Select(SemAspas).ToList();
        return v => v != null && valores.Any(x => Comparar(v, x) == 0);
    }

    private static string? ComoTexto(JsonNode? n) => n switch
    {
        null => null,
        JsonValue v when v.TryGetValue<string>(out var s) => s,
        _ => n.ToJsonString(),
    };

    private static int Comparar(JsonNode? a, JsonNode? b) => Comparar(a, ComoTexto(b));

    /// <summary>Como o Postgres compara a coluna com o literal: instantes como instantes, números como números.</summary>
    private static int Comparar(JsonNode? campo, string? literal)
    {
        var texto = ComoTexto(campo);
        if (texto == null || literal == null) return texto == null ? (literal == null ? 0 : 1) : -1;
        if (campo is JsonValue v && v.TryGetValue<bool>(out var b)) return b.CompareTo(literal == "true");
        // Two values that both parse as numbers compare numerically whatever the column type, so
        // "10" sorts after "9" here, while a Postgres text column orders "10" before "9".
        if (decimal.TryParse(texto, NumberStyles.Number, CultureInfo.InvariantCulture, out var na)
            && decimal.TryParse(literal, NumberStyles.Number, CultureInfo.InvariantCulture, out var nb))
            return na.CompareTo(nb);
        if (texto.Length >= 19 && texto[4] == '-' && texto[10] is 'T' or ' '
            && DateTimeOffset.TryParse(texto, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var ta)
            && DateTimeOffset.TryParse(literal, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var tb))
            return ta.UtcTicks.CompareTo(tb.UtcTicks);
        return string.CompareOrdinal(texto, literal);
    }

    // ------------------------------------------------------------------ escrita --

    internal IResult Inserir(string tabela, string uid, JsonNode? corpo, string prefer, string? naColuna)
    {
        var objetos = corpo switch
        {
            JsonObject o => [o],
            JsonArray a when a.All(x => x is JsonObject) => a.Select(x => (JsonObject)x!).ToList(),
            _ => null,
        };
        if (objetos == null) return ErroPg(400, "PGRST102", "Empty or invalid json");
        bool fundir = prefer.Contains("resolution=merge-duplicates", StringComparison.Ordinal);
        bool ignorar = prefer.Contains("resolution=ignore-duplicates", StringComparison.Ordinal);
        var chave = string.IsNullOrEmpty(naColuna) ? Chave(tabela) : naColuna;
        var gravadas = new JsonArray();

        lock (estado.Trava)
        {
            var linhas = estado.Tabela(tabela);
            // Tudo ou nada, como numa transação: confere antes de gravar.
            var novas = new List<Linha>();
            var fusoes = new List<(Linha Existente, JsonObject Com)>();
            foreach (var o in objetos)
            {
                var dono = ComoTexto(o["user_id"]);
                if (dono != null && dono != uid)
                    return ErroPg(403, "42501", $"new row violates row-level security policy for table \"{tabela}\"");
                if (tabela == "aparelhos" && ComoTexto(o["apelido"]) is { Length: > LimiteDoApelido })
                    return ErroPg(400, "22001", $"value too long for type character varying({LimiteDoApelido})");
                var valor = ComoTexto(o[chave]);
                var existente = valor == null ? null
                    : linhas.Concat(novas).FirstOrDefault(l => Comparar(l.Dados[chave], valor) == 0);
                if (existente != null)
                {
                    if (ignorar) continue;
                    if (!fundir)
                        return ErroPg(409, "23505", $"duplicate key value violates unique constraint \"{tabela}_pkey\"",
                            $"Key ({chave})=({valor}) already exists.");
                    if (existente.Dono != uid)
                        return ErroPg(403, "42501", $"new row violates row-level security policy (USING expression) for table \"{tabela}\"");
                    fusoes.Add((existente, o));
                    continue;
                }
                var dados = (JsonObject)o.DeepClone();
                dados["user_id"] ??= uid;
                dados[chave] ??= Guid.NewGuid().ToString();
                dados["criado_em"] ??= Agora();
                if (tabela == "aparelhos") dados["visto_em"] ??= Agora();
                novas.Add(new Linha { Dono = uid, Dados = dados });
            }

            if (tabela == "aparelhos" && novas.Count > 0)
            {
                // O gatilho do teto: o aparelho que passaria do limite do plano não entra.
                int teto = cobranca.LimiteDeAparelhos(uid);
                if (linhas.Count(l => l.Dono == uid) + novas.Count > teto)
                    return ErroPg(400, "P0001", "valvotra_limite_de_aparelhos",
                        $"a conta já tem o máximo de {teto} aparelho(s) do plano");
            }

            foreach (var (existente, com) in fusoes)
            {
                foreach (var (campo, v) in com) existente.Dados[campo] = v?.DeepClone();
                if (tabela == "aparelhos") existente.Dados["visto_em"] = Agora();
                gravadas.Add(existente.Dados.DeepClone());
            }
            foreach (var n in novas)
            {
                linhas.Add(n);
                gravadas.Add(n.Dados.DeepClone());
            }
            estado.Gravar();
        }
        return prefer.Contains("return=representation", StringComparison.Ordinal)
            ? Results.Json(gravadas, statusCode: 201)
            : Results.StatusCode(201);
    }

    private IResult Atualizar(string tabela, Chamador c, JsonObject corpo, HttpRequest r)
    {
        Func<JsonObject, bool> filtro;
        try { filtro = Filtro(r.Query); }
        catch (FormatException e) { return ErroPg(400, "PGRST100", "failed to parse filter", e.Message); }
        if (ComoTexto(corpo["user_id"]) is { } dono && dono != c.UserId)
            return ErroPg(403, "42501", $"new row violates row-level security policy for table \"{tabela}\"");
        if (tabela == "aparelhos" && ComoTexto(corpo["apelido"]) is { Length: > LimiteDoApelido })
            return ErroPg(400, "22001", $"value too long for type character varying({LimiteDoApelido})");
        var mudadas = new JsonArray();
        lock (estado.Trava)
        {
            foreach (var l in estado.Tabela(tabela).Where(l => l.Dono == c.UserId && filtro(l.Dados)))
            {
                foreach (var (campo, v) in corpo) l.Dados[campo] = v?.DeepClone();
                if (tabela == "aparelhos") l.Dados["visto_em"] = Agora();
                mudadas.Add(l.Dados.DeepClone());
            }
            estado.Gravar();
        }
        return Representar(r) ? Results.Json(mudadas) : Results.NoContent();
    }

    private IResult Apagar(string tabela, Chamador c, HttpRequest r)
    {
        Func<JsonObject, bool> filtro;
        try { filtro = Filtro(r.Query); }
        catch (FormatException e) { return ErroPg(400, "PGRST100", "failed to parse filter", e.Message); }
        var apagadas = new JsonArray();
        lock (estado.Trava)
        {
            var linhas = estado.Tabela(tabela);
            foreach (var l in linhas.Where(l => l.Dono == c.UserId && filtro(l.Dados)).ToList())
            {
                linhas.Remove(l);
                apagadas.Add(l.Dados.DeepClone());
            }
            estado.Gravar();
        }
        return Representar(r) ? Results.Json(apagadas) : Results.NoContent();
    }
}
