using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LorsaNex.Explorar;

/// <summary>
/// O cursor do Explorar: UM formato só, chaveado, o mesmo em todos os aparelhos.
///
/// O cursor diz pro aparelho onde parar e prova que é dele. Opaco para o
/// Valvotra: ele repete, nunca lê ou grava. Versionado e carregando a
/// IMPRESSÃO da ordem com que foi feito: se na volta ela não bate, o cursor
/// é recusado em vez de saltar em silêncio metade de uma pasta.
/// </summary>
internal static class CursorDoExplorar
{
	internal const string Versao = "v1";

	internal const string FaseItens = "itens";

	internal const string FasePastas = "pastas";

	internal const string FaseArquivos = "arquivos";

	/// <summary>
	/// A IMPRESSÃO é o hash de todo campo que influencia a ordem do resultado
	/// (seção, tipo, raiz, pasta, ordenação, janela). Trocar qualquer um muda a
	/// impressão e o cursor antigo é rejeitado. O delimitador é o ASCII 0x1F
	/// (código 31).
	/// </summary>
	internal static string Impressao(PedidoNormalizado p)
	{
		string v;

		// Invariant culture formats Desde and Ate the same on every device, so the print matches
		// across machines. Null fields become "".
		Span<string> campos = [p.Secao, p.Tipo ?? "", p.Raiz ?? "", p.Pasta ?? "", p.Ordem, p.Desde?.ToString(CultureInfo.InvariantCulture) ?? "",

			p.Ate?.ToString(CultureInfo.InvariantCulture) ?? ""];

		v = string.Join('\u001F', campos);

		// Keeps the first 8 bytes of SHA-256, giving 16 lowercase hex characters.
		return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(v)), 0, 8).ToLowerInvariant();
	}

	internal static string Codificar(string impressao, string fase, string valor, string chave)
	{
		// Element order must match the indices Ler reads: version, print, phase, value, key. The
		// result is URL-safe base64 without padding.
		return Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(new[] { Versao, impressao, fase, valor, chave },
			CursorJson.Default.StringArray)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
	}

	/// <summary>
	/// O cursor lido, tipado, ou null com JSON/versão/fase/impressão errados.
	/// </summary>
	internal static CursorDoExplorar.Posicao? Ler(string cursor, string impressaoEsperada)
	{
		// Bounds decoding work and rejects an empty cursor.
		if (cursor.Length > 8192 || cursor.Length == 0)
			return null;

		string b64 = cursor.Replace('-', '+').Replace('_', '/');

		// A remainder of 1 never comes from valid base64, so "!" forces a FormatException and a
		// null return.
		b64 += (b64.Length % 4) switch { 2 => "==", 3 => "=", 0 => "", _ => "!" };

		byte[] raw;

		try
		{
			raw = Convert.FromBase64String(b64);
		}
		catch (FormatException)
		{
			return null;
		}

		string[]? p;

		try
		{
			p = JsonSerializer.Deserialize(raw, CursorJson.Default.StringArray);
		}
		catch (JsonException)
		{
			return null;
		}

		// A JSON null element comes back as null, so all five must be strings.
		if (p is not { Length: 5 } || p.Any(static x => x is null))
			return null;

		if (p[0] != Versao)
			return null;

		if (!string.Equals(p[1], impressaoEsperada, StringComparison.Ordinal))
			return null;

		if (p[2] != FaseItens && p[2] != FasePastas && p[2] != FaseArquivos)
			return null;

		return new CursorDoExplorar.Posicao(p[2], p[3], p[4]);
	}

	internal sealed record Posicao(string Fase, string Valor, string Chave);
}
