namespace LorsaNex.Conta;

/// <summary>
/// O desfecho de cada resposta do serviço na confirmação de e-mail, no mesmo espírito de
/// <see cref="ClassificacaoDaRecuperacao"/> — o serviço fala em códigos, a página fala em
/// palavras, e a tradução vive num lugar que se testa.
///
/// O cadastro e o reenvio têm frases diferentes: "Enviamos uma confirmação para seu e-mail." numa
/// vez e "Enviamos uma nova confirmação para seu e-mail. Use sempre a mais recente." na outra, para
/// que a página possa mostrar que mudou.
/// </summary>
internal static class ClassificacaoDaConfirmacaoDoEmail
{
    /// <summary>O cadastro: com sessão a pessoa já entrou; sem sessão, precisa confirmar o e-mail.</summary>
    internal static DesfechoDaConfirmacaoDoEmail DoCadastro(int status, string? codigo, bool temSessao)
    {
        // The code is trimmed and lowercased, and a null code becomes empty, so " Weak_Password "
        // matches "weak_password". The sets compare ordinally, so this normalization is what makes
        // case not matter.
        var cod = (codigo ?? string.Empty).Trim().ToLowerInvariant();

        // Success is tested before Comum because Comum maps any status below 400 to
        // ServicoIndisponivel. A 2xx that reached it would read as a service failure.
        if (status is >= 200 and <= 299)
            return temSessao
                ? DesfechoDaConfirmacaoDoEmail.Entrou
                : DesfechoDaConfirmacaoDoEmail.PrecisaConfirmar;

        // Comum goes first, so a limit code, a 5xx or status 0 wins over user_already_exists and
        // the rest. Only 4xx statuses other than 429 reach the specific codes.
        if (Comum(status, cod) is { } comum) return comum;

        if (cod is "user_already_exists" or "email_exists") return DesfechoDaConfirmacaoDoEmail.JaTemConta;
        if (cod == "weak_password") return DesfechoDaConfirmacaoDoEmail.SenhaFraca;
        if (FormatoDeEmail.Contains(cod)) return DesfechoDaConfirmacaoDoEmail.EmailInvalido;
        return DesfechoDaConfirmacaoDoEmail.OutraRecusa;
    }

    /// <summary>O código do e-mail: confirmado com sessão; a recusa do servidor vira código inválido.</summary>
    internal static DesfechoDaConfirmacaoDoEmail DaVerificacao(int status, string? codigo, bool temSessao)
    {
        // A 2xx without a session confirmed nothing the page can use, so it is reported as
        // ServicoIndisponivel, not Confirmado.
        if (status is >= 200 and <= 299)
            return temSessao
                ? DesfechoDaConfirmacaoDoEmail.Confirmado
                : DesfechoDaConfirmacaoDoEmail.ServicoIndisponivel;

        // Every 4xx that is not a limit becomes CodigoInvalido, whatever code the server sent.
        return Comum(status, (codigo ?? string.Empty).Trim().ToLowerInvariant())
            ?? DesfechoDaConfirmacaoDoEmail.CodigoInvalido;
    }

    /// <summary>O reenvio: a tela muda o texto de "Enviamos" para "Enviamos uma nova".</summary>
    internal static DesfechoDaConfirmacaoDoEmail DoReenvio(int status, string? codigo)
    {
        if (status is >= 200 and <= 299)
            return DesfechoDaConfirmacaoDoEmail.Reenviada;

        // O servidor esconde a existência do e-mail: uma recusa que não é limite nem falha do
        // serviço dá a mesma frase do reenvio.
        return Comum(status, (codigo ?? string.Empty).Trim().ToLowerInvariant())
            ?? DesfechoDaConfirmacaoDoEmail.Reenviada;
    }

    /// <summary>O que toda chamada pode responder, antes do que é só de uma função.</summary>
    private static DesfechoDaConfirmacaoDoEmail? Comum(int status, string codigo)
    {
        // Status 429 and the limit codes are checked before status 0. A limit code arriving with
        // status 0 therefore reads as MuitasTentativas.
        if (status == 429 || ClassificacaoDaRecuperacao.Limites.Contains(codigo))
            return DesfechoDaConfirmacaoDoEmail.MuitasTentativas;
        // Status 0 must be tested before the range below, which would otherwise turn "no network"
        // into ServicoIndisponivel.
        if (status == 0) return DesfechoDaConfirmacaoDoEmail.SemConexao;
        // This covers 1xx/3xx as well as 5xx. Null comes back only for 400–499 except 429.
        if (status is >= 500 or < 400)
            return DesfechoDaConfirmacaoDoEmail.ServicoIndisponivel;
        return null;
    }

    /// <summary>O que o servidor diz de um e-mail que ele não aceita.</summary>
    private static readonly HashSet<string> FormatoDeEmail = new(StringComparer.Ordinal)
    {
        "email_address_invalid", "validation_failed",
    };
}

internal enum DesfechoDaConfirmacaoDoEmail
{
    /// <summary>A conta nasceu e o e-mail ainda não foi confirmado: a primeira mensagem.</summary>
    PrecisaConfirmar,

    /// <summary>A sessão veio no próprio cadastro: a página segue sem confirmar nada.</summary>
    Entrou,

    /// <summary>O código confere e a sessão veio junto.</summary>
    Confirmado,

    /// <summary>Os dígitos são de código, mas não confirmam: incorreto, já usado ou vencido, sem distinguir.</summary>
    CodigoInvalido,

    /// <summary>Reenviado: a segunda mensagem.</summary>
    Reenviada,

    /// <summary>O e-mail não tem o formato que o serviço aceita.</summary>
    EmailInvalido,

    /// <summary>O e-mail já tem conta.</summary>
    JaTemConta,

    /// <summary>O serviço recusou a senha pela política atual.</summary>
    SenhaFraca,

    /// <summary>429 ou código de limite: a página fica no lugar e diz que tente daqui a pouco.</summary>
    MuitasTentativas,

    /// <summary>Erro do serviço ou resposta sem sessão: a página fica no lugar e não confirmou nada.</summary>
    ServicoIndisponivel,

    /// <summary>Sem rede de jeito nenhum.</summary>
    SemConexao,

    /// <summary>Recusou sem que nenhuma das opções acima tenha sido o caso.</summary>
    OutraRecusa,
}
