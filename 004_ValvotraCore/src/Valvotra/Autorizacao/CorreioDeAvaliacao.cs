/*
 * Reads three things for one user over REST GET calls: whether the evaluation mark is active, a
 * fingerprint of the user's pending requests and declarations, and the declarations' canonical
 * text and signatures. Every call goes through Pedido, which adds Chave as the apikey header and
 * the caller's access token as Bearer, all on one shared HttpClient. MarcaAtivaAsync turns any
 * failure into null. DigitalDosPedidosAsync and DeclaracoesAsync let HTTP and parse errors reach
 * the caller.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Valvotra.Autorizacao;

// Saber se a marca está ativa, pedir a digital da lista de pedidos e baixar as declarações
// do usuário.
public sealed class CorreioDeAvaliacao
{
    private string Chave;
    private readonly string _base;
    private readonly HttpClient _http;

    public CorreioDeAvaliacao(string urlBase, string chavePublicavel, HttpClient? http = null)
    {
        Chave = chavePublicavel;
        // Trailing slashes are removed because every path starts with '/', so a base ending in '/'
        // would otherwise give a doubled slash.
        _base = urlBase.TrimEnd('/');
        _http = http ?? new HttpClient();
    }

    private HttpRequestMessage Pedido(string caminho, string accessToken)
    {
        var req = new HttpRequestMessage(HttpMethod.Get, _base + caminho);
        req.Headers.TryAddWithoutValidation("apikey", Chave);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        return req;
    }

    // null quando a rede falha, o servidor recusa ou a resposta não é uma lista.
    public async Task<bool?> MarcaAtivaAsync(string userId, string accessToken, CancellationToken t)
    {
        try
        {
            // The user id is escaped so characters in it cannot alter the eq. filter.
            using var req = Pedido($"/rest/v1/contas_de_avaliacao?select=ativa&user_id=eq.{Uri.EscapeDataString(userId)}", accessToken);
            using var resp = await _http.SendAsync(req, t);
            if (!resp.IsSuccessStatusCode) return null;
            var linhas = JsonNode.Parse(await resp.Content.ReadAsStringAsync(t)) as JsonArray;
            // True if at least one row has ativa true. An empty array gives false, not null. A
            // non-array body gives null through linhas?. An ativa that is not a boolean makes
            // GetValue throw, and the catch turns that into null.
            return linhas?.Any(l => l is not null && l["ativa"]?.GetValue<bool>() == true);
        }
        catch (Exception) { return null; }
    }

    // "pedidos=…;declaracoes=…": os ids de cada lista, em ordem, separados por vírgula.
    public async Task<string?> DigitalDosPedidosAsync(string userId, string accessToken, CancellationToken t)
    {
        var u = Uri.EscapeDataString(userId);
        var ids = new List<string>();
        foreach (var caminho in new[]
        {
            $"/rest/v1/solicitacoes_de_autorizacao?select=request_id&user_id=eq.{u}&order=request_id.asc",
            $"/rest/v1/declaracoes_de_isolamento?select=id&user_id=eq.{u}&order=id.asc&limit=1000",
        })
        {
            using var req = Pedido(caminho, accessToken);
            using var resp = await _http.SendAsync(req, t);
            // A non-2xx status throws HttpRequestException, so this method never returns a partial
            // fingerprint.
            resp.EnsureSuccessStatusCode();
            var linhas = JsonNode.Parse(await resp.Content.ReadAsStringAsync(t)) as JsonArray
                ?? throw new InvalidDataException("resposta sem lista");
            // The request query yields request_id and the declaration query yields id, so the
            // first key present is used. A row with neither adds an empty entry. A value that is
            // not a string throws.
            ids.Add(string.Join(',', linhas.Select(l => (string?)(l?["request_id"] ?? l?["id"]) ?? "")));
        }
        // For example, requests a and b with no declarations give "pedidos=a,b;declaracoes=".
        // Adding or removing any id in either list changes the string.
        return $"pedidos={ids[0]};declaracoes={ids[1]}";
    }

    // Texto canônico e assinatura, na ordem de criação, para cartão por cartão deduzir e conferir.
    public async Task<IReadOnlyList<(string CanonicoDeclarado, string AssinaturaDeclarada)>>
        DeclaracoesAsync(string userId, string accessToken, CancellationToken t)
    {
        var pares = new List<(string, string)>();
        using var req = Pedido($"/rest/v1/declaracoes_de_isolamento?" +
            $"select=corpo,assinatura&user_id=eq.{Uri.EscapeDataString(userId)}&order=criado_em.asc&limit=1000", accessToken);
        using var resp = await _http.SendAsync(req, t);
        resp.EnsureSuccessStatusCode();
        // A body that is not an array gives an empty list here, while DigitalDosPedidosAsync
        // throws on the same body.
        var linhas = JsonNode.Parse(await resp.Content.ReadAsStringAsync(t)) as JsonArray;
        if (linhas != null)
            foreach (var l in linhas)
            {
                var corpo = l?["corpo"]?.GetValue<string>();
                var assinatura = l?["assinatura"]?.GetValue<string>();
                // Rows missing either the body or the signature are skipped.
                if (corpo != null && assinatura != null) pares.Add((corpo, assinatura));
            }
        return pares;
    }
}
