using System.Globalization;
using System.Net.Http;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorsaNex.Par;

/// Um servidor ICE tal como o emissor o devolve. TURN traz `usuario` e `credencial`;
/// STUN é um `Url` e basta.
internal sealed record ServidorIce(
    [property: JsonPropertyName("urls")]       IReadOnlyList<string> Urls,
    [property: JsonPropertyName("usuario")]    string?  Usuario,
    [property: JsonPropertyName("credencial")] string?  Credencial,
    [property: JsonPropertyName("expira_em")]  long     ExpiraEm);

/// O envelope de `GET /ice` no emissor. `expira_em` é do envelope — os servidores TURN têm o seu.
internal sealed record ConfiguracaoIce(
    [property: JsonPropertyName("expira_em")]  long                    ExpiraEm,
    [property: JsonPropertyName("servidores")] IReadOnlyList<ServidorIce> Servidores)
{
    /// Os que ainda valem. `0` é «não dado».
    internal IReadOnlyList<ServidorIce> Validos(DateTimeOffset agora)
    {
        long ms = agora.ToUnixTimeMilliseconds();
        var lista = new List<ServidorIce>();
        // A server expiry of 0 is always kept. Others are compared as Unix milliseconds.
        lista.AddRange(Servidores.Where(s => s.ExpiraEm == 0 || s.ExpiraEm > ms));
        return lista;
    }
}

/// Configuração ICE em DESENVOLVIMENTO: o próprio emissor, HTTP simples (sem mTLS).
/// O JSON é lido aqui, com `System.Text.Json`.
internal sealed class DevIceConfigProvider : IIceConfigProvider, IDisposable
{
    /// Margem de renovação, em milissegundos, antes do `expira_em`.
    private const long MargemMs = 30_000;

    private readonly Uri  _endereco;
    private readonly string _quem;
    private readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

    /// A última configuração obtida do emissor. Nula antes do primeiro GET.
    private ConfiguracaoIce? _cache;

    private readonly Lock _trava = new();

    internal DevIceConfigProvider(Uri endereco, string quem)
    {
        _endereco = endereco;
        _quem     = IdDoFio.Canonico(quem);
    }

    /// Devolve a configuração, renegociando ANTES de passar do `expira_em`.
    public async Task<ConfiguracaoIce> ObterAsync(CancellationToken cancelar)
    {
        ConfiguracaoIce? actual;
        // The lock covers only the read and the write of _cache. Concurrent callers may each send
        // a GET, and the last to finish wins.
        lock (_trava) actual = _cache;

        long agora = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Reuse only while the envelope expiry is over 30 s away: with expira_em 1_000_000 and now
        // 975_000, 1_005_000 is not below it, so this refetches. An envelope expira_em of 0 always
        // refetches here.
        if (actual is not null && actual.ExpiraEm > agora + MargemMs) return actual;

        // A relative URI replaces the base's last path segment unless the base ends with '/'.
        var url = new Uri(_endereco, $"ice?quem={Uri.EscapeDataString(_quem)}");
        using HttpResponseMessage resp = await _http.GetAsync(url, cancelar).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException(string.Create(CultureInfo.InvariantCulture,
                $"o emissor de ICE recusou: HTTP {(int)resp.StatusCode}"));

        await using Stream corpo = await resp.Content.ReadAsStreamAsync(cancelar)
            .ConfigureAwait(false);
        // A JSON null body throws. On any failure _cache keeps its previous value.
        ConfiguracaoIce nova = await JsonSerializer.DeserializeAsync<ConfiguracaoIce>(
                corpo, cancellationToken: cancelar).ConfigureAwait(false)
            ?? throw new InvalidOperationException("o emissor devolveu uma configuração ICE vazia");

        lock (_trava) _cache = nova;
        return nova;
    }

    public void Dispose() => _http.Dispose();
}
