// Substituto do Supabase Realtime: /realtime/v1/websocket?apikey=…&vsn=1.0.0 com o protocolo de canais
// do Phoenix (quadros JSON topic/event/payload/ref). phx_join com access_token (canal privado só do
// próprio usuário: realtime:valvotra:conta:<userId>), heartbeat, access_token (renovação), broadcast
// repassado aos outros sockets do mesmo canal (config.broadcast.self/ack), presença (track/untrack com
// presence_state e presence_diff) e phx_leave. Token vencido derruba o canal, como o Realtime faz.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Valvotra.Servidor;

/// <summary>
/// Each accepted socket runs a receive loop that joins fragmented frames into one JSON object and
/// dispatches it by event; when the socket closes or fails, every subscription of that connection
/// is removed. A subscription is held in two places that must stay in step: the connection's map
/// keyed by topic, and the shared member list keyed by channel (the topic prefixed with "privado|"
/// or "publico|"), which _trava guards. Sair removes from both and acts only once per subscription.
/// Token expiry is checked only when a heartbeat arrives, and sends to one socket go out one at a
/// time through its semaphore.
/// </summary>
internal sealed class Relay(Auth auth)
{
    private const string Prefixo = "realtime:valvotra:conta:";

    private sealed class Conexao(WebSocket socket)
    {
        internal WebSocket Socket { get; } = socket;
        internal SemaphoreSlim Envio { get; } = new(1, 1);
        // Canal (chave) → inscrição desta conexão.
        internal ConcurrentDictionary<string, Inscricao> Canais { get; } = new();
    }

    private sealed class Inscricao
    {
        internal required string Topico { get; init; }
        internal required string Canal { get; init; }
        internal required string JoinRef { get; init; }
        internal required Conexao Conexao { get; init; }
        internal bool Proprio { get; init; }
        internal bool Ack { get; init; }
        internal string ChaveDePresenca { get; init; } = "";
        internal DateTimeOffset ExpiraEm { get; set; }
        internal JsonObject? Meta { get; set; }
    }

    private readonly object _trava = new();
    private readonly Dictionary<string, List<Inscricao>> _canais = new(StringComparer.Ordinal);

    internal void Mapear(WebApplication app)
    {
        app.Map("/realtime/v1/websocket", async (HttpContext ctx) =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest) return Results.BadRequest();
            // Any non-empty apikey is accepted here, unlike Supabase Realtime, which checks the
            // key against the project and refuses the connection when it does not match.
            if (string.IsNullOrEmpty(ctx.Request.Query["apikey"])) return Results.Unauthorized();
            using var socket = await ctx.WebSockets.AcceptWebSocketAsync();
            await Servir(new Conexao(socket), ctx.RequestAborted);
            return Results.Empty;
        });
    }

    private async Task Servir(Conexao c, CancellationToken parar)
    {
        var buffer = new byte[64 * 1024];
        using var mensagem = new MemoryStream();
        try
        {
            while (c.Socket.State == WebSocketState.Open && !parar.IsCancellationRequested)
            {
                mensagem.SetLength(0);
                WebSocketReceiveResult r;
                do
                {
                    r = await c.Socket.ReceiveAsync(buffer, parar);
                    if (r.MessageType == WebSocketMessageType.Close)
                    {
                        await c.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                        return;
                    }
                    mensagem.Write(buffer, 0, r.Count);
                } while (!r.EndOfMessage);

                JsonObject? quadro;
                try { quadro = JsonNode.Parse(mensagem.ToArray()) as JsonObject; }
                catch (System.Text.Json.JsonException) { continue; }
                if (quadro != null) await Atender(c, quadro);
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
        finally
        {
            foreach (var i in c.Canais.Values) await Sair(i);
        }
    }

    private static string Texto(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : n?.ToJsonString() ?? "";

    private async Task Atender(Conexao c, JsonObject q)
    {
        var topico = Texto(q["topic"]);
        var evento = Texto(q["event"]);
        var referencia = q["ref"]?.DeepClone();
        var payload = q["payload"] as JsonObject ?? new JsonObject();

        if (topico == "phoenix" && evento == "heartbeat")
        {
            await Responder(c, topico, referencia, null, "ok", new JsonObject());
            await DerrubarVencidos(c);
            return;
        }

        if (evento == "phx_join")
        {
            await Entrar(c, topico, referencia, payload);
            return;
        }

        var inscricao = c.Canais.Values.FirstOrDefault(i => i.Topico == topico);
        if (inscricao == null)
        {
            await Responder(c, topico, referencia, null, "error", new JsonObject { ["reason"] = "unmatched topic" });
            return;
        }

        switch (evento)
        {
            case "access_token":
                var chamador = auth.Validar(Texto(payload["access_token"]));
                if (chamador == null || (Privado(inscricao) && !DaConta(topico, chamador.UserId)))
                {
                    await Sistema(inscricao, "Invalid JWT Token");
                    await Fechar(inscricao);
                    return;
                }
                inscricao.ExpiraEm = chamador.ExpiraEm;
                return;

            case "broadcast":
                var repasse = new JsonObject
                {
                    ["topic"] = topico,
                    ["event"] = "broadcast",
                    ["payload"] = payload.DeepClone(),
                    ["ref"] = null,
                };
                foreach (var outra in Membros(inscricao.Canal))
                    if (outra != inscricao || inscricao.Proprio)
                        await Mandar(outra.Conexao, repasse);
                if (inscricao.Ack) await Responder(c, topico, referencia, inscricao.JoinRef, "ok", new JsonObject());
                return;

            case "presence":
                var tipo = Texto(payload["event"]);
                if (tipo == "track")
                {
                    var meta = (payload["payload"] as JsonObject)?.DeepClone() as JsonObject ?? new JsonObject();
                    meta["phx_ref"] = Convert.ToBase64String(Guid.NewGuid().ToByteArray())[..16];
                    var antiga = inscricao.Meta;
                    inscricao.Meta = meta;
                    await Diferenca(inscricao, meta, antiga);
                }
                else if (tipo == "untrack" && inscricao.Meta is { } antiga)
                {
                    inscricao.Meta = null;
                    await Diferenca(inscricao, null, antiga);
                }
                await Responder(c, topico, referencia, inscricao.JoinRef, "ok", new JsonObject());
                return;

            case "phx_leave":
                await Responder(c, topico, referencia, inscricao.JoinRef, "ok", new JsonObject());
                await Sair(inscricao);
                return;

            default:
                await Responder(c, topico, referencia, inscricao.JoinRef, "error", new JsonObject { ["reason"] = "unknown event" });
                return;
        }
    }

    private static bool Privado(Inscricao i) => i.Canal.StartsWith("privado|", StringComparison.Ordinal);

    private static bool DaConta(string topico, string userId) =>
        topico.StartsWith(Prefixo, StringComparison.Ordinal) && topico[Prefixo.Length..] == userId;

    private async Task Entrar(Conexao c, string topico, JsonNode? referencia, JsonObject payload)
    {
        var config = payload["config"] as JsonObject ?? new JsonObject();
        bool privado = config["private"] is JsonValue p && p.TryGetValue<bool>(out var pv) && pv;
        var token = Texto(payload["access_token"]);
        var chamador = auth.Validar(token);

        // Canal privado: só com JWT válido e só o canal da própria conta (a RLS do Realtime).
        if (privado && (chamador == null || !DaConta(topico, chamador.UserId)))
        {
            await Responder(c, topico, referencia, Texto(referencia), "error", new JsonObject
            {
                ["reason"] = chamador == null
                    ? "Unauthorized: Invalid JWT Token"
                    : "Unauthorized: You do not have permissions to read from this Channel topic: " + topico,
            });
            return;
        }

        if (c.Canais.TryGetValue(topico, out var anterior)) await Sair(anterior);

        var presenca = config["presence"] as JsonObject;
        var inscricao = new Inscricao
        {
            Topico = topico,
            Canal = (privado ? "privado|" : "publico|") + topico,
            JoinRef = Texto(referencia),
            Conexao = c,
            Proprio = config["broadcast"]?["self"] is JsonValue s && s.TryGetValue<bool>(out var sv) && sv,
            Ack = config["broadcast"]?["ack"] is JsonValue a && a.TryGetValue<bool>(out var av) && av,
            ChaveDePresenca = presenca?["key"] is { } k && Texto(k).Length > 0 ? Texto(k) : Guid.NewGuid().ToString(),
            ExpiraEm = chamador?.ExpiraEm ?? DateTimeOffset.MaxValue,
        };
        c.Canais[topico] = inscricao;
        lock (_trava)
        {
            if (!_canais.TryGetValue(inscricao.Canal, out var membros))
                _canais[inscricao.Canal] = membros = new List<Inscricao>();
            membros.Add(inscricao);
        }

        // The join reply always lists no postgres_changes, and this stub sends no database change
        // events. Supabase Realtime, by contrast, answers with an id for each requested
        // postgres_changes binding and then delivers the matching row changes.
        await Responder(c, topico, referencia, inscricao.JoinRef, "ok", new JsonObject { ["postgres_changes"] = new JsonArray() });

        // O retrato da presença de quem já está no canal.
        var estado = new JsonObject();
        foreach (var m in Membros(inscricao.Canal))
            if (m.Meta is { } meta) Acrescentar(estado, m.ChaveDePresenca, meta);
        await Mandar(c, new JsonObject
        {
            ["topic"] = topico,
            ["event"] = "presence_state",
            ["payload"] = estado,
            ["ref"] = null,
        });
    }

    private static void Acrescentar(JsonObject mapa, string chave, JsonObject meta)
    {
        if (mapa[chave] is not JsonObject entrada)
            mapa[chave] = entrada = new JsonObject { ["metas"] = new JsonArray() };
        ((JsonArray)entrada["metas"]!).Add(meta.DeepClone());
    }

    private async Task Diferenca(Inscricao i, JsonObject? entrou, JsonObject? saiu)
    {
        var joins = new JsonObject();
        var leaves = new JsonObject();
        if (entrou != null) Acrescentar(joins, i.ChaveDePresenca, entrou);
        if (saiu != null) Acrescentar(leaves, i.ChaveDePresenca, saiu);
        var quadro = new JsonObject
        {
            ["topic"] = i.Topico,
            ["event"] = "presence_diff",
            ["payload"] = new JsonObject { ["joins"] = joins, ["leaves"] = leaves },
            ["ref"] = null,
        };
        foreach (var m in Membros(i.Canal)) await Mandar(m.Conexao, quadro);
    }

    private List<Inscricao> Membros(string canal)
    {
        lock (_trava) return _canais.TryGetValue(canal, out var m) ? m.ToList() : new List<Inscricao>();
    }

    private async Task Sair(Inscricao i)
    {
        if (!i.Conexao.Canais.TryRemove(new KeyValuePair<string, Inscricao>(i.Topico, i))) return;
        lock (_trava)
        {
            if (_canais.TryGetValue(i.Canal, out var m))
            {
                m.Remove(i);
                if (m.Count == 0) _canais.Remove(i.Canal);
            }
        }
        if (i.Meta is { } meta) await Diferenca(i, null, meta);
    }

    private async Task DerrubarVencidos(Conexao c)
    {
        foreach (var i in c.Canais.Values.Where(i => i.ExpiraEm <= DateTimeOffset.UtcNow).ToList())
        {
            await Sistema(i, "Token has expired 0 seconds ago");
            await Fechar(i);
        }
    }

    private Task Sistema(Inscricao i, string mensagem) => Mandar(i.Conexao, new JsonObject
    {
        ["topic"] = i.Topico,
        ["event"] = "system",
        ["payload"] = new JsonObject { ["extension"] = "system", ["status"] = "error", ["message"] = mensagem },
        ["ref"] = null,
    });

    private async Task Fechar(Inscricao i)
    {
        await Sair(i);
        await Mandar(i.Conexao, new JsonObject
        {
            ["topic"] = i.Topico,
            ["event"] = "phx_close",
            ["payload"] = new JsonObject(),
            ["ref"] = i.JoinRef,
        });
    }

    private static Task Responder(Conexao c, string topico, JsonNode? referencia, string? joinRef, string status, JsonObject resposta) =>
        Mandar(c, new JsonObject
        {
            ["topic"] = topico,
            ["event"] = "phx_reply",
            ["payload"] = new JsonObject { ["status"] = status, ["response"] = resposta },
            ["ref"] = referencia?.DeepClone(),
            ["join_ref"] = joinRef,
        });

    private static async Task Mandar(Conexao c, JsonObject quadro)
    {
        var bytes = Encoding.UTF8.GetBytes(quadro.ToJsonString());
        await c.Envio.WaitAsync();
        try
        {
            if (c.Socket.State == WebSocketState.Open)
                await c.Socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch (WebSocketException) { }
        finally { c.Envio.Release(); }
    }
}
