using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

using Valvotra.Core.Visual;

namespace Valvotra.Core.Atualizacao;

/// <summary>Quem vai buscar a verdade: o manifesto e, no fim, o instalador.</summary>
public sealed class ClienteDeVersoes
{
    public const int TamanhoMaximoDoManifesto = 1024 * 1024;
    private readonly HttpClient _http;

    public ClienteDeVersoes(HttpMessageHandler? manipulador = null)
    {
        manipulador ??= new HttpClientHandler { UseCookies = false, AllowAutoRedirect = false };
        _http = new HttpClient(manipulador, disposeHandler: true)
        {
            Timeout = Timeout.InfiniteTimeSpan,
        };
    }

    /// <summary>Manifesto nunca passa do megabyte — se passar, alguém errou de
    /// URL — e, com ETag, a consulta quase sempre volta como “não mudou”: a
    /// maioria das pessoas nunca pede a atualização, e essa não pode custar nada.</summary>
    public async Task<RespostaDaConsulta> ConsultarAsync(Uri url, string? etag, CancellationToken ct)
    {
        if (url.Scheme != Uri.UriSchemeHttps)
        {
            throw new ErroDaAtualizacaoException("o manifesto precisa ser HTTPS");
        }

        using var tempo = CancellationTokenSource.CreateLinkedTokenSource(ct);
        tempo.CancelAfter(TimeSpan.FromSeconds(30));
        using var pedido = new HttpRequestMessage(HttpMethod.Get, url);
        if (!string.IsNullOrEmpty(etag) && EntityTagHeaderValue.TryParse(etag, out var valor))
        {
            pedido.Headers.IfNoneMatch.Add(valor);
        }

        using var r = await _http.SendAsync(pedido, HttpCompletionOption.ResponseHeadersRead, tempo.Token);
        if (r.StatusCode == HttpStatusCode.NotModified)
        {
            return new RespostaDaConsulta(Mudou: false, null, etag);
        }

        if (r.StatusCode != HttpStatusCode.OK)
        {
            throw new ErroDaAtualizacaoException($"o servidor de atualizações respondeu HTTP {(int)r.StatusCode}");
        }

        if (r.Content.Headers.ContentLength > TamanhoMaximoDoManifesto)
        {
            throw new ErroDaAtualizacaoException("manifesto grande demais");
        }

        await using var corpo = await r.Content.ReadAsStreamAsync(tempo.Token);
        using var memoria = new MemoryStream();
        var bloco = new byte[16384];
        int lidos;
        while ((lidos = await corpo.ReadAsync(bloco, tempo.Token)) > 0)
        {
            if (memoria.Length + lidos > TamanhoMaximoDoManifesto)
            {
                throw new ErroDaAtualizacaoException("manifesto grande demais");
            }

            memoria.Write(bloco, 0, lidos);
        }

        if (memoria.Length == 0)
        {
            throw new ErroDaAtualizacaoException("manifesto vazio");
        }

        return new RespostaDaConsulta(true, memoria.ToArray(), r.Headers.ETag?.ToString());
    }

    /// <summary>Baixa o instalador para o destino e só entrega o caminho depois
    /// de conferir o tamanho e o SHA-256 — instalador é executável, e executável
    /// que chega incompleto é pior que nenhum.</summary>
    public async Task<string> BaixarInstaladorAsync(
        InstaladorWindows instalador,
        string destino,
        Action<long, long>? progresso,
        CancellationToken ct)
    {
        if (!Uri.TryCreate(instalador.Url, UriKind.Absolute, out var url) || url.Scheme != Uri.UriSchemeHttps)
        {
            throw new ErroDaAtualizacaoException("o instalador precisa ser HTTPS");
        }

        // Já baixado e conferindo? Para. Não baixa duas vezes.
        if (File.Exists(destino) && ConfereCom(destino, instalador))
        {
            return destino;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
        // Baixa para arquivo parcial e troca no fim: se cair a conexão a meio,
        // não fica um “instalador.exe” pela metade para a próxima sessão achar.
        var parcial = destino + ".parcial";
        var jaBaixado = File.Exists(parcial) ? new FileInfo(parcial).Length : 0L;
        if (jaBaixado > instalador.Tamanho)
        {
            File.Delete(parcial);
            jaBaixado = 0;
        }

        if (jaBaixado < instalador.Tamanho)
        {
            using var pedido = new HttpRequestMessage(HttpMethod.Get, url);
            if (jaBaixado > 0)
            {
                pedido.Headers.Range = new RangeHeaderValue(jaBaixado, null);
            }

            using var r = await _http.SendAsync(pedido, HttpCompletionOption.ResponseHeadersRead, ct);
            var aPartirDo = 0L;
            bool anexar;
            if (r.StatusCode == HttpStatusCode.PartialContent && jaBaixado > 0)
            {
                var intervalo = r.Content.Headers.ContentRange;
                if (intervalo is null || intervalo.From != jaBaixado || intervalo.Length != instalador.Tamanho)
                {
                    // Servidor que ignora Range devolve 200 e o arquivo inteiro
                    // — nesse caso o certo é recomeçar do zero, não misturar.
                    throw new ErroDaAtualizacaoException("o servidor devolveu um pedaço diferente do pedido");
                }

                aPartirDo = jaBaixado;
                anexar = true;
            }
            else if (r.StatusCode == HttpStatusCode.OK)
            {
                anexar = false;
            }
            else
            {
                throw new ErroDaAtualizacaoException($"o download respondeu HTTP {(int)r.StatusCode}");
            }

            await using (var saida = new FileStream(parcial, anexar ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None))
            await using (var origem = await r.Content.ReadAsStreamAsync(ct))
            {
                var bloco = new byte[128 * 1024];
                var feito = aPartirDo;
                int lidos;
                while ((lidos = await origem.ReadAsync(bloco, ct)) > 0)
                {
                    feito += lidos;
                    if (feito > instalador.Tamanho)
                    {
                        throw new ErroDaAtualizacaoException("o download passou do tamanho declarado no manifesto");
                    }

                    await saida.WriteAsync(bloco.AsMemory(0, lidos), ct);
                    progresso?.Invoke(feito, instalador.Tamanho);
                }
            }
        }

        if (!ConfereCom(parcial, instalador))
        {
            File.Delete(parcial);
            throw new ErroDaAtualizacaoException("o instalador baixado não confere com o manifesto (tamanho ou sha256)");
        }

        File.Move(parcial, destino, overwrite: true);
        return destino;
    }

    public static bool ConfereCom(string arquivo, InstaladorWindows instalador)
    {
        try
        {
            if (new FileInfo(arquivo).Length != instalador.Tamanho)
            {
                return false;
            }

            return GerenciadorDeModelosVisuais.ShaStreaming(arquivo) == instalador.Sha256;
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
