using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace LorsaNex.Conta;

/// <summary>Um aparelho registrado na conta, como o registro o devolve.</summary>
internal sealed record AparelhoRegistrado(Guid ValvotraId, string Nome, string Apelido,
    string Plataforma, DateTimeOffset? CriadoEm, DateTimeOffset? VistoEm,
    string? ChavePublica = null, uint? Epoca = null)
{
    /// <summary>O material publicado, se houver e for válido. Nulo para aparelhos antigos (antes do
    /// E2EE) ou linhas corrompidas — e aí ninguém cifra para eles.</summary>
    internal LorsaNex.E2EE.MaterialPublico? Material
    {
        get
        {
            // Material needs both the key and the epoch. Either one missing, bad base64, or
            // PareceValida failing all yield null, never a partial material.
            if (ChavePublica is null || Epoca is not { } epoca) return null;
            byte[] chave;
            try { chave = Convert.FromBase64String(ChavePublica); }
            catch (FormatException) { return null; }
            // The id goes in the "d" form, lowercase with hyphens, the same text the row key has
            // in the filters below.
            var material = new LorsaNex.E2EE.MaterialPublico(ValvotraId.ToString("d"), chave, epoca);
            return material.PareceValida ? material : null;
        }
    }

    internal string NomeExibido => string.IsNullOrWhiteSpace(Apelido) ? Nome : Apelido;

    internal string PlataformaLegivel => Plataforma switch
    {
        "ios" => "iPhone",
        "android" => "Android",
        "windows" => "Windows",
        "mac" => "Mac",
        _ => Plataforma,
    };

    /// <summary>Plataforma, e de quando o aparelho foi visto por último.</summary>
    internal string Resumo(bool ehEstePc)
    {
        if (ehEstePc) return PlataformaLegivel + " · este PC";
        if (VistoEm is not { } visto) return PlataformaLegivel;
        // VistoEm is converted to local time before comparing with the local date. So "today" and
        // "yesterday" follow the user's calendar, not UTC.
        var dia = visto.ToLocalTime().Date;
        var hoje = DateTime.Now.Date;
        var quando = dia == hoje ? "visto hoje"
            : dia == hoje.AddDays(-1) ? "visto ontem"
            : $"visto em {dia:dd/MM}";
        return PlataformaLegivel + " · " + quando;
    }
}

/// <summary>
/// Tipo lets callers tell a retryable outage from a refusal without parsing the message.
/// </summary>
internal sealed class ErroDeRegistro(FalhaDeRegistro tipo, string mensagem) : Exception(mensagem)
{
    internal FalhaDeRegistro Tipo { get; } = tipo;
}

/// <summary>
/// Conversa com a tabela `aparelhos` do Supabase, pelo PostgREST nativo — mesmo contrato do
/// que o app faz. Cada consulta vai com o JWT do próprio aparelho: a RLS filtra pela conta
/// de quem pede, e o teto de aparelhos mora no banco (trigger). Nada de URL ou chave vai no
/// repositório: vêm de fora, por ambiente.
/// </summary>
internal sealed class RegistroDeAparelhos
{
    private readonly HttpClient _http;
    private readonly string _url;
    private readonly string _chave;

    /// <summary>As colunas de agora e de antes do material E2EE. Migração aberta: o pedido completo
    /// é tentado primeiro e, se o banco não tem as colunas, cai no básico — assim este dispositivo
    /// funciona tanto antes quanto depois da migração, sem ela nunca quebrar o registro.</summary>
    internal const string ColunasBasicas = "valvotra_id,nome,apelido,plataforma,criado_em,visto_em";
    internal const string ColunasComMaterial = "valvotra_id,nome,apelido,plataforma,criado_em,visto_em,chave_publica,epoca";
    internal const int LimiteDoApelido = 40;   // o mesmo teto da coluna no banco

    internal RegistroDeAparelhos(string url, string chavePublicavel, HttpClient? http = null)
    {
        // Dropping a trailing slash keeps the concatenated paths from becoming "//rest/v1/...".
        _url = url.TrimEnd('/');
        _chave = chavePublicavel;
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    }

    /// <summary>Upsert pela chave primária: primeira vez cria, depois apenas confirma o visto
    /// — o trigger de manutenção atualiza `visto_em` em qualquer UPDATE.</summary>
    internal async Task Registrar(Guid valvotraId, string nome, string plataforma, string accessToken, CancellationToken token = default)
    {
        // The row goes inside a one-element array, the bulk-insert shape the upsert header applies
        // to.
        var corpo = System.Text.Json.JsonSerializer.Serialize(new[] { new AparelhoParaGravar(valvotraId, nome, plataforma) }, RegistroJson.Default.AparelhoParaGravarArray);
        using var pedido = new HttpRequestMessage(HttpMethod.Post, _url + "/rest/v1/aparelhos");
        Autorizar(pedido, accessToken);
        // Se a linha já existe, os valores enviados se fundem a ela em vez de falhar.
        pedido.Headers.TryAddWithoutValidation("Prefer", "resolution=merge-duplicates,return=minimal");
        pedido.Content = new StringContent(corpo, Encoding.UTF8, "application/json");
        await Enviar(pedido, token);
    }

    /// <summary>
    /// Any Recusado from the full query triggers one retry with the basic columns. That covers a
    /// 4xx as well as an unreadable or incomplete listing. Indisponivel (network, timeout, 5xx) is
    /// never retried here.
    /// </summary>
    internal async Task<IReadOnlyList<AparelhoRegistrado>> Listar(string accessToken, CancellationToken token = default)
    {
        // Tenta com o material E2EE. Se o banco ainda não tem as colunas (migração não aplicada),
        // refaz com as colunas básicas — assim o registro nunca some por motivo de migração.
        try { return await Listar(accessToken, ColunasComMaterial, token); }
        catch (ErroDeRegistro ex) when (ex.Tipo == FalhaDeRegistro.Recusado) { return await Listar(accessToken, ColunasBasicas, token); }
    }

    private async Task<IReadOnlyList<AparelhoRegistrado>> Listar(string accessToken, string colunas, CancellationToken token)
    {
        // Ascending by criado_em is what ListagemCompleta relies on for oldest-first order.
        using var pedido = new HttpRequestMessage(HttpMethod.Get, _url + "/rest/v1/aparelhos?select=" + colunas + "&order=criado_em.asc");
        Autorizar(pedido, accessToken);
        return ListagemCompleta(await Enviar(pedido, token));
    }

    /// <summary>Listagem ou é completa ou é recusada: resposta ilegível, ou um aparelho sem
    /// identificação, nome ou plataforma, vira erro em vez de uma lista truncada em silêncio.</summary>
    internal static IReadOnlyList<AparelhoRegistrado> ListagemCompleta(string texto)
    {
        AparelhoLido[]? lidos;
        try { lidos = System.Text.Json.JsonSerializer.Deserialize(texto, RegistroJson.Default.AparelhoLidoArray); }
        catch (System.Text.Json.JsonException) { throw new ErroDeRegistro(FalhaDeRegistro.Recusado, "Resposta ilegível do registro de aparelhos."); }
        // One bad row rejects the whole listing: a null element, a missing or empty id, or a blank
        // name or platform. An empty array "[]" passes and gives an empty list, while a literal
        // "null" body is refused.
        if (lidos is null || lidos.Any(l => l?.ValvotraId is not { } id || id == Guid.Empty
                                       || string.IsNullOrWhiteSpace(l.Nome) || string.IsNullOrWhiteSpace(l.Plataforma)))
            throw new ErroDeRegistro(FalhaDeRegistro.Recusado, "Listagem de aparelhos incompleta.");
        // Ordem do pedido: antigo primeiro.
        return [.. lidos.Select(l => l!).ToArray().Select(l => new AparelhoRegistrado(l.ValvotraId, l.Nome, l.Apelido, l.Plataforma,
            l.CriadoEm, l.VistoEm, l.ChavePublica, EpocaValida(l.Epoca)))];
    }

    /// <summary>Época cabe em 32 bits sem sinal (0..4 294 967 295); fora disso, o material é
    /// tratado como ausente — nunca como época ajeitada.</summary>
    private static uint? EpocaValida(long? bruto) => bruto is >= 0 and <= uint.MaxValue ? (uint)bruto.Value : null;

    /// <summary>Publica a chave pública deste aparelho e a sua época (a privada não sai daqui).
    /// A RLS deixa cada aparelho atualizar apenas a própria linha.</summary>
    internal async Task PublicarMaterial(Guid valvotraId, string chavePublica, uint epoca, string accessToken, CancellationToken token = default)
    {
        var corpo = System.Text.Json.JsonSerializer.Serialize(new MaterialParaPublicar(chavePublica, epoca), RegistroJson.Default.MaterialParaPublicar);
        using var pedido = new HttpRequestMessage(new HttpMethod("PATCH"), _url + $"/rest/v1/aparelhos?valvotra_id=eq.{valvotraId}");
        Autorizar(pedido, accessToken);
        pedido.Headers.TryAddWithoutValidation("Prefer", "return=minimal");
        pedido.Content = new StringContent(corpo, Encoding.UTF8, "application/json");
        await Enviar(pedido, token);
    }

    /// <summary>Troca o apelido deste aparelho; vazio limpa o apelido. A RLS
    /// deixa cada aparelho atualizar só a si mesmo.</summary>
    internal async Task Renomear(Guid valvotraId, string? apelido, string accessToken, CancellationToken token = default)
    {
        // Trimming comes first so surrounding spaces don't use up the limit. For example, "  Sala
        // " becomes "Sala", and a 50-character apelido keeps its first 40 characters.
        var aparado = (apelido ?? string.Empty).Trim();
        if (aparado.Length > LimiteDoApelido) aparado = aparado[..LimiteDoApelido];
        // An empty result is sent as null, clearing the column. NomeExibido then falls back to
        // Nome.
        var corpo = System.Text.Json.JsonSerializer.Serialize(new ApelidoParaGravar(aparado.Length == 0 ? null : aparado), RegistroJson.Default.ApelidoParaGravar);
        using var pedido = new HttpRequestMessage(new HttpMethod("PATCH"), _url + $"/rest/v1/aparelhos?valvotra_id=eq.{valvotraId}");
        Autorizar(pedido, accessToken);
        pedido.Headers.TryAddWithoutValidation("Prefer", "return=minimal");
        pedido.Content = new StringContent(corpo, Encoding.UTF8, "application/json");
        await Enviar(pedido, token);
    }

    /// <summary>Remove o próprio registro. A RLS só permite apagar a própria linha.</summary>
    internal async Task Remover(Guid valvotraId, string accessToken, CancellationToken token = default)
    {
        using var pedido = new HttpRequestMessage(HttpMethod.Delete, _url + $"/rest/v1/aparelhos?valvotra_id=eq.{valvotraId}");
        Autorizar(pedido, accessToken);
        pedido.Headers.TryAddWithoutValidation("Prefer", "return=minimal");
        await Enviar(pedido, token);
    }

    /// <summary>
    /// apikey carries the publishable key. The Bearer token is the device's own JWT, which is what
    /// RLS filters on.
    /// </summary>
    private void Autorizar(HttpRequestMessage pedido, string accessToken)
    {
        pedido.Headers.TryAddWithoutValidation("apikey", _chave);
        pedido.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
    }

    private async Task<string> Enviar(HttpRequestMessage pedido, CancellationToken token)
    {
        HttpResponseMessage resposta;
        // TaskCanceledException covers both the caller's token and the 30-second client timeout.
        // Both surface as Indisponivel.
        try { resposta = await _http.SendAsync(pedido, token); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            throw new ErroDeRegistro(FalhaDeRegistro.Indisponivel, "Registro de aparelhos inacessível: " + ex.Message);
        }
        using (resposta)
        {
            // The body is read before the status is checked so a refusal can report the server's
            // text.
            var texto = await resposta.Content.ReadAsStringAsync(token);
            if (resposta.IsSuccessStatusCode) return texto;
            var status = (int)resposta.StatusCode;
            // The status splits failures for callers. 500 and above is Indisponivel, anything else
            // non-success is Recusado. Recusado also carries the server's body as its message when
            // there is one.
            throw status >= 500
                ? new ErroDeRegistro(FalhaDeRegistro.Indisponivel, $"O servidor respondeu {status}.")
                : new ErroDeRegistro(FalhaDeRegistro.Recusado, string.IsNullOrEmpty(texto) ? $"O servidor respondeu {status}." : texto);
        }
    }
}
