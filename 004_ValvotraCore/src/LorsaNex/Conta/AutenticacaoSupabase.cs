using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorsaNex.Conta;

/// <summary>
/// Cliente HTTP fino do Supabase Auth: no Agent não há SDK, e o contrato
/// são quatro rotas REST. Aceita a URL e a chave publicável como argumento —
/// no servidor local de desenvolvimento ou no projeto hospedado, o código não
/// muda. Nunca usa a chave secreta: do lado do cliente só existe publicável.
/// </summary>
internal sealed class AutenticacaoSupabase
{
    private readonly HttpClient _http;
    private readonly string _url;
    private readonly string _chave;

    internal AutenticacaoSupabase(string url, string chavePublicavel, HttpClient? http = null)
    {
        // Trimmed so routes beginning with '/' never produce a double slash.
        _url = url.TrimEnd('/');
        _chave = chavePublicavel;
        // The 30-second timeout applies only to the client created here. A supplied client keeps
        // its own settings.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    }

    /// <summary>
    /// Solicita o cadastro. Com a confirmação de e-mail ativa (padrão), o
    /// Auth cria o usuário e devolve a conta sem sessão: lança
    /// <see cref="FalhaDeAutenticacao.PrecisaConfirmarEmail"/> e a tela segue
    /// para a confirmação por código. Se a confirmação estiver desligada no
    /// projeto, devolve o id do usuário e a tela entra direto.
    /// </summary>
    internal async Task<string> Cadastrar(string email, string senha, CancellationToken token = default)
    {
        var resposta = await Pedir(
            "/auth/v1/signup",
            JsonSerializer.Serialize(new PedidoSenha(email, senha), ContaJson.Default.PedidoSenha),
            token);

        // Only the presence of an access token tells an immediate session apart from a pending
        // confirmation. Without a user id, the result is an empty string.
        if (!String.IsNullOrEmpty(resposta.AccessToken))
            return resposta.User?.Id ?? String.Empty;

        throw new ErroDeAutenticacao(
            FalhaDeAutenticacao.PrecisaConfirmarEmail,
            "Conta criada. Confirme o e-mail com o código de seis dígitos que enviamos.");
    }

    /// <summary>Troca o código de seis dígitos do e-mail por uma sessão.</summary>
    internal Task<SessaoValvotra> ConfirmarEmail(string email, string codigo, CancellationToken token = default) =>
        PedirSessao(
            "/auth/v1/verify",
            JsonSerializer.Serialize(
                new PedidoVerificar("signup", email, codigo), ContaJson.Default.PedidoVerificar),
            token);

    /// <summary>Reenvia o e-mail de confirmação do cadastro.</summary>
    internal async Task Reenviar(string email, CancellationToken token = default)
    {
        await Pedir(
            "/auth/v1/resend",
            JsonSerializer.Serialize(
                new PedidoReenviar("signup", email), ContaJson.Default.PedidoReenviar),
            token);
    }

    internal Task<SessaoValvotra> Entrar(string email, string senha, CancellationToken token = default) =>
        PedirSessao(
            "/auth/v1/token?grant_type=password",
            JsonSerializer.Serialize(new PedidoSenha(email, senha), ContaJson.Default.PedidoSenha),
            token);

    internal Task<SessaoValvotra> Renovar(string refreshToken, CancellationToken token = default) =>
        PedirSessao(
            "/auth/v1/token?grant_type=refresh_token",
            JsonSerializer.Serialize(
                new PedidoRefresh(refreshToken), ContaJson.Default.PedidoRefresh),
            token);

    /// <summary>
    /// Hora do servidor guardada no último cabeçalho <c>Date</c>, se houve
    /// alguma resposta. Vale para julgar o relógio da máquina quando a conta
    /// recusa a sessão — relógio adiantado faz o Auth achar o JWT expirado.
    /// </summary>
    internal DateTimeOffset? UltimaHoraDoServidor { get; private set; }

    private async Task<SessaoValvotra> PedirSessao(string caminho, string corpo, CancellationToken token)
    {
        var resposta = await Pedir(caminho, corpo, token);

        // Both tokens are required. A session without a refresh token could not be passed to
        // Renovar later.
        if (String.IsNullOrEmpty(resposta.AccessToken) || String.IsNullOrEmpty(resposta.RefreshToken))
            throw new ErroDeAutenticacao(
                FalhaDeAutenticacao.Recusado, "O servidor respondeu sem tokens de sessão.");

        // Sem user.id na resposta, o sub do JWT é o identificador que resta —
        // é o mesmo UID.
        var usuario = resposta.User?.Id
                      ?? SubDoJwt(resposta.AccessToken)
                      ?? throw new ErroDeAutenticacao(
                          FalhaDeAutenticacao.Recusado, "Não foi possível identificar o usuário na sessão recebida.");

        return new SessaoValvotra(
            usuario,
            resposta.AccessToken,
            resposta.RefreshToken,
            DateTimeOffset.UtcNow.AddSeconds(resposta.ExpiresIn > 0 ? resposta.ExpiresIn : 3600));
    }

    private async Task<RespostaAuth> Pedir(string caminho, string corpo, CancellationToken token)
    {
        using var pedido = new HttpRequestMessage(HttpMethod.Post, _url + caminho);
        pedido.Headers.Add("apikey", _chave);
        pedido.Content = new StringContent(corpo, System.Text.Encoding.UTF8, "application/json");

        HttpResponseMessage resposta;
        try
        {
            resposta = await _http.SendAsync(pedido, token);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            // An HttpClient timeout surfaces as TaskCanceledException, so it is reported like a
            // lost connection, with status 0 and the exception type as the code.
            throw new ErroDeAutenticacao(
                FalhaDeAutenticacao.Indisponivel,
                "Servidor de conta inacessível: " + e.Message,
                MotivoDaFalhaDeEntrada.SemConexao,
                0,
                e.GetType().Name);
        }

        // The body is read before the status check because error responses carry the JSON that
        // LerErro parses.
        var conteudo = await resposta.Content.ReadAsStringAsync(token);

        // A hora do servidor é o que julga o relógio do cliente: só a de uma
        // resposta aceita fica guardada.
        if (resposta.IsSuccessStatusCode)
            UltimaHoraDoServidor = resposta.Headers.Date;

        if (!resposta.IsSuccessStatusCode)
        {
            var codigoBruto = (int)resposta.StatusCode;
            ErroSupabase? erroServidor = LerErro(conteudo);
            // ErrorCode wins over Error. An unreadable body leaves an empty code, so
            // classification then rests on the status alone.
            var codigoDoErro = erroServidor?.ErrorCode ?? erroServidor?.Error ?? "";
            var motivo = ClassificacaoDaEntrada.Classificar(
                codigoBruto, codigoDoErro,
                erroServidor?.ErrorDescription ?? erroServidor?.Msg);
            throw new ErroDeAutenticacao(
                ClassificarErro(
                    codigoBruto,
                    motivo),
                MensagemDoErro(erroServidor, codigoBruto),
                motivo,
                codigoBruto,
                codigoDoErro);
        }

        try
        {
            // A body of literal JSON null deserializes to null and is treated as a refusal.
            return JsonSerializer.Deserialize(conteudo, ContaJson.Default.RespostaAuth)
                   ?? throw new ErroDeAutenticacao(FalhaDeAutenticacao.Recusado, "Resposta vazia.");
        }
        catch (JsonException)
        {
            throw new ErroDeAutenticacao(FalhaDeAutenticacao.Recusado, "Resposta ilegível do servidor de conta.");
        }
    }

    /// <summary>
    /// Arm order matters. Any 5xx is Indisponivel before the reason is looked at, and rate limiting
    /// is reported as unavailable rather than refused.
    /// </summary>
    private static FalhaDeAutenticacao ClassificarErro(int codigo, MotivoDaFalhaDeEntrada motivo) => (codigo, motivo) switch
    {
        _ when codigo >= 500 => FalhaDeAutenticacao.Indisponivel,
        (_, MotivoDaFalhaDeEntrada.EmailNaoConfirmado) => FalhaDeAutenticacao.PrecisaConfirmarEmail,
        (_, MotivoDaFalhaDeEntrada.MuitasTentativas) => FalhaDeAutenticacao.Indisponivel,
        _ => FalhaDeAutenticacao.Recusado
    };

    private static ErroSupabase? LerErro(string corpo)
    {
        try
        {
            return JsonSerializer.Deserialize(corpo, ContaJson.Default.ErroSupabase);
        }
        catch (JsonException)
        {
            // Non-JSON error bodies yield null instead of throwing, so the status code still
            // produces an error.
            return null;
        }
    }

    private static string MensagemDoErro(ErroSupabase? erro, int codigo)
    {
        // Msg is preferred, then ErrorDescription, then Error. If none has text, the message falls
        // back to the numeric status.
        var descricao = erro?.Msg ?? erro?.ErrorDescription ?? erro?.Error;
        return String.IsNullOrWhiteSpace(descricao) ? $"O servidor de conta respondeu {codigo}." : descricao;
    }

    private static string? SubDoJwt(string jwt)
    {
        try
        {
            var partes = jwt.Split('.');
            // Fewer than two segments means no payload to read.
            if (partes.Length < 2)
                return null;

            // Maps the base64url alphabet back to standard base64 so Convert.FromBase64String
            // accepts the JWT payload.
            var payload = partes[1].Replace('-', '+').Replace('_', '/');
            // Base64url drops the '=' padding, and Convert needs the length to be a multiple of
            // four. A 10-character payload gets (4 - 2) % 4 = 2 padding characters, giving 12; a
            // 12-character one gets (4 - 0) % 4 = 0.
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');

            using var documento = JsonDocument.Parse(Convert.FromBase64String(payload));
            return documento.RootElement.TryGetProperty("sub", out var sub) ? sub.GetString() : null;
        }
        catch (Exception e) when (e is FormatException or JsonException)
        {
            return null;
        }
    }
}

internal sealed record RespostaAuth(
    [property: JsonPropertyName("access_token")] string AccessToken,
    [property: JsonPropertyName("refresh_token")] string RefreshToken,
    [property: JsonPropertyName("expires_in")] int ExpiresIn,
    [property: JsonPropertyName("user")] UsuarioAuth User);

internal sealed record UsuarioAuth([property: JsonPropertyName("id")] string Id, [property: JsonPropertyName("email")] string Email);

internal sealed record PedidoSenha(
    [property: JsonPropertyName("email")] string Email, [property: JsonPropertyName("password")] string Password);

internal sealed record PedidoVerificar(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("token")] string Token);

internal sealed record PedidoReenviar(
    [property: JsonPropertyName("type")] string Type, [property: JsonPropertyName("email")] string Email);

internal sealed record PedidoRecuperacao([property: JsonPropertyName("email")] string Email);

internal sealed record PedidoRefresh([property: JsonPropertyName("refresh_token")] string RefreshToken);
