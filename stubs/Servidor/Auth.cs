// Substituto do Supabase Auth (GoTrue): /auth/v1/signup, verify, resend, token (password e
// refresh_token), recover, user (GET/PUT) e logout?scope=local. Contas de verdade: senha guardada
// como PBKDF2-SHA256 com sal, JWT HS256 assinado com o segredo do servidor (1 h), refresh token de
// uso único. O código de seis dígitos do e-mail vai para o correio de saída (correio.jsonl); nada é
// confirmado sozinho.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Valvotra.Servidor;

internal sealed record Chamador(string UserId, string Email, string SessaoId, DateTimeOffset ExpiraEm);

internal sealed class Auth(Estado estado)
{
    internal const int ValidadeS = 3600;
    private const int Iteracoes = 100_000;
    private static readonly TimeSpan ValidadeDoCodigo = TimeSpan.FromHours(1);

    internal static IResult Erro(int status, string codigo, string mensagem) =>
        Results.Json(new JsonObject
        {
            ["code"] = status,
            ["error_code"] = codigo,
            ["msg"] = mensagem,
        }, statusCode: status);

    private static IResult ErroDeConcessao(string codigo, string descricao) =>
        Results.Json(new JsonObject
        {
            ["error"] = "invalid_grant",
            ["error_code"] = codigo,
            ["error_description"] = descricao,
            ["msg"] = descricao,
        }, statusCode: 400);

    internal void Mapear(WebApplication app)
    {
        // Any non-empty apikey header passes and its value is never compared. Supabase rejects
        // keys that do not match the project.
        var g = app.MapGroup("/auth/v1").AddEndpointFilter(async (ctx, next) =>
            string.IsNullOrEmpty(ctx.HttpContext.Request.Headers["apikey"])
                ? Erro(401, "no_api_key", "No API key found in request")
                : await next(ctx));

        g.MapPost("/signup", async (HttpRequest r) => Cadastrar(await Corpo(r)));
        g.MapPost("/verify", async (HttpRequest r) => Verificar(await Corpo(r)));
        g.MapPost("/resend", async (HttpRequest r) => Reenviar(await Corpo(r)));
        g.MapPost("/recover", async (HttpRequest r) => Recuperar(await Corpo(r)));
        g.MapPost("/token", async (HttpRequest r, string? grant_type) => grant_type switch
        {
            "password" => Entrar(await Corpo(r)),
            "refresh_token" => Renovar(await Corpo(r)),
            _ => Erro(400, "validation_failed", "unsupported_grant_type"),
        });
        g.MapGet("/user", (HttpRequest r) => Quem(r, out var c, out var recusa) ? Results.Json(Usuario(c!)) : recusa!);
        g.MapPut("/user", async (HttpRequest r) =>
            Quem(r, out var c, out var recusa) ? TrocarSenha(c!, await Corpo(r)) : recusa!);
        // The scope query is ignored, so only the caller's own session ends. Supabase Auth ends
        // every session of the user by default (scope global).
        g.MapPost("/logout", (HttpRequest r) =>
        {
            if (!Quem(r, out var c, out var recusa)) return recusa!;
            lock (estado.Trava)
            {
                var s = estado.G.Sessoes.FirstOrDefault(x => x.Id == c!.SessaoId);
                if (s != null) s.Encerrada = true;
                estado.Gravar();
            }
            return Results.NoContent();
        });
    }

    internal static async Task<JsonObject> Corpo(HttpRequest r)
    {
        try { return await JsonNode.ParseAsync(r.Body) as JsonObject ?? new JsonObject(); }
        catch (JsonException) { return new JsonObject(); }
    }

    private static string Texto(JsonObject o, string campo) =>
        o[campo] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

    private static string Normalizar(string email) => email.Trim().ToLowerInvariant();

    private static bool EmailValido(string email)
    {
        int arroba = email.IndexOf('@');
        return arroba > 0 && arroba == email.LastIndexOf('@') && email.IndexOf('.', arroba) > arroba + 1
               && !email.EndsWith('.') && !email.Any(char.IsWhiteSpace);
    }

    private Usuario? PorEmail(string email) => estado.G.Usuarios.FirstOrDefault(u => u.Email == email);

    private IResult Cadastrar(JsonObject corpo)
    {
        var email = Normalizar(Texto(corpo, "email"));
        var senha = Texto(corpo, "password");
        if (!EmailValido(email)) return Erro(400, "email_address_invalid", "Unable to validate email address: invalid format");
        if (senha.Length < 6) return Erro(422, "weak_password", "Password should be at least 6 characters.");
        lock (estado.Trava)
        {
            var u = PorEmail(email);
            if (u?.ConfirmadoEm != null) return Erro(422, "user_already_exists", "User already registered");
            if (u == null)
            {
                u = new Usuario { Id = Guid.NewGuid().ToString(), Email = email, CriadoEm = DateTimeOffset.UtcNow };
                estado.G.Usuarios.Add(u);
            }
            // Cadastro repetido antes da confirmação: vale a senha nova e um código novo.
            (u.Hash, u.Sal) = Embaralhar(senha);
            NovoCodigo(u, "signup");
            estado.Gravar();
            return Results.Json(Usuario(u));
        }
    }

    private void NovoCodigo(Usuario u, string tipo)
    {
        var codigo = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        // Nothing limits how often codes are sent.
        u.Codigos[tipo] = new CodigoPendente { Codigo = codigo, ExpiraEm = DateTimeOffset.UtcNow + ValidadeDoCodigo };
        estado.Enviar(u.Email, tipo, codigo);
    }

    private IResult Verificar(JsonObject corpo)
    {
        var tipo = Texto(corpo, "type");
        var email = Normalizar(Texto(corpo, "email"));
        var codigo = Texto(corpo, "token").Trim();
        if (tipo is not ("signup" or "recovery" or "email"))
            return Erro(400, "validation_failed", "Verify requires a verification type");
        if (tipo == "email") tipo = "signup";
        lock (estado.Trava)
        {
            var u = PorEmail(email);
            if (u == null || !u.Codigos.TryGetValue(tipo, out var pendente)
                || pendente.ExpiraEm < DateTimeOffset.UtcNow
                || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(pendente.Codigo), Encoding.UTF8.GetBytes(codigo)))
                return Erro(403, "otp_expired", "Token has expired or is invalid");
            u.Codigos.Remove(tipo);
            // O código chegou ao e-mail: o e-mail está confirmado, nos dois tipos.
            u.ConfirmadoEm ??= DateTimeOffset.UtcNow;
            return Results.Json(NovaSessao(u));
        }
    }

    private IResult Reenviar(JsonObject corpo)
    {
        var email = Normalizar(Texto(corpo, "email"));
        if (Texto(corpo, "type") != "signup") return Erro(400, "validation_failed", "Missing one of these types: signup, email_change");
        lock (estado.Trava)
        {
            // Sem dizer se o e-mail existe: a resposta é a mesma.
            var u = PorEmail(email);
            if (u != null && u.ConfirmadoEm == null)
            {
                NovoCodigo(u, "signup");
                estado.Gravar();
            }
        }
        return Results.Json(new JsonObject());
    }

    private IResult Recuperar(JsonObject corpo)
    {
        var email = Normalizar(Texto(corpo, "email"));
        if (!EmailValido(email)) return Erro(400, "email_address_invalid", "Unable to validate email address: invalid format");
        lock (estado.Trava)
        {
            var u = PorEmail(email);
            if (u != null)
            {
                NovoCodigo(u, "recovery");
                estado.Gravar();
            }
        }
        return Results.Json(new JsonObject());
    }

    private IResult Entrar(JsonObject corpo)
    {
        var email = Normalizar(Texto(corpo, "email"));
        var senha = Texto(corpo, "password");
        lock (estado.Trava)
        {
            var u = PorEmail(email);
            if (u == null || !Confere(senha, u.Hash, u.Sal))
                return ErroDeConcessao("invalid_credentials", "Invalid login credentials");
            if (u.ConfirmadoEm == null)
                return ErroDeConcessao("email_not_confirmed", "Email not confirmed");
            return Results.Json(NovaSessao(u));
        }
    }

    private IResult Renovar(JsonObject corpo)
    {
        var token = Texto(corpo, "refresh_token");
        lock (estado.Trava)
        {
            if (!estado.G.Renovacoes.TryGetValue(token, out var r))
                return ErroDeConcessao("refresh_token_not_found", "Invalid Refresh Token: Refresh Token Not Found");
            var s = estado.G.Sessoes.FirstOrDefault(x => x.Id == r.SessaoId);
            if (s == null || s.Encerrada)
                return ErroDeConcessao("session_not_found", "Invalid Refresh Token: Session Not Found");
            // A used token is treated as reuse at once. Supabase Auth still accepts it during a
            // short reuse interval (ten seconds by default).
            if (r.Usado)
            {
                // Reuso de um token já trocado: a sessão inteira cai (como o Auth faz).
                s.Encerrada = true;
                estado.Gravar();
                return ErroDeConcessao("refresh_token_already_used", "Invalid Refresh Token: Already Used");
            }
            r.Usado = true;
            var u = estado.G.Usuarios.First(x => x.Id == s.UserId);
            return Results.Json(Tokens(u, s));
        }
    }

    private IResult TrocarSenha(Chamador c, JsonObject corpo)
    {
        var senha = Texto(corpo, "password");
        // Only "password" is read from the body, and fields such as email or data are ignored. An
        // empty password returns the caller's user unchanged.
        if (senha.Length == 0) return Results.Json(Usuario(c));
        if (senha.Length < 6) return Erro(422, "weak_password", "Password should be at least 6 characters.");
        lock (estado.Trava)
        {
            var u = estado.G.Usuarios.First(x => x.Id == c.UserId);
            if (Confere(senha, u.Hash, u.Sal))
                return Erro(422, "same_password", "New password should be different from the old password.");
            (u.Hash, u.Sal) = Embaralhar(senha);
            estado.Gravar();
            return Results.Json(Usuario(u));
        }
    }

    private JsonObject NovaSessao(Usuario u)
    {
        var s = new Sessao { Id = Guid.NewGuid().ToString(), UserId = u.Id };
        estado.G.Sessoes.Add(s);
        var resposta = Tokens(u, s);
        estado.Gravar();
        return resposta;
    }

    private JsonObject Tokens(Usuario u, Sessao s)
    {
        var refresh = Base64Url(RandomNumberGenerator.GetBytes(24));
        estado.G.Renovacoes[refresh] = new Renovacao { SessaoId = s.Id };
        estado.Gravar();
        var expira = DateTimeOffset.UtcNow.AddSeconds(ValidadeS);
        return new JsonObject
        {
            ["access_token"] = Jwt(u, s.Id, expira),
            ["token_type"] = "bearer",
            ["expires_in"] = ValidadeS,
            ["expires_at"] = expira.ToUnixTimeSeconds(),
            ["refresh_token"] = refresh,
            ["user"] = Usuario(u),
        };
    }

    /// <summary>
    /// Only these fields are returned. Supabase Auth's user object also has app_metadata,
    /// user_metadata, identities and updated_at.
    /// </summary>
    private static JsonObject Usuario(Usuario u) => new()
    {
        ["id"] = u.Id,
        ["aud"] = "authenticated",
        ["role"] = "authenticated",
        ["email"] = u.Email,
        ["email_confirmed_at"] = u.ConfirmadoEm?.ToString("O"),
        ["created_at"] = u.CriadoEm.ToString("O"),
    };

    private static JsonObject Usuario(Chamador c) => new()
    {
        ["id"] = c.UserId,
        ["aud"] = "authenticated",
        ["role"] = "authenticated",
        ["email"] = c.Email,
    };

    // ------------------------------------------------------------------ JWT --

    private string Jwt(Usuario u, string sessao, DateTimeOffset expira)
    {
        var cabecalho = Base64Url(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"));
        // The claims stop at these. Supabase Auth tokens also carry iss, aal, amr, app_metadata
        // and user_metadata.
        var carga = Base64Url(Encoding.UTF8.GetBytes(new JsonObject
        {
            ["sub"] = u.Id,
            ["email"] = u.Email,
            ["aud"] = "authenticated",
            ["role"] = "authenticated",
            ["session_id"] = sessao,
            ["iat"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            ["exp"] = expira.ToUnixTimeSeconds(),
        }.ToJsonString()));
        return cabecalho + "." + carga + "." + Base64Url(Assinar(cabecalho + "." + carga));
    }

    private byte[] Assinar(string texto) =>
        HMACSHA256.HashData(Convert.FromBase64String(estado.G.Segredo), Encoding.ASCII.GetBytes(texto));

    /// <summary>O JWT confere (assinatura, prazo) e a sessão dele não foi encerrada.</summary>
    internal Chamador? Validar(string? jwt)
    {
        if (string.IsNullOrEmpty(jwt)) return null;
        var partes = jwt.Split('.');
        if (partes.Length != 3) return null;
        byte[] assinatura;
        JsonObject? carga;
        try
        {
            assinatura = DeBase64Url(partes[2]);
            carga = JsonNode.Parse(DeBase64Url(partes[1])) as JsonObject;
        }
        catch (Exception e) when (e is FormatException or JsonException) { return null; }
        if (carga == null || !CryptographicOperations.FixedTimeEquals(assinatura, Assinar(partes[0] + "." + partes[1])))
            return null;
        var expira = DateTimeOffset.FromUnixTimeSeconds(carga["exp"]?.GetValue<long>() ?? 0);
        if (expira <= DateTimeOffset.UtcNow) return null;
        var sessao = (string?)carga["session_id"] ?? "";
        lock (estado.Trava)
        {
            var s = estado.G.Sessoes.FirstOrDefault(x => x.Id == sessao);
            if (s == null || s.Encerrada) return null;
        }
        return new Chamador((string?)carga["sub"] ?? "", (string?)carga["email"] ?? "", sessao, expira);
    }

    internal static string? Portador(HttpRequest r)
    {
        var a = r.Headers.Authorization.ToString();
        return a.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? a[7..].Trim() : null;
    }

    internal bool Quem(HttpRequest r, out Chamador? chamador, out IResult? recusa)
    {
        chamador = Validar(Portador(r));
        recusa = chamador == null ? Erro(401, "bad_jwt", "invalid JWT: unable to parse or verify signature, token is expired or session is gone") : null;
        return chamador != null;
    }

    // ---------------------------------------------------------------- senha --

    private static (string Hash, string Sal) Embaralhar(string senha)
    {
        var sal = RandomNumberGenerator.GetBytes(16);
        var hash = Rfc2898DeriveBytes.Pbkdf2(senha, sal, Iteracoes, HashAlgorithmName.SHA256, 32);
        return (Convert.ToBase64String(hash), Convert.ToBase64String(sal));
    }

    private static bool Confere(string senha, string hash, string sal)
    {
        if (hash.Length == 0) return false;
        var calculado = Rfc2898DeriveBytes.Pbkdf2(senha, Convert.FromBase64String(sal), Iteracoes, HashAlgorithmName.SHA256, 32);
        return CryptographicOperations.FixedTimeEquals(calculado, Convert.FromBase64String(hash));
    }

    internal static string Base64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] DeBase64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }
}
