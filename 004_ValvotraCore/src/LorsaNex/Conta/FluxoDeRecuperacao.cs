using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace LorsaNex.Conta
{
    /// <summary>
    /// A conversa do esqueci-a-senha, falando com o Supabase. O HttpClient
    /// entra por construtor (assim o teste não toca a rede).
    /// </summary>
    internal sealed class FluxoDeRecuperacao
    {
        internal const int SenhaMinima = 6;

        private readonly string _url;
        private readonly string _chave;
        private readonly HttpClient _http;

        // E-mail atual (normalizado) e a sessão de recuperação (token de acesso
        // recém-obtido pelo verify). Nunca saem nas mensagens nem no
        // diagnóstico. Guardados sob `_cadeado`.
        private string _email;
        private string _acesso;

        // Cancelar fica independente do SemaphoreSlim de propósito: ele é
        // liberado pelo finally assim que acaba a operação em curso, então não
        // prova nada. Este flag, sim, continua ligado depois do cancelamento e
        // impede outra operação depois dele.
        private bool _cancelado;

        private readonly SemaphoreSlim _exclusivo = new SemaphoreSlim(1, 1);
        private readonly object _cadeado = new object();

        internal FluxoDeRecuperacao(string url, string chavePublicavel, HttpClient? http = null)
        {
            // Trimming the trailing slash avoids a double slash when paths that start with "/" are
            // appended.
            _url = url.TrimEnd('/');
            _chave = chavePublicavel;
            // With the default client, a request that hits the 30 s timeout ends as
            // TaskCanceledException. Enviar turns that into null, which is shown as "no
            // connection".
            _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        }

        internal EtapaDaRecuperacao Etapa { get; private set; }

        internal bool TemSessaoDeRecuperacao { get { lock (_cadeado) return _acesso != null; } }
        internal bool TemEmail { get { lock (_cadeado) return _email != null; } }

        private SaidaDaRecuperacao Saida(EtapaDaRecuperacao etapa, string mensagem,
            bool erro, string diagnostico)
        {
            Etapa = etapa;
            return new SaidaDaRecuperacao(etapa, mensagem, erro, diagnostico);
        }

        /// <summary>
        /// Example outputs are "user status=401 codigo=bad_jwt", "recover status=500 codigo=-" when
        /// there is no code, and "verify sem-resposta" after a network failure.
        /// </summary>
        private static string Diag(string operacao, Resposta? resposta) =>
            resposta == null
                ? operacao + " sem-resposta"
                : operacao + " status=" + resposta.Status +
                  " codigo=" + (resposta.Codigo.Length == 0 ? "-" : resposta.Codigo);

        // Exclusividade + cancelamento.
        private async Task<SaidaDaRecuperacao> Exclusivo(Func<Task<SaidaDaRecuperacao>> acao)
        {
            // A flow that is already cancelled returns before taking the semaphore, so it never
            // sends a request.
            lock (_cadeado) { if (_cancelado) return null; }

            // WaitAsync(0): se já houver uma operação em curso, devolve null na
            // hora, sem encostar na tela.
            if (!await _exclusivo.WaitAsync(0)) return null;
            try
            {
                var saida = await acao();
                // Cancelled is checked again after the action. A result that finishes after
                // Cancelar started is dropped and the caller gets null, as it does when another
                // operation is running.
                lock (_cadeado) { return _cancelado ? null : saida; }
            }
            finally { _exclusivo.Release(); }
        }

        private async Task<(ResultadoDaRecuperacao Resultado, string Diagnostico)>
            PedirCodigoPara(string email)
        {
            // Uma tentativa só. Sem repetição automática (segurança): o cliente
            // pode reenviar pelo botão próprio, com gesto.
            var resposta = await Enviar(HttpMethod.Post, "/auth/v1/recover",
                JsonSerializer.Serialize(new PedidoRecuperacao(email), ContaJson.Default.PedidoRecuperacao));
            // A null response means the request threw a network error or timed out. Any HTTP
            // status, errors included, arrives non-null.
            if (resposta == null)
                return (ResultadoDaRecuperacao.SemConexao, Diag("recover", null));
            return (ClassificacaoDaRecuperacao.Classificar(resposta.Status, resposta.Codigo),
                    Diag("recover", resposta));
        }

        /// <summary>
        /// POST /auth/v1/recover. Só o sucesso passa para a etapa do código e
        /// lembra o e-mail normalizado; qualquer outro resultado fica na etapa
        /// do e-mail, com a mensagem do resultado.
        /// </summary>
        internal Task<SaidaDaRecuperacao> PedirCodigo(string email) => Exclusivo(async () =>
        {
            if (!ClassificacaoDaRecuperacao.EmailValido(email))
                return Saida(EtapaDaRecuperacao.Email,
                    "Digite um e-mail válido.", true, "recover email-malformado");

            var normalizado = ClassificacaoDaRecuperacao.Normalizar(email);
            var (resultado, diag) = await PedirCodigoPara(normalizado);
            switch (resultado)
            {
                case ResultadoDaRecuperacao.Sucesso:
                    // Só passa para a etapa do código no Sucesso, e só se o
                    // cancelamento não tiver vindo antes da troca (cheque dentro
                    // do mesmo bloco de cadeado).
                    lock (_cadeado) { if (!_cancelado) _email = normalizado; }
                    return Saida(EtapaDaRecuperacao.Codigo,
                        "Se houver uma conta com este e-mail, enviamos um código. Digite o código abaixo.",
                        false, diag);
                default:
                    return Saida(EtapaDaRecuperacao.Email,
                        MensagensDaRecuperacao.Para(resultado), true, diag);
            }
        });

        /// <summary>
        /// POST /auth/v1/recover de novo, sem o gesto de digitar o e-mail. Sem
        /// e-mail lembrado, volta a pedir o e-mail antes de tudo.
        /// </summary>
        internal Task<SaidaDaRecuperacao> ReenviarCodigo() => Exclusivo(async () =>
        {
            string email;
            // The e-mail is copied under the lock and used outside it, so a concurrent Cancelar
            // cannot change it mid-request.
            lock (_cadeado) { email = _email; }
            if (email == null)
                return Saida(EtapaDaRecuperacao.Email,
                    "Digite um e-mail válido.", true, "recover sem-email");

            // Unlike PedirCodigo, a failed resend stays on the code stage, because the e-mail is
            // already known.
            var (resultado, diag) = await PedirCodigoPara(email);
            // No reenvio, o sucesso traz uma nota curta: cada recover muda o
            // código da conta, então só o mais recente vale.
            return resultado == ResultadoDaRecuperacao.Sucesso
                ? Saida(EtapaDaRecuperacao.Codigo,
                    "Se houver uma conta com este e-mail, enviamos um novo código. Use sempre o mais recente.",
                    false, diag)
                : Saida(EtapaDaRecuperacao.Codigo, MensagensDaRecuperacao.Para(resultado), true, diag);
        });

        /// <summary>
        /// POST /auth/v1/verify {type:"recovery", email, token}. Sucesso guarda
        /// o access_token da sessão para a etapa seguinte trocar a senha. Falha
        /// deixa a tela na etapa do código.
        /// </summary>
        internal Task<SaidaDaRecuperacao> ConfirmarCodigo(string codigoDigitado) => Exclusivo(async () =>
        {
            string email;
            lock (_cadeado) { email = _email; }
            if (email == null)
                return Saida(EtapaDaRecuperacao.Email,
                    "Digite um e-mail válido.", true, "verify sem-email");

            var codigo = ClassificacaoDaRecuperacao.NormalizarCodigo(codigoDigitado);
            if (codigo == null)
                return Saida(EtapaDaRecuperacao.Codigo,
                    "Digite o código que você recebeu por e-mail.", true, "verify codigo-malformado");

            var resposta = await Enviar(HttpMethod.Post, "/auth/v1/verify",
                JsonSerializer.Serialize(
                    new PedidoVerificar("recovery", email, codigo), ContaJson.Default.PedidoVerificar));
            if (resposta == null)
                return Saida(EtapaDaRecuperacao.Codigo,
                    "Sem conexão com o servidor. Verifique a internet e tente de novo.",
                    true, Diag("verify", null));
            var diag = Diag("verify", resposta);

            // A 2xx without an access_token is not treated as success. It falls through to the
            // last branch and shows the service-unavailable message.
            if (resposta.Status is >= 200 and <= 299 &&
                !string.IsNullOrEmpty(resposta.Json?.AccessToken))
            {
                // Se o cancelamento chegou durante a chamada, a sessão recém-obtida
                // é devolvida ao log out sem tocar nada na tela que já desligou.
                bool cancelado;
                // Reading the flag and storing the token under one lock is what keeps the token
                // from outliving a cancel. Cancelar sets the flag and then takes the token in
                // EncerrarSessaoDeRecuperacao. A token stored after that take would never be
                // logged out, so a cancelled call logs it out here instead.
                lock (_cadeado) { cancelado = _cancelado; if (!cancelado) _acesso = resposta.Json.AccessToken; }
                if (cancelado)
                {
                    await Enviar(HttpMethod.Post, "/auth/v1/logout?scope=local",
                        null, resposta.Json.AccessToken);
                    // The token was logged out because of the cancel, so nothing is shown.
                    // Exclusivo would return null here anyway.
                    return null;
                }
                return Saida(EtapaDaRecuperacao.NovaSenha, "Crie a nova senha e repita para confirmar.",
                    false, diag);
            }

            // The rate limit is tested before the 4xx range because 429 is inside 400–499.
            // Otherwise it would read as a wrong code.
            if (Limite(resposta)) return Saida(EtapaDaRecuperacao.Codigo,
                "Muitas tentativas agora. Espere um pouco e tente de novo.", true, diag);
            return resposta.Status is >= 400 and <= 499
                ? Saida(EtapaDaRecuperacao.Codigo,
                    "Código incorreto ou vencido. Confira o código ou peça um novo.", true, diag)
                : Saida(EtapaDaRecuperacao.Codigo,
                    "O serviço está indisponível agora. Tente de novo em instantes.", true, diag);
        });

        /// <summary>
        /// PUT /auth/v1/user {password} com o access_token da sessão de
        /// recuperação. Sucesso encerra a sessão de recuperação e zera o e-mail.
        /// Sessão rejeitada esquece o token e volta à etapa do código; as demais
        /// falhas mantêm o token para tentar outra senha.
        /// </summary>
        internal Task<SaidaDaRecuperacao> SalvarSenha(string senha, string confirmacao) =>
            Exclusivo(async () =>
            {
                string? acesso;
                lock (_cadeado) { acesso = _acesso; }
                if (acesso == null)
                    return Saida(EtapaDaRecuperacao.Codigo,
                        "O tempo para criar a nova senha acabou. Peça um novo código.", true, "user sem-sessao");

                // Length counts UTF-16 chars, so "abcde" (5) is refused. The message text repeats
                // the value of SenhaMinima.
                if (senha.Length < SenhaMinima)
                    return Saida(EtapaDaRecuperacao.NovaSenha,
                        "A senha precisa ter pelo menos 6 caracteres.", true, "user senha-curta");
                // The comparison is ordinal, so case and accents must match exactly.
                if (!string.Equals(senha, confirmacao, StringComparison.Ordinal))
                    return Saida(EtapaDaRecuperacao.NovaSenha,
                        "As duas senhas não são iguais.", true, "user senhas-diferentes");

                var resposta = await Enviar(HttpMethod.Put, "/auth/v1/user",
                    JsonSerializer.Serialize(new PedidoNovaSenha(senha), ContaJson.Default.PedidoNovaSenha), acesso);
                if (resposta == null)
                    return Saida(EtapaDaRecuperacao.NovaSenha,
                        "Sem conexão com o servidor. Verifique a internet e tente de novo.", true, Diag("user", null));
                var diag = Diag("user", resposta);

                if (resposta.Status is >= 200 and <= 299)
                {
                    // The session is logged out before the e-mail is forgotten. The logout result
                    // is appended to the diagnostic, for example "user status=200 codigo=- ·
                    // logout status=204 codigo=-".
                    var aviso = await EncerrarSessaoDeRecuperacao();
                    lock (_cadeado) { _email = null; }
                    return Saida(EtapaDaRecuperacao.Concluida,
                        "Senha alterada. Entre com a nova senha.", false, diag + " · " + aviso);
                }

                // A rejected session is checked before the password codes. A 401, 403 or listed
                // code therefore always sends the flow back to the code stage, whatever else the
                // body says.
                bool sessaoInvalida =
                    resposta.Status is 401 or 403 ||
                    SessaoInvalida.Contains(resposta.Codigo);
                if (sessaoInvalida)
                {
                    lock (_cadeado) { _acesso = null; }
                    return Saida(EtapaDaRecuperacao.Codigo,
                        "O tempo para criar a nova senha acabou. Peça um novo código.", true, diag);
                }

                if (resposta.Codigo == "same_password")
                    return Saida(EtapaDaRecuperacao.NovaSenha,
                        "A nova senha precisa ser diferente da anterior.", true, diag);
                // Any 422 that was not same_password or a rejected session counts as a password
                // the service refused.
                if (resposta.Codigo == "weak_password" || resposta.Status == 422)
                    return Saida(EtapaDaRecuperacao.NovaSenha,
                        "O serviço não aceitou esta senha. Escolha uma senha mais forte.", true, diag);
                if (Limite(resposta))
                    return Saida(EtapaDaRecuperacao.NovaSenha,
                        "Muitas tentativas agora. Espere um pouco e tente de novo.", true, diag);
                return Saida(EtapaDaRecuperacao.NovaSenha,
                    "Não foi possível salvar a nova senha agora. Tente de novo.", true, diag);
            });

        // ------------------------------------------------------------- Cancelar

        /// <summary>
        /// Desfaz o estado do fluxo: encerra a sessão de recuperação se houver
        /// e esquece o e-mail. Independente do semáforo (ver o comentário de
        /// _cancelado).
        /// </summary>
        internal async Task Cancelar()
        {
            // The flag goes up first so that an operation in flight sees it at its next check, at
            // the token store or at the end of Exclusivo.
            lock (_cadeado) { _cancelado = true; }
            await EncerrarSessaoDeRecuperacao();
            lock (_cadeado) { _email = null; }
            Etapa = EtapaDaRecuperacao.Email;
        }

        /// <summary>
        /// Devolve a sessão ao log out, só dentro da app. Sem sessão, devolve
        /// "logout nada-a-encerrar"; senão chama o logout e relata o status no
        /// diagnóstico.
        /// </summary>
        private async Task<string> EncerrarSessaoDeRecuperacao()
        {
            string? acesso;
            // Taking the token and clearing it in the same lock means that two concurrent callers,
            // such as Cancelar and a successful save, never both log out the same token.
            lock (_cadeado) { acesso = _acesso; _acesso = null; }
            if (acesso == null) return "logout nada-a-encerrar";
            var resposta = await Enviar(HttpMethod.Post, "/auth/v1/logout?scope=local", null, acesso);
            return Diag("logout", resposta);
        }

        private static bool Limite(Resposta r) =>
            r.Status == 429 || ClassificacaoDaRecuperacao.Limites.Contains(r.Codigo);

        // Qualquer resposta HTTP fica como está (a classificação do sucesso fica
        // no chamador); detalhe do serviço que viaje (exceção de rede) não vaza.
        private async Task<Resposta?> Enviar(HttpMethod metodo, string caminho,
            string? corpo, string? acesso = null)
        {
            using var pedido = new HttpRequestMessage(metodo, _url + caminho);
            pedido.Headers.Add("apikey", _chave);
            if (acesso != null) pedido.Headers.Add("Authorization", "Bearer " + acesso);
            if (corpo != null) pedido.Content = new StringContent(corpo,
                System.Text.Encoding.UTF8, "application/json");
            try
            {
                using var resposta = await _http.SendAsync(pedido);
                var bytes = await resposta.Content.ReadAsStringAsync();
                RespostaRecuperacao? json = null;
                // An empty or unparsable body leaves Json null. The status is still returned, so
                // callers decide on the status alone.
                try { json = string.IsNullOrWhiteSpace(bytes)
                    ? null : JsonSerializer.Deserialize(bytes, ContaJson.Default.RespostaRecuperacao); }
                catch (JsonException) { json = null; }
                return new Resposta((int)resposta.StatusCode, json);
            }
            catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException) { return null; }
        }

        // Códigos de sessão rejeitada no /user.
        private static readonly HashSet<string> SessaoInvalida = new(StringComparer.Ordinal)
        {
            "bad_jwt",
            "session_not_found",
            "session_expired"
        };

        private sealed record Resposta(int Status, RespostaRecuperacao? Json)
        {
            /// <summary>
            /// ErrorCode wins over Error. Without a body the code is empty, and it is trimmed and
            /// lowercased, so " Bad_JWT " becomes "bad_jwt" and matches SessaoInvalida.
            /// </summary>
            internal string Codigo { get {
                var c = Json?.ErrorCode ?? Json?.Error ?? string.Empty;
                return c.Trim().ToLowerInvariant(); } }
        }
    }

    /// <summary>PUT /auth/v1/user {password}.</summary>
    internal sealed record PedidoNovaSenha(
        [property: JsonPropertyName("password")] string Password);

    /// <summary>Cobre as duas respostas que este fluxo lê. Confirmar código traz
    /// access_token (resposta de sessão), recover traz erro.</summary>
    internal sealed record RespostaRecuperacao(
        [property: JsonPropertyName("access_token")] string AccessToken,
        [property: JsonPropertyName("error_code")] string ErrorCode,
        [property: JsonPropertyName("error")] string Error);
}
