namespace Valvotra.Autorizacao;

using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// Envia a ÂNCORA do exportível ao servidor e lê o resultado do envio.
///
/// POR QUE É SEPARADO DO RECONCILIADOR
/// -----------------------------------
/// A âncora é o evento-memória do exportível, e ela precisa existir no servidor ANTES de qualquer
/// restauração poder pedir "os traspasses desde a âncora". Por isso este envio tem sua própria rota e seu próprio
/// resultado, em vez de reaproveitar o relatório da reconciliação.
///
/// MESMO ENVELOPE, MESMA ASSINATURA
/// --------------------------------
/// No servidor, a âncora é uma linha do mesmo tipo que TODAS as outras: <c>id</c> = id do evento,
/// <c>corpo</c> = canônico UTF-8, <c>assinatura</c> = a original do dono. Não há campo novo. Aqui ela viaja pelo
/// mesmo caminho de qualquer evento.
///
/// <c>user_id</c> é dado do chamador e só serve para conferir quem publica. Quem responde "bom" é o trigger do
/// servidor: ele recusa (SQLSTATE 23514, prefixo <c>raiz_da_conta:</c>) se o dono divergir. Este cliente espelha
/// isso, mas só como recado — a verdade mora no servidor.
///
/// CONFIRMAÇÃO POR LEITURA
/// -----------------------
/// Com <c>Prefer: resolution=ignore-duplicates</c>, uma resposta 2xx NÃO prova nada por si: pode significar
/// "já existia alguma coisa com esse id". Então toda resposta 2xx é confirmada lendo a linha de volta e comparando
/// <c>corpo</c> e <c>assinatura</c> campo a campo. Sem isso, duplicata divergente parecia sucesso.
/// </summary>
public sealed class PublicacaoDaAncora
{
    public sealed record Resposta(Resultado Resultado, string Detalhe);

    public enum Resultado { ACEITA, RECUSADA, INDISPONIVEL }

    // A CHAVE PUBLICÁVEL VEM DE FORA: o chamador injeta a chave e ela segue no header <c>apikey</c>.
    private string _chave;

    // Base do servidor (sem sufixo), usada pela leitura de confirmação.
    private readonly string _base;

    private readonly string _url;

    private readonly HttpClient _http;

    public PublicacaoDaAncora(string urlBase, string chavePublicavel, HttpClient? http = null)
    {
        _chave = chavePublicavel;
        // The trailing slash is trimmed so the path appended below never doubles it. The same
        // trimmed base feeds the confirmation read.
        _base = urlBase.TrimEnd('/');
        _url = urlBase.TrimEnd('/') + "/rest/v1/eventos_de_autorizacao";
        // When no client is supplied, the one created here is also handed to the confirmation
        // transport.
        _http = http ?? new HttpClient();
    }

    /// <summary>
    /// Envia a âncora e confirma pela leitura.
    ///
    /// <paramref name="userId"/> vai na linha como <c>user_id</c>; o servidor confere quem publica. A leitura
    /// de confirmação no fim desta função (<c>ConfirmarPorLeituraAsync</c>) detecta divergência entre o que foi
    /// enviado e o que ficou gravado.
    /// </summary>
    public async Task<Resposta> PublicarAsync(EventoP3 ancora, string contaId, string userId, string accessToken, CancellationToken t = default)
    {
        ArgumentNullException.ThrowIfNull(ancora);

        // Both values are assigned only inside the try. The catch returns, so they are always set
        // when classification runs.
        int status;
        string corpo;
        try
        {
            using HttpRequestMessage req = new(HttpMethod.Post, _url);
            // A chave publicável vai no header <c>apikey</c>; o token da sessão, em <c>Authorization</c>.
            req.Headers.TryAddWithoutValidation("apikey", _chave);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            // Duplicata é a norma quando a mesma âncora é reenviada. A resposta 2xx é só o primeiro passo;
            // a confirmação por leitura é o critério de "aceita".
            req.Headers.TryAddWithoutValidation("Prefer", "resolution=ignore-duplicates");

            // Besides id, corpo and assinatura, the row carries only user_id and conta_id for the
            // server to check.
            JsonObject linha = new()
            {
                ["id"] = EventoP3Canonico.Id(ancora),
                ["user_id"] = userId,
                ["conta_id"] = contaId,
                ["corpo"] = EventoP3Canonico.Canonico(ancora),
                ["assinatura"] = ancora.Assinatura,
            };
            req.Content = new StringContent(linha.ToJsonString(), Encoding.UTF8, "application/json");

            using HttpResponseMessage resp = await _http.SendAsync(req, t).ConfigureAwait(false);
            status = (int)resp.StatusCode;
            corpo = await resp.Content.ReadAsStringAsync(t).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Any exception ends up here, including cancellation of t and failures before the
            // request is sent. The method returns INDISPONIVEL instead of throwing.
            return new Resposta(Resultado.INDISPONIVEL, "sem resposta do servidor");
        }

        Resposta primeiro = Classificar(status, corpo);
        // A non-2xx result is returned as classified, with no confirmation read.
        if (primeiro.Resultado != Resultado.ACEITA) return primeiro;

        // Um 2xx pode ser "já existia", não "aceite novo" — a leitura de confirmação fecha o critério.
        return await ConfirmarPorLeituraAsync(ancora, contaId, userId, accessToken, t).ConfigureAwait(false);
    }

    private async Task<Resposta> ConfirmarPorLeituraAsync(EventoP3 ancora, string contaId, string userId,
        string accessToken, CancellationToken t)
    {
        string id = EventoP3Canonico.Id(ancora);

        IReadOnlyList<LinhaDoLivro> lidas;
        try
        {
            // The read reuses the same publishable key, access token and HttpClient as the POST.
            lidas = await new TransporteRestDoLivro(_base, _chave, () => accessToken, contaId, userId, _http)
                .PorIdsAsync([id], t).ConfigureAwait(false);
        }
        catch (ErroDeRedeDoLivro)
        {
            // Only ErroDeRedeDoLivro is mapped here. Any other exception from PorIdsAsync
            // propagates to the caller.
            return new Resposta(Resultado.INDISPONIVEL, "servidor aceitou; leitura de confirmação falhou");
        }

        // Returned rows with any other id are ignored.
        LinhaDoLivro? encontrada = lidas.FirstOrDefault(x => x.Id == id);
        if (encontrada is null)
            return new Resposta(Resultado.INDISPONIVEL, "servidor aceitou; âncora ainda não visível na leitura");

        // The comparison is ordinal and exact. A stored body that differs only in whitespace or
        // key order counts as a different row.
        if (!string.Equals(encontrada.Corpo, EventoP3Canonico.Canonico(ancora), StringComparison.Ordinal)
            || !string.Equals(encontrada.Assinatura, ancora.Assinatura, StringComparison.Ordinal))
        {
            // A divergent row is INDISPONIVEL, not RECUSADA. RECUSADA is reserved for the
            // trigger's raiz_da_conta refusal in Classificar.
            return new Resposta(Resultado.INDISPONIVEL, "servidor tem outra linha com o id da âncora");
        }

        return new Resposta(Resultado.ACEITA, "servidor aceitou a âncora (confirmada por leitura)");
    }

    /// <summary>Separada do HTTP para o teste cravar os casos sem rede.</summary>
    internal static Resposta Classificar(int status, string corpo)
    {
        // The range is inclusive, so 200 and 299 are both accepted.
        if (status >= 200 && status <= 299)
            return new Resposta(Resultado.ACEITA, "servidor aceitou a âncora");

        // O trigger é determinístico: recusa com o prefixo estável.
        string? sqlstate = null;
        string? mensagem = null;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(corpo);
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                sqlstate = Texto(doc.RootElement, "code");
                mensagem = Texto(doc.RootElement, "message");
            }
        }
        catch (JsonException) { }

        // A refusal needs both SQLSTATE 23514 and the raiz_da_conta: prefix. A 23514 with another
        // message falls through to INDISPONIVEL with "(23514)" appended. A refusal message longer
        // than 160 characters is cut to its first 160.
        if (sqlstate == "23514" && mensagem is not null && mensagem.StartsWith("raiz_da_conta:", StringComparison.Ordinal))
            return new Resposta(Resultado.RECUSADA, mensagem.Length > 160 ? mensagem[..160] : mensagem);

        // A body that is not JSON, or not an object, leaves sqlstate null, e.g. just "servidor
        // respondeu 503".
        return new Resposta(Resultado.INDISPONIVEL, $"servidor respondeu {status}" + (sqlstate is null ? "" : $" ({sqlstate})"));
    }

    /// <summary>
    /// Only string-valued properties count; a numeric "code" reads as null.
    /// </summary>
    private static string? Texto(JsonElement o, string campo)
        => o.TryGetProperty(campo, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
