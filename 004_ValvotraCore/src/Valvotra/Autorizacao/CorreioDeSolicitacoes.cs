/*
 * Stores and reads account entry requests through the PostgREST REST interface. DepositarAsync
 * posts one row with the canonical body, the signature and an optional presentation. RecolherAsync
 * lists the account's rows in creation order and rebuilds each request from its canonical text,
 * skipping rows that do not parse. Both build their HTTP request with Pedido, which adds the
 * publishable key and the session token, and both throw ErroDoCorreioDeEventos on any non-success
 * status.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Valvotra.Autorizacao;

/// <summary>
/// Os pedidos de entrada da conta na tabela REST <c>solicitacoes_de_autorizacao</c>
/// (chave <c>request_id</c>). A tabela é uma caixa burra: o que volta só entra
/// se a forma canônica for relida igual; a assinatura é conferida por quem decide.
/// </summary>
public sealed class CorreioDeSolicitacoes
{
    private readonly string _chave;
    private readonly string _base;
    private readonly HttpClient _http;

    public CorreioDeSolicitacoes(string urlBase, string chavePublicavel, HttpClient? http = null)
    {
        _chave = chavePublicavel;
        // Trailing slashes are trimmed because every path appended later starts with "/".
        _base = urlBase.TrimEnd('/');
        _http = http ?? new HttpClient();
    }

    private HttpRequestMessage Pedido(HttpMethod metodo, string caminho, string accessToken)
    {
        var req = new HttpRequestMessage(metodo, _base + caminho);
        req.Headers.TryAddWithoutValidation("apikey", _chave);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        return req;
    }

    /// <summary>Deposita o pedido; <paramref name="apresentacao"/> vai na coluna de mesmo nome quando há.</summary>
    public async Task DepositarAsync(SolicitacaoDeEntrada p, string contaId, string userId, string accessToken,
        string? apresentacao = null, CancellationToken token = default)
    {
        using var req = Pedido(HttpMethod.Post, "/rest/v1/" + TabelaDoLivro.Solicitacoes.Nome, accessToken);
        // Tells the server to ignore a row whose key already exists, so depositing the same
        // request twice does not fail.
        req.Headers.TryAddWithoutValidation("Prefer", "resolution=ignore-duplicates");
        var corpo = new JsonObject
        {
            ["request_id"] = p.RequestId,
            ["user_id"] = userId,
            ["conta_id"] = contaId,
            ["corpo"] = p.Canonico(),
            ["assinatura"] = p.Assinatura,
        };
        // The apresentacao column is left out of the JSON entirely when there is no presentation.
        if (apresentacao is not null) corpo["apresentacao"] = apresentacao;
        req.Content = new StringContent(corpo.ToJsonString(), System.Text.Encoding.UTF8, "application/json");
        using var resp = await _http.SendAsync(req, token);
        if (!resp.IsSuccessStatusCode)
            throw new ErroDoCorreioDeEventos($"servidor respondeu {(int)resp.StatusCode}");
    }

    /// <summary>Os pedidos da conta, com a apresentação bruta de cada um.</summary>
    public async Task<List<PedidoRecolhido>> RecolherAsync(string contaId, string accessToken,
        CancellationToken token = default)
    {
        // The account id is escaped before it goes into the eq filter, and rows come back oldest
        // first by criado_em.
        using var req = Pedido(HttpMethod.Get,
            $"/rest/v1/{TabelaDoLivro.Solicitacoes.Nome}?select=corpo,assinatura,apresentacao&conta_id=eq.{Uri.EscapeDataString(contaId)}&order=criado_em.asc",
            accessToken);
        using var resp = await _http.SendAsync(req, token);
        if (!resp.IsSuccessStatusCode)
            throw new ErroDoCorreioDeEventos($"servidor respondeu {(int)resp.StatusCode}");
        var achados = new List<PedidoRecolhido>();
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(token));
        // A row missing corpo or assinatura, or whose text DoCanonico rejects, is skipped rather
        // than failing the whole list. A root that is not a JSON array throws from EnumerateArray.
        foreach (var linha in doc.RootElement.EnumerateArray())
            if (linha.TryGetProperty("corpo", out var corpo) && linha.TryGetProperty("assinatura", out var sig)
                && SolicitacaoDeEntrada.DoCanonico(corpo.GetString() ?? "", sig.GetString() ?? "") is { } p)
            {
                // A missing or non-string apresentacao becomes null.
                var ap = linha.TryGetProperty("apresentacao", out var a) && a.ValueKind == JsonValueKind.String
                    ? a.GetString() : null;
                achados.Add(new PedidoRecolhido(p, ap!));
            }
        return achados;
    }
}
