using System.Text.Json.Serialization;

namespace LorsaNex.Conta;

/// <summary>O que a falha quer dizer para quem chamou o Auth.</summary>
internal enum FalhaDeAutenticacao
{
    /// <summary>O servidor respondeu e não aceitou.</summary>
    Recusado,

    /// <summary>Sem resposta útil agora: rede, limite ou erro do serviço. Tentar depois.</summary>
    Indisponivel,

    /// <summary>A conta existe, mas o e-mail ainda não foi confirmado.</summary>
    PrecisaConfirmarEmail,
}

/// <summary>O motivo da falha, na língua da tela de entrada.</summary>
internal enum MotivoDaFalhaDeEntrada
{
    /// <summary>Nenhum dos motivos conhecidos.</summary>
    Outro,

    /// <summary>E-mail ou senha não conferem.</summary>
    CredenciaisInvalidas,

    EmailNaoConfirmado,

    /// <summary>O pedido não foi aceito como está (400/422 sem código conhecido).</summary>
    SolicitacaoInvalida,

    SemConexao,

    MuitasTentativas,

    /// <summary>O serviço falhou do lado dele (5xx).</summary>
    ServicoIndisponivel,

    /// <summary>A sessão (refresh token) não vale mais: entrar de novo.</summary>
    SessaoRecusada,
}

/// <summary>Corpo de erro do Supabase Auth: as versões novas mandam <c>error_code</c> e <c>msg</c>, as antigas <c>error</c> e <c>error_description</c>.</summary>
internal sealed record ErroSupabase(
    [property: JsonPropertyName("error_code")] string? ErrorCode,
    [property: JsonPropertyName("error")] string? Error,
    [property: JsonPropertyName("error_description")] string? ErrorDescription,
    [property: JsonPropertyName("msg")] string? Msg);

/// <summary>Falha de uma chamada ao Supabase Auth.</summary>
internal sealed class ErroDeAutenticacao(
    FalhaDeAutenticacao falha,
    string mensagem,
    MotivoDaFalhaDeEntrada motivo = MotivoDaFalhaDeEntrada.Outro,
    int status = 0,
    string codigo = "") : Exception(mensagem)
{
    internal FalhaDeAutenticacao Falha { get; } = falha;
    internal MotivoDaFalhaDeEntrada Motivo { get; } = motivo;

    /// <summary>O status HTTP; 0 sem resposta.</summary>
    internal int Status { get; } = status;

    /// <summary>O código de erro do servidor (ou o tipo da exceção de rede).</summary>
    internal string Codigo { get; } = codigo;

    /// <summary>
    /// A renovação foi recusada de vez: o servidor respondeu 4xx que não é limite. O refresh token
    /// não volta a valer — a sessão acaba. Rede, limite e 5xx são passageiros.
    /// </summary>
    internal bool RecusaDefinitivaDaRenovacao =>
        Falha == FalhaDeAutenticacao.Recusado
        && Status is >= 400 and <= 499
        && Motivo != MotivoDaFalhaDeEntrada.MuitasTentativas;

    /// <summary>Linha para o diário: sem tokens, sem e-mail.</summary>
    internal string ParaDiario(string operacao) =>
        $"{operacao} falhou: {Falha} motivo={Motivo} status={Status} codigo={(Codigo.Length == 0 ? "-" : Codigo)}";
}

/// <summary>Traduz a resposta de erro do Auth num <see cref="MotivoDaFalhaDeEntrada"/>.</summary>
internal static class ClassificacaoDaEntrada
{
    internal static MotivoDaFalhaDeEntrada Classificar(int status, string codigo, string? descricao)
    {
        var cod = (codigo ?? string.Empty).Trim().ToLowerInvariant();
        var texto = descricao ?? string.Empty;

        if (status == 0) return MotivoDaFalhaDeEntrada.SemConexao;
        if (status == 429 || ClassificacaoDaRecuperacao.Limites.Contains(cod))
            return MotivoDaFalhaDeEntrada.MuitasTentativas;
        if (status >= 500) return MotivoDaFalhaDeEntrada.ServicoIndisponivel;

        // As versões antigas do Auth dizem tudo com invalid_grant e uma descrição.
        if (cod == "email_not_confirmed"
            || texto.Contains("Email not confirmed", StringComparison.OrdinalIgnoreCase))
            return MotivoDaFalhaDeEntrada.EmailNaoConfirmado;
        if (cod == "invalid_credentials"
            || texto.Contains("Invalid login credentials", StringComparison.OrdinalIgnoreCase))
            return MotivoDaFalhaDeEntrada.CredenciaisInvalidas;
        if (SessaoRecusada.Contains(cod)
            || texto.Contains("Refresh Token", StringComparison.OrdinalIgnoreCase))
            return MotivoDaFalhaDeEntrada.SessaoRecusada;
        if (status is 401 or 403) return MotivoDaFalhaDeEntrada.SessaoRecusada;
        if (status is 400 or 422) return MotivoDaFalhaDeEntrada.SolicitacaoInvalida;
        return MotivoDaFalhaDeEntrada.Outro;
    }

    private static readonly HashSet<string> SessaoRecusada = new(StringComparer.Ordinal)
    {
        "refresh_token_not_found", "refresh_token_already_used", "session_not_found", "session_expired", "bad_jwt",
    };
}

/// <summary>O que a tela de entrada diz para cada motivo.</summary>
internal static class MensagensDaEntrada
{
    internal static string Para(MotivoDaFalhaDeEntrada motivo) => motivo switch
    {
        MotivoDaFalhaDeEntrada.CredenciaisInvalidas => "E-mail ou senha incorretos.",
        MotivoDaFalhaDeEntrada.EmailNaoConfirmado => "Confirme o seu e-mail com o código que enviamos antes de entrar.",
        MotivoDaFalhaDeEntrada.SolicitacaoInvalida => "O servidor não aceitou o pedido. Confira o e-mail e a senha.",
        MotivoDaFalhaDeEntrada.SemConexao => "Sem conexão com o servidor. Verifique a internet e tente de novo.",
        MotivoDaFalhaDeEntrada.MuitasTentativas => "Muitas tentativas agora. Espere um pouco e tente de novo.",
        MotivoDaFalhaDeEntrada.ServicoIndisponivel => "O serviço está indisponível agora. Tente de novo em instantes.",
        MotivoDaFalhaDeEntrada.SessaoRecusada => "A sessão expirou. Entre de novo.",
        _ => "Não foi possível entrar agora. Tente de novo.",
    };
}
