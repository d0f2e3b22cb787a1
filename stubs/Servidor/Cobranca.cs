// Substituto da cobrança e das funções do projeto: o plano de cada conta (sempre SEM PAGAMENTO — plano
// "free", uso remoto recusado, teto de 1 aparelho — a não ser que um teste diga outra coisa), as RPCs
// de plano/uso remoto em /rest/v1/rpc/<nome> e a função GET /functions/v1/ice?quem=<valvotraId>
// (403 quando o plano recusa o uso remoto). As rotas /admin/v1 que mudam essas respostas só existem
// com --permitir-teste e só atendem pedidos vindos de loopback; o que elas põem fica só em memória.
using System.Net;
using System.Text.Json.Nodes;

namespace Valvotra.Servidor;

internal sealed class Cobranca(Estado estado, Auth auth, int portaStun)
{
    internal const string Gratuito = "free";

    /// <summary>Teto de aparelhos por código de plano (o Personal até 3, o Pro até 10, como a tela diz).</summary>
    private static int TetoDoPlano(string? plano) => plano switch
    {
        "personal" => 3,
        "pro" or "business" => 10,
        _ => 1,
    };

    private readonly object _trava = new();
    // E-mail (minúsculo) ou "*" → o plano posto por um teste.
    private readonly Dictionary<string, JsonObject> _planos = new(StringComparer.Ordinal);
    // Nome da RPC → (status, corpo) posto por um teste.
    private readonly Dictionary<string, (int Status, JsonNode? Corpo)> _rpcs = new(StringComparer.Ordinal);

    /// <summary>O plano desta conta: o sem pagamento, com o que um teste tiver posto por cima.</summary>
    internal JsonObject Plano(string? email)
    {
        var plano = new JsonObject
        {
            ["plano"] = Gratuito,
            ["status"] = "unpaid",
            ["origem"] = "servidor_local",
            ["uso_remoto"] = false,
            ["permitido"] = false,
            ["motivo"] = "plano_sem_remoto",
            ["valido_ate"] = null,
            ["provedor_da_assinatura"] = null,
            ["status_da_assinatura"] = null,
            ["confirmacao_pendente"] = false,
        };
        lock (_trava)
        {
            foreach (var chave in new[] { "*", email?.ToLowerInvariant() ?? "" })
                if (_planos.TryGetValue(chave, out var posto))
                    foreach (var (campo, v) in posto) plano[campo] = v?.DeepClone();
        }
        plano["aparelhos"] ??= TetoDoPlano((string?)plano["plano"]);
        plano["limite_de_aparelhos"] ??= plano["aparelhos"]!.DeepClone();
        return plano;
    }

    private string? EmailDe(string userId)
    {
        lock (estado.Trava) return estado.G.Usuarios.FirstOrDefault(u => u.Id == userId)?.Email;
    }

    internal int LimiteDeAparelhos(string userId) =>
        Plano(EmailDe(userId))["limite_de_aparelhos"]?.GetValue<int>() ?? 1;

    private bool UsoRemoto(string userId) =>
        Plano(EmailDe(userId))["uso_remoto"] is JsonValue v && v.TryGetValue<bool>(out var b) && b;

    /// <summary>
    /// Qualquer RPC: a resposta posta por um teste para este nome; sem ela, o plano do chamador
    /// (sem pagamento). Sem sessão válida, 401 como o PostgREST.
    /// </summary>
    internal IResult Rpc(string nome, Chamador? chamador)
    {
        lock (_trava)
        {
            if (_rpcs.TryGetValue(nome, out var posta))
                return Results.Json(posta.Corpo, statusCode: posta.Status);
        }
        if (chamador == null)
            return Results.Json(new JsonObject { ["code"] = "PGRST301", ["message"] = "JWT expired or invalid" }, statusCode: 401);
        var plano = Plano(chamador.Email);
        return nome switch
        {
            "meu_plano" => Results.Json(MeuPlano(plano)),
            "meus_aparelhos_no_plano" => Results.Json(Aparelhos(chamador.UserId, plano)),
            // O teste gratuito daria o uso pago: o substituto da cobrança não o concede.
            "ativar_teste" or "trocar_plano_do_teste" => Results.Json(new JsonObject { ["ok"] = false, ["motivo"] = "modelo_desligado" }),
            "escolher_meus_aparelhos" => Results.Json(new JsonObject { ["ok"] = true }),
            "pode_usar_remoto" => Results.Json(new JsonObject
            {
                ["permitido"] = plano["permitido"]?.DeepClone(),
                ["motivo"] = plano["motivo"]?.DeepClone(),
                ["plano"] = plano["plano"]?.DeepClone(),
                ["aparelhos_na_conta"] = Aparelhos(chamador.UserId, plano).Count,
                ["limite"] = plano["limite_de_aparelhos"]?.DeepClone(),
                ["precisa_escolher"] = false,
            }),
            _ => Results.Json(plano),
        };
    }

    /// <summary>A resposta de <c>meu_plano</c>: o resumo do plano e a situação do teste gratuito.</summary>
    private static JsonObject MeuPlano(JsonObject plano) => new()
    {
        ["modelo_comercial_ativo"] = true,
        ["resumo"] = new JsonObject
        {
            ["plano"] = plano["plano"]?.DeepClone(),
            ["status"] = plano["status"]?.DeepClone(),
            ["origem"] = plano["origem"]?.DeepClone(),
            ["aparelhos"] = plano["limite_de_aparelhos"]?.DeepClone(),
            ["uso_remoto"] = plano["uso_remoto"]?.DeepClone(),
            ["valido_ate"] = plano["valido_ate"]?.DeepClone(),
            ["provedor_da_assinatura"] = plano["provedor_da_assinatura"]?.DeepClone(),
            ["status_da_assinatura"] = plano["status_da_assinatura"]?.DeepClone(),
            ["cancelamento_em"] = null,
            ["valor_centavos"] = null,
            ["periodo"] = null,
            ["confirmacao_pendente"] = plano["confirmacao_pendente"]?.DeepClone(),
        },
        ["teste"] = new JsonObject
        {
            ["elegivel"] = false,
            ["motivo"] = "modelo_desligado",
            ["em_teste"] = false,
            ["plano"] = null,
            ["termina_em"] = null,
            ["dias_de_teste"] = 0,
        },
    };

    /// <summary>Os aparelhos da conta, na ordem em que entraram: os primeiros, até o teto, no plano.</summary>
    private JsonArray Aparelhos(string userId, JsonObject plano)
    {
        var limite = plano["limite_de_aparelhos"]?.GetValue<int>() ?? 1;
        List<JsonObject> linhas;
        lock (estado.Trava)
            linhas = estado.Tabela("aparelhos").Where(l => l.Dono == userId).Select(l => (JsonObject)l.Dados.DeepClone()).ToList();
        var lista = new JsonArray();
        for (var i = 0; i < linhas.Count; i++)
        {
            var a = linhas[i];
            lista.Add(new JsonObject
            {
                ["valvotra_id"] = a["valvotra_id"]?.DeepClone(),
                ["nome"] = a["nome"]?.DeepClone(),
                ["apelido"] = a["apelido"]?.DeepClone(),
                ["plataforma"] = a["plataforma"]?.DeepClone(),
                ["visto_em"] = a["visto_em"]?.DeepClone(),
                ["ativo"] = i < limite,
                ["motivo"] = i < limite ? null : "fora_do_plano",
                ["escolhido"] = i < limite,
                ["limite"] = limite,
                ["precisa_escolher"] = linhas.Count > limite,
            });
        }
        return lista;
    }

    internal void Mapear(WebApplication app, bool permitirTeste)
    {
        app.MapGet("/functions/v1/ice", (HttpRequest r, string? quem) =>
        {
            var c = auth.Validar(Auth.Portador(r));
            if (c == null) return Results.Json(new JsonObject { ["erro"] = "sem_sessao" }, statusCode: 401);
            if (string.IsNullOrWhiteSpace(quem)) return Results.Json(new JsonObject { ["erro"] = "sem_quem" }, statusCode: 400);
            if (!UsoRemoto(c.UserId)) return Results.Json(new JsonObject { ["erro"] = "plano_sem_remoto" }, statusCode: 403);
            var expira = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeMilliseconds();
            // O único servidor ICE daqui é o STUN deste programa, em UDP na mesma porta.
            return Results.Json(new JsonObject
            {
                ["expira_em"] = expira,
                ["servidores"] = new JsonArray(new JsonObject
                {
                    ["urls"] = new JsonArray($"stun:127.0.0.1:{portaStun}"),
                    ["usuario"] = null,
                    ["credencial"] = null,
                    ["expira_em"] = expira,
                }),
            });
        });

        if (!permitirTeste) return;

        var admin = app.MapGroup("/admin/v1").AddEndpointFilter(async (ctx, next) =>
            ctx.HttpContext.Connection.RemoteIpAddress is { } ip && IPAddress.IsLoopback(ip)
                ? await next(ctx)
                : Results.StatusCode(403));

        // PUT /admin/v1/plano[?email=x]  corpo: campos do plano ({"plano":"pro","uso_remoto":true,...}).
        admin.MapPut("/plano", async (HttpRequest r, string? email) =>
        {
            var corpo = await Auth.Corpo(r);
            lock (_trava) _planos[email?.Trim().ToLowerInvariant() ?? "*"] = corpo;
            return Results.Json(Plano(email));
        });
        admin.MapDelete("/plano", (string? email) =>
        {
            lock (_trava) _planos.Remove(email?.Trim().ToLowerInvariant() ?? "*");
            return Results.NoContent();
        });

        // PUT /admin/v1/rpc/<nome>[?status=200]  corpo: a resposta exata dessa RPC.
        admin.MapPut("/rpc/{nome}", async (string nome, HttpRequest r, int? status) =>
        {
            JsonNode? corpo;
            try { corpo = await JsonNode.ParseAsync(r.Body); }
            catch (System.Text.Json.JsonException) { return Results.BadRequest(); }
            lock (_trava) _rpcs[nome] = (status ?? 200, corpo);
            return Results.NoContent();
        });
        admin.MapDelete("/rpc/{nome}", (string nome) =>
        {
            lock (_trava) _rpcs.Remove(nome);
            return Results.NoContent();
        });

        // POST /admin/v1/rest/<tabela>?email=x  corpo: linha(s) gravadas como daquela conta, também nas
        // tabelas só de leitura (a marca de contas_de_avaliacao é do operador).
        admin.MapPost("/rest/{tabela}", async (string tabela, string email, HttpRequest r, Rest rest) =>
        {
            string? uid;
            lock (estado.Trava) uid = estado.G.Usuarios.FirstOrDefault(u => u.Email == email.Trim().ToLowerInvariant())?.Id;
            if (uid == null) return Results.NotFound();
            JsonNode? corpo;
            try { corpo = await JsonNode.ParseAsync(r.Body); }
            catch (System.Text.Json.JsonException) { return Results.BadRequest(); }
            return rest.Inserir(tabela, uid, corpo, "resolution=merge-duplicates,return=representation", null);
        });
    }
}
