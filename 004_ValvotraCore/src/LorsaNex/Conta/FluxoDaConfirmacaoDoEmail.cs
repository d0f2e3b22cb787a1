/*
 * Drives the e-mail confirmation exchange with the Supabase auth endpoints: signup, code
 * verification, resending the code, and signing up again under a corrected address. Each public
 * async step goes through Exclusivo, which runs one step at a time and turns any result into null
 * once Cancelar has been called. The typed e-mail, the password and the resend release time are
 * shared state guarded by _cadeado. They are filled when signup needs confirmation or when
 * AguardarConfirmacao is called, read by Confirmar, Reenviar and CadastrarNoEmailCorrigido, and
 * wiped by Esquecer on success or cancel.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace LorsaNex.Conta;

/// <summary>
/// Conversa com o Supabase sobre o e-mail do cliente: cadastro, código de confirmação,
/// reenvio do código e correção do e-mail digitado.
/// </summary>
internal sealed class FluxoDaConfirmacaoDoEmail
{
    /// <summary>
    /// Minimum password length, checked in CadastrarEm before any request is sent.
    /// </summary>
    internal const int SenhaMinima = 6;
    /// <summary>
    /// Seconds a resend stays blocked after a signup that needs confirmation, or after a resend
    /// that was accepted or rate-limited.
    /// </summary>
    internal const int EsperaDoReenvioS = 60;

    private readonly string _url;
    private readonly string _chave;
    private readonly HttpClient _http;
    /// <summary>
    /// Clock used only for the resend window; SessaoDe reads the system clock directly for session
    /// expiry.
    /// </summary>
    private readonly Func<DateTimeOffset> _agora;

    /// <summary>
    /// Tried with a zero wait in Exclusivo, so a second step arriving while one is in flight is
    /// dropped rather than queued.
    /// </summary>
    private readonly SemaphoreSlim _exclusivo = new(1, 1);
    /// <summary>
    /// Guards the fields below and the cancel flag; it is held only briefly and never across an
    /// await.
    /// </summary>
    private readonly object _cadeado = new();

    private string? _email;
    private string? _senha;
    /// <summary>
    /// MinValue means there is nothing to wait for, since SegundosParaReenviar then yields 0.
    /// </summary>
    private DateTimeOffset _liberadoEm = DateTimeOffset.MinValue;
    /// <summary>
    /// Only Cancelar sets this, and nothing here clears it, so every later Exclusivo step returns
    /// null.
    /// </summary>
    private bool _cancelado;

    internal FluxoDaConfirmacaoDoEmail(
        string url, string chavePublicavel, HttpClient? http = null,
        Func<DateTimeOffset>? agora = null)
    {
        // The trailing slash is trimmed because every path passed to Enviar starts with "/".
        _url = url.TrimEnd('/');
        _chave = chavePublicavel;
        // A timeout on this client surfaces as TaskCanceledException, which Enviar maps to a null
        // reply.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        _agora = agora ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Every Saida call moves this; Cancelar resets it to Cadastro.
    /// </summary>
    internal EtapaDaConfirmacaoDoEmail Etapa { get; private set; } =
        EtapaDaConfirmacaoDoEmail.Cadastro;

    internal string? EmailAtual { get { lock (_cadeado) { return _email; } } }
    internal bool TemSenha { get { lock (_cadeado) { return _senha != null; } } }

    internal int SegundosParaReenviar()
    {
        lock (_cadeado)
        {
            var falta = (_liberadoEm - _agora()).TotalSeconds;
            // Rounds up so a fraction still counts as a full second, e.g. 0.2 s left reports 1,
            // not 0; zero or negative time left reports 0.
            return falta <= 0 ? 0 : (int)Math.Ceiling(falta);
        }
    }

    private SaidaDaConfirmacaoDoEmail Saida(
        EtapaDaConfirmacaoDoEmail etapa, string mensagem, bool erro, string diagnostico,
        SessaoValvotra? sessao = null)
    {
        Etapa = etapa;
        return new SaidaDaConfirmacaoDoEmail(etapa, mensagem, erro, diagnostico, sessao);
    }

    /// <summary>
    /// For example, a 500 reply with no error code gives "signup status=500 codigo=-".
    /// </summary>
    private static string Diag(string operacao, Resposta? r)
        => r is null ? $"{operacao} sem-resposta"
            : $"{operacao} status={r.Status} codigo={(r.Codigo.Length == 0 ? "-" : r.Codigo)}";

    // Um passo por vez, e nunca por cima do cancelamento.
    private async Task<SaidaDaConfirmacaoDoEmail?> Exclusivo(
        Func<Task<SaidaDaConfirmacaoDoEmail>> acao)
    {
        // Refuses to start any step after cancellation.
        lock (_cadeado) { if (_cancelado) return null; }
        if (!await _exclusivo.WaitAsync(0)) return null;
        try
        {
            var o = await acao();
            // Cancellation is checked again after the await, so a step that finishes after
            // Cancelar yields null even if it obtained a session.
            lock (_cadeado) return _cancelado ? null : o;
        }
        finally { _exclusivo.Release(); }
    }

    /// <summary>
    /// O que o Supabase respondeu. <c>null</c> quando não respondeu nada — e isso não é o
    /// mesmo que "rejeitou". Quem classifica é <see cref="ClassificacaoDaConfirmacaoDoEmail"/>;
    /// este aqui só conversa.
    /// </summary>
    private async Task<Resposta?> Enviar(string caminho, string corpo)
    {
        using var pedido = new HttpRequestMessage(HttpMethod.Post, _url + caminho);
        // The publishable key goes in the apikey header on every request.
        pedido.Headers.Add("apikey", _chave);
        pedido.Content = new StringContent(corpo, Encoding.UTF8, "application/json");
        try
        {
            using var resposta = await _http.SendAsync(pedido);
            var texto = await resposta.Content.ReadAsStringAsync();
            RespostaAuth? sessao = null;
            ErroSupabase? erro = null;
            // A 2xx body is read as a session and any other status as an error; malformed JSON
            // leaves both null, so callers still get the status, with an empty Codigo.
            try
            {
                // Cada um no seu formato.
                if (resposta.IsSuccessStatusCode)
                    sessao = JsonSerializer.Deserialize(texto, ContaJson.Default.RespostaAuth);
                else
                    erro = JsonSerializer.Deserialize(texto, ContaJson.Default.ErroSupabase);
            }
            catch (JsonException) { }
            // Only network failures and timeouts turn into null, which callers classify as
            // SemConexao; any other exception reaches the caller.
            return new Resposta((int)resposta.StatusCode, sessao, erro);
        }
        catch (Exception ex) when (
            ex is HttpRequestException or TaskCanceledException) { return null; }
    }

    // Guarda os tokens, nunca a senha.
    private static SessaoValvotra? SessaoDe(RespostaAuth? r)
    {
        var id = r?.User?.Id;
        var acesso = r?.AccessToken;
        var renovar = r?.RefreshToken;
        // All three values are required; if any is missing, callers report the service as
        // unavailable and append "sessao-ilegivel" to the diagnostic.
        if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(acesso) || string.IsNullOrEmpty(renovar))
            return null;
        // Expiry is now plus expires_in, falling back to 3600 seconds when the server sends zero
        // or a negative number.
        return new SessaoValvotra(id, acesso, renovar,
            DateTimeOffset.UtcNow.AddSeconds(r!.ExpiresIn > 0 ? r.ExpiresIn : 3600));
    }

    /// <summary>
    /// Callers hold _cadeado while calling this.
    /// </summary>
    private void Esquecer()
    {
        _email = null;
        _senha = null;
        _liberadoEm = DateTimeOffset.MinValue;
    }

    // -------------------------------------------------------------- cadastro --

    /// <summary>Guarda o e-mail digitado e tenta criar a conta.</summary>
    internal Task<SaidaDaConfirmacaoDoEmail?> Cadastrar(string email, string senha)
        => Exclusivo(() => CadastrarEm(email, senha, EtapaDaConfirmacaoDoEmail.Cadastro));

    /// <summary>Repete o cadastro no e-mail corrigido, com a senha já escolhida.</summary>
    internal Task<SaidaDaConfirmacaoDoEmail?> CadastrarNoEmailCorrigido(string email)
        => Exclusivo(async () =>
        {
            string? senha;
            lock (_cadeado) senha = _senha;
            // The password is null when nothing is pending, either because it was never stored or
            // because success or cancel forgot it.
            if (senha is null)
                return Saida(EtapaDaConfirmacaoDoEmail.Cadastro,
                    "A senha precisa ter pelo menos 6 caracteres.", true,
                    "signup sem-senha");
            // Errors raised inside CadastrarEm keep the stage at CorrigirEmail rather than
            // Cadastro.
            return await CadastrarEm(email, senha, EtapaDaConfirmacaoDoEmail.CorrigirEmail);
        });

    private async Task<SaidaDaConfirmacaoDoEmail> CadastrarEm(
        string emailDigitado, string senha, EtapaDaConfirmacaoDoEmail deOnde)
    {
        // Both checks run before any request; a failure stays on the calling stage.
        if (!ClassificacaoDaRecuperacao.EmailValido(emailDigitado))
            return Saida(deOnde, "Digite um e-mail válido.", true, "signup email-malformado");
        if (senha.Length < SenhaMinima)
            return Saida(deOnde,
                $"A senha precisa ter pelo menos {SenhaMinima} caracteres.",
                true, "signup senha-curta");

        // The normalized address is the one sent to the server and the one stored for the later
        // verify and resend calls.
        var email = ClassificacaoDaRecuperacao.Normalizar(emailDigitado);
        var r = await Enviar("/auth/v1/signup", JsonSerializer.Serialize(
            new PedidoSenha(email, senha), ContaJson.Default.PedidoSenha));
        var diag = Diag("signup", r);
        var desfecho = r is null
            ? DesfechoDaConfirmacaoDoEmail.SemConexao
            : ClassificacaoDaConfirmacaoDoEmail.DoCadastro(r.Status, r.Codigo, r.TemSessao);

        switch (desfecho)
        {
            case DesfechoDaConfirmacaoDoEmail.Entrou:
                // Com confirmação de e-mail desligada o cadastro já volta logado.
                var sessao = SessaoDe(r!.Sessao);
                if (sessao is null)
                    return Saida(deOnde,
                        "O serviço está indisponível agora. Tente de novo em instantes.",
                        true, diag + " sessao-ilegivel");
                lock (_cadeado) Esquecer();
                return Saida(EtapaDaConfirmacaoDoEmail.Concluida, string.Empty, false, diag, sessao);

            case DesfechoDaConfirmacaoDoEmail.PrecisaConfirmar:
                lock (_cadeado)
                {
                    // Skips storing the credentials if Cancelar ran during the request, so the
                    // wipe done by Cancelar is not undone.
                    if (!_cancelado)
                    {
                        _email = email;
                        _senha = senha;
                        // Starts the resend wait, e.g. at 10:00:00 a resend becomes allowed from
                        // 10:01:00.
                        _liberadoEm = _agora().AddSeconds(EsperaDoReenvioS);
                    }
                }
                return Saida(EtapaDaConfirmacaoDoEmail.Codigo,
                    "Enviamos uma confirmação para seu e-mail.",
                    false, diag);

            default:
                // All other outcomes, including SemConexao, stay on the calling stage with a
                // mapped message.
                return Saida(deOnde, MensagensDaConfirmacaoDoEmail.Para(desfecho),
                    true, diag);
        }
    }

    // -------------------------------------------------------------- entrada --

    /// <summary>
    /// A entrada achou o e-mail ainda não confirmado: guarda o e-mail e a senha e passa a
    /// esperar o código.
    /// </summary>
    internal SaidaDaConfirmacaoDoEmail AguardarConfirmacao(string email, string senha)
    {
        // Runs outside Exclusivo, so it neither checks cancellation nor waits for a step in
        // flight.
        lock (_cadeado)
        {
            _email = ClassificacaoDaRecuperacao.Normalizar(email);
            _senha = senha;
            _liberadoEm = DateTimeOffset.MinValue; // o código do cadastro ainda vale: nada a esperar
        }
        return Saida(EtapaDaConfirmacaoDoEmail.Codigo,
            "Digite o código que enviamos por e-mail.", false,
            "entrar email-nao-confirmado");
    }

    // ----------------------------------------------------------- confirmação --

    /// <summary>Verifica o código. Se ele não vale, tenta entrar com a senha guardada.</summary>
    internal Task<SaidaDaConfirmacaoDoEmail?> Confirmar(string codigoDigitado)
        => Exclusivo(async () =>
        {
            string? email;
            lock (_cadeado) email = _email;
            if (email is null)
                return Saida(EtapaDaConfirmacaoDoEmail.Cadastro, "Digite um e-mail válido.",
                    true, "verify sem-email");

            // A null result means the code is malformed, and no request is sent.
            var codigo = ClassificacaoDaRecuperacao.NormalizarCodigo(codigoDigitado);
            if (codigo is null)
                return Saida(EtapaDaConfirmacaoDoEmail.Codigo,
                    "Digite o código que você recebeu por e-mail.",
                    true, "verify codigo-malformado");

            var rv = await Enviar("/auth/v1/verify", JsonSerializer.Serialize(
                new PedidoVerificar("signup", email, codigo),
                ContaJson.Default.PedidoVerificar));
            var diag = Diag("verify", rv);
            var desfecho = rv is null
                ? DesfechoDaConfirmacaoDoEmail.SemConexao
                : ClassificacaoDaConfirmacaoDoEmail.DaVerificacao(rv.Status, rv.Codigo, rv.TemSessao);

            if (desfecho == DesfechoDaConfirmacaoDoEmail.Confirmado)
            {
                var sessao = SessaoDe(rv!.Sessao);
                // A confirmed reply without a full session is still treated as a failure, keeping
                // the stored credentials so the user can try again.
                if (sessao is null)
                    return Saida(EtapaDaConfirmacaoDoEmail.Codigo,
                        "O serviço está indisponível agora. Tente de novo em instantes.",
                        true, diag + " sessao-ilegivel");
                lock (_cadeado) Esquecer();
                return Saida(EtapaDaConfirmacaoDoEmail.Concluida, string.Empty,
                    false, diag, sessao);
            }

            string? senha;
            lock (_cadeado) senha = _senha;

            // O código não vale: o e-mail pode já estar confirmado, então tenta entrar com a
            // senha que o cliente escolheu.
            if (desfecho == DesfechoDaConfirmacaoDoEmail.CodigoInvalido && senha is not null)
            {
                var entrou = await Enviar(
                    "/auth/v1/token?grant_type=password",
                    JsonSerializer.Serialize(new PedidoSenha(email, senha),
                        ContaJson.Default.PedidoSenha));
                // The login counts only on a 2xx reply that carries an access token and a complete
                // session; otherwise control falls through and the user sees the verify error, not
                // the login error.
                if (entrou is { Status: >= 200 and <= 299, TemSessao: true }
                                    && SessaoDe(entrou.Sessao) is { } idosa)
                {
                    lock (_cadeado) Esquecer();
                    return Saida(EtapaDaConfirmacaoDoEmail.Concluida, string.Empty, false,
                        diag + " · ja-confirmado " + Diag("token", entrou), idosa);
                }
            }

            return Saida(EtapaDaConfirmacaoDoEmail.Codigo,
                MensagensDaConfirmacaoDoEmail.Para(desfecho),
                true, diag);
        });

    /// <summary>Pede um código novo, respeitando os 60 s.</summary>
    internal Task<SaidaDaConfirmacaoDoEmail?> Reenviar()
        => Exclusivo(async () =>
        {
            string? email;
            lock (_cadeado) email = _email;
            if (email is null)
                return Saida(EtapaDaConfirmacaoDoEmail.Cadastro, "Digite um e-mail válido.",
                    true, "resend sem-email");

            var espera = SegundosParaReenviar();
            // Waiting is reported as a non-error and keeps the stage at Codigo.
            if (espera > 0)
                return Saida(EtapaDaConfirmacaoDoEmail.Codigo,
                    MensagensDaConfirmacaoDoEmail.ReenviarEm(espera),
                    false, "resend aguardando");

            var r = await Enviar("/auth/v1/resend", JsonSerializer.Serialize(
                new PedidoReenviar("signup", email),
                ContaJson.Default.PedidoReenviar));
            var diag = Diag("resend", r);
            var desfecho = r is null
                ? DesfechoDaConfirmacaoDoEmail.SemConexao
                : ClassificacaoDaConfirmacaoDoEmail.DoReenvio(r.Status, r.Codigo);

            // Other outcomes leave the window untouched, so the user can try again at once.
            if (desfecho is DesfechoDaConfirmacaoDoEmail.Reenviada
                              or DesfechoDaConfirmacaoDoEmail.MuitasTentativas)
            {
                // "Muitos pedidos" conta do mesmo jeito: não adianta apertar de novo já.
                lock (_cadeado) _liberadoEm = _agora().AddSeconds(EsperaDoReenvioS);
            }
            return Saida(EtapaDaConfirmacaoDoEmail.Codigo,
                MensagensDaConfirmacaoDoEmail.Para(desfecho),
                desfecho != DesfechoDaConfirmacaoDoEmail.Reenviada,
                diag);
        });

    /// <summary>
    /// Changes only the stage; the stored password is kept for CadastrarNoEmailCorrigido.
    /// </summary>
    internal SaidaDaConfirmacaoDoEmail Corrigir() => Saida(
        EtapaDaConfirmacaoDoEmail.CorrigirEmail,
        "Digite o e-mail certo. A senha que você escolheu continua valendo.", false,
        "corrigir");

    internal void Cancelar()
    {
        // The flag and the wipe change under one lock, so Exclusivo never sees the flag set with
        // old credentials still in place.
        lock (_cadeado) { _cancelado = true; Esquecer(); }
        Etapa = EtapaDaConfirmacaoDoEmail.Cadastro;
    }

    private sealed record Resposta(int Status, RespostaAuth? Sessao, ErroSupabase? Erro)
    {
        /// <summary>
        /// Prefers error_code over error, trimmed and lowercased; it is empty when there is no
        /// error body, as on success.
        /// </summary>
        internal string Codigo => (Erro?.ErrorCode ?? Erro?.Error ?? string.Empty)
            .Trim().ToLowerInvariant();
        /// <summary>
        /// Checks only the access token; SessaoDe additionally requires the user id and the refresh
        /// token.
        /// </summary>
        internal bool TemSessao => !string.IsNullOrEmpty(Sessao?.AccessToken);
    }
}
