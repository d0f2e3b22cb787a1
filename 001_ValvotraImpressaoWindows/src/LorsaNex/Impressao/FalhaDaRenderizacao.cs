namespace LorsaNex.Impressao;

/// <summary>
/// Por que o arquivo não virou páginas: o código que vai para <c>ResultadoDaSubmissao.Falha</c>
/// e o motivo que o outro aparelho lê.
/// </summary>
internal sealed record FalhaDaRenderizacao(byte Erro, string Motivo);
