namespace LorsaNex.Par;

using System;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using LorsaNex.Conta;

/// <summary>
/// O provedor de ICE: pede os servidores STUN e TURN ao servidor do Valvotra, autenticado pela
/// sessão do agente. A configuração recebida fica guardada até <see cref="MargemMs"/> antes de expirar.
/// </summary>
internal sealed class ProvedorDeIceDoValvotra : IIceConfigProvider, IDisposable
{
    private const long MargemMs = 30_000;

    private readonly Uri _endereco;
    private readonly string _quem;
    private readonly Func<CancellationToken, Task<string>> _accessToken;
    private readonly HttpClient _http;
    private readonly bool _meuHttp;

    private ConfiguracaoIce? _cache;
    private readonly Lock _trava = new();

    internal ProvedorDeIceDoValvotra(Uri endereco, string quem, Func<CancellationToken, Task<string>> accessToken,
        HttpMessageHandler? transporte = null)
    {
        _endereco = endereco;
        _quem = IdDoFio.Canonico(quem);
        _accessToken = accessToken;
        // Com transporte próprio (os testes), o HttpClient não é dono do handler e não o descarta.
        _meuHttp = transporte is null;
        _http = transporte is not null
            ? new HttpClient(transporte, false) { Timeout = TimeSpan.FromSeconds(10) }
            : new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
    }

    /// <summary>
    /// Reads the cached value under the lock, then fetches without holding it, so concurrent
    /// callers may each fetch and the last one to finish replaces the cache.
    /// </summary>
    public async Task<ConfiguracaoIce> ObterAsync(CancellationToken cancelar)
    {
        ConfiguracaoIce? guardada;
        lock (_trava) guardada = _cache;
        var agora = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // ExpiraEm is compared as Unix milliseconds. With 20,000 ms of life left, which is under
        // the 30,000 ms margin, a new fetch is made.
        if (guardada is not null && guardada.ExpiraEm > agora + MargemMs) return guardada;

        // O agente manda o token da sessão como Bearer.
        var t = await _accessToken(cancelar).ConfigureAwait(false);
        // An empty token fails here, before any request is sent.
        if (string.IsNullOrEmpty(t)) throw new ErroDeIce("sem sessão do Valvotra para pedir a configuração de ICE");

        var url = new Uri(_endereco.AbsoluteUri + "?quem=" + Uri.EscapeDataString(_quem));
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", t);
        // Signing is optional. Without it, only the Bearer header is sent.
        var cabAssinados = Assinar(t); cabAssinados?.Aplicar(req);
        using var resp = await _http.SendAsync(req, cancelar).ConfigureAwait(false);
        // Only a 403 clears the cache, so TemGuardada becomes false. Other failures leave the
        // previous configuration cached.
        if (resp.StatusCode == HttpStatusCode.Forbidden)
        {
            // O servidor recusou: não é feature deste plano. A configuração guardada é descartada.
            Descartar();
            throw new ErroDeIce("o serviço de ICE recusou: HTTP 403 (plano)") { RecusaDoPlano = true };
        }
        if (!resp.IsSuccessStatusCode)
            throw new ErroDeIce(string.Create(CultureInfo.InvariantCulture, $"o serviço de ICE recusou: HTTP {(int)resp.StatusCode}"));

        await using var raw = await resp.Content.ReadAsStreamAsync(cancelar).ConfigureAwait(false);
        ConfiguracaoIce? cfg;
        try { cfg = await JsonSerializer.DeserializeAsync<ConfiguracaoIce>(raw, cancellationToken: cancelar).ConfigureAwait(false); }
        catch (JsonException) { throw new ErroDeIce("o serviço de ICE devolveu uma resposta ilegível"); }
        // A null body or an empty server list is rejected and never cached.
        if (cfg is null || cfg.Servidores is null || cfg.Servidores.Count == 0)
            throw new ErroDeIce("o serviço de ICE devolveu uma configuração vazia");

        lock (_trava) _cache = cfg;
        return cfg;
    }

    /// <summary>Assina o pedido da configuração de ICE (e-mail + quem → cabeçalhos). Sem ele não há cabeçalho, e o pedido vai igual ao de sempre.</summary>
    internal Func<string, string, CabecalhosDoPedido?>? AssinarPedido
    {
        get; init;
    }

    private CabecalhosDoPedido? Assinar(string token)
    {
        if (AssinarPedido is null) return null;
        try
        {
            // O e-mail do pedido é o `sub` do JWT.
            var nome = AmbienteComercialDeTeste.CargaDoJwt(token);
            // If there is no string `sub` claim, no signature headers are added.
            var email = nome is { } n && n.TryGetProperty("sub", out var s) && s.ValueKind == JsonValueKind.String
                ? s.GetString()
                : null;
            return string.IsNullOrEmpty(email) ? null : AssinarPedido(email, _quem);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            return null;
        }
    }

    internal void Descartar()
    {
        lock (_trava) _cache = null;
    }

    /// <summary>Há uma configuração guardada?</summary>
    internal bool TemGuardada
    {
        get
        {
            lock (_trava)
                return _cache != null;
        }
    }

    public void Dispose()
    {
        // A handler passed in by the caller is never disposed here.
        if (_meuHttp) _http.Dispose();
    }
}

internal sealed class ErroDeIce : Exception
{
    public ErroDeIce(string mensagem) : base(mensagem) { }

    /// <summary>O Valvotra recusou dar os servidores de ICE (HTTP 403): não é feature deste plano.</summary>
    internal bool RecusaDoPlano { get; init; }
}
