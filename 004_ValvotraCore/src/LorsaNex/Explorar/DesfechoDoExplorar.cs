namespace LorsaNex.Explorar;

/// <summary>
/// O que o Explorar contou pra quem chamou: a resposta, o erro entendido
/// (ErroDeBuscaRemota.Message, mostrado como está), e se o caminho inteiro
/// recomeçou (cursor repelido uma vez).
/// </summary>
internal sealed record DesfechoDoExplorar(RespostaDeExplorar? Resposta, string? Erro, bool Recomecou = false,
	bool NaoSuportado = false);
