/*
 * Reads and writes ledger rows of one account through PostgREST over HTTP. The Url* methods build
 * GET queries filtered by account and ordered by criado_em and then the id column. Paging
 * continues from a cursor by comparing that same pair. GetAsync attaches the publishable key and a
 * bearer token fetched fresh for each request, then expects a JSON array. Linhas turns the array
 * into LinhaDoLivro values with the timestamp in microseconds. Transport, HTTP status, JSON and
 * timestamp failures become ErroDeRedeDoLivro, while cancellation by the caller propagates
 * unchanged.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Valvotra.Autorizacao;

/// <summary>
/// MAQUINA NAO AUTORIZADA: fala com o servidor pelo PostgREST. Corpo e assinatura chegam como
/// texto e seguem como texto, sem serem remontados.
/// </summary>
public sealed class TransporteRestDoLivro : ITransporteDoLivro
{
    private readonly string _base;
    private readonly HttpClient _http;
    private readonly string _chavePublicavel;
    private readonly Func<string?> _tokenAgora;
    private readonly string _contaId;
    private readonly string _userId;
    private readonly TabelaDoLivro _tabela;

    public TransporteRestDoLivro(string urlBase, string chavePublicavel, Func<string?> tokenAgora,
        string contaId, string userId, HttpClient? http = null, TabelaDoLivro? tabela = null)
    {
        _chavePublicavel = chavePublicavel;
        _tokenAgora = tokenAgora;
        _contaId = contaId;
        _userId = userId;
        // Trimming the trailing slash keeps Raiz from producing "//rest/v1/" when the base URL
        // ends with one.
        _base = urlBase.TrimEnd('/');
        _http = http ?? new HttpClient();
        _tabela = tabela ?? TabelaDoLivro.Eventos;
    }

    /// <summary>Colunas pedidas ao PostgREST.</summary>
    private string Colunas => _tabela.ColunaId + ",corpo,assinatura,criado_em";
    private string Raiz => _base + "/rest/v1/" + _tabela.Nome + "?";
    private string Conta => "conta_id=eq." + Uri.EscapeDataString(_contaId);

    /// <summary>
    /// Valor de filtro: um identificador seguro segue cru; qualquer outro vai entre aspas,
    /// com barra e aspas escapadas, e codificado para a URL.
    /// </summary>
    internal static string Valor(string v)
    {
        // An example: "abc_1-x" goes out raw, but "a b" becomes "\"a b\"" and then %22a%20b%22. An
        // empty string also takes the quoted path and ends up as %22%22.
        if (v.Length > 0 && v.All(c => c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '_' or '-'))
            return v;
        return Uri.EscapeDataString("\"" + v.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("\"", "\\\"", StringComparison.Ordinal) + "\"");
    }

    /// <summary>
    /// Ha eventos com <c>criado_em</c> IDENTICO. Um filtro so de tempo, paginado, PULARIA o
    /// empatado da pagina anterior: o <c>or</c> junta o desempate pelo id.
    /// </summary>
    private string Depois(CursorDoLivro apos)
    {
        // The quoted timestamp already has its plus sign as %2B. For a cursor (t0, "x") this
        // matches rows newer than t0, or rows at exactly t0 whose id sorts after "x".
        string t = "%22" + CriadoEmDoServidor.NaUrl(apos.CriadoEmUs) + "%22";
        return $"&or=(criado_em.gt.{t},and(criado_em.eq.{t},{_tabela.ColunaId}.gt.{Valor(apos.Id)}))";
    }

    /// <summary>
    /// This sort order must follow the same two keys as Depois, or a page could skip or repeat rows
    /// at the boundary.
    /// </summary>
    private string Ordem => "&order=criado_em.asc," + _tabela.ColunaId + ".asc";

    internal string UrlIncrementais(long desdeUs, CursorDoLivro? apos, int limite)
    {
        // The gte lower bound and the cursor or-filter are separate query parameters, so a row has
        // to satisfy both.
        return $"{Raiz}select={Colunas}&{Conta}&criado_em=gte.{CriadoEmDoServidor.NaUrl(desdeUs)}" +
               (apos == null ? "" : Depois(apos.Value)) + $"{Ordem}&limit={limite.ToString(CultureInfo.InvariantCulture)}";
    }

    /// <summary>
    /// Id-only paging sorts and resumes on the id column alone, without timestamps.
    /// </summary>
    internal string UrlIds(string? aposId, int limite) =>
        Raiz + "select=" + _tabela.ColunaId + "&" + Conta +
        (aposId == null ? "" : "&" + _tabela.ColunaId + "=gt." + Valor(aposId)) +
        "&order=" + _tabela.ColunaId + ".asc&limit=" + limite.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// PorIdsAsync returns early on an empty list, so this never builds an empty in.() filter.
    /// </summary>
    internal string UrlPorIds(IReadOnlyList<string> ids) =>
        Raiz + $"select={Colunas}&{Conta}&{_tabela.ColunaId}=in.({string.Join(",", ids.Select(Valor))})";

    /// <summary>A completa ordena pelo mesmo carimbo do cursor. Sem <c>apos</c>, e a semente.</summary>
    internal string UrlCompleta(CursorDoLivro? apos, int limite) =>
        Raiz + "select=" + Colunas + "&" + Conta + (apos == null ? "" : Depois(apos.Value)) + Ordem + "&limit=" + limite.ToString(CultureInfo.InvariantCulture);

    private HttpRequestMessage Pedido(HttpMethod metodo, string url, string operacao)
    {
        // With no token, the operation fails as a network error before any request is built.
        string token = _tokenAgora() ?? throw new ErroDeRedeDoLivro(operacao);
        var r = new HttpRequestMessage(metodo, new Uri(url, UriKind.Absolute));
        r.Headers.TryAddWithoutValidation("apikey", _chavePublicavel);
        r.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return r;
    }

    private async Task<JsonElement[]> GetAsync(string url, string operacao, CancellationToken t)
    {
        try
        {
            using var req = Pedido(HttpMethod.Get, url, operacao);
            // ConfigureAwait(false): sem contexto de UI.
            using var resp = await _http.SendAsync(req, t).ConfigureAwait(false);
            // A non-success status becomes ErroDeRedeDoLivro with no inner exception.
            if (!resp.IsSuccessStatusCode) throw new ErroDeRedeDoLivro(operacao);
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(t).ConfigureAwait(false));
            if (doc.RootElement.ValueKind != JsonValueKind.Array) throw new ErroDeRedeDoLivro(operacao);
            // Each element is cloned because the JsonDocument is disposed when this scope ends.
            return doc.RootElement.EnumerateArray().Select(e => e.Clone()).ToArray();
        }
        // O cancelamento de quem chamou NAO vira falsa falha de rede.
        catch (ErroDeRedeDoLivro) { throw; }
        catch (OperationCanceledException) when (t.IsCancellationRequested) { throw; }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or IOException or InvalidOperationException)
        {
            // Exception types not listed in the filter propagate unwrapped.
            throw new ErroDeRedeDoLivro(operacao, e);
        }
    }

    /// <summary>
    /// This returns null for a non-object, a missing field, or a non-string value such as JSON
    /// null.
    /// </summary>
    private static string? Texto(JsonElement o, string campo) =>
        o.ValueKind == JsonValueKind.Object && o.TryGetProperty(campo, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    private List<LinhaDoLivro> Linhas(JsonElement[] arr, string operacao)
    {
        var linhas = new List<LinhaDoLivro>(arr.Length);
        foreach (var o in arr)
        {
            string? id = Texto(o, _tabela.ColunaId);
            // Rows without a string id are skipped silently.
            if (id == null) continue;
            long us;
            // A missing criado_em becomes "", which fails the regex. One bad timestamp therefore
            // turns the whole page into a network error.
            try { us = CriadoEmDoServidor.ParaMicrossegundos(Texto(o, "criado_em") ?? ""); }
            catch (Exception e) when (e is FormatException or OverflowException) { throw new ErroDeRedeDoLivro(operacao, e); }
            // A missing corpo or assinatura becomes an empty string rather than null.
            linhas.Add(new LinhaDoLivro(id, Texto(o, "corpo") ?? "", Texto(o, "assinatura") ?? "", us));
        }
        return linhas;
    }

    public async Task<IReadOnlyList<LinhaDoLivro>> IncrementaisAsync(long desdeUs, CursorDoLivro? apos, int limite, CancellationToken t) =>
        Linhas(await GetAsync(UrlIncrementais(desdeUs, apos, limite), "incrementais", t).ConfigureAwait(false), "incrementais");

    public async Task<IReadOnlyList<string>> IdsAsync(string? aposId, int limite, CancellationToken t) =>
        (await GetAsync(UrlIds(aposId, limite), "ids", t).ConfigureAwait(false)).Select(o => Texto(o, _tabela.ColunaId)).OfType<string>().ToList();

    public async Task<IReadOnlyList<LinhaDoLivro>> PorIdsAsync(IReadOnlyList<string> ids, CancellationToken t) =>
        ids.Count == 0 ? new List<LinhaDoLivro>() : Linhas(await GetAsync(UrlPorIds(ids), "porIds", t).ConfigureAwait(false), "porIds");

    public async Task<IReadOnlyList<LinhaDoLivro>> CompletaAsync(CursorDoLivro? apos, int limite, CancellationToken t) =>
        Linhas(await GetAsync(UrlCompleta(apos, limite), "completa", t).ConfigureAwait(false), "completa");

    public async Task<int> PublicarAsync(LinhaDoLivro meu, CancellationToken t)
    {
        // This throws before a token is fetched or any request is sent.
        if (!_tabela.Publica) throw new NotSupportedException("esta tabela nao e publicada por esta maquina");
        string url = _base + "/rest/v1/" + _tabela.Nome;
        try
        {
            using var req = Pedido(HttpMethod.Post, url, "publicar");
            // With this header the server ignores a row whose key already exists instead of
            // reporting a conflict, so republishing the same id does not fail.
            req.Headers.TryAddWithoutValidation("Prefer", "resolution=ignore-duplicates");
            var body = new JsonObject
            {
                ["id"] = meu.Id, ["user_id"] = _userId,
                ["conta_id"] = _contaId, ["corpo"] = meu.Corpo,
                ["assinatura"] = meu.Assinatura,
            };
            req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
            using var resp = await _http.SendAsync(req, t).ConfigureAwait(false);
            // The status is returned as is, and unlike GetAsync a non-success code does not throw,
            // so the caller has to interpret it.
            return (int)resp.StatusCode;
        }
        catch (ErroDeRedeDoLivro) { throw; }
        catch (OperationCanceledException) when (t.IsCancellationRequested) { throw; }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException or InvalidOperationException)
        { throw new ErroDeRedeDoLivro("publicar", e); }
    }
}
