namespace LorsaNex.Conta;

/// <summary>
/// O que a página da confirmação de e-mail diz.
/// </summary>
internal static class MensagensDaConfirmacaoDoEmail
{
    internal const string Titulo = "Confirme seu e-mail para continuar.";

    /// <summary>A primeira mensagem, para quem acabou de se cadastrar.</summary>
    internal const string Enviada = "Enviamos uma confirmação para seu e-mail.";

    /// <summary>A segunda mensagem, para quem pediu outra.</summary>
    internal const string Reenviada = "Enviamos uma nova confirmação para seu e-mail. Use sempre a mais recente.";

    internal const string Instrucao = "Digite o código que enviamos por e-mail.";
    internal const string CampoCodigo = "Código";
    internal const string BotaoConfirmar = "Confirmar";
    /// <summary>
    /// ReenviarEm below is the counting form of this text.
    /// </summary>
    internal const string Reenviar = "Não recebeu? Reenviar.";
    internal const string Corrigir = "Digitou o e-mail errado? Corrigir.";
    /// <summary>
    /// Correcting the address keeps the password already chosen, and the page says so.
    /// </summary>
    internal const string Corrigindo = "Digite o e-mail certo. A senha que você escolheu continua valendo.";

    /// <summary>O código que não é um código: branco, letra ou fora da faixa dos seis dígitos.</summary>
    internal const string CodigoMalformado = "Digite o código que você recebeu por e-mail.";

    /// <summary>Código incorreto, já usado ou vencido — o servidor não distingue os três, e a página não promete distinção nenhuma.</summary>
    internal const string CodigoInvalido = "Código incorreto ou vencido. Confira o código ou peça um novo.";

    internal const string EmailInvalido = "Digite um e-mail válido.";
    /// <summary>
    /// The 6 here is only text. It must match the minimum length the sign-up check applies.
    /// </summary>
    internal const string SenhaCurta = "A senha precisa ter pelo menos 6 caracteres.";
    internal const string SenhaFraca = "O serviço não aceitou esta senha. Escolha uma senha mais forte.";
    internal const string JaTemConta = "Este e-mail já tem conta. Escolha Entrar.";

    /// <summary>
    /// The seconds are shown as given. Example: 30 gives "Não recebeu? Reenviar em 30 s." In Para,
    /// Entrou and Confirmado map to the empty string because they carry no message. Any unlisted
    /// outcome falls to the generic refusal.
    /// </summary>
    internal static string ReenviarEm(int segundos) => $"Não recebeu? Reenviar em {segundos} s.";

    /// <summary>A mensagem de cada desfecho que é uma mensagem.</summary>
    internal static string Para(DesfechoDaConfirmacaoDoEmail d) => d switch
    {
        DesfechoDaConfirmacaoDoEmail.PrecisaConfirmar => Enviada,
        DesfechoDaConfirmacaoDoEmail.Reenviada => Reenviada,
        DesfechoDaConfirmacaoDoEmail.JaTemConta => JaTemConta,
        DesfechoDaConfirmacaoDoEmail.SenhaFraca => SenhaFraca,
        DesfechoDaConfirmacaoDoEmail.EmailInvalido => EmailInvalido,
        DesfechoDaConfirmacaoDoEmail.CodigoInvalido => CodigoInvalido,
        DesfechoDaConfirmacaoDoEmail.MuitasTentativas => "Muitas tentativas agora. Espere um pouco e tente de novo.",
        DesfechoDaConfirmacaoDoEmail.ServicoIndisponivel => "O serviço está indisponível agora. Tente de novo em instantes.",
        DesfechoDaConfirmacaoDoEmail.SemConexao => "Sem conexão com o servidor. Verifique a internet e tente de novo.",
        DesfechoDaConfirmacaoDoEmail.Entrou or DesfechoDaConfirmacaoDoEmail.Confirmado => string.Empty,
        _ => "O servidor recusou o pedido. Nada foi alterado.",
    };
}
