using System.Net;
using System.Text;
using System.Text.Json;
using Valvotra.Core.Apresentacao;

namespace LorsaNex.Conta;

/// <summary>
/// Cliente HTTP fino das funções do plano no Supabase: o plano da conta, os aparelhos que o plano mantém,
/// a escolha dos aparelhos, o teste gratuito e a pergunta do uso remoto. São funções do banco
/// (PostgREST, <c>/rest/v1/rpc/&lt;nome&gt;</c>) chamadas com o token do usuário; o servidor decide, aqui só se
/// lê a resposta. Como em <see cref="AutenticacaoSupabase"/>, só a chave publicável.
/// </summary>
/// <remarks>
/// As funções: <c>meu_plano</c>, <c>meus_aparelhos_no_plano</c>, <c>escolher_meus_aparelhos</c>
/// (<c>{ids}</c>), <c>ativar_teste</c> e <c>trocar_plano_do_teste</c> (<c>{plano}</c>),
/// <c>pode_usar_remoto</c> (<c>{valvotra_id}</c>). Função ausente no servidor (404) é o servidor antigo:
/// <see cref="FalhaDaConsultaDoPlano.AindaNaoDisponivel"/>.
/// </remarks>
internal sealed class AssinaturaSupabase
{
    private readonly HttpClient _http;
    private readonly string _url;
    private readonly string _chave;

    internal AssinaturaSupabase(string url, string chavePublicavel, HttpClient? http = null)
    {
        _url = url.TrimEnd('/');
        _chave = chavePublicavel;
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    }

    /// <summary>O plano da conta e a situação do teste gratuito.</summary>
    internal async Task<DadosDoPlano> ConsultarAsync(string token, CancellationToken ct = default)
    {
        using var doc = await ChamarAsync("meu_plano", token, "{}", ct).ConfigureAwait(false);
        try
        {
            var raiz = doc.RootElement;
            var r = raiz.GetProperty("resumo");
            var resumo = new ResumoDoPlano(
                Texto(r, "plano") ?? PlanoEAssinatura.Gratuito,
                Texto(r, "status") ?? "",
                Texto(r, "origem") ?? "",
                Inteiro(r, "aparelhos"),
                Logico(r, "uso_remoto"),
                Data(r, "valido_ate"),
                Texto(r, "provedor_da_assinatura"),
                Texto(r, "status_da_assinatura"),
                Data(r, "cancelamento_em"),
                r.TryGetProperty("valor_centavos", out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : null,
                Texto(r, "periodo"),
                Logico(r, "confirmacao_pendente"));
            var t = raiz.GetProperty("teste");
            var teste = new SituacaoDoTeste(
                Logico(t, "elegivel"),
                Texto(t, "motivo") ?? "",
                Logico(t, "em_teste"),
                Texto(t, "plano"),
                Data(t, "termina_em"),
                Inteiro(t, "dias_de_teste") ?? 0);
            return new DadosDoPlano(Logico(raiz, "modelo_comercial_ativo"), resumo, teste);
        }
        catch (Exception e) when (e is KeyNotFoundException or InvalidOperationException or FormatException)
        {
            throw new ErroDaAssinatura(FalhaDaConsultaDoPlano.Recusado, "Resposta do plano ilegível: " + e.Message);
        }
    }

    /// <summary>Os aparelhos da conta e a situação de cada um no plano.</summary>
    internal async Task<IReadOnlyList<AparelhoNoPlano>> MeusAparelhosNoPlanoAsync(
        string token, CancellationToken ct = default)
    {
        using var doc = await ChamarAsync("meus_aparelhos_no_plano", token, "{}", ct).ConfigureAwait(false);
        try
        {
            var lista = new List<AparelhoNoPlano>();
            foreach (var a in doc.RootElement.EnumerateArray())
                lista.Add(new AparelhoNoPlano(
                    Guid.Parse(Texto(a, "valvotra_id") ?? ""),
                    Texto(a, "nome") ?? "",
                    Texto(a, "apelido"),
                    Texto(a, "plataforma"),
                    Data(a, "visto_em"),
                    Logico(a, "ativo"),
                    Texto(a, "motivo"),
                    Logico(a, "escolhido"),
                    Inteiro(a, "limite") ?? 0,
                    Logico(a, "precisa_escolher")));
            return lista;
        }
        catch (Exception e) when (e is InvalidOperationException or FormatException)
        {
            throw new ErroDaAssinatura(FalhaDaConsultaDoPlano.Recusado, "Lista de aparelhos ilegível: " + e.Message);
        }
    }

    /// <summary>Grava quais aparelhos continuam no plano. O servidor recusa a escolha acima do limite.</summary>
    internal async Task EscolherMeusAparelhosAsync(
        string token, IReadOnlyCollection<Guid> ids, CancellationToken ct = default)
    {
        var corpo = Corpo(w =>
        {
            w.WriteStartArray("ids");
            foreach (var id in ids) w.WriteStringValue(id.ToString("d"));
            w.WriteEndArray();
        });
        using var _ = await ChamarAsync("escolher_meus_aparelhos", token, corpo, ct).ConfigureAwait(false);
    }

    /// <summary>Ativa o teste gratuito no plano escolhido — só no aceite explícito da tela.</summary>
    internal Task<ResultadoDoTeste> AtivarTesteAsync(string token, string plano, CancellationToken ct = default) =>
        PedidoDoTesteAsync("ativar_teste", token, plano, ct);

    /// <summary>Troca o plano do teste em andamento; o prazo não muda.</summary>
    internal Task<ResultadoDoTeste> TrocarPlanoDoTesteAsync(string token, string plano, CancellationToken ct = default) =>
        PedidoDoTesteAsync("trocar_plano_do_teste", token, plano, ct);

    /// <summary>
    /// Pergunta se este aparelho pode usar o canal remoto. <paramref name="agora"/> é a hora em que a resposta
    /// foi recebida — dela conta a validade. Falhas saem como <see cref="ErroDaPerguntaDoUsoRemoto"/>.
    /// </summary>
    internal async Task<RespostaDoUsoRemoto> PerguntarUsoRemotoAsync(
        string token, Guid valvotraId, DateTimeOffset agora, CancellationToken ct = default)
    {
        var corpo = Corpo(w => w.WriteString("valvotra_id", valvotraId.ToString("d")));
        JsonDocument doc;
        try { doc = await ChamarAsync("pode_usar_remoto", token, corpo, ct).ConfigureAwait(false); }
        catch (ErroDaAssinatura erro) { throw new ErroDaPerguntaDoUsoRemoto(ParaFalhaDoUsoRemoto(erro.Falha), erro.Message); }
        using (doc)
        {
            var r = doc.RootElement;
            if (r.ValueKind != JsonValueKind.Object || !r.TryGetProperty("permitido", out var p)
                || p.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                throw new ErroDaPerguntaDoUsoRemoto(FalhaDaPerguntaDoUsoRemoto.Recusada, "Resposta do uso remoto ilegível.");
            return new RespostaDoUsoRemoto(
                p.GetBoolean(),
                Texto(r, "motivo"),
                Texto(r, "plano"),
                Inteiro(r, "aparelhos_na_conta"),
                Inteiro(r, "limite"),
                Logico(r, "precisa_escolher"),
                agora);
        }
    }

    /// <summary>A falha da consulta do plano, na língua da pergunta do uso remoto.</summary>
    internal static FalhaDaPerguntaDoUsoRemoto ParaFalhaDoUsoRemoto(FalhaDaConsultaDoPlano falha) => falha switch
    {
        FalhaDaConsultaDoPlano.SemConexao or FalhaDaConsultaDoPlano.Rede => FalhaDaPerguntaDoUsoRemoto.SemConexao,
        FalhaDaConsultaDoPlano.SessaoRecusada or FalhaDaConsultaDoPlano.SemSessao => FalhaDaPerguntaDoUsoRemoto.SemSessao,
        FalhaDaConsultaDoPlano.AindaNaoDisponivel => FalhaDaPerguntaDoUsoRemoto.FuncaoInexistente,
        _ => FalhaDaPerguntaDoUsoRemoto.Recusada,
    };

    private async Task<ResultadoDoTeste> PedidoDoTesteAsync(string funcao, string token, string plano, CancellationToken ct)
    {
        var corpo = Corpo(w => w.WriteString("plano", plano));
        using var doc = await ChamarAsync(funcao, token, corpo, ct).ConfigureAwait(false);
        var r = doc.RootElement;
        if (r.ValueKind != JsonValueKind.Object)
            throw new ErroDaAssinatura(FalhaDaConsultaDoPlano.Recusado, "Resposta do teste ilegível.");
        return new ResultadoDoTeste(Logico(r, "ok"), Texto(r, "motivo"));
    }

    /// <summary>Chama a função e devolve o corpo; toda falha sai como <see cref="ErroDaAssinatura"/>.</summary>
    private async Task<JsonDocument> ChamarAsync(string funcao, string token, string corpo, CancellationToken ct)
    {
        using var pedido = new HttpRequestMessage(HttpMethod.Post, _url + "/rest/v1/rpc/" + funcao);
        pedido.Headers.Add("apikey", _chave);
        pedido.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        pedido.Content = new StringContent(corpo, Encoding.UTF8, "application/json");

        HttpResponseMessage resposta;
        string conteudo;
        try
        {
            resposta = await _http.SendAsync(pedido, ct).ConfigureAwait(false);
            conteudo = await resposta.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException)
        {
            throw new ErroDaAssinatura(FalhaDaConsultaDoPlano.SemConexao, "Servidor do plano inacessível: " + e.Message);
        }

        using (resposta)
        {
            if (!resposta.IsSuccessStatusCode)
            {
                var falha = resposta.StatusCode switch
                {
                    HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => FalhaDaConsultaDoPlano.SessaoRecusada,
                    HttpStatusCode.NotFound => FalhaDaConsultaDoPlano.AindaNaoDisponivel,
                    >= HttpStatusCode.InternalServerError => FalhaDaConsultaDoPlano.SemConexao,
                    _ => FalhaDaConsultaDoPlano.Recusado,
                };
                throw new ErroDaAssinatura(falha, $"{funcao}: HTTP {(int)resposta.StatusCode} {conteudo}");
            }
            try { return JsonDocument.Parse(string.IsNullOrWhiteSpace(conteudo) ? "null" : conteudo); }
            catch (JsonException e)
            {
                throw new ErroDaAssinatura(FalhaDaConsultaDoPlano.Recusado, $"{funcao}: resposta ilegível ({e.Message})");
            }
        }
    }

    private static string Corpo(Action<Utf8JsonWriter> campos)
    {
        using var memoria = new MemoryStream();
        using (var w = new Utf8JsonWriter(memoria))
        {
            w.WriteStartObject();
            campos(w);
            w.WriteEndObject();
        }
        return Encoding.UTF8.GetString(memoria.ToArray());
    }

    private static string? Texto(JsonElement e, string nome) =>
        e.TryGetProperty(nome, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static bool Logico(JsonElement e, string nome) =>
        e.TryGetProperty(nome, out var v) && v.ValueKind == JsonValueKind.True;

    private static int? Inteiro(JsonElement e, string nome) =>
        e.TryGetProperty(nome, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : null;

    private static DateTimeOffset? Data(JsonElement e, string nome) =>
        e.TryGetProperty(nome, out var v) && v.ValueKind == JsonValueKind.String ? v.GetDateTimeOffset() : null;
}

/// <summary>Uma consulta do plano sem resposta; <see cref="Falha"/> diz por quê.</summary>
internal sealed class ErroDaAssinatura : Exception
{
    internal ErroDaAssinatura(FalhaDaConsultaDoPlano falha, string mensagem) : base(mensagem) => Falha = falha;

    internal FalhaDaConsultaDoPlano Falha { get; }
}

/// <summary>A pergunta do uso remoto sem resposta; <see cref="Falha"/> diz por quê.</summary>
internal sealed class ErroDaPerguntaDoUsoRemoto : Exception
{
    internal ErroDaPerguntaDoUsoRemoto(FalhaDaPerguntaDoUsoRemoto falha, string mensagem) : base(mensagem) => Falha = falha;

    internal FalhaDaPerguntaDoUsoRemoto Falha { get; }
}

/// <summary>O que o servidor respondeu à ativação ou à troca do teste; <see cref="Motivo"/> quando recusou.</summary>
internal sealed record ResultadoDoTeste(bool Ok, string? Motivo);
