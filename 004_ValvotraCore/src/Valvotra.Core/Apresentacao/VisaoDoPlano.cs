/*
 * Bundles the message, rows, notices and actions for a plan view. SoMensagem builds a view that
 * has only a message and, optionally, an error flag.
 */
namespace Valvotra.Core.Apresentacao;

public sealed record VisaoDoPlano(
    string? Mensagem,
    bool MensagemDeErro,
    IReadOnlyList<(string Nome, string Valor)> Linhas,
    string? Aviso,
    string? AvisoDeUsoRemoto,
    BlocoDoTeste? Teste,
    bool PodeContratar,
    AcaoDeGerenciar Gerenciar,
    string? TextoDoGerenciar)
{
    public static VisaoDoPlano SoMensagem(string mensagem, bool erro = false) =>
        new(mensagem, erro, Array.Empty<(string, string)>(), null, null, null, false, AcaoDeGerenciar.Nenhuma, null);
}
