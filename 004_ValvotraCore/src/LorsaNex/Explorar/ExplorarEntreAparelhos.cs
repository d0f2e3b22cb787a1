using System.Text.Json;
using LorsaNex.Relay;

namespace LorsaNex.Explorar;

/// <summary>
/// Pergunta o Explorar a outro aparelho. Aparelho que não anuncia suporte
/// recebe o texto de "não suporta"; cursor repelido recomeça a pergunta
/// inteira do zero, uma única vez.
/// </summary>
internal static class ExplorarEntreAparelhos
{
	internal const string TextoNaoSuporta = "Este aparelho não suporta Explorar — atualize o Valvotra.";

	internal static async Task<DesfechoDoExplorar> PedirAsync(bool anuncia,
		PedidoDeExplorar pedido, Func<PedidoDeExplorar, Task<RespostaDeExplorar>> perguntar)
	{
		if (!anuncia)
			return new DesfechoDoExplorar(null, TextoNaoSuporta, NaoSuportado: true);

		try
		{
			RespostaDeExplorar r = await perguntar(pedido).ConfigureAwait(false);

			// Cursor repelido: UM recomeço, depois aceita o que vier.
			if (r.Status == "cursor-invalido" && pedido.Cursor is not null)
				return new DesfechoDoExplorar(await perguntar(pedido with { Cursor = null }).ConfigureAwait(false),
					null, Recomecou: true);

			return new DesfechoDoExplorar(r, null);
		}
		catch (ErroDeBuscaRemota e)
		{
			return new DesfechoDoExplorar(null, e.Message);
		}
		catch (OperationCanceledException)
		{
			// Operação cancelada não traz resposta nem erro.
			return new DesfechoDoExplorar(null, null);
		}
	}

	/// <summary>
	/// Consulta o Explorar no índice local, pelo mesmo caminho de normalização
	/// que um pedido vindo de outro aparelho.
	/// </summary>
	internal static RespostaDeExplorar ConsultarLocal(string caminhoDoIndice,
		PedidoDeExplorar pedido)
	{
		PedidoNormalizado? p = NormalizacaoDoExplorar.Pedido(
			JsonSerializer.SerializeToUtf8Bytes(pedido, ExplorarJson.Default.PedidoDeExplorar)).Pedido;

		if (p is null)
			return RespostaDeExplorar.Falha("invalido");

		return ConsultaDoExplorar.Consultar(caminhoDoIndice,
			FavoritosDoExplorar.CaminhoAoLadoDe(caminhoDoIndice), p);
	}

	/// <summary>
	/// O texto a mostrar para cada status de resposta.
	/// </summary>
	internal static string TextoDoStatus(string status) => status switch
	{
		"invalido" => "Esta pasta não está mais disponível.",
		"indisponivel" => "O aparelho não pode responder agora.",
		"nao-encontrado" => "Este item não está mais disponível.",
		"cursor-invalido" => "A lista mudou. Volte e abra de novo.",
		_ => "O aparelho respondeu de um jeito que este Valvotra não entende."
	};
}
