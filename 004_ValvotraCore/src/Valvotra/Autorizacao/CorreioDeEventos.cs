/*
 * Posts signed events and request dispensations to one shared table and reads them back per
 * account. Both DepositarAsync overloads send id, user_id, conta_id, canonical body and signature
 * as JSON. They ask the server to ignore a row that already exists, so repeating a deposit is not
 * an error. Any non-success status becomes ErroDoCorreioDeEventos carrying the numeric code.
 * RecolherComDispensasAsync turns each row into an event or a dispensation, and RecolherAsync
 * keeps only the events. Transporte hands out a TransporteRestDoLivro built on the same base,
 * Chave and HttpClient.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Valvotra.Autorizacao;

/// <summary>
/// Raised for non-success responses; the message holds only the HTTP status code, e.g. "servidor
/// respondeu 409".
/// </summary>
public sealed class ErroDoCorreioDeEventos : Exception
{
    public ErroDoCorreioDeEventos(string mensagem) : base(mensagem) { }
}

public sealed class CorreioDeEventos
{
    private string Chave;
    private readonly string _base;
    private readonly HttpClient _http;

    public CorreioDeEventos(string urlBase, string chavePublicavel, HttpClient? http = null)
    {
        Chave = chavePublicavel;
        _base = urlBase.TrimEnd('/');
        _http = http ?? new HttpClient();
    }

    private HttpRequestMessage Pedido(HttpMethod metodo, string caminho, string accessToken)
    {
        var req = new HttpRequestMessage(metodo, _base + caminho);
        req.Headers.TryAddWithoutValidation("apikey", Chave);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        return req;
    }

    public async Task DepositarAsync(EventoP3 e, string contaId, string userId,
        string accessToken, CancellationToken token = default)
    {
        using var req = Pedido(HttpMethod.Post, "/rest/v1/eventos_de_autorizacao", accessToken);
        // The ignore-duplicates preference lets the same event be posted again without a conflict
        // failure.
        req.Headers.TryAddWithoutValidation("Prefer", "resolution=ignore-duplicates");
        var corpo = new JsonObject
        {
            ["id"] = EventoP3Canonico.Id(e),
            ["user_id"] = userId,
            ["conta_id"] = contaId,
            ["corpo"] = EventoP3Canonico.Canonico(e),
            ["assinatura"] = e.Assinatura
        };
        req.Content = new StringContent(corpo.ToJsonString(), System.Text.Encoding.UTF8, "application/json");
        using var resp = await _http.SendAsync(req, token);
        if (!resp.IsSuccessStatusCode)
            throw new ErroDoCorreioDeEventos($"servidor respondeu {(int)resp.StatusCode}");
    }

    public async Task<List<EventoP3>> RecolherAsync(string contaId, string accessToken,
        CancellationToken token = default)
        => (await RecolherComDispensasAsync(contaId, accessToken, token)).Eventos;

    // Eventos e dispensas vêm do mesmo canal: cada linha vira um ou outro, e o que não confere
    // fica de fora.
    public async Task<(List<EventoP3> Eventos, List<DispensaDePedido> Dispensas)>
        RecolherComDispensasAsync(string contaId, string accessToken, CancellationToken token = default)
    {
        using var req = Pedido(HttpMethod.Get,
            $"/rest/v1/eventos_de_autorizacao?select=corpo,assinatura&conta_id=eq.{Uri.EscapeDataString(contaId)}&order=criado_em.asc", accessToken);
        using var resp = await _http.SendAsync(req, token);
        if (!resp.IsSuccessStatusCode)
            throw new ErroDoCorreioDeEventos($"servidor respondeu {(int)resp.StatusCode}");
        var achados = new List<EventoP3>();
        var dispensas = new List<DispensaDePedido>();
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(token));
        // EnumerateArray throws when the body is not an array. That exception is not caught here
        // and reaches the caller.
        foreach (var linha in doc.RootElement.EnumerateArray())
            if (linha.TryGetProperty("corpo", out var corpo) && linha.TryGetProperty("assinatura", out var sig))
            {
                var e = EventoP3Canonico.DoCanonico(corpo.GetString() ?? "", sig.GetString() ?? "");
                // Event parsing comes first, so a row that parses as an event is never tried as a
                // dispensation.
                if (e != null) { achados.Add(e); continue; }
                var d = DispensaDePedido.DoCanonico(corpo.GetString() ?? "", sig.GetString() ?? "");
                // A row that parses as neither is dropped without error.
                if (d != null) dispensas.Add(d);
            }
        return (achados, dispensas);
    }

    /// <summary>
    /// tokenAgora is passed through as a function rather than a fixed token string.
    /// </summary>
    public TransporteRestDoLivro Transporte(string contaId, string userId, Func<string> tokenAgora)
        => new TransporteRestDoLivro(_base, Chave, tokenAgora, contaId, userId, _http);

    /// <summary>
    /// Same request as the event overload, but the id comes from d.Id and the body from
    /// d.Canonico().
    /// </summary>
    public async Task DepositarAsync(DispensaDePedido d, string contaId, string userId,
        string accessToken, CancellationToken token = default)
    {
        using var req = Pedido(HttpMethod.Post, "/rest/v1/eventos_de_autorizacao", accessToken);
        req.Headers.TryAddWithoutValidation("Prefer", "resolution=ignore-duplicates");
        var corpo = new JsonObject
        {
            ["id"] = d.Id,
            ["user_id"] = userId,
            ["conta_id"] = contaId,
            ["corpo"] = d.Canonico(),
            ["assinatura"] = d.Assinatura
        };
        req.Content = new StringContent(corpo.ToJsonString(), System.Text.Encoding.UTF8, "application/json");
        using var resp = await _http.SendAsync(req, token);
        if (!resp.IsSuccessStatusCode)
            throw new ErroDoCorreioDeEventos($"servidor respondeu {(int)resp.StatusCode}");
    }
}
