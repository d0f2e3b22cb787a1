/*
 * Maps the reason a device-entry request cannot be approved to the title and the action text the
 * user sees, with one pair of strings for each reason.
 */
namespace Valvotra.Autorizacao;

// Um pedido que não pode ser aprovado, com o texto que o usuário vê.
public sealed record PedidoNaoAprovavel(SolicitacaoDeEntrada Pedido, MotivoNaoAprovavel Motivo)
{
    /// <summary>
    /// Any reason other than JaAutorizado or IdentidadeDiferente falls to the outdated-request
    /// title, so a new enum value shows that text until it gets its own arm.
    /// </summary>
    public string Titulo => Motivo switch
    {
        MotivoNaoAprovavel.JaAutorizado => "Este aparelho já está autorizado.",
        MotivoNaoAprovavel.IdentidadeDiferente => "Este aparelho perdeu a identidade original desta conta.",
        _ => "Pedido desatualizado.",
    };

    /// <summary>
    /// Each arm pairs with the same reason's arm in Titulo.
    /// </summary>
    public string Acao => Motivo switch
    {
        MotivoNaoAprovavel.JaAutorizado => "Não há nada a decidir aqui.",
        MotivoNaoAprovavel.IdentidadeDiferente =>
            "Ele era o aparelho que criou a conta, e a identidade dele está fixada no livro. Como as chaves não conferem, ele não pode retomar esse lugar. Para usar esta conta nele, entre como um aparelho novo.",
        _ => "Ele foi feito antes da última mudança nesta conta. No outro aparelho, clique em \"Solicitar nova autorização\" — o pedido novo aparece aqui e pode ser aprovado.",
    };
}
