namespace LorsaNex.Conta;

/// <summary>Onde está a tela da confirmação de e-mail.</summary>
internal enum EtapaDaConfirmacaoDoEmail
{
    /// <summary>E-mail e senha do cadastro.</summary>
    Cadastro,

    /// <summary>Esperando o código que foi por e-mail.</summary>
    Codigo,

    /// <summary>A pessoa corrige o e-mail digitado; a senha continua.</summary>
    CorrigirEmail,

    /// <summary>Confirmado, com sessão.</summary>
    Concluida,
}

/// <summary>Onde está a tela do esqueci-a-senha.</summary>
internal enum EtapaDaRecuperacao
{
    Email,
    Codigo,
    NovaSenha,
    Concluida,
}

/// <summary>O desfecho do pedido de código de recuperação.</summary>
internal enum ResultadoDaRecuperacao
{
    Sucesso,
    SemConexao,
    MuitasTentativas,
    EmailInvalido,
    ServicoIndisponivel,

    /// <summary>Recusou sem que nenhum dos outros fosse o caso.</summary>
    Recusado,
}

/// <summary>O que a tela da recuperação desenha.</summary>
/// <param name="Diagnostico">O detalhe técnico do desfecho, sem e-mail nem token.</param>
internal sealed record SaidaDaRecuperacao(
    EtapaDaRecuperacao Etapa,
    string Mensagem,
    bool Erro,
    string Diagnostico);

/// <summary>
/// A tradução das respostas do serviço na recuperação de senha, e as regras do e-mail e do
/// código que a recuperação e a confirmação de e-mail dividem.
/// </summary>
internal static class ClassificacaoDaRecuperacao
{
    /// <summary>Tamanho do código que o Auth manda por e-mail.</summary>
    internal const int DigitosDoCodigo = 6;

    /// <summary>Os códigos de limite do Auth: tratados como o 429.</summary>
    internal static readonly HashSet<string> Limites = new(StringComparer.Ordinal)
    {
        "over_request_rate_limit", "over_email_send_rate_limit", "over_sms_send_rate_limit",
    };

    private static readonly HashSet<string> FormatoDeEmail = new(StringComparer.Ordinal)
    {
        "email_address_invalid", "validation_failed",
    };

    /// <summary>O e-mail como o servidor guarda: sem espaços nas pontas, em minúsculas.</summary>
    internal static string Normalizar(string email) => email.Trim().ToLowerInvariant();

    /// <summary>Um e-mail com cara de e-mail: uma arroba, algo antes, um domínio com ponto depois, sem espaços.</summary>
    internal static bool EmailValido(string? email)
    {
        if (string.IsNullOrWhiteSpace(email)) return false;
        var e = email.Trim();
        var arroba = e.IndexOf('@');
        if (arroba <= 0 || arroba != e.LastIndexOf('@') || e.Any(char.IsWhiteSpace)) return false;
        var dominio = e[(arroba + 1)..];
        var ponto = dominio.LastIndexOf('.');
        return ponto > 0 && ponto < dominio.Length - 1;
    }

    /// <summary>Os seis dígitos do código, aceitando espaços e hífens no meio; null se não for um código.</summary>
    internal static string? NormalizarCodigo(string? digitado)
    {
        if (digitado is null) return null;
        var codigo = new string(digitado.Where(c => c is not (' ' or '-')).ToArray());
        return codigo.Length == DigitosDoCodigo && codigo.All(char.IsAsciiDigit) ? codigo : null;
    }

    /// <summary>O pedido de código. O servidor não revela se o e-mail tem conta: 2xx é sucesso.</summary>
    internal static ResultadoDaRecuperacao Classificar(int status, string? codigo)
    {
        var cod = (codigo ?? string.Empty).Trim().ToLowerInvariant();
        if (status is >= 200 and <= 299) return ResultadoDaRecuperacao.Sucesso;
        if (status == 429 || Limites.Contains(cod)) return ResultadoDaRecuperacao.MuitasTentativas;
        if (status == 0) return ResultadoDaRecuperacao.SemConexao;
        if (status >= 500 || status < 400) return ResultadoDaRecuperacao.ServicoIndisponivel;
        if (FormatoDeEmail.Contains(cod)) return ResultadoDaRecuperacao.EmailInvalido;
        return ResultadoDaRecuperacao.Recusado;
    }
}

/// <summary>O que a tela da recuperação diz para cada desfecho.</summary>
internal static class MensagensDaRecuperacao
{
    internal static string Para(ResultadoDaRecuperacao resultado) => resultado switch
    {
        ResultadoDaRecuperacao.Sucesso => "Se houver uma conta com este e-mail, enviamos um código. Digite o código abaixo.",
        ResultadoDaRecuperacao.SemConexao => "Sem conexão com o servidor. Verifique a internet e tente de novo.",
        ResultadoDaRecuperacao.MuitasTentativas => "Muitas tentativas agora. Espere um pouco e tente de novo.",
        ResultadoDaRecuperacao.EmailInvalido => "Digite um e-mail válido.",
        ResultadoDaRecuperacao.ServicoIndisponivel => "O serviço está indisponível agora. Tente de novo em instantes.",
        _ => "O servidor recusou o pedido. Nada foi alterado.",
    };
}
