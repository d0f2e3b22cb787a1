/*
 * Fetches the manifest envelope and artifact files over HTTPS. Each request goes through
 * AmbienteDeModelos.Endereco, so a configured local server can answer for the models host. Both
 * calls raise ErroDoDownloadException when the URL is not https or the response is not 2xx.
 * Redirects are disabled in the default handler, so a 3xx response also fails.
 */
namespace Valvotra.Core.Visual;

/// <summary>Provedor mínimo de artefatos remotos exigido pelo plano.</summary>
public sealed class ProvedorHttps : IProvedorDeModeloVisual
{
    private readonly AmbienteDeModelos _ambiente;
    private readonly HttpClient _http;

    public ProvedorHttps(AmbienteDeModelos ambiente, HttpClient? http = null)
    {
        _ambiente = ambiente;
        // The default client keeps no cookies and follows no redirects. Its two-hour timeout
        // covers the whole request, including large artifact bodies.
        _http = http ?? new HttpClient(new HttpClientHandler
                { UseCookies = false, AllowAutoRedirect = false, })
            { Timeout = TimeSpan.FromHours(2) };
    }
    // Um HttpRequestMessage não pode ser reenviado; cada envio monta um novo.
    private static HttpRequestMessage Pedido(Uri url) => new(HttpMethod.Get, url) { Content = null! };

    public async Task<byte[]> BytesDoEnvelopeAsync(CancellationToken ct)
    {
        // The scheme is checked on the configured URL, not on the rewritten address, so an http
        // local server is still accepted.
        if (_ambiente.UrlDoManifesto.Scheme != "https") throw new ErroDoDownloadException("manifesto precisa ser HTTPS");
        using var r = await _http.SendAsync(Pedido(_ambiente.Endereco(_ambiente.UrlDoManifesto)), ct);
        if (!r.IsSuccessStatusCode)
            throw new ErroDoDownloadException($"HTTP {(int)r.StatusCode} no manifesto");
        var bytes = await r.Content.ReadAsByteArrayAsync(ct);
        // An empty body is rejected here, before signature verification sees it.
        if (bytes.Length == 0) throw new ErroDoDownloadException("manifesto vazio");
        return bytes;
    }

    public async Task BaixarParaAsync(
        ArquivoDoArtefato arquivo, string destino, Action<double>? progresso,
        CancellationToken ct)
    {
        if (!Uri.TryCreate(arquivo.Url, UriKind.Absolute, out var url) || url.Scheme != "https")
            throw new ErroDoDownloadException("artefato precisa ser HTTPS");
        // ResponseHeadersRead returns once the headers arrive, so the body is streamed to disk
        // instead of being buffered in memory.
        using var r = await _http.SendAsync(Pedido(_ambiente.Endereco(url)), HttpCompletionOption.ResponseHeadersRead, ct);
        if (!r.IsSuccessStatusCode)
            throw new ErroDoDownloadException($"HTTP {(int)r.StatusCode} em {arquivo.RelativePath}");
        // Creates parent folders for nested relative paths inside the staging folder.
        Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
        await using var entrada = await r.Content.ReadAsStreamAsync(ct);
        await using var saida = File.Create(destino);
        var buffer = new byte[1024 * 1024];
        long total = 0; int n;
        while ((n = await entrada.ReadAsync(buffer, ct)) > 0)
        {
            await saida.WriteAsync(buffer.AsMemory(0, n), ct);
            total += n;
            // Reports the fraction of the declared size written so far. Nothing is reported when
            // SizeBytes is 0.
            if (arquivo.SizeBytes > 0) progresso?.Invoke((double)total / arquivo.SizeBytes);
        }
    }
}
